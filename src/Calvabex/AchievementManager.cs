/*
 * Holds every achievement by code and in table order, builds them from a CSV table, and routes
 * progress to them by code. Progress noted while definitions or a profile are loading is queued
 * and replayed in order when the load ends. A profile load resets every achievement and asks each
 * registered loader for data through callbacks. It takes values from the highest-priority loaders
 * that answer and finishes once no started loader at or above that priority is still running.
 * Derivative achievements are indexed by the codes they depend on, so a progress change rechecks
 * them. Completion events are passed on only when no load is running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Calvabex
{
    public class AchievementManager : IEnumerable<IAchievement>
    {
        protected bool loadingDefinitions;
        protected bool loadingProfile;

        /// <summary>
        /// Lookup by code; achsInOrder holds the same achievements in the order they were added,
        /// which is used for enumeration and resets.
        /// </summary>
        protected Dictionary<string, IAchievement> achs;
        protected List<IAchievement> achsInOrder;
        /// <summary>
        /// Maps a sub code to every derivative achievement that lists it, so progress on that code
        /// can recheck them.
        /// </summary>
        protected Dictionary<string, List<IDerivativeAchievement>> derivativeAchs;
        /// <summary>
        /// The value is true while that loader's current profile load is still outstanding.
        /// </summary>
        protected Dictionary<IAchLoader, bool> loaders = new Dictionary<IAchLoader, bool>();
        /// <summary>
        /// Priority of the highest loader that has delivered data in the current profile load;
        /// Int32.MinValue means none has yet.
        /// </summary>
        protected int highestPriorityLoaded = Int32.MinValue;

        /// <summary>
        /// Progress noted during a load is kept here in call order. It is replayed when the load
        /// finishes.
        /// </summary>
        protected List<KeyValuePair<string, int>> queuedProgress = new List<KeyValuePair<string, int>>();

        public AchievementManager()
        {
            loadingDefinitions = false;
            loadingProfile = false;
            achs = new Dictionary<string, IAchievement>();
            achsInOrder = new List<IAchievement>();
            derivativeAchs = new Dictionary<string, List<IDerivativeAchievement>>();
            // "nil" is a reserved code that the indexer answers with this object and that
            // AddAchievement and the table loader refuse.
            nilAch = AchNil.one;
        }

        public event Action<IAchievement> OnAchievementCompleted;
        public event Action<IAchievement> OnAchievementProgressed;
        public event Action OnDefinitionsLoaded;
        public event Action OnProfileLoaded;
        public event Action<string> OnError;

        public IAchProfile Profile { get; protected set; }

        public bool LoadInProgress { get { return loadingDefinitions || loadingProfile; } }
        /// <summary>
        /// Static, so all managers share the same default profile instance.
        /// </summary>
        protected static readonly IAchProfile guestProfile = new AchProfile("Guest");
        public virtual IAchProfile DefaultProfile { get { return guestProfile; } }

        public IAchievement nilAch { get; protected set; }

        /// <summary>
        /// Unknown codes give null instead of throwing, so callers must check the result.
        /// </summary>
        public virtual IAchievement this[string code]
        {
            get
            {
                if (code == "nil") return nilAch;
                IAchievement result;
                if (achs.TryGetValue(code, out result))
                    return result;
                else
                    return null;
            }
            protected set
            {
                if (!AddAchievement(code, value))
                    throw new ArgumentException("Achievement code already exists: " + code);
            }
        }
        /// <summary>
        /// The first registration of a code wins; "nil" and duplicates are refused without changing
        /// any state.
        /// </summary>
        protected virtual bool AddAchievement(string code, IAchievement ach)
        {
            if (code == "nil" || achs.ContainsKey(code))
                return false;
            achs[code] = ach;
            achsInOrder.Add(ach);
            return true;
        }

        public int Count { get { return achsInOrder.Count; } }

        /// <summary>
        /// Loaders, queued progress and event handlers are kept; only achievements and the
        /// derivative index are dropped.
        /// </summary>
        public virtual void Clear()
        {
            achs.Clear();
            achsInOrder.Clear();
            derivativeAchs.Clear();
        }
        public virtual void NoteProgress(string achCode, int amount = 1)
        {
            // While loading, progress is held so it is not wiped by the reset that starts a
            // profile load or overwritten by loaded values.
            if (LoadInProgress)
                queuedProgress.Add(new KeyValuePair<string, int>(achCode, amount));
            else
                DoNoteProgress(achCode, amount);
        }
        protected virtual void ApplyQueuedProgress()
        {
            // Replays in the order the calls were made, then empties the queue.
            foreach (var progress in queuedProgress)
            {
                DoNoteProgress(progress.Key, progress.Value);
            }
            queuedProgress.Clear();
        }
        /// <summary>
        /// Events fire only if Progress actually changed, so progress that the achievement ignores,
        /// for example while it is unavailable, also leaves its derivatives unchecked.
        /// </summary>
        protected virtual void DoNoteProgress(string achCode, int amount = 1)
        {
            var ach = this[achCode];
            if (ach != null)
            {
                int before = ach.Progress;
                ach.NoteProgress(amount);
                if (before != ach.Progress)
                {
                    if (OnAchievementProgressed != null)
                        OnAchievementProgressed(ach);

                    List<IDerivativeAchievement> derivatives = null;
                    // Each derivative that lists this code is rechecked, and a progress event is
                    // raised for it even if its own state did not change.
                    if (derivativeAchs.TryGetValue(ach.Code, out derivatives))
                    {
                        foreach (var derivative in derivatives)
                        {
                            derivative.CheckCompleteness();
                            if (OnAchievementProgressed != null)
                                OnAchievementProgressed(derivative);
                        }
                    }
                }
            }
            else
            {
                // An unknown code is reported through OnError rather than thrown.
                if (OnError != null)
                    OnError("Unrecognized achievement code: " + achCode);
            }
        }
        // One time event.
        protected virtual void UponCompletion(IAchievement ach)
        {
            // Subscribed to each achievement's OnCompleted. Completions caused by loading are
            // silent, and because OnCompleted fires only on a change, they are never announced
            // later either.
            if (!LoadInProgress && OnAchievementCompleted != null)
                OnAchievementCompleted(ach);
        }

        // Reverse or forward order through enumeration.
        public virtual IEnumerable<IAchievement> AchievementsInReverseOrder()
        {
            for (int i = achsInOrder.Count - 1; i >= 0; i--)
                yield return achsInOrder[i];
        }
        public virtual IEnumerator<IAchievement> GetEnumerator() { return achsInOrder.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        // Load definitions.
        public virtual string LoadDefinitionsFromString(string dataString)
        {
            // Splitting on both "\r" and "\n" and dropping empty entries means "\r\n" endings add
            // no blank rows.
            var lines = dataString.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            return LoadDefinitionsFromLines(lines);
        }
        /// <summary>
        /// Returns all warnings joined together; an empty string means the table loaded without
        /// problems. Clear runs first, so each call replaces every previous definition.
        /// </summary>
        public virtual string LoadDefinitionsFromLines(string[] lines)
        {
            var sb = new StringBuilder();
            try
            {
                loadingDefinitions = true;
                Clear();

                // row indexes the non-empty lines, so a reported row number skips any blank lines in
                // the file.
                for (int row = 1; row < lines.Length; row++) // Start at 1. Line 0 is always columns header.
                {
                    // Values are collected in the order they appear; GetCol later picks them by
                    // position.
                    var columns = new List<string>();

                    Regex CSVParser;
                    try
                    {
                        // Built inside the try so that an ArgumentException from the pattern or
                        // the match is reported for this row and the row is skipped. As an
                        // example, the line a,"b ""x""",c yields a, b "x" and c as its first three
                        // values.
                        CSVParser = new Regex(@"
                                # Parse CSV line. Capture next value in named group: 'val'
                                \s*                      # Ignore leading whitespace.
                                (?:                      # Group of value alternatives.
                                  ""                     # Either a double quoted string,
                                  (?<val>                # Capture contents between quotes.
                                    [^""]*("""" [^""]*)*  # Zero or more non-quotes, allowing 
                                  )                      # doubled "" quotes within string.
                                  ""\s*                  # Ignore whitespace following quote.
                                |  (?<val>[^,]*)         # Or... zero or more non-commas.
                                )                        # End value alternatives group.
                                (?:,|$)                  # Match end is comma or EOS",
                                RegexOptions.Multiline | RegexOptions.IgnorePatternWhitespace);
                        for (Match CSVRow = CSVParser.Match(lines[row]); CSVRow.Success; CSVRow = CSVRow.NextMatch())
                        {
                            // Doubled double quotes and doubled single quotes are collapsed in
                            // every value, whether or not it was quoted.
                            columns.Add(CSVRow.Groups["val"].Value.Replace(@"""""", @"""").Replace("''", "'"));
                        }
                    }
                    catch (ArgumentException e)
                    {
                        sb.Append("Row ");
                        sb.Append(row);
                        sb.Append(" CSV error: ");
                        sb.Append(e.Message);
                        sb.Append("\n");
                        continue;
                    }

                    // GetCol indexes by Columns position. Columns a row leaves out read as empty.
                    var code = GetCol(columns, Columns.Code);
                    // A row without a code cannot be looked up, so it is skipped with a warning.
                    if (code == string.Empty)
                    {
                        sb.Append("Skipped empty code on line ");
                        sb.Append(row);
                        sb.Append("\n");
                        continue;
                    }
                    if (code == "nil")
                    {
                        sb.Append("Skipped 'nil' code on line ");
                        sb.Append(row);
                        sb.Append("\n");
                        continue;
                    }

                    var achOpts = new AchBase.Options(this);

                    // TryParse leaves 0 when the column is blank or not a number; Required at 572
                    // behaves the same way.
                    int.TryParse(GetCol(columns, Columns.Value), out achOpts.value);

                    AchDesc desc;
                    desc.name = GetCol(columns, Columns.Name);
                    desc.body = GetCol(columns, Columns.Text);
                    desc.pic = GetCol(columns, Columns.Picture);
                    // The available description is stored only when IsEmpty reports false, leaving
                    // availDesc null so the generic placeholder is used.
                    if (!desc.IsEmpty()) achOpts.availDesc = desc;

                    // AchDesc is a struct, so the value already stored in availDesc is a copy and
                    // is not changed when desc is cleared and reused. Any completed field left
                    // blank takes the available one: with Name "Win" and only CompText "Done", the
                    // completed description is named "Win" with body "Done".
                    desc.Clear();
                    desc.name = GetCol(columns, Columns.CompName);
                    desc.body = GetCol(columns, Columns.CompText);
                    desc.pic = GetCol(columns, Columns.CompPic);
                    if (!desc.IsEmpty())
                    {
                        if (achOpts.availDesc != null)
                        {
                            if (string.IsNullOrEmpty(desc.name)) desc.name = achOpts.availDesc.Value.name;
                            if (string.IsNullOrEmpty(desc.body)) desc.body = achOpts.availDesc.Value.body;
                            if (string.IsNullOrEmpty(desc.pic)) desc.pic = achOpts.availDesc.Value.pic;
                        }

                        achOpts.compDesc = desc;
                    }

                    // Locked columns are filled in from the available description in the same way.
                    desc.Clear();
                    desc.name = GetCol(columns, Columns.LockedName);
                    desc.body = GetCol(columns, Columns.LockedText);
                    desc.pic = GetCol(columns, Columns.LockedPic);
                    if (!desc.IsEmpty())
                    {
                        if (achOpts.availDesc != null)
                        {
                            if (string.IsNullOrEmpty(desc.name)) desc.name = achOpts.availDesc.Value.name;
                            if (string.IsNullOrEmpty(desc.body)) desc.body = achOpts.availDesc.Value.body;
                            if (string.IsNullOrEmpty(desc.pic)) desc.pic = achOpts.availDesc.Value.pic;
                        }

                        achOpts.unavailDesc = desc;
                    }

                    // Semicolon list where a leading "!" means the code must not be complete: "a;
                    // !b" adds a to visibleReq and b to visibleNeg. Blank entries are skipped.
                    string[] reqs = GetCol(columns, Columns.HiddenUnless).Split(';');
                    foreach (var reqdAch in reqs)
                    {
                        string trimmed = reqdAch.Trim();
                        if (trimmed.Length < 1) continue;
                        if (trimmed[0] == '!') achOpts.visibleNeg.Add(trimmed.Substring(1));
                        else achOpts.visibleReq.Add(trimmed);
                    }
                    // The LockedUnless column feeds the availability lists with the same syntax.
                    reqs = GetCol(columns, Columns.LockedUnless).Split(';');
                    foreach (var reqdAch in reqs)
                    {
                        string trimmed = reqdAch.Trim();
                        if (trimmed.Length < 1) continue;
                        if (trimmed[0] == '!') achOpts.availableNeg.Add(trimmed.Substring(1));
                        else achOpts.availableReq.Add(trimmed);
                    }

                    int req;
                    int.TryParse(GetCol(columns, Columns.Required), out req);
                    // Its meaning depends on the type: "cap" for ticker and high, a semicolon list
                    // of codes for collection, the base code for tier.
                    string special = GetCol(columns, Columns.Special);

                    string type = GetCol(columns, Columns.Type);
                    IAchievement ach = null;
                    if (type != null)
                        switch (type)
                        {
                            case "binary":
                                ach = new AchBinary(code, achOpts);
                                break;
                            case "ticker":
                                ach = new AchTicker(code, req, achOpts, special == "cap");
                                break;
                            case "high":
                                ach = new AchHigh(code, req, achOpts, special == "cap");
                                break;
                            case "collection":
                                var set = new List<string>();
                                // Each code in the list is trimmed, and every entry is passed on
                                // to the collection.
                                foreach (var setCode in special.Split(';'))
                                {
                                    set.Add(setCode.Trim());
                                }
                                ach = new AchCollection(code, req, set, achOpts);
                                break;
                            case "tier":
                                // The base is looked up among achievements already added, so it
                                // must come on an earlier row.
                                var tieredAch = this[special]; // Requires predefinition.
                                if (tieredAch == null)
                                {
                                    sb.Append("Row ");
                                    sb.Append(row);
                                    sb.Append(" has invalid base code: ");
                                    sb.Append(special);
                                    sb.Append(" (note base must be listed before tiers in data file)\n");
                                }
                                else
                                {
                                    // A base whose Tiers is null does not accept tiers, so the row
                                    // is reported and nothing is created.
                                    if (tieredAch.Tiers == null)
                                    {
                                        sb.Append("Row ");
                                        sb.Append(row);
                                        sb.Append(" base code cannot accept tiers: ");
                                        sb.Append(special);
                                        sb.Append("\n");
                                    }
                                    else
                                    {
                                        ach = new AchTier(code, tieredAch, req, achOpts);
                                        // Tiers are kept in table order. CheckReferences requires
                                        // their RequiredProgress to rise strictly in that order. A
                                        // tier whose code is already used is not added.
                                        if (!achs.ContainsKey(code)) tieredAch.Tiers.Add(ach);
                                    }
                                }
                                break;

                            default:
                                sb.Append("Row ");
                                sb.Append(row);
                                sb.Append(" uses unrecognized achievement type: ");
                                sb.Append(type);
                                sb.Append("\n");
                                break;
                        }

                    // ach stays null for rows that failed above, and those rows add nothing.
                    if (ach != null)
                    {
                        // A duplicate code is reported, and the earlier definition is kept.
                        if (AddAchievement(code, ach))
                        {
                            // Subscribed only after a successful add, so rejected duplicates never
                            // raise completion events.
                            ach.OnCompleted += UponCompletion;
                            var derivative = ach as IDerivativeAchievement;
                            if (derivative != null)
                            {
                                // Sub codes are indexed whether or not they are defined yet;
                                // CheckReferences is where bad references get reported.
                                foreach (var subCode in derivative.SubCodes)
                                {
                                    List<IDerivativeAchievement> dependents = null;
                                    if (derivativeAchs.TryGetValue(subCode, out dependents))
                                    {
                                        // Code previously seen. Add to list.
                                        dependents.Add(derivative);
                                    }
                                    else
                                    {
                                        // New code not previously seen. Start a new list.
                                        derivativeAchs.Add(subCode, new List<IDerivativeAchievement>(derivative.Yield()));
                                    }
                                }
                            }
                        }
                        else
                        {
                            sb.Append("Row ");
                            sb.Append(row);
                            sb.Append(" uses a code that was already used: ");
                            sb.Append(code);
                            sb.Append("\n");
                        }
                    }
                }

                // Cross-check that achievement references link to valid achievements.
                foreach (IAchievement achievement in this)
                    sb.Append(achievement.CheckReferences());
            }
            finally
            {
                // Runs even if a row throws, so later NoteProgress calls are not queued forever.
                loadingDefinitions = false;
            }

            // Raised after the loading flag is cleared but before the profile is reloaded.
            if (OnDefinitionsLoaded != null) OnDefinitionsLoaded();

            // Reload profile data, if any. Queued progress is replayed once that load finishes, or
            // here when there is none, so the reset it begins with doesn't wipe it.
            if (!LoadProfile(DefaultProfile)) ApplyQueuedProgress();

            // Returns warnings even when rows were skipped; loading does not stop at the first bad
            // row.
            return sb.ToString();
        }
        /// <summary>
        /// Ordinals must match the CSV column order, since GetCol reads by position: Type is column
        /// 3 and LockedUnless is column 15. Reordering these members changes which column each
        /// field comes from.
        /// </summary>
        enum Columns
        {
            Code,
            Name,
            Value,
            Type,
            Required,
            Special,
            Picture,
            Text,
            CompName,
            CompPic,
            CompText,
            LockedName,
            LockedPic,
            LockedText,
            HiddenUnless,
            LockedUnless
        }
        private static string GetCol(string[] columns, Columns col) { return columns[(int)col]; }
        /// <summary>
        /// A row that stops early reads as empty for its missing columns instead of throwing.
        /// </summary>
        private static string GetCol(IList<string> columns, Columns col) { return (int)col < columns.Count ? columns[(int)col] : string.Empty; }

        // Progress feed setup.
        public virtual void RegisterLoader(IAchLoader loader)
        {
            // Registering the same loader again keeps one entry and marks it as not loading.
            loaders[loader] = false;
        }

        // Profile load initiation.
        public virtual bool LoadProfile(IAchProfile profile)
        {
            if (Count <= 0)
                return false;

            if (loaders.Count <= 0)
                return false;

            // Setting the flag before the resets and callbacks queues any progress noted meanwhile
            // and silences completion events.
            loadingProfile = true;
            Profile = profile;
            highestPriorityLoaded = Int32.MinValue;

            // Start fresh.
            foreach (var ach in achsInOrder)
                ach.Reset();

            // Flag all loaders as started.
            var loadersCopy = loaders.Keys.ToList(); // Copy, since the loader flags are changed while iterating.
            // All loaders are marked as running before any LoadData call, so a loader that calls
            // back at once cannot finish the load while others have not started.
            foreach (var loader in loadersCopy)
                loaders[loader] = true;

            // Begin loading progress.
            foreach (var loader in loadersCopy)
                loader.LoadData(profile, UponProfileDataLoaded, UponProfileLoadFailure);

            // Returns true even if every loader has already answered and the load has already
            // finished.
            return true;
        }

        // Loader async returns.
        protected virtual void UponProfileDataLoaded(IAchLoader loader, IAchProfile profile, IDictionary<string, int> data)
        {
            // Callbacks that arrive outside a load, or for another profile, or from an unknown
            // loader, are ignored.
            if (!loadingProfile)
                return;
            if (Profile == profile && loaders.ContainsKey(loader))
            {
                loaders[loader] = false;
                // Lower-priority data that arrives after higher-priority data is dropped. With A
                // at priority 1 and B at 2: if B answers first, A's data is ignored; if A answers
                // first, B then overwrites each code it lists. Two loaders of equal priority keep
                // the higher value per code.
                if (loader.Priority >= highestPriorityLoaded)
                {
                    bool takeHigher = loader.Priority == highestPriorityLoaded;
                    highestPriorityLoaded = loader.Priority;
                    foreach (var progress in data)
                    {
                        // Codes in the data that the table does not define are skipped silently.
                        var ach = this[progress.Key];
                        if (ach != null)
                        {
                            ach.LoadProgress(progress.Value, takeHigher);
                        }
                    }
                }

                CheckIfProfileLoadComplete();
            }
        }
        protected virtual void UponProfileLoadFailure(IAchLoader loader, IAchProfile profile, string error)
        {
            if (!loadingProfile)
                return;
            if (Profile == profile && loaders.ContainsKey(loader))
            {
                // The load is checked for completion before the error is reported, so
                // OnProfileLoaded can fire before OnError.
                loaders[loader] = false;
                CheckIfProfileLoadComplete();
                if (OnError != null && string.IsNullOrEmpty(error) == false)
                    OnError(error);
            }
        }
        /// <summary>
        /// Returns false while it is still waiting. Running loaders below the highest priority seen
        /// do not block the finish, and data they send later is dropped because loadingProfile is
        /// then false. Before any data arrives, every running loader blocks.
        /// </summary>
        protected virtual bool CheckIfProfileLoadComplete()
        {
            // Wait for loaders that are still running at the highest priority seen.
            foreach (var pair in loaders)
                if (pair.Value && pair.Key.Priority >= highestPriorityLoaded)
                    return false;

            // Loaded progress may complete derivative achievements.
            foreach (var ach in achsInOrder)
            {
                var derivative = ach as IDerivativeAchievement;
                if (derivative != null)
                    derivative.CheckCompleteness();
            }

            // Cleared only after the derivative pass, so completions caused by loaded data stay
            // silent. Progress noted during the load is applied after it.
            loadingProfile = false;
            // Replayed after the flag is cleared, so progress noted during the load lands on the
            // loaded values and raises events normally.
            ApplyQueuedProgress();
            if (OnProfileLoaded != null) OnProfileLoaded();
            return true;
        }


        /// <summary>
        /// Every loader is asked to save the current profile from this manager's state.
        /// </summary>
        public virtual void SaveAll()
        {
            foreach (var loader in loaders.Keys)
            {
                loader.SaveAll(Profile, this);
            }
        }
        /// <summary>
        /// In-memory progress is reset only when the profile is the current one; every loader's
        /// stored data for that profile is reset either way.
        /// </summary>
        public virtual void ResetProfile(IAchProfile profile)
        {
            if (profile == Profile)
            {
                foreach (var ach in achsInOrder)
                    ach.Reset();
            }
            foreach (var loader in loaders.Keys)
                loader.ResetProfile(profile);
        }
        public virtual void ResetCurrentProfile() { ResetProfile(Profile); }
    }
}
