using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Calvabex
{
    /// <summary>
    /// Progress is the number of listed achievements that are complete; it completes when that
    /// reaches RequiredProgress. Nothing is stored: the manager rechecks it whenever one of its
    /// sub-achievements progresses and after a profile load.
    /// </summary>
    public class AchCollection : AchBase, IDerivativeAchievement
    {
        protected List<string> subCodes;
        public override int Progress { get { return subCodes.Count(c => achMgr[c] != null && achMgr[c].Complete); } protected set { } }
        public override int RequiredProgress { get; protected set; }
        public IEnumerable<string> SubCodes { get { return subCodes; } }
        public AchCollection(string code, int required, List<string> subCodes, Options options) : base(code, options)
        {
            RequiredProgress = required;
            this.subCodes = subCodes;
        }

        // Progress noted or loaded for the collection itself is ignored; it comes from SubCodes.
        protected override void DoNoteProgress(int amount) { }
        protected override void DoLoadProgress(int amount) { }

        public override string CheckReferences()
        {
            var sb = new StringBuilder(base.CheckReferences());
            foreach (string subCode in subCodes)
            {
                if (achMgr != null && achMgr[subCode] == null)
                    sb.Append(string.Format("{0} has bad ref: {1}\n", Code, subCode));
            }
            return sb.ToString();
        }
    }
}
