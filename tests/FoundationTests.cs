/*
 * Checks the UI components and the preference store by running them under the frame loop. Each
 * test adds components to fresh GameObjects and advances the engine with FrameLoop: Step runs one
 * frame, Run runs several frames, RunFor runs a span of seconds and Reset starts a new run. It
 * then reads back what the components changed. The helpers build the pieces the way a scene would,
 * so one theory can drive every Hideable kind through the same show, hide, toggle and animate
 * sequence by comparing strings. Errors the components log collect in the inherited errors list,
 * which some tests assert on.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The first commit's UI components and settings, joined as a scene would join them, under the frame loop.
public class FoundationTests : EngineTest
{
	/// <summary>
	/// Opaque primaries used as distinct, exactly comparable values for Image tints, ColorFade
	/// stops and the Revert check.
	/// </summary>
	static readonly Color red = new Color(1f, 0f, 0f, 1f), green = new Color(0f, 1f, 0f, 1f), blue = new Color(0f, 0f, 1f, 1f);



	/// <summary>
	/// Each call makes a new GameObject holding just this component; tests that need a second
	/// component on the same object add it through gameObject.
	/// </summary>
	static T Add<T>(string name = "Object") where T : Component
	{
		return new GameObject(name).AddComponent<T>();
	}

	// A PrefManager with its lists filled as the scene fills them.
	static PrefManager AddPrefManager(int volumeVersion = 2)
	{
		PrefManager prefs = Add<PrefManager>("Prefs");
		// Volume's default of 0.8 is what tests read before anything is saved, and its saveVersion
		// lets the persistence test change the version and see the stored value ignored.
		prefs.floatPrefs.Add(new FloatPref { name = "Volume", saveVersion = volumeVersion, defaultValue = 0.8f });
		prefs.intPrefs.Add(new IntPref { name = "Players", defaultValue = 4 });
		// No default is given, so the tests expect UI.Enlarge to start false.
		prefs.boolPrefs.Add(new BoolPref { name = "UI.Enlarge" });
		return prefs;
	}

	// One Hideable of the given kind on a scene object, a reader of what it changes and that reading when hidden.
	static Hideable AddHideable(string kind, out Func<string> read, out string hidden)
	{
		GameObject go = new GameObject(kind);
		RectTransform rect = (RectTransform)go.transform;
		// Each case returns the component together with a reader of the property it drives and the
		// exact string that reader gives when hidden, so the theory only compares strings.
		switch (kind)
		{
			case "HideActive":
				read = () => go.activeInHierarchy.ToString();
				hidden = "False";
				return go.AddComponent<HideActive>();
			case "HideGroup":
				HideGroup group = go.AddComponent<HideGroup>();
				// The inverted item starts hidden through hideOnStart, so while the group is shown
				// the plain item is active and the inverted one is not; hiding the group flips
				// both, giving "False/True".
				HideActive item = Add<HideActive>(), inverted = Add<HideActive>();
				inverted.hideOnStart = true;
				group.items.Add(item);
				group.inverted.Add(inverted);
				read = () => item.gameObject.activeInHierarchy + "/" + inverted.gameObject.activeInHierarchy;
				hidden = "False/True";
				return group;
			case "HideFade":
				HideFade fade = go.AddComponent<HideFade>();
				// The CanvasGroup is fetched right after HideFade is added, so this case relies on
				// HideFade bringing one; hidden means alpha 0 and neither interactable nor
				// blocking raycasts.
				CanvasGroup canvas = go.GetComponent<CanvasGroup>();
				read = () => canvas.alpha.ToString("F2") + "/" + canvas.interactable + "/" + canvas.blocksRaycasts;
				hidden = "0.00/False/False";
				return fade;
			case "HideColor":
				Image image = go.AddComponent<Image>();
				// Red is set so the shown reading differs from the black expected when hidden.
				image.color = red;
				read = () => image.color.ToString();
				hidden = Color.black.ToString();
				return go.AddComponent<HideColor>();
			case "HideColorCrossfade":
				Text text = go.AddComponent<Text>();
				// This reads the CanvasRenderer's colour rather than text.color, because the
				// renderer colour is what this variant changes.
				read = () => text.canvasRenderer.GetColor().ToString();
				hidden = Color.black.ToString();
				return go.AddComponent<HideColorCrossfade>();
			case "HideOffset":
				// Worked numbers: shown at (10,10), adding the offset (0,-50) gives the hidden
				// reading (10,-40).
				rect.anchoredPosition = new Vector2(10f, 10f);
				go.AddComponent<HideOffset>().offset = new Vector2(0f, -50f);
				read = () => rect.anchoredPosition.ToString();
				hidden = new Vector2(10f, -40f).ToString();
				return go.GetComponent<HideOffset>();
			case "HideScale":
				// The hidden scale multiplies the starting scale per axis: (2,2,1) times (0.5,0,1)
				// gives (1,0,1).
				rect.localScale = new Vector3(2f, 2f, 1f);
				go.AddComponent<HideScale>().hiddenScale = new Vector3(0.5f, 0f, 1f);
				read = () => rect.localScale.ToString();
				hidden = new Vector3(1f, 0f, 1f).ToString();
				return go.GetComponent<HideScale>();
			default:
				// With (100,80) and a shrunken size of (-1,20), x keeps 100 and y becomes 20,
				// giving (100,20).
				rect.sizeDelta = new Vector2(100f, 80f);
				// A negative component keeps that axis at its original size.
				go.AddComponent<HideSize>().shrunkenSize = new Vector2(-1f, 20f);
				read = () => rect.sizeDelta.ToString();
				hidden = new Vector2(100f, 20f).ToString();
				return go.GetComponent<HideSize>();
		}
	}

	[Theory]
	[InlineData("HideActive", false)]
	[InlineData("HideGroup", false)]
	[InlineData("HideFade", true)]
	[InlineData("HideColor", true)]
	[InlineData("HideColorCrossfade", true)]
	[InlineData("HideOffset", true)]
	[InlineData("HideScale", true)]
	[InlineData("HideSize", true)]
	public void HideableShowsHidesTogglesAndAnimates(string kind, bool tweened)
	{
		// One frame lets Start run, so shown is the visible state; it must differ from hidden or
		// the later assertions would prove nothing.
		Hideable hideable = AddHideable(kind, out Func<string> read, out string hidden);
		FrameLoop.Step();
		string shown = read();
		Assert.NotEqual(hidden, shown);

		// Hidden changes as soon as Hide is called, while the tween still runs.
		hideable.Hide();
		Assert.True(hideable.Hidden);
		// Two halves make up the full defaultTime. Midway, only tweened kinds are checked to still
		// be in between; after the second half every kind must read exactly hidden.
		FrameLoop.RunFor(hideable.defaultTime / 2);
		if (tweened)
			Assert.NotEqual(hidden, read());
		FrameLoop.RunFor(hideable.defaultTime / 2);
		Assert.Equal(hidden, read());

		// Shown again, it is back where it started once the tween time has passed.
		hideable.Show();
		FrameLoop.RunFor(hideable.defaultTime);
		Assert.Equal(shown, read());

		// Toggle is run twice from the shown state, first reaching hidden and then shown again.
		hideable.Toggle();
		FrameLoop.RunFor(hideable.defaultTime);
		Assert.Equal(hidden, read());
		hideable.Toggle();
		FrameLoop.RunFor(hideable.defaultTime);
		Assert.Equal(shown, read());

		// Animating snaps to the opposite state at once, then animates from the next frame;
		// HideActive, whose snap turns its object off, shows again at once.
		hideable.AnimateShow();
		if (kind != "HideActive")
			Assert.Equal(hidden, read());
		FrameLoop.RunFor(hideable.defaultTime);
		Assert.Equal(shown, read());
		// The snap leaves the object shown for this frame, so Hidden still reads false until the
		// hide animates.
		hideable.AnimateHide();
		Assert.False(hideable.Hidden);
		FrameLoop.RunFor(hideable.defaultTime);
		Assert.Equal(hidden, read());
	}

	[Fact]
	public void WhenHiddenFiresOnEveryShowAndHideWhileOnChangeFiresOnlyOnARealChange()
	{
		HideScale hideable = Add<HideScale>();
		WhenHidden whenHidden = hideable.gameObject.AddComponent<WhenHidden>();
		int shows = 0, hides = 0, changes = 0;
		whenHidden.OnShow.AddListener(() => shows++);
		whenHidden.OnHide.AddListener(() => hides++);
		// onChange reports each change with its hidden flag, time and ease; here it only counts
		// calls.
		hideable.onChange += (hidden, time, ease) => changes++;
		FrameLoop.Step();

		// Show on an already shown object still fires OnShow, and the second Hide still fires
		// OnHide, but onChange counts only the one real change, giving (1,2,1).
		hideable.Show();
		hideable.Hide();
		hideable.Hide();
		Assert.Equal((1, 2, 1), (shows, hides, changes));
	}

	[Fact]
	public void PrefManagerLoadsSavedValuesAtStartAndSavesOnQuitForTheNextRun()
	{
		AddPrefManager();
		FrameLoop.Step();
		// Nothing is saved yet, so Volume reads its default.
		Assert.Equal(0.8f, PrefManager.fVal("Volume"));
		PrefManager.fPref("Volume").Value = 0.25f;
		PrefManager.Get<int>("Players").Value = 6;
		PrefManager.Get<bool>("UI.Enlarge").Value = true;
		// Quitting is what writes the changed values; without it the second run would read
		// defaults.
		Application.Quit();

		// Stored values outlive Reset, as the second run reads back 0.25, 6 and true.
		FrameLoop.Reset();
		AddPrefManager();
		FrameLoop.Step();
		Assert.Equal(0.25f, PrefManager.fVal("Volume"));
		Assert.Equal(6, PrefManager.Get<int>("Players").Value);
		Assert.True(PrefManager.Get<bool>("UI.Enlarge").Value);

		// Another saveVersion makes the saved value unreachable: back to the default.
		FrameLoop.Reset();
		AddPrefManager(3);
		FrameLoop.Step();
		Assert.Equal(0.8f, PrefManager.fVal("Volume"));
	}

	[Fact]
	public void PrefWatchersAndPrefHideFollowThePrefAtStartAndOnEachChange()
	{
		// The scale (2,2,1) is remembered as the normal size, and onSize multiplies it while
		// UI.Enlarge is true.
		PrefResize resize = Add<PrefResize>();
		resize.transform.localScale = new Vector3(2f, 2f, 1f);
		resize.onSize = new Vector3(1.5f, 1.5f, 1f);
		AudioSource music = Add<AudioSource>();
		VolumeChannelWatcher channel = music.gameObject.AddComponent<VolumeChannelWatcher>();
		channel.prefName = "Volume";
		channel.channel = music;
		// The channel plays at the pref's value times this scale, and the master watcher sets
		// AudioListener.volume to the value itself.
		channel.scale = 0.5f;
		VolumeMasterWatcher master = Add<VolumeMasterWatcher>();
		master.prefName = "Volume";
		PrefHide prefHide = Add<PrefHide>();
		HideActive largeText = Add<HideActive>(), smallText = Add<HideActive>();
		prefHide.items.Add(smallText);
		prefHide.inverted.Add(largeText);
		int hides = 0;
		// onHide counts how often PrefHide actually hides; smallText is hidden while the pref is
		// true and largeText while it is false.
		prefHide.onHide += (time, ease) => hides++;
		// Made after the watchers: every Awake (PrefManager's loads the prefs) still runs before any Start.
		AddPrefManager();
		FrameLoop.Step();
		// Worked numbers: 0.8 × 0.5 = 0.4 for the channel, and 0.8 for the listener.
		Assert.Equal((0.4f, 0.8f), (music.volume, AudioListener.volume));
		Assert.Equal((true, false), (smallText.gameObject.activeInHierarchy, largeText.gameObject.activeInHierarchy));

		PrefManager.fPref("Volume").Value = 0.5f;
		// The change reaches both watchers at once, without a frame: 0.5 × 0.5 = 0.25, and 0.5.
		Assert.Equal((0.25f, 0.5f), (music.volume, AudioListener.volume));
		PrefManager.Get<bool>("UI.Enlarge").Value = true;
		// Setting the same value again must not fire a second hide, so the count stays 1.
		PrefManager.Get<bool>("UI.Enlarge").Value = true;
		Assert.Equal(1, hides);
		// (2,2,1) × (1.5,1.5,1) gives (3,3,1); setting false brings back (2,2,1).
		Assert.Equal(new Vector3(3f, 3f, 1f), resize.transform.localScale);
		Assert.Equal((false, true), (smallText.gameObject.activeInHierarchy, largeText.gameObject.activeInHierarchy));
		PrefManager.Get<bool>("UI.Enlarge").Value = false;
		Assert.Equal(new Vector3(2f, 2f, 1f), resize.transform.localScale);
		Assert.True(smallText.gameObject.activeInHierarchy);

		// A destroyed watcher no longer follows the pref.
		UnityEngine.Object.Destroy(master);
		PrefManager.fPref("Volume").Value = 1f;
		// The channel follows the change (1 × 0.5), while the listener keeps the 0.5 the destroyed
		// master last set.
		Assert.Equal((0.5f, 0.5f), (music.volume, AudioListener.volume));
	}

	[Fact]
	public void AWatcherOfAPrefOfAnotherTypeLogsAnErrorAndChangesNothing()
	{
		AddPrefManager();
		VolumeMasterWatcher master = Add<VolumeMasterWatcher>();
		master.prefName = "UI.Enlarge";
		FrameLoop.Step();
		// The logged error names the pref in quotes.
		Assert.Contains(errors, e => e.Contains("'UI.Enlarge'"));
		PrefManager.Get<bool>("UI.Enlarge").Value = true;
		// The listener keeps its starting 1 because the mistyped watcher never applies anything.
		Assert.Equal(1f, AudioListener.volume);
		Assert.Equal(4f, PrefManager.fVal("Players", 4f));
	}

	[Fact]
	public void ColorFadeCyclesThroughItsColorsAndRevertRestoresTheOriginal()
	{
		Image image = Add<Image>();
		image.color = blue;
		// No targets given: it colours the Image on its own object.
		ColorFade fade = image.gameObject.AddComponent<ColorFade>();
		// No targets are set, so the Image on the same object is the one coloured; pauseTime is
		// the hold between fades.
		fade.colors = new[] { red, green };
		fade.pauseTime = 0.5f;
		FrameLoop.Step();
		// The first frame already shows the first colour, replacing blue.
		Assert.Equal(red, image.color);
		FrameLoop.RunFor(1f);
		// After one second the colour is about halfway between red and green; the ranges absorb
		// frame-step rounding.
		Assert.InRange(image.color.g, 0.45f, 0.6f);
		Assert.InRange(image.color.r, 0.4f, 0.55f);
		// After three seconds in all, the cycle is back at red.
		FrameLoop.RunFor(2f);
		Assert.Equal(red, image.color);

		// Revert brings back the blue that was set before the fade started, visible after the next
		// frame.
		fade.Revert();
		FrameLoop.Step();
		Assert.Equal(blue, image.color);
	}

	[Fact]
	public void ColorFadeWithNothingToColourLogsAnErrorAndStaysPaused()
	{
		ColorFade fade = Add<ColorFade>();
		fade.colors = new[] { red, green };
		// Over two frames the missing target is reported once, not on every frame, and the fade
		// stays paused.
		FrameLoop.Run(2);
		Assert.True(fade.paused);
		Assert.Single(errors);
	}

	[Fact]
	public void AnimRotateSpendsRotateByAtItsSpeedThenSnaps()
	{
		AnimRotate rotate = Add<AnimRotate>();
		rotate.speed = 90f;
		rotate.snap = 90f;
		FrameLoop.Step();
		// At 90 degrees per second, 60 degrees take two thirds of a second, so after a third 30
		// degrees are turned.
		rotate.RotateBy(60f);
		FrameLoop.RunFor(1f / 3);
		Assert.Equal(30f, rotate.CurrentRotation, 2);
		// Once the 60 degrees are spent, the angle snaps to the next multiple of the 90-degree
		// snap.
		FrameLoop.RunFor(1f);
		Assert.Equal(90f, rotate.transform.localEulerAngles.z, 2);
	}

	[Fact]
	public void AnimRotateChildRotatesItsChildOnly()
	{
		AnimRotateChild rotate = Add<AnimRotateChild>();
		rotate.axis = AnimRotate.Axis.Y;
		Transform child = new GameObject("Child").transform;
		child.SetParent(rotate.transform);
		rotate.RotateBy(45f);
		FrameLoop.RunFor(1f);
		Assert.Equal(45f, child.localEulerAngles.y, 2);
		// Only the child turns, and the parent's own rotation stays zero.
		Assert.Equal(Vector3.zero, rotate.transform.localEulerAngles);
	}

	[Fact]
	public void ContinuousRotateTurnsAtItsSpeed()
	{
		ContinuousRotate spin = Add<ContinuousRotate>();
		spin.axis = ContinuousRotate.Axis.X;
		spin.degreesPerSec = 90f;
		FrameLoop.RunFor(1.5f);
		// 90 degrees per second for 1.5 seconds gives 135.
		Assert.Equal(135f, spin.CurrentRotation, 2);
	}

	[Fact]
	public void FormatNumFormatsTheScaledValueIntoItsEvent()
	{
		FormatNum format = Add<FormatNum>();
		format.template = "{0:n0}%";
		format.scale = 100f;
		string shown = null;
		format.onFormat.AddListener(text => shown = text);
		// 0.75 × 100 = 75, formatted with no decimals as "75" and followed by "%".
		format.Format(0.75f);
		Assert.Equal("75%", shown);
	}
}
