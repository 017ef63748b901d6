/*
 * Abstract achievement that keeps a code, a point value, four lists of prerequisite codes and
 * three optional descriptions, and leaves how progress is stored to subclasses through the
 * Progress and RequiredProgress pair and the DoNoteProgress and DoLoadProgress hooks. Noted
 * progress is applied only while the achievement is Available. It then recomputes Complete and
 * passes the same amount on to every tier. Visibility and availability are worked out on each read
 * from the Complete state of other achievements, looked up through the manager. CheckReferences
 * reports codes the manager cannot resolve and tiers whose RequiredProgress does not rise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Calvabex
{
    public abstract class AchBase : IAchievement
    {
        protected List<IAchievement> _tiers;
        protected AchievementManager achMgr;
        /// <summary>
        /// Visibility prerequisites: every code in visibleReq must be complete and no code in
        /// visibleNeg may be; the available lists follow the same rule for Available.
        /// </summary>
        protected List<string> visibleReq;
        protected List<string> visibleNeg;
        protected List<string> availableReq;
        protected List<string> availableNeg;
        protected string _code;
        protected bool _complete;
        protected int _value;
        /// <summary>
        /// A null description means "not given", and the description getters then fall back to
        /// another one.
        /// </summary>
        protected AchDesc? _compDesc;
        protected AchDesc? _availDesc;
        protected AchDesc? _unavailDesc;
        public abstract int Progress { get; protected set; }
        public abstract int RequiredProgress { get; protected set; }
        protected abstract void DoNoteProgress(int amount);
        protected abstract void DoLoadProgress(int amount);

        public class Options
        {
            public AchievementManager achievementManager;
            public int value;
            public List<string> visibleReq;
            public List<string> visibleNeg;
            public List<string> availableReq;
            public List<string> availableNeg;
            public AchDesc? compDesc;
            public AchDesc? availDesc;
            public AchDesc? unavailDesc;

            /// <summary>
            /// The lists start empty rather than null so callers, such as the manager's table
            /// loader, can Add to them directly.
            /// </summary>
            public Options(AchievementManager achievementManager, int value = 0)
            {
                this.achievementManager = achievementManager;
                this.value = value;
                visibleReq = new List<string>();
                visibleNeg = new List<string>();
                availableReq = new List<string>();
                availableNeg = new List<string>();
            }
        }

        public AchBase(string code, Options options)
        {
            _code = code;
            _value = options.value;
            achMgr = options.achievementManager;
            // Null lists are replaced with empty ones because Visible, Available and
            // CheckReferences iterate them without a null check.
            visibleReq = options.visibleReq ?? new List<string>();
            visibleNeg = options.visibleNeg ?? new List<string>();
            availableReq = options.availableReq ?? new List<string>();
            availableNeg = options.availableNeg ?? new List<string>();
            _compDesc = options.compDesc;
            _availDesc = options.availDesc;
            _unavailDesc = options.unavailDesc;
            // Starts with an empty tier list, so tiers can be added; a subclass whose Tiers
            // returns null is treated by the manager as unable to take tiers.
            Tiers = new List<IAchievement>();
        }

        public virtual bool ProgressVisible { get { return true; } }
        public virtual int MaxProgress { get { return RequiredProgress; } }
        public virtual bool UseProgress { get { return ProgressVisible; } }
        public virtual bool Check(int progress) { return progress >= RequiredProgress; }

        /// <summary>
        /// Progress noted while unavailable is dropped, not stored for later, so nothing counts
        /// until the prerequisites are met.
        /// </summary>
        public virtual void NoteProgress(int amount = 1)
        {
            if (Available)
            {
                DoNoteProgress(amount);
                CheckCompleteness();
                // Update auto-requirering tiers.
                if (Tiers != null)
                {
                    foreach (var tier in Tiers)
                    {
                        tier.NoteProgress(amount);
                    }
                }
            }
        }
        /// <summary>
        /// Complete can turn false again if Progress drops, but OnCompleted fires only on a change
        /// from false to true.
        /// </summary>
        public virtual void CheckCompleteness() { Complete = (Progress >= RequiredProgress); }
        /// <summary>
        /// With takeHigher the stored progress only ever rises: with Progress 5, an amount of 3 is
        /// skipped, while without takeHigher it replaces 5. Unlike NoteProgress, this ignores
        /// Available and does not touch tiers.
        /// </summary>
        public virtual void LoadProgress(int amount, bool takeHigher = false)
        {
            if (!takeHigher || amount > Progress)
            {
                DoLoadProgress(amount);
                CheckCompleteness();
            }
        }

        public virtual List<IAchievement> Tiers { get { return _tiers; } protected set { _tiers = value; } }

        /// <summary>
        /// Private backing delegate, so the Complete setter can invoke it while outside code can
        /// only add and remove handlers.
        /// </summary>
        event Action<IAchievement> _OnCompleted;
        public event Action<IAchievement> OnCompleted { add { _OnCompleted += value; } remove { _OnCompleted -= value; } }

        public virtual string Code { get { return _code; } protected set { _code = value; } }

        /// <summary>
        /// Empty lists give true; otherwise one incomplete required code or one complete avoided
        /// code is enough to hide it.
        /// </summary>
        public virtual bool Visible
        {
            get
            {
                foreach (string reqCode in visibleReq)
                {
                    if (!achMgr[reqCode].Complete)
                        return false;
                }
                foreach (string avoidCode in visibleNeg)
                {
                    if (achMgr[avoidCode].Complete)
                        return false;
                }

                return true;
            }
        }
        public virtual bool Available
        {
            get
            {
                foreach (string reqCode in availableReq)
                {
                    if (!achMgr[reqCode].Complete)
                        return false;
                }
                foreach (string avoidCode in availableNeg)
                {
                    if (achMgr[avoidCode].Complete)
                        return false;
                }

                return true;
            }
        }

        public virtual bool Complete
        {
            get { return _complete; }
            protected set
            {
                if (_complete != value)
                {
                    _complete = value;
                    if (_complete && _OnCompleted != null)
                        _OnCompleted(this);
                }
            }
        }
        public virtual int Value { get { return _value; } protected set { _value = value; } }

        /// <summary>
        /// Picks by state, in order: completed, then available, then locked.
        /// </summary>
        public virtual AchDesc Description
        {
            get
            {
                if (Complete)
                    return CompletedDescription;
                if (Available)
                    return AvailableDescription;
                return UnavailableDescription;
            }
        }
        public virtual AchDesc CompletedDescription
        {
            get
            {
                // Return completed if specified, otherwise the available description.
                if (_compDesc != null)
                    return _compDesc.Value;

                return AvailableDescription;
            }
        }
        public virtual AchDesc AvailableDescription
        {
            get
            {
                // Return available if specified otherwise a generic description.
                if (_availDesc != null)
                    return _availDesc.Value;

                // Generic fallback, built anew on each read, used when the table gave no available
                // description.
                return new AchDesc("Achievement", string.Empty, "placeholder");
            }
        }
        public virtual AchDesc UnavailableDescription
        {
            get
            {
                // Return unavailable if specified, otherwise the available description.
                if (_unavailDesc != null)
                    return _unavailDesc.Value;

                return AvailableDescription;
            }
        }

        // Return an error string or index problem, or nothing if no problems.
        public virtual string CheckReferences()
        {
            // Without a manager, no code can be checked, so this single message is returned at
            // once.
            if (achMgr == null)
                return "Null achievement manager";

            var sb = new StringBuilder();
            foreach (string reqCode in visibleReq)
            {
                if (achMgr[reqCode] == null)
                    sb.Append(string.Format("{0} has bad ref: {1}\n", Code, reqCode));
            }
            foreach (string avoidCode in visibleNeg)
            {
                if (achMgr[avoidCode] == null)
                    sb.Append(string.Format("{0} has bad ref: {1}\n", Code, avoidCode));
            }
            foreach (string reqCode in availableReq)
            {
                if (achMgr[reqCode] == null)
                    sb.Append(string.Format("{0} has bad ref: {1}\n", Code, reqCode));
            }
            foreach (string avoidCode in availableNeg)
            {
                if (achMgr[avoidCode] == null)
                    sb.Append(string.Format("{0} has bad ref: {1}\n", Code, avoidCode));
            }
            if (Tiers != null)
            {
                // Starts from this achievement's own RequiredProgress, so the first tier must
                // exceed it. With a base of 10 and tiers of 20, 15 and 18: 20 passes, 15 is
                // reported, and 18 passes because it is compared with 15.
                int biggerProgressPrevSeen = RequiredProgress;
                foreach (IAchievement tier in Tiers)
                {
                    if (tier.RequiredProgress <= biggerProgressPrevSeen) sb.Append(string.Format("Tier {0} not in increasing order\n", tier.Code));
                    biggerProgressPrevSeen = tier.RequiredProgress;
                }
            }

            // An empty string means no problems; each message ends in a newline so the manager can
            // join the results.
            return sb.ToString();
        }
    }
}
