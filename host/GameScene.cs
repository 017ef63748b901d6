/*
 * Builds in code every object that the GameView and its helpers look for. It fills each GameView
 * field with a new component and records every object it creates in a case-insensitive name table,
 * which the typed command lines use. Build creates the instance and runs BuildObjects once, and
 * nothing is rebuilt or removed afterwards. Find looks a name up in that table first and only then
 * searches active objects, so HostShell can reach both these objects and any the game makes
 * itself. An object that belongs under a parent is made after that parent, because Make takes the
 * parent's transform when it creates the object.
 */
using Calvabex;
using Calvabex.Custom;
using Calvabex.GemRush;
using Calvabex.GemRush.Graphics;
using Calvabex.Networking;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// What the game's scene holds, created and wired as the scene would: the GameView with every
    /// field set, the prefs, the achievement manager, the network client, the tutorial and the
    /// panels. Each object is named after the GameView field it fills, and typed lines reach it by
    /// that name. Nothing runs until the frame loop steps.
    /// </summary>
    public class GameScene
    {
        /// <summary>
        /// These handles are set by BuildObjects, so they stay null until Build returns; HostShell
        /// reads networkManager from here every frame it steps.
        /// </summary>
        public GameView gameView;
        public AchMgrMono achievements;
        public NetworkManager networkManager;
        public Tutorial tutorial;

        /// <summary>
        /// Names are compared ignoring case, so "GAMEVIEW" finds gameView. A second Make with a
        /// name already in use replaces the entry, and the earlier object can then only be reached
        /// through the active-object search.
        /// </summary>
        readonly Dictionary<string, GameObject> named = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// This is the way to get a populated scene: a bare constructor leaves the table empty and
        /// the fields null. A null address becomes an empty string further down.
        /// </summary>
        public static GameScene Build(string serverAddress = "")
        {
            var scene = new GameScene();
            scene.BuildObjects(serverAddress);
            return scene;
        }

        /// <summary>
        /// Components of the object of that name: a scene object first, else any live object.
        /// </summary>
        public List<Component> Find(string name)
        {
            GameObject go;
            // The fallback compares names exactly, unlike the table, and FindObjectsOfType skips
            // inactive objects, so an inactive object not made here cannot be found.
            if (!named.TryGetValue(name, out go))
            {
                go = UnityEngine.Object.FindObjectsOfType<Transform>()
                    .Select(t => t.gameObject).FirstOrDefault(g => g.name == name);
            }
            if (go == null)
            {
                // An unknown name gives an empty list rather than null, and HostShell treats that
                // list as meaning there is no such object.
                return new List<Component>();
            }
            // Passing true includes components on inactive objects, and the filter drops those on
            // children, which leaves only the named object's own components, its Transform among
            // them.
            return go.GetComponentsInChildren<Component>(true).Where(c => c.gameObject == go).ToList();
        }

        T Make<T>(string name, Transform parent = null) where T : Component
        {
            var go = new GameObject(name);
            if (parent != null)
            {
                go.transform.SetParent(parent);
            }
            // The object is registered under its name before the component is added. The parent
            // must already exist, and that fixes the build order below.
            named[name] = go;
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Returns the GameObject rather than the Text because the GameView fields it fills are
        /// typed GameObject.
        /// </summary>
        GameObject Label(string name, string text, Transform parent)
        {
            var label = Make<Text>(name, parent);
            label.text = text;
            return label.gameObject;
        }

        void BuildObjects(string serverAddress)
        {
            // Prefs come first, and all three lists are set; intPrefs is given an empty list
            // rather than left null.
            var prefManager = Make<PrefManager>("prefManager");
            prefManager.floatPrefs = new List<FloatPref> { new FloatPref { name = "ReplayInterval", defaultValue = 0.3f } };
            prefManager.intPrefs = new List<IntPref>();
            prefManager.boolPrefs = new List<BoolPref> { new BoolPref { name = "UI.Enlarge" } };

            achievements = Make<AchMgrMono>("achievements");

            var titleScreen = Make<TitleScreen>("titleScreen");

            // uiOverlay is the parent of most of the UI below, so it has to exist before any of
            // it.
            var canvas = Make<HideActive>("uiOverlay");
            var v = Make<GameView>("gameView");
            gameView = v;
            v.uiOverlay = canvas;
            v.mapView = Make<MapView>("mapView");
            v.playerList = Make<PlayerList>("playerList", canvas.transform);
            // playerListExpand is made as a child of playerList, and its transform is handed back
            // to playerList.expanded, so playerList must be made first.
            v.playerListExpand = Make<HideActive>("playerListExpand", v.playerList.transform);
            v.playerList.expanded = v.playerListExpand.transform;
            v.contextInstruction = Make<ContextInstruction>("contextInstruction", canvas.transform);
            v.errorMessage = Make<ErrorMessage>("errorMessage", canvas.transform);

            v.actionButtonGroup = Label("actionButtonGroup", "Actions: UseRoom, DefaultAction, BeginUseSkill", canvas.transform);
            v.burnButton = Label("burnButton", "Burn: BurnConsideredCards", canvas.transform);
            v.burnArea = Label("burnArea", "Burn area", canvas.transform);
            v.viewpointSwitchButton = Label("viewpointSwitchButton", "Next player: switchViewpointPanel Begin", canvas.transform);
            v.demoOverlay = Label("demoOverlay", "Demo: bots at play", canvas.transform);
            // Hidden until GameView shows them for a game.
            v.actionButtonGroup.SetActive(false);
            v.burnButton.SetActive(false);
            v.burnArea.SetActive(false);
            v.demoOverlay.SetActive(false);
            // skillUseText sits under the indicator, so it is active, and listed by
            // HostShell.Visible, only while the indicator is.
            v.skillUseIndicator = Make<HideActive>("skillUseIndicator", canvas.transform);
            Label("skillUseText", "Using skill: pick a card", v.skillUseIndicator.transform);

            v.gameClock = Make<Clock>("gameClock", canvas.transform);
            // This is a second component on the clock's own object, not a new object, so it gets
            // no entry of its own in the name table.
            v.gameClockHideable = v.gameClock.gameObject.AddComponent<HideActive>();

            v.constructionPanel = Make<ConstructionPanel>("constructionPanel", canvas.transform);
            v.revealedCardsPanel = Make<RevealedCardsPanel>("revealedCardsPanel", canvas.transform);
            v.nameGemsPanel = Make<NameGemsPanel>("nameGemsPanel", canvas.transform);
            v.scryingPoolPanel = Make<ScryingPoolPanel>("scryingPoolPanel", canvas.transform);
            v.skillConfirmPanel = Make<YesNoPanel>("skillConfirmPanel", canvas.transform);
            v.warpPanel = Make<WarpPanel>("warpPanel", canvas.transform);
            v.switchViewpointPanel = Make<SwitchViewpointPanel>("switchViewpointPanel", canvas.transform);
            v.winRushPanel = Make<WinRushPanel>("winRushPanel", canvas.transform);
            v.winCrisisPanel = Make<WinCrisisPanel>("winCrisisPanel", canvas.transform);
            v.skillDetail = Make<SkillDetail>("skillDetail", canvas.transform);
            v.roomDetail = Make<RoomDetail>("roomDetail", canvas.transform);
            v.cardDetail = Make<CardDetail>("cardDetail", canvas.transform);
            v.gameplayBasics = Make<GameplayBasics>("gameplayBasics", canvas.transform);
            v.discardView = Make<DiscardView>("discardView", canvas.transform);
            // pauseMenu has no parent, unlike the overlay panels; its text label is made as its
            // child.
            v.pauseMenu = Make<PauseMenu>("pauseMenu");
            Label("pauseMenuText", "Paused: press UIMenu to resume, or gameView QuitToDesktop to quit", v.pauseMenu.transform);
            // The five detail views go in by their Hideable base type; otherScreens is an empty
            // array, not null.
            v.hideOnAnyKey = new Hideable[] { v.skillDetail, v.roomDetail, v.cardDetail, v.gameplayBasics, v.discardView };
            v.otherScreens = new Hideable[0];

            v.cardSelectSound = Make<SoundEffect>("cardSelectSound");
            v.roomAbilitySound = Make<SoundEffect>("roomAbilitySound");
            v.warpSound = Make<SoundEffect>("warpSound");

            v.cardAreaManager = Make<CardAreaManager>("cardAreaManager", canvas.transform);

            // The link runs both ways: the client gets the view here, and the view gets the client
            // a few lines below.
            networkManager = Make<NetworkManager>("networkManager");
            networkManager.serverAddress = serverAddress ?? "";
            networkManager.gameView = v;
            networkManager.statusText = Make<Text>("networkStatus", canvas.transform);
            v.networkManager = networkManager;

            tutorial = Make<Tutorial>("mainTutorial", canvas.transform);
            tutorial.instructionText = Make<Text>("tutorialInstruction", tutorial.transform);
            tutorial.continueButton = Label("tutorialContinue", "mainTutorial Continue", tutorial.transform);
            // The tutorial is deactivated after its children are made, so its instruction and
            // continue labels stay out of the visible output until something activates it.
            tutorial.gameObject.SetActive(false);
            v.mainTutorial = tutorial;

            v.achievementRef = achievements;
        }
    }
}
