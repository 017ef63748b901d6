/*
 * Drives the on-screen game: it owns the current GameState, turns clicks and controller input into
 * orders, draws state changes on the map, hands and panels, and runs bots and achievement
 * tracking. A game enters through StartGame, LoadGameState, StartTutorial or LoadNetGame, and each
 * of these ends in ConnectGameState, which empties the order queues, hooks the view's handlers to
 * the state's events and redraws everything. Player actions go through TryOrder. In a network game
 * each legal order is applied locally, parked in unsentOrders, sent from Update into
 * pendingOrders, and matched against the server log on the next LoadNetGame. Orders from the
 * server or from bots wait in inProgressOrders, and Update applies them one at a time, spaced by
 * the replay interval.
 */
using Calvabex.Custom;
using Calvabex.GemRush.AI;
using Calvabex.GemRush.Graphics;
using Calvabex.GemRushServer;
using Calvabex.GemRushServer.Transmission;
using Calvabex.Networking;
using Rewired;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using UnityEngine;

namespace Calvabex.GemRush
{
    public class GameView : MonoBehaviour
    {
        /// <summary>
        /// Orders already applied to gameState and settled: added by TryOrder in local play, by
        /// Update when it replays an in-progress order, and by LoadNetGame once the server log
        /// confirms them. LoadNetGame compares this list to the server log, position by position,
        /// to decide whether a fast catch-up is possible.
        /// </summary>
        protected List<Order> completedOrders = new List<Order>(); // Does not include tutorial orders!
        /// <summary>
        /// Orders from the server log or from a bot plan that have not been applied yet. Update
        /// dequeues and applies one per replay interval, and an empty queue is what lets a new bot
        /// think start.
        /// </summary>
        protected Queue<Order> inProgressOrders = new Queue<Order>(); // Local queue, in chronological order
        /// <summary>
        /// Orders already sent to the server and applied locally, still waiting for the server log
        /// to echo them back; LoadNetGame dequeues them into completedOrders as they match.
        /// </summary>
        protected Queue<Order> pendingOrders = new Queue<Order>(); // Local queue, in chronological order
        /// <summary>
        /// Orders applied locally during a network game that Update has not sent yet; Update
        /// submits them all at once and then moves them into pendingOrders.
        /// </summary>
        protected List<Order> unsentOrders = new List<Order>(); // Local queue, in chronological order
        /// <summary>
        /// Set by UponBotFinishedThinking when a bot's plan comes back empty, and cleared by Update
        /// after it shows the error message.
        /// </summary>
        protected bool botStuck = false;
        protected bool botSkipped = false; // whether our bot thinking end event saw us STARTING to thinking
        /// <summary>
        /// The thread a bot thinks on when useThreadsForBots. Until it has ended, its callback may
        /// still be filling inProgressOrders, so no order is replayed and no other think starts.
        /// </summary>
        private Thread botThread;
        /// <summary>
        /// True only while a bot think started on its own thread is still running. Update checks it
        /// before replaying orders or starting another think.
        /// </summary>
        private bool BotThreadRunning { get { return botThread != null && botThread.IsAlive; } }
        /// <summary>
        /// UponBotFinishedThinking compares this with gameState, so a plan computed for a game that
        /// has since been replaced or reloaded is dropped and not queued.
        /// </summary>
        private GameState botGameState; // the game the bot last started thinking on

        // We use this to provide quick access to UI behavior
        public static GameView one;

        /// <summary>
        /// Sets the shared instance on construction, so the most recently constructed view is the
        /// one that one refers to.
        /// </summary>
        public GameView()
        {
            one = this;
        }

        public bool printOrders;
        public bool printPhases;
        public bool useThreadsForBots;

        /// <summary>
        /// Whether all human players are AI players demoing how to play
        /// </summary>
        public bool botLoop { get; protected set; }

        public Hideable uiOverlay;
        public MapView mapView;
        public PlayerList playerList;
        public Hideable playerListExpand;
        public CardSpread playerHand;
        public ContextInstruction contextInstruction;
        public ErrorMessage errorMessage;

        public GameObject viewpointSwitchButton;
        public GameObject actionButtonGroup;
        public GameObject burnButton;
        public GameObject burnArea;
        public Hideable skillUseIndicator;
        public Clock gameClock;
        public Hideable gameClockHideable;

        public ConstructionPanel constructionPanel;
        public RevealedCardsPanel revealedCardsPanel;
        public NameGemsPanel nameGemsPanel;
        public ScryingPoolPanel scryingPoolPanel;
        public YesNoPanel skillConfirmPanel;
        public WarpPanel warpPanel;
        public SwitchViewpointPanel switchViewpointPanel;
        public WinRushPanel winRushPanel;
        public WinCrisisPanel winCrisisPanel;
        public SkillDetail skillDetail;
        public RoomDetail roomDetail;
        public CardDetail cardDetail;
        public GameplayBasics gameplayBasics;
        public DiscardView discardView;

        public SoundEffect cardSelectSound;
        public SoundEffect roomAbilitySound;
        public SoundEffect warpSound;

        private FloatPref replayIntervalPref;
        private Pref<bool> uiEnlargePref;

        public NetworkManager networkManager;
        public CardAreaManager cardAreaManager;

        public Tutorial mainTutorial;
        private Tutorial activeTutorial;

        public GameObject demoOverlay;

        public AchMgrMono achievementRef;
        /// <summary>
        /// Null when no achievement component is assigned. AchievementsPossiblyAllowed checks for
        /// that before any handler calls NoteProgress.
        /// </summary>
        protected AchievementManager achMgr
        {
            get
            {
                return achievementRef == null ? null : achievementRef.achMgr;
            }
        }
        /// <summary>
        /// Gate for achievement progress during play. It is false while LoadNetGame is rebuilding a
        /// game, so handlers that fire during that rebuild record nothing.
        /// </summary>
        protected bool MidGameAchievementsAllowed(int achievingPlayerNum)
        {
            if (loadingNetGame)
            {
                return false;
            }
            return AchievementsPossiblyAllowed(achievingPlayerNum);
        }
        /// <summary>
        /// Raised only inside LoadNetGame's try block and cleared in its finally block, so an
        /// exception during replay cannot leave it set.
        /// </summary>
        protected bool loadingNetGame = false;

        /// <summary>
        /// Gate for end-of-game achievements. The flag it reads is cleared by UponAchGameComplete
        /// and by LoadNetGame for games whose end was already seen, so each loaded game awards them
        /// at most once.
        /// </summary>
        protected bool EndGameAchievementsAllowed(int achievingPlayerNum)
        {
            if (!gameEndAchievementsAvailable)
            {
                return false;
            }
            return AchievementsPossiblyAllowed(achievingPlayerNum);
        }
        /// <summary>
        /// Set to true whenever a game is started or loaded.
        /// </summary>
        protected bool gameEndAchievementsAvailable = false;

