using System;
using System.Collections.Generic;

namespace Calvabex
{
    /// <summary>
    /// The reserved "nil" achievement: it takes no progress and is never complete, so a requirement
    /// on "nil" is never met and one on "!nil" always is. It has no tiers.
    /// </summary>
    public class AchNil : IAchievement
    {
        public static readonly AchNil one = new AchNil();
        protected AchNil() { }

        public string Code { get { return "nil"; } }
        public int MaxProgress { get { return 0; } }
        public bool UseProgress { get { return false; } }
        public bool Check(int progress) { return false; }
        public int Progress { get { return 0; } }
        public int RequiredProgress { get { return int.MaxValue; } }
        public bool Complete { get { return false; } }
        public List<IAchievement> Tiers { get { return null; } }

        /// <summary>
        /// Never raised, since it never completes.
        /// </summary>
        public event Action<IAchievement> OnCompleted { add { } remove { } }

        // Progress is ignored, so there is nothing to load, note or check.
        public void LoadProgress(int progress, bool takeHigher) { }
        public void NoteProgress(int amount) { }
        public void CheckCompleteness() { }
        public string CheckReferences() { return string.Empty; }
    }
}
