using System;
using System.IO;
using UnityEngine;

namespace Calvabex
{
    public class AchMgrMono : MonoBehaviour
    {
        public virtual AchievementManager achMgr { get; protected set; }
        /// <summary>
        /// The achievement table (CSV). A relative path is taken from the program's folder.
        /// </summary>
        public string path = "Data/Achievements.csv";

        /// <summary>
        /// Creates the manager, with progress kept in PlayerPrefs, and loads the table, which loads
        /// the default profile. Table warnings and manager errors go to the log.
        /// </summary>
        protected virtual void Awake()
        {
            achMgr = new AchievementManager();
            achMgr.OnError += error => Debug.LogWarning(error);
            achMgr.RegisterLoader(new AchPrefsLoader());
            string warnings = achMgr.LoadDefinitionsFromString(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, path)));
            if (warnings.Length > 0)
                Debug.LogWarning("Achievement table " + path + ":\n" + warnings);
        }

        /// <summary>
        /// Both calls do nothing until achMgr is set.
        /// </summary>
        public void SaveAchievements() { if (achMgr != null) achMgr.SaveAll(); }
        public void ResetAchievements() { if (achMgr != null) achMgr.ResetCurrentProfile(); }

        protected virtual void OnApplicationQuit()
        {
            SaveAchievements();
        }
    }
}
