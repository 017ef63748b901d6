/*
 * Counts progress by adding up each noted amount, optionally capped at the required total.
 */
using System;

namespace Calvabex
{
    /// <summary>
    /// Adds up every amount noted. With cap, Progress stops at RequiredProgress.
    /// </summary>
    public class AchTicker : AchBase
    {
        protected bool cap;
        public override int Progress { get; protected set; }
        public override int RequiredProgress { get; protected set; }
        public AchTicker(string code, int required, Options options, bool cap) : base(code, options)
        {
            RequiredProgress = required;
            this.cap = cap;
        }

        /// <summary>
        /// Noting goes through DoLoadProgress so the cap applies to both paths. With required 10
        /// and cap set, 8 plus 5 gives 10; without cap it gives 13.
        /// </summary>
        protected override void DoNoteProgress(int amount) { DoLoadProgress(Progress + amount); }
        protected override void DoLoadProgress(int amount) { Progress = cap ? Math.Min(amount, RequiredProgress) : amount; }
    }
}
