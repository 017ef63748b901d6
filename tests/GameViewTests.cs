/*
 * Plays GameView in the scene the host builds, calling the entry points that its buttons, hand
 * cards and input actions use and advancing frames between calls. Assertions read either the
 * GameState or Shown, which returns the text printed by a named scene object. Start begins a
 * two-player local hotseat game with the given skills. Load instead builds a seeded, skill-less
 * state by hand, lets the test arrange its map and hands, and passes it to LoadGameState. Press
 * sends an input action for player 0 and then steps. The constructor builds a fresh scene for each
 * test and sets ReplayInterval to zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calvabex;
using Calvabex.GemRush;
using Calvabex.GemRush.AI;
using Calvabex.GemRush.Graphics;
using Calvabex.GemRushServer.Transmission;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// GameView and its views, panels and controls in the scene the host builds, played through the calls its
// buttons, cards and Rewired keys make, under the frame loop.
public class GameViewTests : EngineTest
{
	readonly GameScene scene;
	readonly GameView view;

	/// <summary>
	/// Every game has the same two dwarves, both played on this device.
	/// </summary>
	static readonly Gem[] two = { Gem.Soulstone, Gem.Electrum };
	static readonly PlayerControlType[] humans = { PlayerControlType.LocalHuman, PlayerControlType.LocalHuman };

	public GameViewTests()
	{
		scene = GameScene.Build();
		view = scene.gameView;
		Step();
		PrefManager.fPref("ReplayInterval").Value = 0f;
	}


	/// <summary>
	/// Most calls are followed by five frames before anything is asserted.
	/// </summary>
	static void Step(int frames = 5)
	{
		FrameLoop.Run(frames);
	}

	// The text the host would print for that object, or null while it isn't shown.
	static string Shown(string name)
	{
		// FindObjectsOfType skips inactive objects, so a hidden panel reads as null; the first
		// object with that name wins.
		return UnityEngine.Object.FindObjectsOfType<Text>().Where(t => t.gameObject.name == name).Select(t => t.text).FirstOrDefault();
	}

	static void Press(string action)
	{
		Rewired.ReInput.players.GetPlayer(0).Press(action);
		Step();
	}

	GameState Start(GameMode mode, params Skill[] skills)
	{
		view.StartGame(mode, two, humans, skills);
		Step();
		return view.gameState;
	}

	// A seeded game without skills, arranged and then loaded as a saved game is.
	GameState Load(Action<GameState> arrange)
	{
		// The authoritative flag and the fixed Random(3) seed make every Load deal the same game.
		var gs = new GameState { authoritative = true, overrideRng = new System.Random(3) };
		gs.DoOrder(Order.NewGame(GameMode.Crisis, two, (int)GameSetupFlags.SkillModeNone));
		arrange(gs);
		// Distances are recomputed from the current player after the arrangement may have changed
		// rooms, so the map works from the new layout.
		gs.map.CalculateDistancesFrom(gs.CurrentPlayer.Loc);
		view.LoadGameState(gs, humans);
		Step();
		return gs;
	}

	// Player 0 stands in a room of that ability; a four-door room lies away at (9,9).
	GameState LoadInRoom(SubseqType ability)
	{
		return Load(gs =>
		{
			// This replaces the current player's room with the first deck tile whose ability draws
			// that way.
			gs.map[gs.CurrentPlayer.Loc] = new Room(RoomTiles.deck.First(t => t.ability != null && t.ability.drawType == ability));
			gs.map[new Loc(9, 9)] = new Room(FourDoors);
		});
	}

	static RoomTile FourDoors
	{
		// A tile with no ability, no tunnel and four doors, so it can be entered from any side.
		get { return RoomTiles.deck.First(t => t.ability == null && t.tunnel == Tunnel.None && t.doors.Count == 4); }
	}

	[Fact]
	public void HotseatGameBuildsADoorThroughTheHandAndTheRotationChoice()
	{
		var gs = Start(GameMode.Crisis, Skill.Oblation, Skill.N);
		Assert.Equal(Skill.Oblation, gs.players[0].skill);
		// Skill.N leaves player 1 with some skill other than None.
		Assert.NotEqual(Skill.None, gs.players[1].skill);
		Assert.Equal(0, view.ViewpointPlayerNum);
		Assert.StartsWith("Move (3 moves left)", Shown("contextInstruction"));
		Assert.StartsWith("Soulstone dwarf (to play): 0 points, skill Oblation, 4 cards", Shown("viewpointPlayer"));
		var turn = RoomTiles.deck.First(t => t.tunnel == Tunnel.Turn); // the door leads into a tunnel first
		// Removing and re-adding the tile puts it at the end of tileStack, where the build is
		// expected to draw it from.
		gs.tileStack.Remove(turn);
		gs.tileStack.Add(turn);

		var start = gs.CurrentPlayer.Loc;
		// The door taken is the first buildable one in Direction order.
		view.UseDoor(start, EnumUtil.GetValues<Direction>().First(d => gs.map.DoorIsBuildable(start, d)));
		Step();
		Assert.Equal(TurnPhase.Build, gs.Phase);
		var card = view.playerHand.First();
		card.Click();
		Step();
		Assert.StartsWith("* ", Shown(card.name));
		Assert.Contains("Selected: " + card.card, Shown("constructionPanel"));
		card.Click();
		view.ConfirmHandSelection(); // Oblation builds with the gems missing
		Step();
		Assert.Null(Shown("constructionPanel"));
		// The side the new room is entered from is the reverse of the facing reached through the
		// built door, and the rotation 1 text names that side and the turn tunnel's exit.
		var entered = gs.map.GoThrough(start, gs.buildDirection).Value.facing.Reverse();
		Assert.Contains("rotation 1: from " + entered + ", leads " + new Room(turn, 1).TunnelExit(entered), Shown("mapView"));
		// Rotations are applied, using the first legal one each time, until the build draw
		// subsequence is over.
		while (gs.subseq == GameState.buildDraw)
		{
			Assert.Contains("rotation", Shown("mapView"));
			view.mapView.Rotate(Enumerable.Range(0, 4).First(r => gs.CanDoOrder(Order.RotateTile(r)) == OrderLegality.Legal));
			Step();
		}
		Assert.True(gs.map.Count >= 2);
		Assert.Equal("Soulstone dwarf at " + gs.players[0].Loc, Shown("pawn0")); // entered the new room
		// Each room on the map gets its own text object named with "room".
		Assert.Equal(gs.map.Count, UnityEngine.Object.FindObjectsOfType<Text>().Count(t => t.name.StartsWith("room")));
		Assert.Empty(errors);
	}

	[Fact]
	public void PrestidigitationAsksYesOrNoThenTheHandIsDiscardedDown()
	{
		var gs = Start(GameMode.Crisis, Skill.Prestidigitation, Skill.Concentration);
		var fifth = gs.gemDraw.First(); // the discard asks for the hand limit, not the 5 cards held
		gs.gemDraw.Remove(fifth);
		gs.CurrentPlayer.hand.Add(fifth);
		// The hand was changed behind the view's back, so the UI is refreshed before the prompt is
		// read.
		view.SoftUpdateUI();
		Assert.Equal("Use Prestidigitation? Draw a card, then discard down to 4 cards. Yes or no", Shown("skillConfirmPanel"));
		// Worked numbers: 5 cards plus the drawn one make 6, so two discards reach the limit of 4,
		// which matches the 2-card discard pile below.
		view.Confirm();
		Step();
		Assert.Null(Shown("skillConfirmPanel"));
		Assert.Equal("Discard down to 4 cards", Shown("contextInstruction"));
		Assert.Contains("(Prestidigitation used)", Shown("dwarf0"));
		view.playerHand.First().Click();
		view.playerHand.Last().Click();
		view.ConfirmHandSelection();
		Step();
		Assert.Equal(TurnPhase.Move, gs.Phase);
		Assert.Equal(4, gs.CurrentPlayer.hand.Count);
		Assert.StartsWith("Discard pile: 2 cards, top", Shown("discardPile"));
		Start(GameMode.Crisis, Skill.Excavation, Skill.Concentration); // a new game: no marks or moves from the last
		Assert.DoesNotContain("used", Shown("dwarf0"));
		Assert.Equal("", Shown("cardAreaManager"));
	}

	[Fact]
	public void AnIllegalActionShowsWhy()
	{
		Start(GameMode.Crisis, Skill.Concentration, Skill.Concentration);
		// Cancelling with nothing to cancel only shows an error.
		view.Cancel();
		Step();
		Assert.Equal("You can't do that right now", Shown("errorMessage"));
		view.BeginUseSkill();
		// Concentration works on its own, so trying to use it is refused with a hint.
		Assert.Equal("That skill will be used automatically (hold for info)", Shown("errorMessage"));
	}

	[Fact]
	public void ASkillAimedAtACardTransmogrifiesIt()
	{
		var gs = Start(GameMode.Crisis, Skill.Harmonization, Skill.Concentration);
		view.BeginUseSkill();
		Step();
		Assert.NotNull(Shown("skillUseText"));
		Assert.Equal("Choose a card for Harmonization, or cancel", Shown("contextInstruction"));
		var card = view.playerHand.First();
		card.Click();
		Step();
		// Clicking a card while the skill is being aimed picks it as the transmogrified card and
		// ends the aiming.
		Assert.Same(card.card, gs.transmogrifiedCard);
		Assert.False(view.UsingSkill);
		Assert.Null(Shown("skillUseText"));
		// The card now shows its transmogrified gems joined with "+", which is also what the build
		// selection shows.
		var now = "(" + string.Join("+", gs.TransmogrifiedGems) + ")";
		Assert.Equal(now + " in viewpointPlayerHand", Shown(card.name));
		view.UseDoor(gs.tentativeMove, EnumUtil.GetValues<Direction>().First(d => gs.map.DoorIsBuildable(gs.tentativeMove, d)));
		card.Click();
		Assert.Contains("Selected: " + now, Shown("constructionPanel"));
	}

	[Fact]
	public void AimingAtAnEmptySquareOffersNoWarpAndRefusesTheDefaultAction()
	{
		var gs = Start(GameMode.Crisis, Skill.Concentration, Skill.Concentration);
		// (9,9) is empty in a new game, so there is no room to build toward and the default action
		// is refused.
		view.MoveTo(new Loc(9, 9));
		view.playerHand.First().Click();
		view.DefaultAction();
		Step();
		Assert.Equal("First choose a room tile", Shown("errorMessage"));
		Assert.Equal(TurnPhase.Move, gs.Phase);
	}

	[Fact]
	public void CrisisTurnEndsBurningCardsPickedFromEveryHand()
	{
		var gs = Start(GameMode.Crisis, Skill.Concentration, Skill.Concentration);
		// In a Crisis game the default action ends the moves and opens the burn phase.
		view.DefaultAction();
		Step();
		Assert.Equal(TurnPhase.Burn, gs.Phase);
		Assert.NotNull(Shown("burnButton"));
		var own = view.playerHand.First();
		// Cards can be picked from the partner's hand as well as one's own.
		var partners = view.playerList.dwarfDisplays[1].hand.First();
		own.Click();
		partners.Click();
		Step();
		Assert.StartsWith("* ", Shown(own.name));
		Assert.StartsWith("* ", Shown(partners.name));
		view.BurnConsideredCards();
		Step();
		Assert.Equal("Burned: 3 cards, top " + gs.gemBurned.Last(), Shown("burnPile"));
		// After the burn the turn and the viewpoint pass to player 1.
		Assert.Equal(1, view.ViewpointPlayerNum);
		Assert.StartsWith("Electrum dwarf (to play)", Shown("viewpointPlayer"));
		view.DefaultAction();
		view.BurnConsideredCards();
		Step();
		// The second player's burn finishes the first round.
		Assert.StartsWith("Crisis: turn 2, round 2", Shown("playerList"));
	}

	[Fact]
	public void RushHotseatHandsTheDeviceOverThroughTheSwitchPanel()
	{
		var gs = Start(GameMode.Rush, Skill.Concentration, Skill.Concentration);
		// In Rush the turn passes to player 1 at once, but the view waits for the switch panel.
		view.DefaultAction();
		Step();
		Assert.Equal(1, gs.currentPlayerNum);
		Assert.NotNull(Shown("viewpointSwitchButton"));
		view.switchViewpointPanel.Begin();
		Step();
		// During the handover the viewpoint is -1, so no player's private view is shown.
		Assert.Equal(-1, view.ViewpointPlayerNum);
		Assert.Null(Shown("viewpointPlayer"));
		Assert.StartsWith("Pass the device to the Electrum dwarf", Shown("switchViewpointPanel"));
		view.switchViewpointPanel.Ready();
		Step();
		Assert.Equal(1, view.ViewpointPlayerNum);
		Assert.Null(Shown("switchViewpointPanel"));
		Assert.Null(Shown("viewpointSwitchButton"));
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void BotsPlayARushGameToItsWinPanel(bool threads)
	{
		// The theory runs with bots thinking both on threads and inline.
		view.useThreadsForBots = threads;
		view.StartGame(GameMode.Rush, two, new[] { PlayerControlType.BotAdept, PlayerControlType.BotAdept });
		// The frame limit keeps a stuck game from hanging the test.
		for (int frame = 0; frame < 100000 && !view.gameState.gameIsOver; frame++)
			FrameLoop.Step();
		Step();
		Assert.True(view.gameState.TargetScoreReached);
		var best = view.gameState.players.Max(p => p.score);
		// The win panel lists the best score after a colon.
		Assert.Contains(":" + " " + best, Shown("winRushPanel"));
		Assert.Empty(errors);
	}

	// A bot that answers only when told to, as a bot thread still thinking would.
	class LateBot : IBot
	{
		public Action<IBot> answer;
		/// <summary>
		/// Thinking stays true from BeginThink on, because the callback is kept and never cleared.
		/// </summary>
		public bool Thinking { get { return answer != null; } }
		public IEnumerable<Order> PreferredMoves { get { return new[] { Order.DefaultAction }; } }
		public void BeginThink(GameState gs, int thinkID, Action<IBot> whenFinished) { answer = whenFinished; }
	}

	[Fact]
	public void APlanForAGameThatWasReplacedIsDropped()
	{
		view.StartGame(GameMode.Crisis, two, new[] { PlayerControlType.BotAdept, PlayerControlType.BotAdept });
		var bot = new LateBot();
		// The late bot replaces the current player's bot before the first frames run, so the view
		// is left waiting on it.
		view.controlManager.controllerForPlayer[view.gameState.currentPlayerNum].bot = bot;
		Step();
		var gs = Start(GameMode.Crisis, Skill.Concentration, Skill.Concentration);
		// The answer arrives after a new game has replaced the one it was thinking about, and it
		// must not act on the new game.
		bot.answer(bot);
		Step();
		Assert.Equal(TurnPhase.Move, gs.Phase);
	}

	[Fact]
	public void TheBotDemoLoopPlaysAndRestarts()
	{
		view.StartBotGameLoop();
		Step();
		var first = view.gameState;
		Assert.True(view.botLoop);
		Assert.NotNull(Shown("demoOverlay"));
		Assert.StartsWith("Demo: the ", Shown("contextInstruction"));
		for (int frame = 0; frame < 100000 && !first.gameIsOver; frame++)
			FrameLoop.Step();
		Assert.True(first.gameIsOver);
		// The finished game stays on screen for a while before the loop replaces it.
		Assert.Same(first, view.gameState);
		// Within 10.5 seconds a new demo game is started and the loop stays on.
		FrameLoop.RunFor(10.5f);
		Assert.NotSame(first, view.gameState);
		Assert.True(view.botLoop);
		Assert.Empty(errors);
	}

	[Fact]
	public void TheTestWinScreensShowTheirPanels()
	{
		// The Crisis panel shows the players' summed score out of 20.
		view.TestCrisisWinScreen(3);
		Step();
		var gs = view.gameState;
		Assert.Contains(gs.players.Sum(p => p.score) + " of 20 points", Shown("winCrisisPanel"));
		Assert.Null(Shown("winRushPanel"));
		view.TestTieWinScreen(2);
		Step();
		Assert.StartsWith("Tie between Fire Ruby and Obsidian!", Shown("winRushPanel"));
		view.TestRushWinScreen(4);
		Step();
		// With 4 as the argument, the Rush panel text has five lines.
		Assert.Equal(5, Shown("winRushPanel").Split('\n').Length);
		Assert.Null(Shown("winCrisisPanel"));
	}

	[Fact]
	public void AchievementsAreNotedDuringPlayAndSaved()
	{
		var gs = Start(GameMode.Crisis, Skill.Concentration, Skill.Concentration);
		view.DefaultAction();
		view.BurnConsideredCards();
		Step();
		var achMgr = scene.achievements.achMgr;
		// After one burn, this achievement's progress equals player 0's hand size.
		Assert.Equal(gs.players[0].hand.Count, achMgr["fcont"].Progress);
		scene.achievements.SaveAchievements();
		// Saving writes the achievements under the guest key in PlayerPrefs.
		Assert.Contains("fcont", PlayerPrefs.GetString("Achievements.Guest"));
	}

	[Fact]
	public void AchievementProgressIsSavedWhenTheProgramQuits()
	{
		Start(GameMode.Crisis, Skill.Concentration, Skill.Concentration);
		view.DefaultAction();
		view.BurnConsideredCards();
		Step();
		var progress = scene.achievements.achMgr["fcont"].Progress;
		view.QuitToDesktop();
		// Running the quit is what saves the progress; the rebuilt scene must read back the same
		// value.
		FrameLoop.Quit();
		FrameLoop.Reset();
		var next = GameScene.Build();
		Step();
		Assert.Equal(progress, next.achievements.achMgr["fcont"].Progress);
	}

	[Fact]
	public void ALoadedGameIsPlayedByTheCheckBotsPlanAndItsOrdersSaved()
	{
		var gs = LoadInRoom(SubseqType.Choose);
		Assert.Same(gs, view.gameState);
		Assert.Equal(0, view.ViewpointPlayerNum);
		// CheckBot makes a plan for the current position and ExecuteLastBotPlan plays it; 60
		// frames give it time to finish.
		view.CheckBot();
		view.ExecuteLastBotPlan();
		Step(60);
		view.SaveOrdersToFile();
		// The orders are written as JSON to orders.json under the test's data path.
		var saved = JsonUtility.FromJson<OrderLog>(File.ReadAllText(Path.Combine(dataPath, "orders.json")));
		Assert.NotEmpty(saved.orders);
	}

	[Fact]
	public void TheDetailViewsShowAndCloseOnAnyKey()
	{
		view.ShowSkillDetail(Skill.Ostentation);
		Step();
		Assert.Equal("Ostentation: +2 points on doors worth 4 or more", Shown("skillDetail"));
		// Any input action closes a detail view.
		Press("UICancel");
		Assert.Null(Shown("skillDetail"));
		view.ShowRoomDetail(RoomTiles.deck[4]);
		Step();
		Assert.StartsWith(RoomTiles.deck[4].name, Shown("roomDetail"));
		view.ShowCardDetail(Cards.deck[73], true);
		Step();
		Assert.StartsWith("Card #73\nWarpstone", Shown("cardDetail"));
		view.ShowGameplayBasics();
		Step();
		Assert.StartsWith("Each turn", Shown("gameplayBasics"));
		Start(GameMode.Crisis, Skill.Concentration, Skill.Concentration);
		view.ShowDiscards();
		Step();
		// In a new game both piles are empty.
		Assert.Equal("Discard pile (0): \nBurned: 0", Shown("discardView"));
	}

	[Fact]
	public void TheRewiredButtonsReachTheirControls()
	{
		var gs = Start(GameMode.Crisis, Skill.Concentration, Skill.Concentration);
		var enlarge = PrefManager.Get<bool>("UI.Enlarge");
		bool before = enlarge.Value;
		Press("SizeUI");
		// SizeUI flips the UI.Enlarge pref.
		Assert.NotEqual(before, enlarge.Value);
		Press("UIMenu");
		Assert.False(view.pauseMenu.Hidden);
		Press("UIMenu");
		Assert.True(view.pauseMenu.Hidden);
		Press("PlayerList");
		Assert.Null(Shown("dwarf1"));
		Press("PlayerList");
		Assert.NotNull(Shown("dwarf1"));
		Press("SkillDetail");
		Assert.StartsWith("Concentration:", Shown("skillDetail"));
		Press("UISubmit"); // any key closes it
		Assert.Null(Shown("skillDetail"));
		// HideUI hides the HUD and a second press shows it again.
		Press("HideUI");
		Assert.Null(Shown("contextInstruction"));
		Press("HideUI");
		// The map is panned away first so that MapActivePlayer has to recentre it on the tentative
		// move.
		view.mapView.PanTo(new Loc(5, 5), true);
		Press("MapActivePlayer");
		Assert.StartsWith("Map centred on " + gs.tentativeMove, Shown("mapView"));
		view.UseDoor(gs.tentativeMove, EnumUtil.GetValues<Direction>().First(d => gs.map.DoorIsBuildable(gs.tentativeMove, d)));
		Step();
		// Cancel after choosing a door backs out of building and returns to the move phase.
		Press("UICancel");
		Assert.Equal(TurnPhase.Move, gs.Phase);
	}

	[Fact]
	public void QuitToDesktopQuitsThroughTheTitleScreen()
	{
		// Asking to quit is enough to set QuitRequested, without running the quit.
		view.QuitToDesktop();
		Assert.True(FrameLoop.QuitRequested);
	}

	[Fact]
	public void TheRevealedCardsPanelKeepsTheChosenCard()
	{
		var gs = LoadInRoom(SubseqType.Choose);
		view.UseRoom();
		Step();
		Assert.Contains("Choose 1 to keep", Shown("revealedCardsPanel"));
		var kept = gs.gemFound[0];
		// Selecting marks the card with "*#" and its id before Keep commits the choice.
		view.revealedCardsPanel.Select(kept.id);
		Assert.Contains("*#" + kept.id, Shown("revealedCardsPanel"));
		view.revealedCardsPanel.Keep();
		Step();
		Assert.Null(Shown("revealedCardsPanel"));
		Assert.Contains(kept, gs.players[0].hand);
	}

	[Fact]
	public void TheNameGemsPanelNamesAGem()
	{
		var gs = LoadInRoom(SubseqType.NameRule);
		view.UseRoom();
		Step();
		Assert.StartsWith("Name 1 gem(s)\nNamed: none", Shown("nameGemsPanel"));
		view.nameGemsPanel.Select(Gem.Diamond);
		Step();
		// Diamond is shown as "Diamond Dust".
		Assert.EndsWith("Named: Diamond Dust", Shown("nameGemsPanel"));
		view.nameGemsPanel.Confirm();
		Step();
		Assert.Null(Shown("nameGemsPanel"));
		Assert.Equal(new[] { Gem.Diamond }, gs.namedGems);
	}

	[Fact]
	public void TheScryingPoolPanelReordersTheRevealedTiles()
	{
		var gs = LoadInRoom(SubseqType.ReorderTiles);
		view.UseRoom();
		Step();
		var last = gs.tilesFound.Last();
		Assert.StartsWith("Revealed tiles: ", Shown("scryingPoolPanel"));
		// The last revealed tile is chosen first and the others follow in their order, so it
		// becomes the next tile drawn.
		view.scryingPoolPanel.Choose(last.id);
		foreach (var tile in gs.tilesFound.Take(gs.tilesFound.Count - 1).ToList())
			view.scryingPoolPanel.Choose(tile.id);
		view.scryingPoolPanel.Confirm();
		Step();
		Assert.Null(Shown("scryingPoolPanel"));
		Assert.Equal(last.id, gs.NextTileId);
	}

	[Fact]
	public void ClickingAPawnSwapsPlaces()
	{
		var gs = LoadInRoom(SubseqType.SwapPlaces);
		// Player 1 is placed in the four-door room, so clicking its pawn moves player 0 there.
		gs.players[1].Loc = new Loc(9, 9);
		view.UseRoom();
		Step();
		Assert.EndsWith("[click to swap]", Shown("pawn1"));
		view.mapView.ClickPawn(1);
		Step();
		Assert.Equal(new Loc(9, 9), gs.players[0].Loc);
		Assert.DoesNotContain("swap", Shown("pawn1"));
	}

	[Fact]
	public void TheMysticElevatorMovesToTheChosenSiteAndRotation()
	{
		var gs = LoadInRoom(SubseqType.MysticElevator);
		var elevator = gs.CurrentPlayer.Loc;
		view.UseRoom();
		Step();
		// (9,10) lies next to the four-door room at (9,9).
		var site = new Loc(9, 10);
		view.MoveElevator(site);
		Step();
		Assert.Contains("Moving " + gs.map[elevator].Name + " to " + site, Shown("mapView"));
		// Once a legal rotation is chosen, the old site is left empty and the player rides the
		// elevator to the new one.
		view.mapView.Rotate(Enumerable.Range(0, 4).First(r => gs.CanDoOrder(Order.RotateTile(r)) == OrderLegality.Legal));
		Step();
		Assert.Null(gs.map[elevator]);
		Assert.Equal(site, gs.players[0].Loc);
		Assert.NotNull(Shown("room" + site));
	}

	[Fact]
	public void AWarpstoneCardWarpsToTheChosenRoom()
	{
		var card = Cards.deck[73];
		// there is set inside the arrangement, to the neighbour through the first door of the
		// starting room.
		var there = new Loc();
		var gs = Load(g =>
		{
			var start = g.CurrentPlayer.Loc;
			there = start + EnumUtil.GetValues<Direction>().First(d => g.map[start].GetDoor(d) != null);
			g.map[there] = new Room(FourDoors);
			g.gemDraw.Remove(card);
			g.CurrentPlayer.hand.Add(card);
		});
		// Moving first makes a one-step route; clicking the warp card then targets that square.
		view.MoveTo(there);
		Step();
		Assert.StartsWith("Route (1 of 3 moves)", Shown("mapView").Split('\n')[1]);
		view.playerHand.FindID(card.id).Click();
		Step();
		Assert.StartsWith("Warp to " + there, Shown("warpPanel"));
		view.CancelWarp();
		Step();
		Assert.Null(Shown("warpPanel"));
		view.playerHand.FindID(card.id).Click();
		view.ConfirmWarp();
		Step();
		Assert.Equal(there, gs.players[0].Loc);
		// The warp does not spend the planned move, so all 3 moves remain.
		Assert.Equal(3, gs.movesRemaining);
		Assert.Null(Shown("warpPanel"));
	}
}
