using System;

namespace Calvabex
{
    /// <summary>
    /// A further tier of an earlier achievement. The base passes every amount it is noted on to its
    /// tiers, and the tier then takes the base's Progress as its own, completing at its own
    /// RequiredProgress.
    /// </summary>
    public class AchTier : AchBase
    {
        protected IAchievement baseAch;
        public override int Progress { get; protected set; }
        public override int RequiredProgress { get; protected set; }
        public AchTier(string code, IAchievement baseAch, int required, Options options) : base(code, options)
        {
            this.baseAch = baseAch;
            RequiredProgress = required;
        }

        protected override void DoNoteProgress(int amount) { Progress = baseAch.Progress; }
        protected override void DoLoadProgress(int amount) { Progress = amount; }
    }
}
