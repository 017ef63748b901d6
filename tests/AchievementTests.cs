/*
 * Checks the achievement system from end to end: the shipped definition table, how noted progress
 * moves tickers, highs, tiers and collections, the show and lock requirements, and saving and
 * restoring progress through PlayerPrefs. Tests that need the game's own table start an AchMgrMono
 * in a scene with StartAchievements, which runs one frame and then records the manager's
 * completion and progress events into the two lists. Tests of single rules build a bare
 * AchievementManager and feed it a small table through Load. Persistence tests save through the
 * mono, call FrameLoop.Reset and start a new mono, which reads the save back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calvabex;
using UnityEngine;
using Xunit;

// The achievement table and AchMgrMono as the scene starts it; progress is kept in PlayerPrefs under a temp folder.
public class AchievementTests : EngineTest
{
    /// <summary>
    /// Codes in the order the manager's events fired, one entry per event, so repeated events show
    /// up as duplicates.
    /// </summary>
    readonly List<string> completed = new List<string>();
    readonly List<string> progressed = new List<string>();

    // A new AchMgrMono in the scene, after its first frame; its manager's events are recorded.
    AchievementManager StartAchievements(string path = null)
    {
        var mono = new GameObject("Achievements").AddComponent<AchMgrMono>();
        if (path != null) mono.path = path;
        // achMgr is read only after this step, and the handlers are attached then, so nothing
        // raised during that first frame's load is recorded.
        FrameLoop.Step();
        mono.achMgr.OnAchievementCompleted += a => completed.Add(a.Code);
        mono.achMgr.OnAchievementProgressed += a => progressed.Add(a.Code);
        return mono.achMgr;
    }

    /// <summary>
    /// Indexing with 0 throws when no AchMgrMono is active, so call this only while a started one
    /// is alive.
    /// </summary>
    static AchMgrMono Mono() { return UnityEngine.Object.FindObjectsOfType<AchMgrMono>()[0]; }

    // A manager with no loaders, its table given row by row; returns the load's warnings.
    static string Load(AchievementManager mgr, params string[] rows)
    {
        // Row 1 in the warnings is the first row after this header, and a row may stop short of
        // the last columns, as the short row in BadRowsAreReportedAndTheGoodRowsKept shows.
        return mgr.LoadDefinitionsFromString("Code,Name,Value,Type,Required,Special,Picture,Text,CompName,CompPic,CompText,"
            + "LockedName,LockedPic,LockedText,HiddenUnless,LockedUnless\n" + string.Join("\n", rows));
    }

    [Fact]
    public void ShippedTableLoadsEveryCodeTheGameNotesWithoutWarnings()
    {
        var mgr = StartAchievements();

        Assert.Empty(warnings);
        Assert.Equal("Guest", mgr.Profile.Name);
        var noted = ("fobla foste fpuri fimpr fharm fprep fdupl fconc fdeco fexca fperm ftran points fdivi turnscore turn1 "
            + "fast15_5 fast20_6 fast20_7 fcont fprest fpres fcaff fconj fevoc fspec olgames rush criscore crisis p1 p2 p3 p4 p5 p6 p7").Split(' ');
        Assert.All(noted, code => Assert.NotNull(mgr[code]));
        Assert.Contains(mgr, a => a is AchTier);
        Assert.Contains(mgr, a => a is AchCollection);
    }

    [Fact]
    public void BadRowsAreReportedAndTheGoodRowsKept()
    {
        var mgr = new AchievementManager();
        // The second a is refused and the first is kept. Early is a tier whose base late comes
        // later in the table, so early is refused although late itself loads. Set keeps its place
        // despite the unknown ghost, and short, with only five columns, also loads.
        string result = Load(mgr, "a,A,10,binary,1,,,,,,,,,,,", "odd,Odd,10,bogus,1,,,,,,,,,,,",
            "a,Again,10,ticker,5,,,,,,,,,,,", "early,Early,10,tier,9,late,,,,,,,,,,", "late,Late,10,ticker,3,,,,,,,,,,,",
            "set,Set,10,collection,2,a;ghost,,,,,,,,,,", "short,Short,10,binary,1");

        Assert.Contains("Row 2 uses unrecognized achievement type: bogus", result);
        Assert.Contains("Row 3 uses a code that was already used: a", result);
        Assert.Contains("Row 4 has invalid base code: late", result);
        Assert.Contains("set has bad ref: ghost", result);
        Assert.Equal(new[] { "a", "late", "set", "short" }, mgr.Select(a => a.Code));
        Assert.IsType<AchBinary>(mgr["a"]);
    }

    [Fact]
    public void NotingProgressRaisesProgressAndCompletesOnce()
    {
        var mgr = StartAchievements();

        mgr.NoteProgress("fobla", 2);
        Assert.Equal(new[] { "fobla" }, progressed);
        Assert.Empty(completed);

        mgr.NoteProgress("fobla", 3);
        mgr.NoteProgress("fobla", 1);
        mgr.NoteProgress("fobla", 4);

        // Progress ends at 4, the largest note rather than the sum of 10, and the four notes give
        // three progress events and a single completion.
        Assert.Equal(4, mgr["fobla"].Progress);
        Assert.Equal(new[] { "fobla", "fobla", "fobla" }, progressed);
        Assert.Equal(new[] { "fobla" }, completed);
    }

    [Fact]
    public void TickersAddUpHighsKeepTheBestAndCapStopsAtTheRequiredAmount()
    {
        var mgr = new AchievementManager();
        // The sixth column, Special, holds cap. Noting 2, 5 and 1 on each gives these results:
        // count sums to 8, capped stops at its required 3, best keeps its highest note of 5, and
        // cappedbest stops at 4.
        Load(mgr, "count,Count,0,ticker,3,,,,,,,,,,,", "capped,Capped,0,ticker,3,cap,,,,,,,,,,",
            "best,Best,0,high,4,,,,,,,,,,,", "cappedbest,Capped best,0,high,4,cap,,,,,,,,,,");

        foreach (int amount in new[] { 2, 5, 1 })
            foreach (var ach in mgr)
                mgr.NoteProgress(ach.Code, amount);

        Assert.Equal(new[] { 8, 3, 5, 4 }, mgr.Select(a => a.Progress));
        Assert.All(mgr, a => Assert.True(a.Complete));
    }

    [Fact]
    public void TiersAndCollectionCompleteFromTheirSources()
    {
        var mgr = StartAchievements();

        // Noting 450 and then 150 brings points to 600, and the points2 tier reads that same
        // total. pall counts the seven completed p achievements, so each completion is followed by
        // the tier or collection it feeds once that one reaches its amount.
        mgr.NoteProgress("points", 450);
        mgr.NoteProgress("points", 150);
        for (int players = 1; players <= 7; players++)
            mgr.NoteProgress("p" + players, 1);

        Assert.Equal(600, mgr["points2"].Progress);
        Assert.False(mgr["points3"].Complete);
        Assert.Equal(7, mgr["pall"].Progress);
        Assert.Equal(new[] { "points", "points2", "p1", "p2", "p3", "p4", "p5", "p6", "p7", "pall" }, completed);
    }

    [Fact]
    public void RequirementsChangeVisibilityAndAvailability()
    {
        var mgr = new AchievementManager();
        // The last two columns are HiddenUnless and LockedUnless. Vault shows only once key is
        // complete and, through the !, locks once door is complete. Only the note before door
        // counts, so vault stops at 1 of 2.
        Load(mgr, "key,Key,0,binary,1,,,,,,,,,,,", "door,Door,0,binary,1,,,,,,,,,,,", "vault,Vault,0,ticker,2,,,,,,,,,,key,!door");
        var vault = (AchBase)mgr["vault"];

        Assert.False(vault.Visible);
        mgr.NoteProgress("key");
        Assert.True(vault.Visible);

        mgr.NoteProgress("vault");
        mgr.NoteProgress("door");
        mgr.NoteProgress("vault");
        Assert.False(vault.Available);
        Assert.Equal(1, vault.Progress);
    }

    [Fact]
    public void SavedProgressIsRestoredWithoutAnnouncingCompletions()
    {
        var mgr = StartAchievements();
        mgr.NoteProgress("points", 120);
        mgr.NoteProgress("p3", 1);
        Mono().SaveAchievements();
        FrameLoop.Reset();
        // The lists outlive the restart and the new manager's handlers append to them, so
        // completed is emptied to hold only what the restored profile raises.
        completed.Clear();

        mgr = StartAchievements();
        // The default profile is loaded again on the started manager, and p3, already complete, is
        // noted again; neither may announce anything. pall at 1 shows the restored p3 is counted
        // once.
        mgr.LoadProfile(mgr.DefaultProfile);
        mgr.NoteProgress("p3", 1);

        Assert.Equal(120, mgr["points"].Progress);
        Assert.True(mgr["points"].Complete);
        Assert.True(mgr["p3"].Complete);
        Assert.Equal(1, mgr["pall"].Progress);
        Assert.Empty(completed);
    }

    // A loader that answers only when told to.
    class LaterLoader : AchPrefsLoader
    {
        public Action answer;
        public override void LoadData(IAchProfile profile, Action<IAchLoader, IAchProfile, IDictionary<string, int>> onLoaded,
            Action<IAchLoader, IAchProfile, string> onFailure)
        {
            // The base call is kept for later instead of being made, so the manager's load stays
            // pending until the test calls answer.
            answer = () => base.LoadData(profile, onLoaded, onFailure);
        }
    }

    [Fact]
    public void ProgressNotedWhileTheProfileLoadsIsAppliedWhenItHasLoaded()
    {
        var mgr = new AchievementManager();
        var loader = new LaterLoader();
        mgr.RegisterLoader(loader);
        Load(mgr, "a,A,0,ticker,3,,,,,,,,,,,");

        // The loader is registered before the table. Progress noted while its answer is pending is
        // held, then applied once answer runs, giving 2.
        mgr.NoteProgress("a", 2);
        Assert.True(mgr.LoadInProgress);
        loader.answer();
        Assert.Equal(2, mgr["a"].Progress);
    }

    [Fact]
    public void UnreadableSavedProgressIsReportedAndTheProfileStillLoads()
    {
        // This is written before the scene starts so that the first frame's load reads it; lots is
        // not a number.
        PlayerPrefs.SetString("Achievements.Guest", "points:lots");

        var mgr = StartAchievements();

        Assert.Contains(warnings, w => w.Contains("Saved achievements of Guest are unreadable"));
        // The bad save gives a warning, the load still finishes, and points starts from 0.
        Assert.False(mgr.LoadInProgress);
        Assert.Equal(0, mgr["points"].Progress);
    }

    [Fact]
    public void ResetAchievementsClearsProgressAndTheSave()
    {
        var mgr = StartAchievements();
        mgr.NoteProgress("rush", 1);
        Mono().SaveAchievements();

        // ResetAchievements clears progress at once; the restart below shows that the saved rush
        // is gone too.
        Mono().ResetAchievements();
        Assert.False(mgr["rush"].Complete);
        FrameLoop.Reset();

        mgr = StartAchievements();
        Assert.Equal(0, mgr["rush"].Progress);
    }
}
