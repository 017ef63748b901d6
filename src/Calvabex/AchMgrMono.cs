using UnityEngine;

namespace Calvabex
{
    public class AchMgrMono : MonoBehaviour
    {
        public virtual AchievementManager achMgr { get; protected set; }
        /// <summary>
        /// Both calls do nothing until achMgr is set.
        /// </summary>
        public void SaveAchievements() { if (achMgr != null) achMgr.SaveAll(); }
        public void ResetAchievements() { if (achMgr != null) achMgr.ResetCurrentProfile(); }
    }
}
