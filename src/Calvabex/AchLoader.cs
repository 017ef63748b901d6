using System;
using System.Collections.Generic;
using UnityEngine;

namespace Calvabex
{
    /// <summary>
    /// A store of profile progress. LoadData answers through one of the two callbacks, now or
    /// later. Among several loaders, the data of the highest Priority wins.
    /// </summary>
    public interface IAchLoader
    {
        int Priority { get; }
        void LoadData(IAchProfile profile, Action<IAchLoader, IAchProfile, IDictionary<string, int>> onLoaded,
            Action<IAchLoader, IAchProfile, string> onFailure);
        /// <summary>
        /// A null profile saves nothing.
        /// </summary>
        void SaveAll(IAchProfile profile, AchievementManager mgr);
        void ResetProfile(IAchProfile profile);
    }

    /// <summary>
    /// Keeps each profile's progress in PlayerPrefs, as one string under keyPrefix + the profile
    /// name, written by the AchSerializer. A profile with nothing saved loads as empty.
    /// </summary>
    public class AchPrefsLoader : IAchLoader
    {
        public string keyPrefix = "Achievements.";
        public AchSerializer serializer = new AchSerializer();
        public int Priority { get; set; }

        protected virtual string Key(IAchProfile profile) { return keyPrefix + profile.Name; }

        public virtual void LoadData(IAchProfile profile, Action<IAchLoader, IAchProfile, IDictionary<string, int>> onLoaded,
            Action<IAchLoader, IAchProfile, string> onFailure)
        {
            IDictionary<string, int> data;
            try
            {
                data = serializer.DeserializeAll(PlayerPrefs.GetString(Key(profile), string.Empty));
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                onFailure(this, profile, "Saved achievements of " + profile.Name + " are unreadable: " + e.Message);
                return;
            }
            onLoaded(this, profile, data);
        }

        public virtual void SaveAll(IAchProfile profile, AchievementManager mgr)
        {
            if (profile == null)
                return;
            PlayerPrefs.SetString(Key(profile), serializer.SerializeAll(mgr));
            PlayerPrefs.Save();
        }

        public virtual void ResetProfile(IAchProfile profile)
        {
            if (profile == null)
                return;
            PlayerPrefs.DeleteKey(Key(profile));
            PlayerPrefs.Save();
        }
    }
}
