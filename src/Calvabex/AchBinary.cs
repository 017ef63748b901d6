/*
 * Two-state achievement: RequiredProgress is fixed at 1, any noted progress sets Progress to 1,
 * and a loaded amount of zero or less clears it.
 */
using System;

namespace Calvabex
{
    public class AchBinary : AchBase
    {
        public override int Progress { get; protected set; }
        public override int RequiredProgress { get { return 1; } protected set { } }
        public AchBinary(string code, Options options) : base(code, options) { }

        public override bool ProgressVisible { get { return false; } }

        protected override void DoNoteProgress(int amount) { Progress = 1; }
        protected override void DoLoadProgress(int amount) { Progress = (amount <= 0) ? 0 : 1; }
    }
}