        /// <summary>
        /// Shared checks for both gates: a manager must exist, a game must be loaded, and the
        /// achieving player must be controlled by the local human. A tutorial must either be absent
        /// or already over.
        /// </summary>
        protected bool AchievementsPossiblyAllowed(int achievingPlayerNum)
        {
            if (achMgr == null)
            {
                return false;
            }
            if (gameState == null)
            {
                return false;
            }
            if (controlManager == null)
            {
                return false;
            }
            // Compares controller objects by reference, so bots and other humans in hotseat or
            // network games never earn progress for this device.
            if (controlManager.controllerForPlayer[achievingPlayerNum] != controlManager.localHuman)
            {
                return false;
            }
            if (activeTutorial != null && !activeTutorial.TutorialIsOver())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The game currently shown. It is replaced wholesale on every start or load and may be
        /// null before the first one, which is why many getters check it.
        /// </summary>
        public GameState gameState;

        /// <summary>
        /// Time of the last applied or submitted order. Update uses it to space out replayed orders
        /// and to wait before restarting the bot demo loop.
        /// </summary>
        protected float lastOrderTimestamp = 0;

        public ControlManager controlManager;

        public Hideable[] otherScreens;

        public PauseMenu pauseMenu;

        /// <summary>
        /// Panels that close when player presses a button, and only that
        /// </summary>
        public Hideable[] hideOnAnyKey;

        /// <summary>
        /// Returns the first panel in hideOnAnyKey, in array order, that is both shown and active
        /// in the hierarchy, or null if there is none. Update uses it to give that panel all input.
        /// </summary>
        private Hideable VisibleModal
        {
            get
            {
                foreach (var ui in hideOnAnyKey)
                {
                    if (!ui.Hidden && ui.gameObject.activeInHierarchy)
                    {
                        return ui;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Same search over otherScreens. A visible one blocks game input in Update, but nothing
        /// hides it on a key press.
        /// </summary>
        private Hideable VisibleOtherScreen
        {
            get
            {
                foreach (var ui in otherScreens)
                {
                    if (!ui.Hidden && ui.gameObject.activeInHierarchy)
                    {
                        return ui;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Hand cards the player has marked. The views here are the ones drawn in playerHand, and
        /// ConfirmHandSelection and ConfirmWarp turn them into card ids for orders.
        /// </summary>
        public List<CardView> selectedHandCards = new List<CardView>();

        /// <summary>
        /// While true, the camera follows the active player and order targets. ManualMovement
        /// clears it, and Update sets it again ten seconds after the last manual move.
        /// </summary>
        private bool autoCamera = true;
        float lastManualMoveTimestamp;

        /// <summary>
        /// Player whose hand this device shows, or -1 for spectating. It is set only through
        /// AllowViewpointChange and is reset to -1 on every new game.
        /// </summary>
        private int _currentViewpoint = -1;

        /// <summary>
        /// Player number whose gem appears on this device for local play
        /// -1 if spectator
        /// </summary>
        public int ViewpointPlayerNum
        {
            // A missing game reports -1 even if a stale viewpoint number is still stored.
            get
            {
                if (gameState == null)
                    return -1;
                return _currentViewpoint;
            }
        }
        /// <summary>
        /// Resolves the viewpoint number to its Player, or null while spectating or with no game
        /// loaded.
        /// </summary>
        public Player ViewpointPlayer
        {
            get
            {
                var n = ViewpointPlayerNum;
                if (n >= 0)
                    return gameState.players[n];
                return null;
            }
        }
        /// <summary>
        /// Bounds-checks against the controller list, because it can be shorter than the player
        /// list while controllers are still being set up.
        /// </summary>
        public PlayerController ViewpointController
        {
            get
            {
                var n = ViewpointPlayerNum;
                if (controlManager != null && controlManager.controllerForPlayer != null
                    && n >= 0 && n < controlManager.controllerForPlayer.Count
                    )
                {
                    return controlManager.controllerForPlayer[n];
                }
                return null;
            }
        }
        /// <summary>
        /// Picks whose seat this device should show. In the bot demo loop it follows the current
        /// player. Otherwise it returns the first local human, searching from the current player
        /// and wrapping around. It returns -1 if there is no game, no controllers or no local
        /// human.
        /// </summary>
        public int DesiredViewpoint
        {
            get
            {
                if (gameState != null && controlManager != null)
                {
                    if (botLoop)
                        return gameState.currentPlayerNum;
                    for (var pn = 0; pn < gameState.players.Count; pn++)
                    {
                        // Example: with 4 players, current player 2 and local humans at seats 0
                        // and 3, it tries 2 and then 3, and returns 3.
                        var trypn = (gameState.currentPlayerNum + pn) % gameState.players.Count;
                        if (controlManager.controllerForPlayer[trypn].controlType == PlayerControlType.LocalHuman)
                        {
                            return trypn;
                        }
                    }
                }
                return -1;
            }
        }
        /// <summary>
        /// True only when the shown seat is the one whose turn it is, the game is running, and it
        /// is not the bot demo. Almost every input handler checks this before building an order.
        /// </summary>
        public bool ClientHasControl
        {
            get
            {
                return gameState != null && ViewpointPlayerNum == gameState.currentPlayerNum
                    && !gameState.gameIsOver && !botLoop;
            }
        }

        /// <summary>
        /// Is the player currently pressing IU controls or able to play without releasing mouse?
        /// </summary>
        public bool HasFocus { get; private set; }

        /// <summary>
        /// Input source for the first Rewired player, fetched in Start. Update reads every button
        /// through ViewpointInput.
        /// </summary>
        Rewired.Player rewiredPlayer;
        public Rewired.Player ViewpointInput
        {
            get
            {
                return rewiredPlayer;
            }
        }

        /// <summary>
        /// Runs once before the first Update. ControlManager and the prefs are created here, so
        /// Update and UpdateEntireUI rely on Start having run.
        /// </summary>
        void Start()
        {
            controlManager = new ControlManager();

            rewiredPlayer = ReInput.players.GetPlayer(0); // 0 -> PLAYER 1

            if (cardAreaManager == null)
            {
                cardAreaManager = CardAreaManager.one;
            }

            if (playerHand == null)
            {
                playerHand = playerList.viewpointPlayer.hand;
            }
            // The viewpoint hand reacts to clicks as both hand selection and burn selection, and
            // the other players' hands react only as burn selection. SelectBurnCard ignores clicks
            // outside the burn phase, so the double handler only matters there.
            playerList.viewpointPlayer.hand.spread.onClick += SelectHand;
            playerList.viewpointPlayer.hand.spread.onClick += SelectBurn;
            foreach (DwarfStatus disp in playerList.dwarfDisplays)
            {
                disp.hand.spread.onClick += SelectBurn;
            }

            // Activates every panel object so that later UpdateFromGameView and Show calls reach
            // live components. The detail views are then hidden straight away with Hide(0).
            constructionPanel.gameObject.SetActive(true);
            revealedCardsPanel.gameObject.SetActive(true);
            nameGemsPanel.gameObject.SetActive(true);
            scryingPoolPanel.gameObject.SetActive(true);
            skillConfirmPanel.gameObject.SetActive(true);
            warpPanel.gameObject.SetActive(true);
            switchViewpointPanel.gameObject.SetActive(true);
            winRushPanel.gameObject.SetActive(true);
            winCrisisPanel.gameObject.SetActive(true);
            skillDetail.gameObject.SetActive(true); skillDetail.Hide(0);
            roomDetail.gameObject.SetActive(true); roomDetail.Hide(0);
            cardDetail.gameObject.SetActive(true); cardDetail.Hide(0);
            gameplayBasics.gameObject.SetActive(true); gameplayBasics.Hide(0);
            discardView.gameObject.SetActive(true); discardView.Hide(0);


            // Prefs are fetched before the first UI sync. Update reads replayIntervalPref on every
            // frame that has orders to replay.
            replayIntervalPref = PrefManager.fPref("ReplayInterval");
            uiEnlargePref = PrefManager.Get<bool>("UI.Enlarge");

            UpdateEntireUI();
        }

        /// <summary>
        /// Runs the action after the given number of seconds, using a coroutine on this component,
        /// so the wait stops if the component is destroyed or disabled.
        /// </summary>
        public void DoAfterDelay(float delayInSeconds, Action thingToDo)
        {
            StartCoroutine(CoDoAfterDelay(delayInSeconds, thingToDo));
        }
        private IEnumerator CoDoAfterDelay(float delayInSeconds, Action thingToDo)
        {
            // A null action ends the coroutine at once, without waiting.
            if (thingToDo != null)
            {
                yield return new WaitForSeconds(delayInSeconds);
                thingToDo();
            }
        }

        /// <summary>
        /// Lets the title screen run its own quit handling when it exists, and otherwise quits the
        /// application directly.
        /// </summary>
        public void QuitToDesktop()
        {
            if (TitleScreen.one != null)
            {
                TitleScreen.one.Quit();
            }
            else
            {
                Application.Quit();
            }
        }

        #region Starting games

        /// <summary>
        /// Sync everything -- use when switching games or catching up bots one turn
        /// </summary>
        public void UpdateEntireUI()
        {
            // Map rooms and pawn positions are rebuilt only when a game exists. SoftUpdateUI and
            // the panel syncs run either way, so the UI can also be cleared with no game.
            if (gameState != null)
            {
                mapView.SyncToGameState(gameState);
                mapView.UpdateAllPawnPositions(gameState);
            }

            SoftUpdateUI();

            revealedCardsPanel.SyncCards(this);
            nameGemsPanel.SyncGems(this);

            if (gameState != null)
            {
                playerList.SetMode(gameState.mode);
                playerList.SyncCards(gameState);

                cardAreaManager.SyncPileSizes(gameState);
                cardAreaManager.SyncTopDiscard(gameState);
            }

        }

        /// <summary>
        /// Just updates the aspects of the UI that can get out of sync during turns, and only on delta
        /// </summary>
        public void SoftUpdateUI()
        {
            // Runs after every order's followup and on viewpoint changes, so it must stay cheap
            // and tolerate a null gameState. Many steps are guarded by the gameState check below
            // for that reason.
            playerList.UpdateFromGameState(gameState);

            contextInstruction.UpdateFromGameView(this);

            skillUseIndicator.SetVisible(UsingSkill);

            constructionPanel.UpdateFromGameView(this);
            revealedCardsPanel.UpdateFromGameView(this);
            nameGemsPanel.UpdateFromGameView(this);
            scryingPoolPanel.UpdateFromGameView(this);
            skillConfirmPanel.UpdateFromGameView(this);
            warpPanel.UpdateFromGameView(this);
            switchViewpointPanel.UpdateFromGameView(this);
            winRushPanel.UpdateFromGameView(this);
            winCrisisPanel.UpdateFromGameView(this);

            // Selections are pruned before any panel or control below reads them, so no panel acts
            // on cards that left the hand.
            RemoveIllegalHandSelections();

            if (gameState != null)
            {
                // Update Actions
                mapView.SyncConstruction(gameState);
                mapView.UpdateAllDoors(gameState);
                // Pawns become clickable only during a subsequence in its Swap phase.
                mapView.SetPawnsClickable(
                    gameState.subseq != null
                    && gameState.subseqPhase == SubseqPhase.Swap
                    );
                mapView.CreateRoute(gameState);

                // The move action buttons need both control and the Move phase. The burn button
                // additionally needs Crisis mode and no open subsequence.
                actionButtonGroup.SetActive(ClientHasControl && gameState.Phase == TurnPhase.Move);
                burnButton.SetActive(ClientHasControl
                    && gameState.Phase == TurnPhase.Burn
                    && gameState.subseq == null
                    && gameState.mode == GameMode.Crisis
                    );
                burnArea.SetActive(gameState.mode == GameMode.Crisis);

                // During the burn phase every visible hand is re-marked from
                // gameState.consideredCardIDs. The sound plays if any hand reports a marked card,
                // so it can repeat on each refresh while cards stay considered.
                if (gameState.Phase == TurnPhase.Burn && gameState.subseq == null)
                {
                    var card_considered = false;
                    // The filter marks a card exactly when its id is in the state's considered
                    // list. SelectBurnCard edits that list through ConsiderCards orders.
                    Predicate<Card> considered_filter = (Card card) =>
                    {
                        return gameState.consideredCardIDs.Contains(card.id);
                    };
                    foreach (DwarfStatus disp in playerList.dwarfDisplays)
                    {
                        card_considered |= disp.hand.DisplayAllMarks(considered_filter);
                    }
                    card_considered |= playerList.viewpointPlayer.hand.DisplayAllMarks(considered_filter);
                    card_considered |= playerList.currentPlayer.hand.DisplayAllMarks(considered_filter);
                    if (card_considered && cardSelectSound != null)
                    {
                        cardSelectSound.PlaySound(1);
                    }
                }
            }


            // In Rush mode the viewpoint does not jump on its own. The switch button appears while
            // the shown seat differs from the desired one, with the switch panel closed and the
            // game still running.
            if (viewpointSwitchButton != null && gameState != null && gameState.mode == GameMode.Rush)
            {
                // Keep updating... if the switch button has changed, update that
                viewpointSwitchButton.SetActive(
                    _currentViewpoint != DesiredViewpoint
                    && !switchViewpointPanel.Open
                    && !gameState.gameIsOver
                    );
            }
            else
            {
                // Outside Rush mode, or with no game, the viewpoint follows DesiredViewpoint at
                // once. AllowViewpointChange calls SoftUpdateUI again, but that nested pass finds
                // the viewpoint already matching and does not recurse further.
                if (viewpointSwitchButton != null)
                {
                    viewpointSwitchButton.SetActive(false);
                }
                AllowViewpointChange();
            }

            if (!discardView.Hidden)
            {
                discardView.RedrawFromGameView(this);
            }

        }

        /// <summary>
        /// Moves the shown seat toward DesiredViewpoint and refreshes the UI and camera when it
        /// changes.
        /// </summary>
        public void AllowViewpointChange()
        {
            var new_viewpt = DesiredViewpoint;
            if (_currentViewpoint != new_viewpt)
            {
                // In Rush mode, leaving a seat passes through spectator first: -1 hides the old
                // hand, and a later call with the viewpoint at -1 then lands on the new seat.
                // Example: viewpoint 1, desired 2 gives -1 on this call and 2 on the next.
                if (gameState != null && gameState.mode == GameMode.Rush && _currentViewpoint != -1)
                {
                    // change soon
                    _currentViewpoint = -1;
                }
                else
                {
                    _currentViewpoint = new_viewpt;
                }

                SoftUpdateUI();
                PanMapToCurrentPlayer(false);
            }
        }

        /// <summary>
        /// Stop automatically panning; used when changing viewpoints etc.
        /// </summary>
        public void ManualMovement()
        {
            // Only stops auto-follow when it is not this device's turn. While the client has
            // control, the camera keeps tracking the player's own actions.
            if (!ClientHasControl)
            {
                autoCamera = false;
                lastManualMoveTimestamp = Time.realtimeSinceStartup;
            }
        }

        public void StartingTurn(Player player)
        {
            mapView.UpdateAllPawnPositions(null);
            // The camera is moved only when the shown seat is already the desired one. A Rush
            // viewpoint switch still pending leaves the camera alone.
            if (DesiredViewpoint == _currentViewpoint)
            {
                if (ClientHasControl)
                {
                    // immediately return to controller
                    autoCamera = true;
                }
                if (autoCamera)
                {
                    PanMapToCurrentPlayer(false);
                }

            }
        }

        /// <summary>
        /// Brings the view in line with a server game. A null game is ignored. If the current game
        /// is a prefix of the server log, only the new orders are queued. Otherwise the whole log
        /// is replayed into a fresh GameState. forceNew skips the prefix check.
        /// </summary>
        public void LoadNetGame(NetGame newNetGame, bool forceNew = false)
        {
            if (newNetGame == null)
            {
                return;
            }

            // Runs on every load, including fast catch-ups, so a tutorial or the bot demo never
            // survives a network update.
            ClearSpecialStates();

            gameClock.Game = newNetGame;
            gameClockHideable.Show();

            gameEndAchievementsAvailable = true; // changes to false if we found a finished game that we've already achieved achs for
            NetPlayer ourNetPlayer = null;
            if (newNetGame.players != null)
            {
                ourNetPlayer = newNetGame.players.Find(
                    (NetPlayer p) => p.userID == networkManager.OurUserID
                    );
                // Only for finished games that include this user: the first time, the game is
                // hidden on the server, and if it was already hidden, end-of-game achievements are
                // withheld so that reloading it does not award them again.
                if (newNetGame.HasEnded() && ourNetPlayer != null)
                {
                    if ((ourNetPlayer.flags & NetPlayer.Flags.Hide) == 0)
                    {
                        // we haven't hid it before
                        networkManager.HideGame(newNetGame.gameID); // will update our list
                    }
                    else
                    {
                        gameEndAchievementsAvailable = false;
                    }
                }
            }

            // The server log arrives as JSON text. A log that does not parse stops the load,
            // leaves the current game untouched and withholds end-of-game achievements.
            OrderLog new_log = JsonUtility.FromJson<OrderLog>(newNetGame.ordersJson);

            if (new_log == null)
            {
                gameEndAchievementsAvailable = false;
                return;
            }

            if (!forceNew)
            { // Try to do it fast

                // The fast path needs a loaded game, a log with orders, and a server log at least
                // as long as the local completed list. Anything shorter cannot contain the local
                // history.
                if (gameState != null && new_log.orders != null
                    && completedOrders.Count <= new_log.orders.Count
                    )
                {
                    // Player details can arrive after the game itself. When the controllers were
                    // set up without knowing the players, they are set up again and the viewpoint
                    // is recomputed.
                    if (controlManager.UnknownPlayers && newNetGame.players != null
                        && newNetGame.players.Count > 0)
                    {
                        controlManager.InitFromNetGame(newNetGame, networkManager.OurUserID);
                        AllowViewpointChange();
                    }

                    // Checks that every locally completed order appears at the same position in
                    // the server log. The comparison uses Order's != operator.
                    bool completed_match = true;
                    for (var i = 0; i < completedOrders.Count; i++)
                    {
                        if (completedOrders[i] != new_log.orders[i])
                        {
                            completed_match = false;
                            break;
                        }
                    }
                    if (completed_match)
                    {
                        // Only needs chasin
                        int new_i = completedOrders.Count;
                        // Confirms pending orders in send order against the next server orders and
                        // moves each match to completedOrders. Example: completed 10, pending 2,
                        // server 14 confirms server orders 10 and 11, leaving new_i at 12. If the
                        // server log ends first, the remaining orders stay pending.
                        for (; new_i < new_log.orders.Count && pendingOrders.Count > 0; new_i++)
                        {
                            if (pendingOrders.Peek() != new_log.orders[new_i])
                            {
                                Debug.LogErrorFormat("Server order ({0}) conflicts with pending order ({1}); discarding {2} pending orders and reloading", new_log.orders[new_i], pendingOrders.Peek(), pendingOrders.Count);
                                completed_match = false;
                                break;
                            }
                            completedOrders.Add(pendingOrders.Dequeue());
                        }
                        // Queued but unapplied orders must also be in the server log after the
                        // confirmed ones. Each match only advances new_i, since those orders are
                        // already queued for Update to apply.
                        foreach (Order myorder in inProgressOrders)
                        {
                            if (new_i >= new_log.orders.Count)
                            {
                                break;
                            }
                            if (new_log.orders[new_i] != myorder)
                            {
                                Debug.LogErrorFormat("Server order ({0}) conflicts with in-progress order ({1}); discarding {2} in-progress orders and reloading", new_log.orders[new_i], myorder, inProgressOrders.Count);
                                completed_match = false;
                                break;
                            }
                            new_i++;
                        }
                        if (completed_match)
                        {
                            // Whatever the server has beyond the local orders is queued for Update
                            // to replay. Continuing the example with one in-progress order, server
                            // order 13 is enqueued and the fast path returns without rebuilding
                            // anything.
                            for (; new_i < new_log.orders.Count; new_i++)
                            {
                                inProgressOrders.Enqueue(new_log.orders[new_i]);
                            }
                            return;
                        }
                        else
                        {
                            errorMessage.ShowMessage("Synchronizing with server...");
                        }
                    }
                    else
                    {
                        errorMessage.ShowMessage("Synchronizing with server...");
                    }
                }
            }


            // Full rebuild, used when there is no game, on forceNew, or when the server log
            // conflicts with local history. It discards every local queue.
            try
            {
                loadingNetGame = true;

                // Replays the whole log into a new GameState before any view handler is attached,
                // so the replay draws no animations and triggers no achievement handlers. The
                // state still tracks achievement counters while it runs.
                gameState = new GameState();
                gameState.trackAchievements = true;
                // An illegal order is logged and reported, but the replay continues with the
                // remaining orders.
                foreach (Order order in new_log.orders)
                {
                    OrderLegality why_not = gameState.DoOrder(order);
                    if (why_not != OrderLegality.Legal)
                    {
                        Debug.LogError(why_not + " when loading net order " + order);
                        errorMessage.ShowMessage("Server sent invalid game instructions");
                    }
                }

                // With no player list, placeholder controllers are created for each seat. This
                // leaves controlManager.UnknownPlayers for the fast path above to fill in on a
                // later load.
                if (newNetGame.players == null || newNetGame.players.Count == 0)
                {
                    controlManager.InitUnknown(gameState.players.Count);
                }
                else
                {
                    controlManager.InitFromNetGame(newNetGame, networkManager.OurUserID);
                }

                ConnectGameState();
                AllowViewpointChange();

                // Must come after ConnectGameState, which empties completedOrders. Assigning the
                // server list here makes it the local history for the next fast-path comparison.
                completedOrders = new_log.orders;
                Debug.Log(string.Format("Loaded net game ID {0} on turn {1} with {2} orders",
                    newNetGame.gameID, gameState.turnNum, new_log.orders.Count
                    ));
            }
            finally
            {
                loadingNetGame = false;
            }
        }

        /// <summary>
        /// Binds a freshly created or loaded gameState to this view. It clears selections, skill
        /// mode, the viewpoint and all four order queues, subscribes handlers to the state's
        /// events, rebuilds the map and pawns, redraws the UI and snaps the camera to the current
        /// player.
        /// </summary>
        private void ConnectGameState()
        {
            selectedHandCards.Clear();

            UsingSkill = false;

            _currentViewpoint = -1;

            // Every caller replaces gameState just before this, so orders queued for the previous
            // game must not be replayed onto the new one.
            completedOrders.Clear();
            inProgressOrders.Clear();
            pendingOrders.Clear();
            unsentOrders.Clear();

            // Set GameState callbacks
            gameState.OnOrderFollowupCompleted += FinishedOrderFollowup;
            // Handlers are added to the new state's events only. Each start or load creates a new
            // GameState, except LoadGameState, which uses the state it is given.
            gameState.OnOrderCompleted += DidOrder;
            gameState.OnOrderGenerated += GenOrder;
            gameState.OnStartTurn += StartingTurn;
            gameState.OnBeginPhase += StartingPhase;
            gameState.OnBeginSubsequence += StartingSubsequence;
            gameState.OnWarp += (Player _) =>
            {
                if (warpSound != null)
                {
                    warpSound.PlaySound();
                }
            };

            gameState.OnSkillUsed += playerList.ShineSkill;
            gameState.map.OnRoomAdded += mapView.AddRoom;
            // Tentative moves slide the pawn of the player's colour gem right away, before the
            // move is committed.
            gameState.OnTentativeMove += (Player player, Loc loc) =>
            {
                mapView.MovePawn(player.colorGem, loc, gameState);
            };
            gameState.OnCardsMoved += (IEnumerable<int> cardIDs, CardLocation from, CardLocation to) =>
            {
                cardAreaManager.MoveCards(cardIDs, from, to, gameState);
            };
            // The gem discard view is cleared when the state shuffles its gems, and only if the
            // card area has a discard view.
            var gems_discard = cardAreaManager.discard;
            if (gems_discard != null)
            {
                gameState.OnShuffleGems += gems_discard.Clear;
            }

            // The achievement handlers run after every matching event, but each checks
            // MidGameAchievementsAllowed or EndGameAchievementsAllowed before recording anything.
            gameState.OnConstructionFinished += UponAchConstructionFinished;
            gameState.OnPointsEarned += UponAchPoints;
            gameState.OnCardsKept += UponAchCardsKept;
            gameState.OnTurnComplete += UponAchTurnComplete;
            gameState.OnGameComplete += UponAchGameComplete;

            // Draw Map
            mapView.Clear();
            // Load players
            mapView.AddPawns(this);

            // Set up UI
            UpdateEntireUI();

            // Instant pan, so a new game opens on the current player without animating from the
            // previous game's position.
            PanMapToCurrentPlayer(true);
        }

        /// <summary>
        /// Starts the tutorial as a local authoritative game with every seat hotseat. Any network
        /// game is forgotten first, so network play cannot feed this game.
        /// </summary>
        public void StartTutorial()
        {
            ClearSpecialStates();

            networkManager.ForgetNetGame();

            activeTutorial = mainTutorial;
            activeTutorial.Begin();

            gameClockHideable.Hide();

            gameState = new GameState();

            gameEndAchievementsAvailable = true; // We allow achievements for the tutorial
            gameState.trackAchievements = true;
            // Authoritative means this device decides bot moves. Update only starts bot thinking
            // when this is set.
            gameState.authoritative = true;
            gameState.StartTutorialGame();

            controlManager.InitHotseat(gameState.players.Count());

            ConnectGameState();
            AllowViewpointChange();
        }

        /// <summary>
        /// Suspends the running tutorial and drops it, so TryOrder stops enforcing tutorial steps.
        /// </summary>
        private void ClearTutorial()
        {
            if (activeTutorial != null)
            {
                activeTutorial.Suspend();
                activeTutorial = null;
            }
        }

        /// <summary>
        /// Resets modes that only one start path turns on: the bot demo loop with its overlay, and
        /// the tutorial.
        /// </summary>
        private void ClearSpecialStates()
        {
            botLoop = false;
            if (demoOverlay != null)
            {
                demoOverlay.SetActive(false);
            }
            ClearTutorial();
        }

        #region Quick game helpers
        /// <summary>
        /// Demo bots playing a game
        /// </summary>
        public void StartBotGameLoop()
        {
            // Random.Range with integers excludes its upper bound, so the +1 lets the demo use the
            // maximum player count.
            int numPlayers = UnityEngine.Random.Range(GameState.minPlayers, GameState.maxPlayers + 1);
            var gems = Gems.Standard.SelectRandom(numPlayers);
            List<PlayerControlType> ctypes = new List<PlayerControlType>();
            for (int p = 0; p < numPlayers; p++)
                ctypes.Add(PlayerControlType.BotAdept);
            StartGame(GameMode.Crisis, gems, ctypes);
            // Must be set after StartGame, because StartGame calls ClearSpecialStates, which
            // resets botLoop to false.
            botLoop = true;
            if (demoOverlay != null)
            {
                demoOverlay.SetActive(true);
            }
        }

        /// <summary>
        /// 2-player crisis, via drop down button (temporary until we make start screen)
        /// </summary>
        public void StartGame()
        {
            // Starts a fixed two-player Crisis game with hotseat controllers for both seats.
            var gems = new Gem[] { Gem.Soulstone, Gem.Electrum };
            StartGame(GameMode.Crisis, gems);
        }
        #endregion


        #region Game restarts, loads, and tests

        /// <summary>
        /// Builds the NewGame order, passing 0 as its last argument, and delegates to the
        /// order-based overload.
        /// </summary>
        public void StartGame(GameMode mode, IEnumerable<Gem> colors,
            IEnumerable<PlayerControlType> controlTypes = null,
            IEnumerable<Skill> preAssignedSkills = null
            )
        {
            StartGame(Order.NewGame(mode, colors, 0), controlTypes, preAssignedSkills);
        }

        /// <summary>
        /// Starts a local game from a NewGame order. The order is applied to a fresh state,
        /// optional skills are set, the state is marked authoritative and advanced, and controllers
        /// are created before the state is connected to the view.
        /// </summary>
        public void StartGame(Order newGameOrder,
            IEnumerable<PlayerControlType> controlTypes = null,
            IEnumerable<Skill> preAssignedSkills = null
            )
        {
            ClearSpecialStates();

            gameClockHideable.Hide();

            selectedHandCards.Clear();

            UsingSkill = false;

            gameState = new GameState();

            gameEndAchievementsAvailable = true;
            gameState.trackAchievements = true;
            _currentViewpoint = -1;
            // The legality of the new-game order is not checked here. Later orders depend on it
            // having created the players.
            gameState.DoOrder(newGameOrder);
            if (preAssignedSkills != null)
            {
                // Skills are positional: the nth entry goes to player n, and Skill.N skips a seat
                // while still using up its position. Example: [N, X] gives player 1 skill X and
                // leaves player 0 unset.
                int p = -1;
                foreach (Skill skill in preAssignedSkills)
                {
                    p++;
                    if (skill == Skill.N)
                    {
                        continue;
                    }
                    // Entries beyond the player count are dropped with a warning.
                    if (p >= gameState.players.Count)
                    {
                        Debug.LogWarning("More skill assignments than players; p = " + p, gameObject);
                        break;
                    }
                    Order pSkillOrder = Order.SetPlayerSkill(p, skill);
                    OrderLegality why_not = gameState.DoOrder(pSkillOrder);
                    if (why_not != OrderLegality.Legal)
                    {
                        Debug.LogWarning("Couldn't set player skill with order: " + pSkillOrder + " because " + why_not);
                    }
                }
            }

            // Set after the setup orders, just before AutoAdvance lets the state move on.
            gameState.authoritative = true;

            // Give it a whirl (bots will start taking turns)
            gameState.AutoAdvance();

            // Explicit control types decide which seats are bots. Without them, InitHotseat gets
            // only the player count.
            if (controlTypes != null)
            {
                controlManager.InitHotseat(controlTypes);
            }
            else
            {
                controlManager.InitHotseat(gameState.players.Count);
            }

            ConnectGameState();

            // Figure out who to play as
            AllowViewpointChange();
        }

        /// <summary>
        /// Shows a state built elsewhere. Unlike StartGame, it neither marks the state
        /// authoritative nor resets achievement availability, so both keep whatever values they
        /// already had.
        /// </summary>
        public void LoadGameState(GameState newGameState, IEnumerable<PlayerControlType> controlTypes = null)
        {
            ClearSpecialStates();

            gameClockHideable.Hide();

            selectedHandCards.Clear();

            UsingSkill = false;

            // The state passed in becomes gameState as is and is not copied. ConnectGameState then
            // subscribes this view to its events.
            gameState = newGameState;

            if (controlTypes != null)
            {
                controlManager.InitHotseat(controlTypes);
            }
            else
            {
                controlManager.InitHotseat(gameState.players.Count);
            }

            _currentViewpoint = -1;

            ConnectGameState();

            // Figure out who to play as
            AllowViewpointChange();
        }

        /// <summary>
        /// Builds a finished Crisis game with random scores, only to display the end screen.
        /// </summary>
        public void TestCrisisWinScreen(int playerCount)
        {
            ClearSpecialStates();

            gameClockHideable.Hide();

            selectedHandCards.Clear();

            UsingSkill = false;

            var gems = new List<Gem>();
            for (var p = 0; p < playerCount; p++)
            {
                // Gem values are taken by casting seat indices, so seat p gets the gem whose enum
                // value is p.
                gems.Add((Gem)p);
            }

            gameState = new GameState();
            gameState.authoritative = true;

            controlManager.InitHotseat(gems.Count());

            _currentViewpoint = -1;
            gameState.DoOrder(Order.NewGame(GameMode.Crisis, gems, 0));

            for (var p = 0; p < gameState.players.Count; p++)
            {
                // Range(0, 11) on integers gives 0 to 10, so each score falls between 10 and 20.
                gameState.players[p].score = 10 + UnityEngine.Random.Range(0, 11);
            }
            // Marked over before connecting, so the first UI sync already shows the finished game.
            gameState.gameIsOver = true;

            ConnectGameState();

            // Figure out who to play as
            AllowViewpointChange();
        }

        /// <summary>
        /// Same as the Crisis test, but for Rush mode.
        /// </summary>
        public void TestRushWinScreen(int playerCount)
        {
            ClearSpecialStates();

            gameClockHideable.Hide();

            selectedHandCards.Clear();

            UsingSkill = false;

            var gems = new List<Gem>();
            for (var p = 0; p < playerCount; p++)
            {
                gems.Add((Gem)p);
            }

            gameState = new GameState();
            gameState.authoritative = true;

            controlManager.InitHotseat(gems.Count());

            _currentViewpoint = -1;
            gameState.DoOrder(Order.NewGame(GameMode.Rush, gems, 0));

            for (var p = 0; p < gameState.players.Count; p++)
            {
                gameState.players[p].score = 10 + UnityEngine.Random.Range(0, 11);
            }
            gameState.gameIsOver = true;

            ConnectGameState();

            // Figure out who to play as
            AllowViewpointChange();
        }

        /// <summary>
        /// Rush end screen in which every player has exactly 10 points.
        /// </summary>
        public void TestTieWinScreen(int playerCount)
        {
            ClearSpecialStates();

            gameClockHideable.Hide();

            selectedHandCards.Clear();

            UsingSkill = false;

            var gems = new List<Gem>();
            for (var p = 0; p < playerCount; p++)
            {
                gems.Add((Gem)p);
            }

            gameState = new GameState();
            gameState.authoritative = true;

            controlManager.InitHotseat(gems.Count());

            _currentViewpoint = -1;
            gameState.DoOrder(Order.NewGame(GameMode.Rush, gems, 0));

            for (var p = 0; p < gameState.players.Count; p++)
            {
                gameState.players[p].score = 10;
            }
            gameState.gameIsOver = true;

            ConnectGameState();

            // Figure out who to play as
            AllowViewpointChange();
        }
        #endregion


        #endregion


        /// <summary>
        /// Entry point for every order that comes from player input. Under a tutorial, an order
        /// must pass the game rules and then the tutorial's allowed step. An order that passes is
        /// applied to gameState and recorded: unsent in a network game, completed in local play.
        /// </summary>
        public OrderLegality TryOrder(Order order)
        {
            // Any refusal in tutorial mode returns WrongPhase, whatever the real reason. The real
            // reason has already been shown to the player by then.
            if (activeTutorial != null)
            {
                // AdvanceTutorial is no game order (GameState doesn't know it), so it isn't checked.
                OrderLegality why_not = order.type == OrderType.AdvanceTutorial ? OrderLegality.Legal : gameState.CanDoOrder(order);
                if (why_not != OrderLegality.Legal)
                {
                    ReportIllegalOrder(why_not, order);
                    return OrderLegality.WrongPhase;
                }
                // Tutorial steps consume AdvanceTutorial orders themselves. Any other allowed
                // order advances the tutorial and then falls through to be applied to the game.
                if (activeTutorial.OrderAllowed(order))
                {
                    activeTutorial.AdvanceWithOrder(order);
                    if (order.type == OrderType.AdvanceTutorial)
                    {
                        return OrderLegality.Legal;
                    }
                    // else carry on, we expect to do this order
                }
                else
                {
                    // The hint depends on which step the tutorial is waiting for: a Continue click
                    // or an in-game action.
                    if (activeTutorial.ExpectedOrderType() == OrderType.AdvanceTutorial)
                    {
                        errorMessage.ShowMessage("Click \"Continue\" to proceed");
                    }
                    else
                    {
                        errorMessage.ShowMessage("Follow the tutorial instructions");
                    }
                    Debug.Log("Tutorial expected " + activeTutorial.requiredOrders[activeTutorial.currentStep]);
                    return OrderLegality.WrongPhase;
                }
            }
            else if (order.type == OrderType.AdvanceTutorial)
            {
                // AdvanceTutorial means nothing outside a tutorial, so it is refused here and
                // never reaches GameState.
                errorMessage.ShowMessage("Trying to advance tutorial, but no tutorial is active");
                return OrderLegality.WrongPhase;
            }

            // The order is applied right away, even in a network game, so the player sees the
            // result before the server confirms it. LoadNetGame later matches it against the
            // server log.
            OrderLegality legality = gameState.DoOrder(order);
            // A refused order is reported and the UI is refreshed, so stale previews from the
            // attempt are redrawn.
            if (legality != OrderLegality.Legal)
            {
                Debug.LogFormat("{0} stopped {1}", legality, order);
                ReportIllegalOrder(legality, order);
                SoftUpdateUI();
            }
            else if (networkManager.PlayingNetGame)
            {
                // wait for the server to tell us this happened
                lastOrderTimestamp = Time.realtimeSinceStartup;
                // Update sends this order to the server on its next frame.
                unsentOrders.Add(order);
            }
            else
            {
                lastOrderTimestamp = Time.realtimeSinceStartup;
                // In local play nothing needs confirming, so the order goes straight into the
                // completed history used by SaveOrdersToFile.
                completedOrders.Add(order);
            }

            return legality;
        }
        /// <summary>
        /// Turns a refusal into a message for the player. Outcomes that normal UI use should never
        /// produce are also logged as warnings.
        /// </summary>
        private void ReportIllegalOrder(OrderLegality problem, Order order)
        {
            switch (problem)
            {
                case OrderLegality.UnrecognizedOrder:
                    Debug.LogWarning(problem + " legality - this probably indicates a bug");
                    errorMessage.ShowMessage("Unrecognized: " + order.type);
                    break;
                case OrderLegality.ProcessingFailure:
                    Debug.LogWarning(problem + " legality - this probably indicates a bug");
                    errorMessage.ShowMessage("Processing Failure: " + order);
                    break;
                // For a wrong-phase refusal, the message names what the current phase requires, so
                // the player knows which step blocks them.
                case OrderLegality.WrongPhase:
                    switch (gameState.Phase)
                    {
                        case TurnPhase.Discard:
                            errorMessage.ShowMessage("First, discard down to your hand limit");
                            break;
                        case TurnPhase.Build:
                            errorMessage.ShowMessage("Either pay for construction or cancel");
                            break;
                        case TurnPhase.Burn:
                            errorMessage.ShowMessage("You must burn cards to continue");
                            break;
                        default:
                            errorMessage.ShowMessage("You can't do that right now");
                            break;
                    }
                    break;
                case OrderLegality.Subsequence:
                    // A subsequence equal to GameState.buildDraw gets its own hint about rotation.
                    // Any other subsequence gets the generic one.
                    if (gameState.subseq == GameState.buildDraw)
                    {
                        errorMessage.ShowMessage("Choose the new room's rotation");
                    }
                    else
                    {
                        errorMessage.ShowMessage("Must resolve the current ability first");
                    }
                    break;
                case OrderLegality.SubsequenceType:
                    Debug.LogWarning(problem + " legality - this probably indicates a bug");
                    errorMessage.ShowMessage("That order doesn't apply to this subsequence type");
                    break;
                case OrderLegality.WrongMode:
                    Debug.LogWarning(problem + " legality - this probably indicates a bug");
                    errorMessage.ShowMessage(string.Format("You can't do that in {0} mode", gameState.mode));
                    break;
                case OrderLegality.MovementInsufficient:
                    errorMessage.ShowMessage("Not enough movement");
                    break;
                case OrderLegality.NoPath:
                    errorMessage.ShowMessage("There is no valid movement path to there");
                    break;
                case OrderLegality.NoDoor:
                    Debug.LogWarning(problem + " legality - this probably indicates a bug");
                    errorMessage.ShowMessage("There is no door in that direction");
                    break;
                case OrderLegality.NoRoom:
                    Debug.LogWarning(problem + " legality - this probably indicates a bug");
                    errorMessage.ShowMessage("There is no room at that location");
                    break;
                case OrderLegality.Tunnel:
                    errorMessage.ShowMessage("You can't stop in a tunnel");
                    break;
                case OrderLegality.AlreadyBuilt:
                    Debug.LogWarning(problem + " legality - this probably indicates a bug");
                    errorMessage.ShowMessage("There is already a room there");
                    break;
                case OrderLegality.TileUnspecified:
                    Debug.LogWarning(problem + " legality - this probably indicates a bug");
                    errorMessage.ShowMessage("First choose a room tile");
                    break;
                case OrderLegality.NeedReverseDoor:
                    // The same legality covers both the Mystic Elevator subsequence and normal
                    // building, so the message is chosen by the current subsequence phase.
                    if (gameState.subseq != null && gameState.subseqPhase == SubseqPhase.MysticElevator)
                    {
                        errorMessage.ShowMessage("The Mystic Elevator must connect to an existing room");
                    }
                    else
                    {
                        errorMessage.ShowMessage("You need a door facing the way you came in");
                    }
                    break;
                case OrderLegality.TooManyChoices:
                    errorMessage.ShowMessage("You've selected too many");
                    break;
                case OrderLegality.TooFewChoices:
                    errorMessage.ShowMessage("You haven't selected enough");
                    break;
                case OrderLegality.DuplicateChoice:
                    Debug.LogWarning(problem + " legality - this probably indicates a bug");
                    errorMessage.ShowMessage("You can't select the same thing more than once");
                    break;
                case OrderLegality.CardMissing:
                    Debug.LogWarning(problem + " legality - this probably indicates a bug");
                    errorMessage.ShowMessage("That card is not available");
                    break;
                // Both legacy count outcomes share one message.
                case OrderLegality.WrongCardCount:
                case OrderLegality.WrongNameCount:
                    Debug.LogWarning(problem + " legality is deprecated");
                    errorMessage.ShowMessage("You've selected the wrong amount");
                    break;
                case OrderLegality.GemsInsufficient:
                    errorMessage.ShowMessage("The gems on the selected cards do not cover the cost");
                    break;
                case OrderLegality.IrrelevantCard:
                    errorMessage.ShowMessage("Every card must include a relevant gem");
                    break;
                case OrderLegality.MustBeEmpty:
                    errorMessage.ShowMessage("The selected room must be empty");
                    break;
                case OrderLegality.MustHavePlayer:
                    errorMessage.ShowMessage("The selected room must contain a player");
                    break;
                case OrderLegality.MustHaveAbility:
                    errorMessage.ShowMessage("That room has no ability");
                    break;
                case OrderLegality.InvalidTarget:
                    errorMessage.ShowMessage("That target is not valid");
                    break;
                case OrderLegality.SkillAlreadyUsed:
                    errorMessage.ShowMessage("You can only use that skill once per turn");
                    break;
                case OrderLegality.SkillPassive:
                    errorMessage.ShowMessage("That skill will be used automatically (hold for info)");
                    break;
                case OrderLegality.GameOver:
                    errorMessage.ShowMessage("The game has ended");
                    break;

                default:
                    errorMessage.ShowMessage(problem.ToString());
                    break;
            }
        }

        /// <summary>
        /// Runs after each order's effects finish. It clears any error, refreshes the UI, plays the
        /// room sound for UseRoom, and pans the camera when auto-follow is on.
        /// </summary>
        private void FinishedOrderFollowup(Order order)
        {
            // A completed order means the last error no longer applies, so it is dismissed before
            // the refresh.
            errorMessage.Dismiss();

            SoftUpdateUI();

            switch (order.type)
            {
                case OrderType.UseRoom:
                    if (roomAbilitySound != null)
                    {
                        roomAbilitySound.PlaySound();
                    }
                    break;
                default:
                    //no op
                    break;
            }

            // Only orders that change where the action is move the camera. All other types keep
            // the current view.
            if (autoCamera)
            {
                switch (order.type)
                {
                    case OrderType.ChooseLocation:
                        mapView.PanTo(order.GetArgsAsLoc(), false);
                        break;
                    // Changes to active construction subseq
                    case OrderType.Build:
                    case OrderType.ChooseRotation:
                        if (gameState.Phase == TurnPhase.Build || gameState.Phase == TurnPhase.Enter)
                        {
                            // Pans to the cell beyond the tentative room in the build direction,
                            // which is where the new room will go. GoFrom returns null when there
                            // is no crossing, and then the camera stays put.
                            var pan = gameState.map.GoFrom(gameState.tentativeMove, gameState.buildDirection);
                            if (pan != null)
                            {
                                mapView.PanTo(pan.Value, false);
                            }
                        }
                        break;
                    default: // no op
                        break;
                }
            }
        }

        /// <summary>
        /// Debug trace of completed orders, enabled by printOrders.
        /// </summary>
        private void DidOrder(Order order)
        {
            if (printOrders)
            {
                Debug.Log("Did: " + order.ToString());
            }
        }

        private void GenOrder(Order order)
        {
        }

        /// <summary>
        /// Debug trace of turn phases, enabled by printPhases.
        /// </summary>
        private void StartingPhase(TurnPhase phase)
        {
            if (printPhases)
            {
                Debug.Log("Phase: " + phase);
            }
        }

        /// <summary>
        /// The revealed-cards panel is refreshed as soon as a subsequence begins, without waiting
        /// for the order followup.
        /// </summary>
        private void StartingSubsequence(Subsequence sub)
        {
            if (printPhases)
            {
                Debug.Log("Subsequence with discard: " + sub.discard);
            }
            revealedCardsPanel.UpdateFromGameView(this);

            // When a subsequence discards the whole hand, every card is pre-selected, so the
            // player only has to confirm.
            if (ClientHasControl && sub.discard == DiscardType.All)
            {
                SelectWholeHand();
            }
        }

        private IEnumerator DemoOrders()
        {
            var beat = new WaitForSeconds(0.5f);
            var pause = new WaitForSeconds(1.0f);
            yield return pause;
            TryOrder(Order.BuildInDir(Direction.East));
            yield return beat;
            TryOrder(new Order(OrderType.ChooseCard, null));
            yield return beat;
            TryOrder(Order.RotateTile(1));
            yield return beat;
            TryOrder(Order.BuildInDir(Direction.North));
            yield return beat;
            TryOrder(new Order(OrderType.ChooseCard, null));
            yield return beat;
            TryOrder(Order.RotateTile(0));
            yield return beat;
            TryOrder(Order.BuildInDir(Direction.East));
            yield return beat;
            TryOrder(new Order(OrderType.ChooseCard, null));
            yield return beat;
            TryOrder(Order.RotateTile(2));
            yield return beat;
            TryOrder(new Order(OrderType.DefaultAction));
            yield return pause;
            TryOrder(Order.BuildInDir(Direction.South));
            yield return beat;
            TryOrder(new Order(OrderType.ChooseCard, null));
            yield return beat;
            TryOrder(Order.RotateTile(3));
            yield return beat;
            TryOrder(new Order(OrderType.DefaultAction));
            yield return pause;
            TryOrder(Order.ToLoc(new Loc(1, 1)));
            yield return beat;
            TryOrder(Order.BuildInDir(Direction.North));
            yield return beat;
            TryOrder(new Order(OrderType.ChooseCard, null));
            yield return beat;
            TryOrder(Order.RotateTile(0));
            yield return beat;
            TryOrder(new Order(OrderType.DefaultAction));
        }

        #region Simple UI actions

        /// <summary>
        /// Ignores out-of-range players and a missing game or map. The active player is shown at
        /// the tentative move, because that is where their pawn sits mid-turn. Other players are
        /// shown at their committed location.
        /// </summary>
        public void PanMapToPlayer(int playerNum, bool instant = false)
        {
            if (gameState != null && mapView != null && playerNum >= 0
                && playerNum < gameState.players.Count)
            {
                // Example: during player 1's turn, a pan to player 1 goes to the room being
                // previewed, and a pan to player 0 goes to player 0's current room.
                if (playerNum == gameState.currentPlayerNum)
                    mapView.PanTo(gameState.tentativeMove, instant);
                else
                    mapView.PanTo(gameState.players[playerNum].Loc, instant);
            }
        }
        /// <summary>
        /// Asking to follow the current player also turns auto-follow back on.
        /// </summary>
        public void PanMapToCurrentPlayer(bool instant = false)
        {
            if (gameState != null)
            {
                autoCamera = true;
                PanMapToPlayer(gameState.currentPlayerNum, instant);
            }
        }
        /// <summary>
        /// Does nothing while spectating.
        /// </summary>
        public void PanMapToViewpointPlayer(bool instant = false)
        {
            var vpn = ViewpointPlayerNum;
            if (vpn >= 0)
                PanMapToPlayer(vpn, instant);
        }

        /// <summary>
        /// Confirm is only sent on this device's turn.
        /// </summary>
        public void Confirm()
        {
            if (ClientHasControl)
            {
                TryOrder(new Order(OrderType.Confirm));
            }
        }

        /// <summary>
        /// Backs out of the most recent step. While choosing a skill target it leaves skill mode,
        /// and for card-targeting skills it sends UseSkill with -1. Otherwise it sends Cancel and
        /// clears the hand selection only if Cancel was legal.
        /// </summary>
        public void Cancel()
        {
            if (ClientHasControl)
            {
                // Skill mode is left before the order is sent, so the indicator hides even if the
                // order is refused.
                if (UsingSkill)
                {
                    // catch it early
                    UsingSkill = false;
                    skillUseIndicator.Hide();
                    // now get order ready
                    if (Skills.TargetsCard(gameState.CurrentPlayer.skill))
                    {
                        TryOrder(new Order(OrderType.UseSkill, -1));
                    }
                    else
                    {
                        Debug.LogWarning("Canceling skill with unexpected targeting requirements");
                    }
                    contextInstruction.UpdateFromGameView(this);
                }
                else
                {
                    // If Cancel is refused, the selection is kept so the player can still confirm
                    // it.
                    var why_not = TryOrder(new Order(OrderType.Cancel));
                    if (why_not == OrderLegality.Legal)
                        UnselectWholeHand();
                }
            }
        }

        /// <summary>
        /// A move to the room already being previewed is skipped, so no redundant order is sent.
        /// </summary>
        public void MoveTo(Loc loc)
        {
            // Compares against the tentative move, not the committed location, so the player can
            // move back to a room left earlier in the turn.
            if (ClientHasControl && gameState != null && gameState.tentativeMove != loc)
            {
                TryOrder(Order.ToLoc(loc));
            }
        }

        /// <summary>
        /// A door click either enters the existing room behind it or, when the cell is empty,
        /// builds through the door. Building may first need a move into the door's own room.
        /// </summary>
        public void UseDoor(Loc roomLoc, Direction doorDirection)
        {
            if (ClientHasControl)
            {
                // GoFrom returns null for a door that cannot be crossed, and then no order is
                // sent.
                Loc? dest = gameState.map.GoFrom(roomLoc, doorDirection);
                if (dest == null)
                {
                    // Not traversable?
                    Debug.LogWarning("Tried to use non-traversable door");
                }
                else if (gameState.map[dest.Value] == null)
                {
                    // Building starts from the tentative room, so the player first moves into the
                    // door's room. The build is sent only if that move was legal.
                    if (gameState.tentativeMove != roomLoc)
                    {
                        // visit this room first
                        OrderLegality why_not = TryOrder(Order.ToLoc(roomLoc));
                        if (why_not == OrderLegality.Legal)
                        {
                            TryOrder(Order.BuildInDir(doorDirection));
                        }
                    }
                    else
                    {
                        TryOrder(Order.BuildInDir(doorDirection));
                    }
                }
                else
                {
                    // The cell behind the door already has a room, so this is a plain move there.
                    MoveTo((Loc)dest);
                }
            }
        }

        #endregion

        #region Skills

        /// <summary>
        /// True while the player is picking a card for a card-targeting skill. SelectHandCard and
        /// Cancel then route clicks into UseSkill orders.
        /// </summary>
        public bool UsingSkill { get; protected set; }

        /// <summary>
        /// Pressing the skill button again while choosing a target cancels skill mode. Skills that
        /// target no card are refused with a message, and an exhausted skill is refused before
        /// either case.
        /// </summary>
        public void BeginUseSkill()
        {
            if (ClientHasControl)
            {
                if (gameState.CurrentPlayer.skillExhausted)
                {
                    errorMessage.ShowMessage("You can only use that skill once per turn");
                }
                else if (Skills.TargetsCard(gameState.CurrentPlayer.skill))
                {
                    if (UsingSkill)
                    {
                        Cancel();
                    }
                    else
                    {
                        UsingSkill = true;
                        skillUseIndicator.Show();
                        contextInstruction.UpdateFromGameView(this);
                    }
                }
                else
                {
                    errorMessage.ShowMessage("That skill will be used automatically (hold for info)");
                }
            }
        }

        #endregion

        #region Selecting cards
        /// <summary>
        /// Click handler for the viewpoint hand. The clicked object must carry a CardView, or
        /// SelectHandCard logs a warning.
        /// </summary>
        public void SelectHand(GameObject go)
        {
            SelectHandCard(go.GetComponent<CardView>());
        }

        /// <summary>
        /// Routes a hand click by state: a skill target pick, a toggle in a multi-card choice, or a
        /// single warpstone pick. overrideControlLock lets Update mark cards on behalf of bots in
        /// the demo loop, when the client never has control.
        /// </summary>
        public void SelectHandCard(CardView cardView, bool overrideControlLock = false)
        {
            if (ClientHasControl || overrideControlLock)
            {
                if (cardView == null)
                {
                    Debug.LogWarning("Tried to select null card");
                    return;
                }

                // In skill mode the click is the skill's target: the card id goes into a UseSkill
                // order and skill mode ends.
                if (UsingSkill && Skills.TargetsCard(gameState.CurrentPlayer.skill))
                {
                    UsingSkill = false;
                    skillUseIndicator.Hide();
                    TryOrder(new Order(OrderType.UseSkill, cardView.card.id));
                    contextInstruction.UpdateFromGameView(this);
                }
                else if (HandSelectionHypotheticallyActive())
                {
                    // Toggles the card in and out of the selection, with the mark drawn to match.
                    // Confirming later sends the cards in the order they were selected.
                    if (selectedHandCards.Contains(cardView))
                    {
                        playerHand.DisplayMarked(cardView, false);
                        selectedHandCards.Remove(cardView);
                    }
                    else
                    {
                        playerHand.DisplayMarked(cardView, true);
                        selectedHandCards.Add(cardView);
                    }

                    // During the Build phase the construction panel shows whether the selection
                    // covers the cost, so it is refreshed after each toggle.
                    if (gameState.Phase == TurnPhase.Build)
                    {
                        constructionPanel.UpdateFromGameView(this);
                    }

                    if (cardSelectSound != null)
                    {
                        cardSelectSound.PlaySound();
                    }
                }
                else if (WarpPossible()
                    && cardView.card.CurrentGems(gameState, gameState.CurrentPlayer).Contains(Gem.Warpstone)
                )
                {
                    // Warping takes one card carrying a warpstone gem. A new pick replaces the old
                    // one, and clicking the picked card again deselects it.
                    if (selectedHandCards.Contains(cardView))
                    {
                        playerHand.DisplayMarked(cardView, false);
                        selectedHandCards.Remove(cardView);
                    }
                    else
                    {
                        // only one selectedHandCard
                        selectedHandCards.Clear();
                        selectedHandCards.Add(cardView);
                        // ensure others' marks are removed
                        playerHand.DisplayAllMarks(selectedHandCards);

                    }

                    // The warp panel opens or closes depending on whether a card is picked.
                    warpPanel.UpdateFromGameView(this);

                    if (cardSelectSound != null)
                    {
                        cardSelectSound.PlaySound();
                    }
                }
            }
        }

        /// <summary>
        /// Clears the selection, removes every mark in the viewpoint hand, and refreshes the warp
        /// panel, which depends on the selection.
        /// </summary>
        public void UnselectWholeHand()
        {
            selectedHandCards.Clear();
            playerHand.DisplayAllMarks(selectedHandCards);
            warpPanel.UpdateFromGameView(this);
        }

        /// <summary>
        /// Selects every card shown in playerHand, in its display order.
        /// </summary>
        public void SelectWholeHand()
        {
            selectedHandCards.Clear();
            // playerHand enumerates its CardViews, so the whole displayed hand is selected.
            selectedHandCards.AddRange(playerHand);
            playerHand.DisplayAllMarks(selectedHandCards);
        }

        /// <summary>
        /// Keeps the selection in line with the hand. It runs on each SoftUpdateUI, so cards that
        /// were played, discarded or lost are dropped automatically.
        /// </summary>
        public void RemoveIllegalHandSelections()
        {
            // Without control or a seat, nothing may stay selected, and skill mode is also ended.
            if (ViewpointPlayer == null || !ClientHasControl)
            {
                selectedHandCards.Clear();
                UsingSkill = false;
                skillUseIndicator.Hide();
                return;
            }

            // search-and-destroy to avoid index shift
            for (int i = selectedHandCards.Count - 1; i >= 0; i--)
            {
                // Null entries are removed too, including one that Update's bot replay adds.
                if (selectedHandCards[i] == null
                    || !ViewpointPlayer.hand.Contains(selectedHandCards[i].card)
                    )
                {
                    selectedHandCards.RemoveAt(i);
                }
            }
        }
        /// <summary>
        /// Sends the selection as card ids in one choose order. The construction panel's warpstone
        /// toggle switches the order type. On a refusal the selection stays, so the player can
        /// adjust it.
        /// </summary>
        public void ConfirmHandSelection()
        {
            if (ClientHasControl)
            {
                OrderType whichChoose = OrderType.ChooseCard;

                // Check for warpstone
                if (constructionPanel.Open && constructionPanel.forceUseWarpstone != null
                    && constructionPanel.forceUseWarpstone.isOn)
                {
                    // The toggle only counts while the construction panel is open.
                    whichChoose = OrderType.ConstructWithWarpstone;
                }

                // Ids follow the order in which the cards were selected.
                Order hand_choice = new Order(whichChoose,
                    selectedHandCards.Select((CardView cv) => cv.card.id)
                    );
                var why_not = TryOrder(hand_choice);

                if (why_not != OrderLegality.Legal)
                {
                    // don't unselect
                }
                else
                {
                    UnselectWholeHand();
                }
            }
        }

        /// <summary>
        /// Sends the picked warpstone card as a Warp order. The pick is cleared only on success,
        /// and the panel is refreshed either way.
        /// </summary>
        public void ConfirmWarp()
        {
            if (ClientHasControl)
            {
                Order warpOrder = new Order(OrderType.Warp,
                    selectedHandCards.Select((CardView cv) => cv.card.id)
                    );
                // On success only the list is cleared; the card marks are redrawn on the next UI
                // refresh.
                var why_not = TryOrder(warpOrder);

                if (why_not != OrderLegality.Legal)
                {
                    // don't unselect
                }
                else
                {
                    selectedHandCards.Clear();
                }
                warpPanel.UpdateFromGameView(this);
            }
        }

        /// <summary>
        /// Drops the warp pick and closes the warp panel through its refresh.
        /// </summary>
        public void CancelWarp()
        {
            if (ClientHasControl)
            {
                UnselectWholeHand();
                warpPanel.UpdateFromGameView(this);
            }
        }

        /// <summary>
        /// Like HandSelectionHypotheticallyActive, but false whenever it is not this device's turn.
        /// </summary>
        public bool HandSelectionActive()
        {
            if (ClientHasControl)
            {
                return HandSelectionHypotheticallyActive();
            }
            return false;
        }

        /// <summary>
        /// Says whether the current step is a hand-card choice, without checking who has control.
        /// Update's bot replay relies on that to mark a bot's cards in the demo.
        /// </summary>
        public bool HandSelectionHypotheticallyActive()
        {
            // discard take precedence
            if (gameState.subseq != null)
            {
                // While a subsequence is open it decides alone: only its Discard phase takes card
                // choices, whatever the turn phase.
                if (gameState.subseqPhase == SubseqPhase.Discard)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            // Outside subsequences, the Discard and Build phases take card choices.
            switch (gameState.Phase)
            {
                case TurnPhase.Discard:
                case TurnPhase.Build:
                    return true;
                default:
                    return false;
            }
        }
        #endregion

        #region Room Abilities
        /// <summary>
        /// Warping needs control, the Move phase with no subsequence, and a tentative room at a
        /// nonzero distance from the player, so a player who has not moved cannot warp.
        /// </summary>
        public bool WarpPossible()
        {
            if (!ClientHasControl)
            {
                return false;
            }
            if (gameState.subseq == null
                && gameState.Phase == TurnPhase.Move
                && gameState.TentativeRoom != null
                && gameState.TentativeRoom.distFromPlayer != 0 // Don't warp if you didn't move
                )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the current room's ability, only on this device's turn.
        /// </summary>
        public void UseRoom()
        {
            if (ClientHasControl)
            {
                TryOrder(Order.UseRoom);
            }
        }

        public void DefaultAction()
        {
            if (ClientHasControl)
            {
                TryOrder(Order.DefaultAction);
            }
        }

        /// <summary>
        /// Click handler for every displayed hand. It resolves the clicked CardView and lets
        /// SelectBurnCard decide whether the click counts.
        /// </summary>
        public void SelectBurn(GameObject go)
        {
            SelectBurnCard(go.GetComponent<CardView>());
        }

        /// <summary>
        /// Toggles one card in the burn candidates and sends the full new list as ConsiderCards.
        /// Example: considered [4, 7], click 7 gives [4]; click 9 gives [4, 7, 9].
        /// </summary>
        public void SelectBurnCard(CardView cv)
        {
            // Only during this device's burn phase with no subsequence, and only for a real card
            // view.
            if (ClientHasControl && gameState.Phase == TurnPhase.Burn
                && gameState.subseq == null && cv != null)
            {
                var target_id = cv.card.id;
                bool already_considered = false;
                var updated_ids = new List<int>();
                // Rebuilds the list without the target, keeping the rest in their order, and notes
                // whether the target was there.
                foreach (var card_in_ids in gameState.consideredCardIDs)
                {
                    if (card_in_ids == target_id)
                    {
                        already_considered = true;
                    }
                    else
                    {
                        updated_ids.Add(card_in_ids);
                    }
                }
                if (!already_considered)
                {
                    updated_ids.Add(target_id);
                }

                // The new list goes through TryOrder, so a network game records it like any other
                // order. SoftUpdateUI then redraws the marks from the state.
                TryOrder(new Order(OrderType.ConsiderCards, updated_ids));
            }
        }

        public void BurnConsideredCards()
        {
            if (ClientHasControl)
            {
                // Burns exactly the cards the state currently has marked as considered.
                TryOrder(new Order(OrderType.ChooseCard, gameState.consideredCardIDs));
            }
        }

        /// <summary>
        /// Sends the elevator destination as a plain location order.
        /// </summary>
        public void MoveElevator(Loc destination)
        {
            if (ClientHasControl)
            {
                TryOrder(Order.ToLoc(destination));
            }
        }
        #endregion

        #region UI details
        /// <summary>
        /// Loads the skill into the detail panel and then shows it.
        /// </summary>
        public void ShowSkillDetail(Skill skill)
        {
            skillDetail.Set(skill);
            skillDetail.Show();
        }

        public void ShowRoomDetail(RoomTile tile)
        {
            roomDetail.Set(tile);
            roomDetail.Show();
        }

        /// <summary>
        /// Card details are drawn for the viewpoint player. While spectating, that player is null.
        /// </summary>
        public void ShowCardDetail(Card card, bool reverse = false)
        {
            cardDetail.Set(card, ViewpointPlayer, reverse);
            cardDetail.Show();
        }

        public void ShowGameplayBasics()
        {
            gameplayBasics.Show();
        }

        /// <summary>
        /// Redraws before showing, so the panel opens on the current discards.
        /// </summary>
        public void ShowDiscards()
        {
            discardView.RedrawFromGameView(this);
            discardView.Show();
        }

        #endregion
        #region Inputs
        /// <summary>
        /// Per-frame loop. It sends queued network orders, restores the auto camera, routes input
        /// to the top visible layer, replays one in-progress order when due, reports bot results,
        /// and starts bot thinking or a new demo loop. The order matters: the input branch sets
        /// HasFocus, and replay reads it later in the same frame.
        /// </summary>
        void Update()
        {
            // The batch is submitted first and then moved to pendingOrders in the same order,
            // which is what LoadNetGame expects when it matches the server log.
            if (unsentOrders.Count > 0)
            {
                networkManager.SubmitOrders(unsentOrders);
                foreach (Order o in unsentOrders)
                {
                    pendingOrders.Enqueue(o);
                }
                unsentOrders.Clear();
            }

            // Ten seconds of real time after the last manual camera move, auto-follow comes back.
            if (Time.realtimeSinceStartup > lastManualMoveTimestamp + 10)
            {
                autoCamera = true;
            }

            // Toggled before the modal check, so enlarging the UI works even with a panel open.
            if (ViewpointInput.GetButtonDown("SizeUI") && uiEnlargePref != null)
            {
                uiEnlargePref.Value = !uiEnlargePref.Value;
            }

            // Only one layer receives input per frame: a modal panel, then another screen, then
            // the pause menu, then the game. HasFocus is true only in the last case.
            var modal = VisibleModal;
            if (modal != null)
            {
                // Modal
                HasFocus = false;

                if (ViewpointInput.GetAnyButtonDown()
                    || ViewpointInput.GetAnyNegativeButtonDown()
                    )
                {
                    // Any button closes the modal except the size toggle, so enlarging the UI does
                    // not dismiss what the player is reading.
                    if (!ViewpointInput.GetButtonDown("SizeUI"))
                    {
                        modal.Hide();
                    }
                }
            }
            else if (VisibleOtherScreen != null)
            {
                // Another screen is showing, so no game input is read and focus stays off.
                HasFocus = false;
                // No futher controls (tutorial, you can play on network, etc.)
            }
            else if (!pauseMenu.Hidden && pauseMenu.gameObject.activeInHierarchy)
            {
                // With the pause menu open, only the menu button works, to close it again.
                HasFocus = false;
                if (ViewpointInput.GetButtonDown("UIMenu"))
                {
                    pauseMenu.Toggle();
                }
            }
            else // Active player
            {
                HasFocus = true;

                if (ViewpointInput.GetButtonDown("UIMenu"))
                {
                    pauseMenu.Toggle();
                }

                if (ViewpointInput.GetButtonDown("MapActivePlayer"))
                {
                    PanMapToCurrentPlayer();
                }
                if (ViewpointInput.GetButtonDown("MapViewpointPlayer"))
                {
                    PanMapToViewpointPlayer();
                }
                if (ViewpointInput.GetButtonDown("PlayerList"))
                {
                    playerListExpand.Toggle();
                }
                if (ViewpointInput.GetButtonDown("SkillDetail"))
                {
                    var vpn = ViewpointPlayerNum;
                    if (vpn >= 0)
                    {
                        ShowSkillDetail(gameState.players[vpn].skill);
                    }
                }
                if (ViewpointInput.GetButtonDown("HideUI"))
                {
                    uiOverlay.Toggle();
                }
                // Cancel and submit keys act only on this device's turn. The warp panel takes them
                // first. Otherwise they are forwarded only if the state says the order is legal,
                // so an idle key press shows no error.
                if (ClientHasControl)
                {
                    if (ViewpointInput.GetButtonDown("UICancel"))
                    {
                        // An open warp panel claims the key, and the game's Cancel is not tried.
                        if (warpPanel.Open)
                        {
                            CancelWarp();
                        }
                        else if (gameState.CanDoOrder(new Order(OrderType.Cancel)) == OrderLegality.Legal)
                        {
                            Cancel();
                        }
                    }
                    if (ViewpointInput.GetButtonDown("UISubmit"))
                    {
                        if (warpPanel.Open)
                        {
                            ConfirmWarp();
                        }
                        else if (gameState.CanDoOrder(new Order(OrderType.Confirm)) == OrderLegality.Legal)
                        {
                            Confirm();
                        }
                    }
                }

            }

            // Orders are replayed only while the game has focus, except in a network game, which
            // keeps catching up behind menus.
            if (HasFocus || networkManager.PlayingNetGame)
            {
                // One order per interval, counted from lastOrderTimestamp, and never while a bot
                // thread may still be filling the queue.
                if (inProgressOrders.Count > 0 && Time.realtimeSinceStartup > lastOrderTimestamp + replayIntervalPref.Value
                    && !BotThreadRunning)
                {
                    // In the demo loop, each order also waits for card animations to finish, so
                    // moves do not overlap on screen.
                    if (!botLoop || Time.realtimeSinceStartup > cardAreaManager.AnimationFinishTime)
                    {
                        Order nextUp = inProgressOrders.Peek();

                        // In the demo loop a card choice is shown before it is applied: the bot's
                        // cards are marked first. On a later pass, when the selection is no longer
                        // empty, the else branch applies the order.
                        if (botLoop && nextUp.type == OrderType.ChooseCard
                            && nextUp.args.Length > 0 && HandSelectionHypotheticallyActive()
                            && selectedHandCards.Count == 0)
                        {
                            // select client cards for this group
                            foreach (int id in nextUp.args)
                            {
                                // Only cards shown in the viewpoint hand can be marked. Ids not
                                // found there are skipped.
                                var targ_view = playerHand.FindID(id);
                                if (targ_view != null)
                                {
                                    SelectHandCard(targ_view, true);
                                }
                            }
                            // If nothing could be marked, the count is forced above zero so the
                            // next pass applies the order instead of retrying the marking on every
                            // frame.
                            if (selectedHandCards.Count == 0)
                            {
                                Debug.LogWarning("Failed to select hand cards");
                                selectedHandCards.Add(null);
                            }
                        }
                        else
                        {
                            // Dequeue comes before DoOrder, so an illegal order is dropped instead
                            // of blocking the queue.
                            inProgressOrders.Dequeue();
                            OrderLegality why_not = gameState.DoOrder(nextUp);
                            if (why_not != OrderLegality.Legal)
                            {
                                Debug.LogError(why_not + " when applying in-progress order " + nextUp);
                                errorMessage.ShowMessage("Problem with game instructions from server");
                            }
                            // Recorded as completed even when refused, so completedOrders stays
                            // position-aligned with the server log used by LoadNetGame.
                            completedOrders.Add(nextUp);
                        }
                        // Reset after marking cards as well, so the order itself waits one more
                        // interval.
                        lastOrderTimestamp = Time.realtimeSinceStartup;
                    }
                }
            }

            // Flags from UponBotFinishedThinking are handled here in Update and then cleared.
            if (botStuck)
            {
                errorMessage.ShowMessage("Bot couldn't make up its mind");
                botStuck = false;
            }
            if (botSkipped)
            {
                Debug.Log("Ignoring bot result because we don't need one right now");
                botSkipped = false;
            }

            // Bots play only in authoritative games, and only once every queued order has been
            // applied, so each think sees a settled state.
            if (gameState != null && gameState.authoritative && inProgressOrders.Count == 0)
            {
                if (!gameState.gameIsOver)
                {
                    // Indexed by the current player. ControlManager must therefore have a
                    // controller for every seat.
                    PlayerController currentPlayerController = controlManager.controllerForPlayer[gameState.currentPlayerNum];
                    if (currentPlayerController.IsBot())
                    {
                        IBot bot = controlManager.GetBot(currentPlayerController);
                        if (bot == null)
                        {
                            errorMessage.ShowMessage("Couldn't locate bot for current player");
                        }
                        else if (!bot.Thinking && !BotThreadRunning)
                        {
                            // Remembered before the think starts, so its result can later be
                            // matched to this game.
                            botGameState = gameState;
                            if (useThreadsForBots)
                            {
                                // The thread runs BeginThink on the gameState field as it is when
                                // the thread starts, and passes 0 as the second argument.
                                // BotThreadRunning stays true until the thread ends.
                                botThread = new Thread(() =>
                                {
                                    bot.BeginThink(gameState, 0, UponBotFinishedThinking);
                                });
                                botThread.Start();
                            }
                            else
                            {
                                bot.BeginThink(gameState, 0, UponBotFinishedThinking);
                            }
                        }
                    }
                }
                else if (botLoop && HasFocus)
                {
                    // After a demo game ends and ten seconds pass with nothing queued, a fresh
                    // random demo game starts.
                    if (!inProgressOrders.Any() && Time.realtimeSinceStartup > lastOrderTimestamp + 10)
                    {
                        StartBotGameLoop();
                    }
                }
            }

        }
        /// <summary>
        /// Callback with a bot's finished plan. The plan is queued only if the game it was started
        /// on is still loaded, authoritative and running, with nothing else queued. Otherwise
        /// botSkipped is set for Update to log.
        /// </summary>
        protected void UponBotFinishedThinking(IBot bot)
        {
            // TOCTOU issue: possibly automatically paused or something
            if (gameState != null && gameState == botGameState && gameState.authoritative
                && !gameState.gameIsOver && inProgressOrders.Count == 0)
            {
                // The whole plan is queued at once, and Update then replays it one order per
                // interval.
                foreach (var b_order in bot.PreferredMoves)
                {
                    inProgressOrders.Enqueue(b_order);
                }
                // A plan with no orders leaves the queue empty. Update shows an error for it, and
                // with the queue still empty the bot is asked again on a later frame.
                if (inProgressOrders.Count == 0)
                {
                    botStuck = true;
                }
            }
            else
            {
                botSkipped = true;
            }
        }

        #endregion

        #region Achievements
        /// <summary>
        /// Records progress from one finished construction for the achieving player. The inputs are
        /// state counters, the door's cost and points, the cards used, the points earned, and the
        /// gems left over.
        /// </summary>
        protected void UponAchConstructionFinished(Player player, Door door, int[] cardIDs, int pointsEarned, GemGroup leftoverGems)
        {
            if (MidGameAchievementsAllowed(player.playerNum))
            {

                achMgr.NoteProgress("fobla", gameState.doorsBuiltThisTurn);
                achMgr.NoteProgress("foste", player.recentDoorScores.Sum());
                achMgr.NoteProgress("fpuri", gameState.diamondOnlyPointsThisTurn);

                // Counts every gem in the cost, with repeats. The count below instead counts
                // distinct kinds.
                int costGemCount = door.cost.Count;

                // Counts how many kinds from Gems.All appear in the cost. Example: a cost of two
                // of one gem and one of another gives costGemCount 3 and distinctCostGems 2.
                int distinctCostGems = 0;
                foreach (var gem in Gems.All)
                {
                    if (door.cost.Contains(gem))
                    {
                        distinctCostGems++;
                    }
                }
                if (distinctCostGems >= 6)
                {
                    achMgr.NoteProgress("fimpr", 1);
                }
                if (distinctCostGems == 1 && door.points == 5)
                {
                    achMgr.NoteProgress("fharm", 1);
                }

                if (door.points == 6)
                {
                    achMgr.NoteProgress("fprep", 1);
                }

                if (costGemCount >= 2 && player.hand.Count >= 3)
                {
                    achMgr.NoteProgress("fdupl", 1);
                }

                // Counts only constructions paid with exactly four cards.
                if (cardIDs.Length == 4)
                {
                    achMgr.NoteProgress("fconc", 1);
                }
                // Needs positive points of at least twice the door's value. Example: a 3-point
                // door needs 6 or more points earned.
                if (pointsEarned > 0 && pointsEarned >= 2 * door.points)
                {
                    achMgr.NoteProgress("fdeco", 1);
                }

                if (gameState.tentativeMove == gameState.lastBuiltLoc)
                {
                    achMgr.NoteProgress("fexca", 1);
                }
                // Free doors are skipped. The leftover check below looks for any gem that could
                // pay for another construction.
                if (costGemCount > 0)
                {
                    if (pointsEarned >= 2 * cardIDs.Length)
                    {
                        achMgr.NoteProgress("fperm", 1);
                    }

                    // Leftovers count if any standard gem, diamond or echoglass remains, or more
                    // than one warpstone. Example: a single warpstone left alone still counts as
                    // empty.
                    var nonEmptyGemCategory = false;
                    // Count gems that you could use to build more
                    foreach (var gem in Gems.Standard)
                    {
                        if (leftoverGems[gem] > 0)
                        {
                            nonEmptyGemCategory = true;
                            break;
                        }
                    }
                    if (leftoverGems[Gem.Diamond] > 0)
                    {
                        nonEmptyGemCategory = true;
                    }
                    // Echoglass will also count, as could always be usable
                    if (leftoverGems[Gem.Echoglass] > 0)
                    {
                        nonEmptyGemCategory = true;
                    }
                    // Warpstone actually only counts for 1 (can only build 1 more)
                    if (leftoverGems[Gem.Warpstone] > 1)
                    {
                        nonEmptyGemCategory = true;
                    }

                    // Noted only when no usable gem is left after paying.
                    if (!nonEmptyGemCategory)
                    {
                        achMgr.NoteProgress("ftran", 1);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the points just earned for the achieving player.
        /// </summary>
        protected void UponAchPoints(Player player, int pointsEarned)
        {
            if (MidGameAchievementsAllowed(player.playerNum))
            {
                achMgr.NoteProgress("points", pointsEarned);
            }
        }

        protected void UponAchCardsKept(Player player, int cardsKept)
        {
            if (MidGameAchievementsAllowed(player.playerNum))
            {
                achMgr.NoteProgress("fdivi", cardsKept);
            }
        }

        protected void UponAchTurnComplete(Player player)
        {
            if (MidGameAchievementsAllowed(player.playerNum))
            {
                // Points gained this turn, counted from the state's score at turn start. Example:
                // score 14 after starting the turn at 9 gives 5.
                int turnScore = player.score - gameState.scoreAtTurnStart;

                achMgr.NoteProgress("turnscore", turnScore);

                // The turn-count checks are cumulative: an early turn passes every threshold it is
                // under, so the fifth turn records under all three score keys below.
                if (player.turnsTaken <= 1)
                {
                    achMgr.NoteProgress("turn1", turnScore);
                }

                if (player.turnsTaken <= 5)
                {
                    achMgr.NoteProgress("fast15_5", player.score);
                }
                if (player.turnsTaken <= 6)
                {
                    achMgr.NoteProgress("fast20_6", player.score);
                }
                if (player.turnsTaken <= 7)
                {
                    achMgr.NoteProgress("fast20_7", player.score);
                }

                achMgr.NoteProgress("fcont", player.hand.Count);
                achMgr.NoteProgress("fprest", player.turnsScoring2plus);
                achMgr.NoteProgress("fpres", player.turnsScoring4plus);

                achMgr.NoteProgress("fcaff", gameState.roomsEnteredThisTurn.Count);
                if (gameState.handEmptiedOnConstructionThisTurn)
                {
                    achMgr.NoteProgress("fconj", player.hand.Count);
                }

            }
        }

        /// <summary>
        /// Runs once when the game ends. For each eligible player it compares the gem counts summed
        /// over the doors they built, then records game-level progress if any player was eligible.
        /// The flag at the end blocks a second award for this game.
        /// </summary>
        protected void UponAchGameComplete()
        {
            bool gameWasEligible = false;
            int playerScoreSum = 0;

            // Every player's score goes into the sum, whether or not that player is eligible.
            foreach (var player in gameState.players)
            {
                playerScoreSum += player.score;

                if (EndGameAchievementsAllowed(player.playerNum))
                {
                    Debug.Log(string.Format("Player {0} combined costs: {1}",
                        player.playerNum, player.combinedDoorCost.TotalsString()
                        ));

                    gameWasEligible = true;

                    var pdc = player.combinedDoorCost;

                    // Count of the player's own colour gem among their combined door costs.
                    var pCount = pdc[player.colorGem];

                    bool possibleSpectrum = true;
                    bool possibleEvocateur = true;

                    // Own colour strictly above every other standard gem keeps possibleEvocateur.
                    // Every other gem strictly above own colour keeps possibleSpectrum. A tie
                    // clears both. Example: own 5, others 3 and 4 keeps only the first.
                    foreach (Gem gem in Gems.Standard)
                    {
                        if (gem != player.colorGem)
                        {
                            if (!(pdc[gem] < pCount))
                            {
                                possibleEvocateur = false;
                            }
                            if (!(pdc[gem] > pCount))
                            {
                                possibleSpectrum = false;
                            }
                        }
                    }

                    if (possibleEvocateur)
                    {
                        achMgr.NoteProgress("fevoc", 1);
                    }
                    if (possibleSpectrum)
                    {
                        achMgr.NoteProgress("fspec", 1);
                    }
                }
            }

            // Game-level progress is counted once per game, however many local players were
            // eligible.
            if (gameWasEligible)
            {
                if (networkManager.PlayingNetGame)
                {
                    achMgr.NoteProgress("olgames", 1);
                }

                if (gameState.mode == GameMode.Rush)
                {
                    achMgr.NoteProgress("rush", 1);
                }
                else if (gameState.mode == GameMode.Crisis)
                {
                    achMgr.NoteProgress("criscore", playerScoreSum);
                    achMgr.NoteProgress("crisis", 1);
                }

                // The key is built from the player count, so a three-player game records under p3.
                achMgr.NoteProgress("p" + gameState.players.Count, 1);
            }
            // Cleared even when no one was eligible, so a reloaded finished game cannot award
            // end-of-game progress again.
            gameEndAchievementsAvailable = false;
        }
        #endregion

        /// <summary>
        /// Writes completedOrders as a JSON order log to orders.json in the persistent data folder,
        /// replacing any earlier file. Pending, unsent and in-progress orders are not included.
        /// </summary>
        public void SaveOrdersToFile()
        {
            OrderLog log = new OrderLog();
            // The list itself is serialised, so the file matches the log format that LoadNetGame
            // reads.
            log.orders = completedOrders;
            string data = JsonUtility.ToJson(log);
            string path = Application.persistentDataPath + "/orders.json";
            // The using block disposes the writer after the explicit Close.
            using (StreamWriter writer = new StreamWriter(path, false))
            {
                writer.Write(data);
                writer.Close();
                Debug.Log("Saved to " + path);
            }
        }

        /// <summary>
        /// Starts a verbose think of the test bot on the current game with a random seed. No
        /// callback is passed, so its plan waits until ExecuteLastBotPlan queues it.
        /// </summary>
        public void CheckBot()
        {
            testBot.verbose = true;
            testBot.BeginThink(gameState, UnityIRand.Instance.RandInt(int.MaxValue));
        }

        /// <summary>
        /// Queues the test bot's last plan, and Update then replays it like any bot or server
        /// orders.
        /// </summary>
        public void ExecuteLastBotPlan()
        {
            foreach (Order planOrder in testBot.PreferredMoves)
            {
                inProgressOrders.Enqueue(planOrder);
            }
        }

        /// <summary>
        /// The bot used only by CheckBot and ExecuteLastBotPlan, separate from the bots
        /// ControlManager gives to players.
        /// </summary>
        DrawBot<PlanWithDraws> testBot = new DrawBot<PlanWithDraws>(UnityIRand.Instance, 20);
    }
}
