/*
 * Runs one game of GemRush as a state machine: it deals and places cards and room tiles, tracks
 * whose turn it is and which phase that turn is in, and checks and applies player orders. Every
 * order goes through DoOrder. Orders that don't depend on the phase are handled first, then an
 * active subsequence gets the order, and then the current phase does. After every legal order,
 * AutoAdvance moves through as many phases as it can until it needs another choice. Subsequences
 * share the state here and are started with StartSubseq. Events report each change to listeners.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calvabex {
namespace GemRush {

public class GameState {
	/// <summary>
	/// These four per-turn counters are reset in StartUpTurn and updated only while
	/// trackAchievements is set.
	/// </summary>
	public int doorsBuiltThisTurn;
	public Loc? lastBuiltLoc;
	public bool handEmptiedOnConstructionThisTurn;
	public int diamondOnlyPointsThisTurn;

	public const int minPlayers = 1;
	public const int maxPlayers = 7;
	public const int movesPerTurn = 3;
	public const int handMax = 4;
	public const int burnsPerTurn = 3;

	/// <summary>
	/// These subsequence instances are static, so every GameState shares them and StartSubseq
	/// starts the same objects again each time.
	/// </summary>
	public static readonly Subsequence defaultDraw = new Subsequence (SubseqType.Simple, 1);
	public static readonly Subsequence buildDraw = new Subsequence (SubseqType.BuildRoom, 1);
	public static readonly Subsequence skillDraw = new Subsequence (SubseqType.Skill, 1);
	public static readonly Subsequence conjurationDraw = new Subsequence (SubseqType.Simple, 3);

	/// <summary>
	/// When set, AutoAdvance makes up draw orders and setup tile rotations itself, raises
	/// OnOrderGenerated for them and runs them through DoOrder.
	/// </summary>
	public bool authoritative;
	public bool trackAchievements;
	public System.Random overrideRng;
	/// <summary>
	/// Used by rand whenever overrideRng is null; the one instance is shared by every GameState.
	/// </summary>
	private static readonly System.Random backupRng = new System.Random ();
	public bool gameIsOver;
	public int targetScore;
	public GameMode mode;
	public GameSetupFlags creationFlags;
	public List<Player> players;
	public Map map;
	public List<RoomTile> tileStack;
	public CardPile gemDraw;
	public CardPile gemDiscard;
	public CardPile gemBurned;
	public List<Skill> skillDeck;
	public int turnNum;
	public int currentPlayerNum;
	private TurnPhase _phase;
	public int movesRemaining;
	/// <summary>
	/// The location the current player has picked to move to but hasn't paid for yet. It starts
	/// each turn at the player's own location, and building, room use and warping all work from
	/// here.
	/// </summary>
	public Loc tentativeMove;
	/// <summary>
	/// Side of the tentative room where a door is being built; chosen in BuildInDir and read by
	/// DoorBeingBuilt and the Enter step.
	/// </summary>
	public Direction buildDirection;
	public Subsequence subseq;
	public SubseqPhase subseqPhase;
	public List<RoomTile> tilesFound;
	public CardPile gemFound;
	public Gem[] namedGems;
	public int[] prevDiscardIDs;
	/// <summary>
	/// The hand card picked for the Harmonization or Purification skill, or null. It is cleared at
	/// turn start and when a turn reaches AfterAction.
	/// </summary>
	public Card transmogrifiedCard;
	/// <summary>
	/// Cards picked during Burn by a ConsiderCards order; the Phase setter empties the list, so a
	/// pick lasts only within one phase.
	/// </summary>
	public List<int> consideredCardIDs;
	/// <summary>
	/// Score at the start of this turn, used for the scoring streaks and to decide how a retiring
	/// player's turn ends.
	/// </summary>
	public int scoreAtTurnStart;
	/// <summary>
	/// The tile spot next to this root in this direction is where setup places the starting tile;
	/// AutoAdvance uses both values in the SetupMap steps.
	/// </summary>
	private static readonly Loc initialConnectionRoot = new Loc (-1, 0);
	private const Direction initialConnectionDir = Direction.East;
	public HashSet<IRoom> roomsEnteredThisTurn = new HashSet<IRoom>();

	/// <summary>
	/// Sets the special draw amount on the shared conjuration draw once for the whole program; the
	/// other three shared draws keep their defaults.
	/// </summary>
	static GameState () {
		conjurationDraw.specialDraw = SpecialDrawAmount.DrawUpTo;
	}

	public delegate void CardMovement (IEnumerable<int> cardIDs, CardLocation from, CardLocation to);
	public delegate void ConstructionEvent (Player player, Door door, int[] cardIDs, int pointsEarned, GemGroup leftoverGems);

	public event Action<Order> OnOrderGenerated;
	public event Action<Order> OnOrderCompleted;
	public event Action<Order> OnOrderFollowupCompleted;
	public event Action<Player> OnStartTurn;
	public event Action<Player, Loc> OnTentativeMove;
	public event Action<TurnPhase> OnBeginPhase;
	public event Action<Subsequence> OnBeginSubsequence;
	public event Action<Player> OnWarp;
	public event Action<Player, Skill> OnSkillUsed;
	/// <summary>
	/// Each Report and Echo helper raises its event only when there are subscribers, so with no
	/// listeners the call does nothing.
	/// </summary>
	public void ReportSkillUsed (Player player, Skill skill) {
		if (OnSkillUsed != null) {
			OnSkillUsed (player, skill);
		}
	}
	public event CardMovement OnCardsMoved;
	public void ReportCardsMoved (IEnumerable<int> cardIDs, CardLocation from, CardLocation to) {
		if (OnCardsMoved != null) {
			OnCardsMoved (cardIDs, from, to);
		}
	}
	public event Action OnShuffleGems;
	public void ReportShuffleGems () {
		if (OnShuffleGems != null) {
			OnShuffleGems ();
		}
	}
	public event ConstructionEvent OnConstructionFinished;
	public event Action<Player, int> OnPointsEarned;
	protected void EchoPointsEarned(Player player, int amount){
		if (OnPointsEarned != null) {
			OnPointsEarned (player, amount);
		}
	}
	public event Action<Player, int> OnCardsKept;
	public void EchoCardsKept(Player player, int count){
		if (OnCardsKept != null) {
			OnCardsKept (player, count);
		}
	}
	public event Action<Player> OnTurnComplete;
	public event Action OnGameComplete;

	/// <summary>
	/// Games with an overrideRng set draw all randomness from it (the tutorial sets one for
	/// repeatable shuffles); all other games use the shared backup generator.
	/// </summary>
	public System.Random rand {
		get {
			return overrideRng ?? backupRng;
		}
	}

	/// <summary>
	/// The top of the tile stack is the end of the list. If the stack is empty it is refilled
	/// first, so this getter can change tileStack.
	/// </summary>
	public int NextTileId {
		get {
			ReshuffleRoomTilesIfNecessary ();
			return tileStack [tileStack.Count - 1].id;
		}
	}

	/// <summary>
	/// Counts cards in both the draw pile and the discard pile; Prestidigitation and BurnCards
	/// check this number.
	/// </summary>
	public int DrawableCardCount {
		get {
			return gemDraw.Count + gemDiscard.Count;
		}
	}

	public int RoundNum {
		get {
			// Turn numbers start at 0 for the first round; with 3 players, turns 0 to 2 are round
			// 1 and turn 3 is round 2.
			return 1 + turnNum / players.Count;
		}
	}

	public Player CurrentPlayer {
		get {
			return players[currentPlayerNum];
		}
	}

	/// <summary>
	/// Every phase change clears consideredCardIDs and then raises OnBeginPhase. The list must
	/// exist before the first assignment, which is why both game setups create it before they set a
	/// phase.
	/// </summary>
	public TurnPhase Phase {
		get { return _phase; }
		set {
			_phase = value;
			consideredCardIDs.Clear();
			if (OnBeginPhase != null) {
				OnBeginPhase (value);
			}
		}
	}

	/// <summary>
	/// Returns whatever the map holds at tentativeMove, which may be null for an empty spot.
	/// </summary>
	public IRoom TentativeRoom {
		get {
			return map [tentativeMove];
		}
	}
	
	/// <summary>
	/// The door on the tentative room's buildDirection side; PayForConstruction takes its cost and
	/// points from it.
	/// </summary>
	public Door DoorBeingBuilt {
		get {
			return TentativeRoom.GetDoor (buildDirection);
		}
	}
	
	/// <summary>
	/// The gems the transmogrified card counts as under the current player's skill: two Echoglass
	/// for Harmonization, one Diamond for Purification, and nothing when no card is picked or the
	/// skill is another one.
	/// </summary>
	public IEnumerable<Gem> TransmogrifiedGems {
		get {
			if (transmogrifiedCard == null) {
				yield break;
			}
			switch (CurrentPlayer.skill) {
			case Skill.Harmonization:
				yield return Gem.Echoglass;
				yield return Gem.Echoglass;
				break;
			case Skill.Purification:
				yield return Gem.Diamond;
				break;
			default:
				yield break;
			}
		}
	}

	/// <summary>
	/// Returns the first player whose colour gem matches, or null if none does.
	/// </summary>
	public Player PlayerOfGem(Gem gem){
		foreach (var player in players) {
			if (player.colorGem == gem) {
				return player;
			}
		}
		return null;
	}

	/// <summary>
	/// Rush is reached when any one player has the target. Crisis adds up the whole team: scores 5
	/// and 7 against a target of 12 reach it in Crisis, but not in Rush.
	/// </summary>
	public bool TargetScoreReached {
		get {
			switch (mode) {
			case GameMode.Rush:
				foreach (var player in players) {
					if (player.score >= targetScore) {
						return true;
					}
				}
				return false;
			case GameMode.Crisis:
				int teamScore = 0;
				foreach (var player in players) {
					teamScore += player.score;
				}
				return teamScore >= targetScore;
			default:
				throw new NotImplementedException ("Unknown game mode for target score");
			}
		}
	}

	/// <summary>
	/// In Rush the final round starts once the target is reached, and the game ends when play next
	/// comes round to the first player. In Crisis with 2 players, turn 23 gives 25 - 23 = 2 &lt;=
	/// 2, so turns 23 and 24 form the final round and StartUpTurn ends the game at turn 25.
	/// </summary>
	public bool InFinalRound {
		get {
			if (gameIsOver) {
				return false;
			}
			switch (mode) {
			case GameMode.Rush:
				return TargetScoreReached;
			case GameMode.Crisis:
				return 25 - turnNum <= players.Count;
			default:
				throw new NotImplementedException ("Unknown game mode for final round");
			}
		}
	}

	public GameState () {
		map = new Map ();
	}

	public Loc startingLocation { get; private set; }

	/// <summary>
	/// Sets up a fixed two-player Crisis game and skips the setup phases: the map, hands, skills
	/// and top tiles are all given here, and the first turn starts right away.
	/// </summary>
	public void StartTutorialGame(){
		// A fixed seed makes both shuffles below come out the same on every tutorial run.
		overrideRng = new System.Random (8279);
		mode = GameMode.Crisis;
		players = new List<Player> ();
		players.Add (new Player (Gem.StarTear, 0));
		players.Add (new Player (Gem.Soulstone, 1));
		foreach (var player in players) {
			player.OnPointsEarned += EchoPointsEarned;
		}
		map.Clear ();
		startingLocation = Loc.Zero;
		gemDraw = new CardPile (Cards.deck);
		gemDraw.Shuffle (rand);
		gemDiscard = new CardPile ();
		gemBurned = new CardPile ();
		tileStack = new List<RoomTile> (RoomTiles.deck);
		tileStack.Shuffle (rand);
		skillDeck = new List<Skill> (Skills.Enabled ());
		subseq = null;
		tilesFound = new List<RoomTile> ();
		gemFound = new CardPile ();
		consideredCardIDs = new List<int> ();
		// Each Room is built from a tile of the full deck plus a number; the tiles are taken out
		// of tileStack next, so they can't be drawn again.
		map [Loc.Zero] = new Room(RoomTiles.deck [58], 3);
		map [new Loc (0, 1)] = new Room(RoomTiles.deck [16], 0);
		map [new Loc (1, 0)] = new Room(RoomTiles.deck [68], 1);
		map [new Loc (1, 1)] = new Room(RoomTiles.deck [48], 1);
		map [new Loc (1, 2)] = new Room(RoomTiles.deck [36], 0);
		map [new Loc (0, -1)] = new Room(RoomTiles.deck[62], 2);
		foreach (var pair in map) {
			tileStack.RemoveAll (tile => tile.id == pair.Value.Tile.id);
		}
		// Each call puts its tile on the end of the list, which is the top, so the last call (tile
		// 8) is drawn first and tile 42 sixth.
		MoveTileToTop(42);
		MoveTileToTop(67);
		MoveTileToTop(12);
		MoveTileToTop(72);
		MoveTileToTop(56);
		MoveTileToTop(8);
		// Set starting locations and starting skills
		players [0].Loc = Loc.Zero;
		players [0].skill = Skill.Purification;
		players [0].hand.Add (Cards.deck [9]);
		players [0].hand.Add (Cards.deck [38]);
		players [0].hand.Add (Cards.deck [54]);
		players [0].hand.Add (Cards.deck [35]);
		players [1].Loc = new Loc (1, 0);
		players [1].skill = Skill.Contemplation;
		players [1].hand.Add (Cards.deck [13]);
		players [1].hand.Add (Cards.deck [32]);
		players [1].hand.Add (Cards.deck [0]);
		players [1].hand.Add (Cards.deck [43]);
		// Removes the cards already dealt to hands from the draw pile so that no card is in two
		// places.
		foreach (var player in players) {
			gemDraw.RemoveAll (card => player.hand.ContainsIDs (card.id.Yield ()));
		}
		gameIsOver = false;
		turnNum = 0;
		currentPlayerNum = 0;
		// Unlike NewGameFromOrder, this goes straight to turn 0 of player 0, and StartUpTurn then
		// runs AutoAdvance.
		StartUpTurn ();
	}

	/// <summary>
	/// Moves the tile with this id from anywhere in the stack to the end, which is where
	/// DrawRoomTile takes from. An id that isn't in the stack makes FindIndex return -1, and the
	/// indexer then throws.
	/// </summary>
	private void MoveTileToTop(int tileID) {
		int deckIndex = tileStack.FindIndex (tile => tile.id == tileID);
		RoomTile tile = tileStack [deckIndex];
		tileStack.RemoveAt (deckIndex);
		tileStack.Add (tile);
	}

	/// <summary>
	/// Checking only looks at the order type and the number of arguments. Applying the order resets
	/// every pile, deck and player, then starts the setup chain with the first room tile draw.
	/// </summary>
	private OrderLegality NewGameFromOrder(Order order, bool onlyCheckLegality = false) {
		if (order.type != OrderType.NewGame) {
			return OrderLegality.ProcessingFailure;
		}
		// The arguments are mode, target score, setup flags and then one colour gem per player, so
		// four arguments means one player.
		if (order.args.Length < 4) {
			return OrderLegality.TooFewChoices;
		}
		if (!onlyCheckLegality) {
			mode = (GameMode)order.args [0];
			targetScore = order.args [1];
			creationFlags = (GameSetupFlags)order.args [2];
			players = new List<Player> ();
			for (int i = 3; i < order.args.Length; i++) {
				var player = new Player ((Gem)order.args [i], players.Count);
				player.OnPointsEarned += EchoPointsEarned;
				players.Add (player);
			}
			map.Clear ();
			startingLocation = Loc.Zero;
			gemDraw = new CardPile (Cards.deck);
			if(overrideRng != null){ // single player game or otherwise not for online play: shuffle the cards
				gemDraw.Shuffle (rand);
			}
			gemDiscard = new CardPile ();
			gemBurned = new CardPile ();
			tileStack = new List<RoomTile> (RoomTiles.deck);
			tileStack.Shuffle (rand);
			skillDeck = new List<Skill> (Skills.Enabled ());
			subseq = null;
			tilesFound = new List<RoomTile> ();
			gemFound = new CardPile ();
			consideredCardIDs = new List<int> ();
			gameIsOver = false;
			// Setup phases run with turn number -1; the SetupCards step sets it to 0 when it
			// starts the first real turn.
			turnNum = -1;
			currentPlayerNum = 0;
			Phase = TurnPhase.SetupMap;
			StartSubseq (buildDraw);
		}
		return OrderLegality.Legal;
	}
		
	/// <summary>
	/// Resets the current player's per-turn values, then either ends the game or enters the Start
	/// phase and runs AutoAdvance. passedFirstPlayer tells it that play has wrapped around to the
	/// start of a round, even when player 0 no longer plays.
	/// </summary>
	private void StartUpTurn (bool passedFirstPlayer = false) {
		transmogrifiedCard = null;
		scoreAtTurnStart = CurrentPlayer.score;
		CurrentPlayer.skillExhausted = false;
		CurrentPlayer.cardsAtTurnStart = CurrentPlayer.hand.Count;
		CurrentPlayer.prestidigitationLimit = -1;
		if (trackAchievements) {
			doorsBuiltThisTurn = 0;
			lastBuiltLoc = null;
			handEmptiedOnConstructionThisTurn = CurrentPlayer.hand.Count == 0;
			roomsEnteredThisTurn.Clear ();
			diamondOnlyPointsThisTurn = 0;
		}
		movesRemaining = movesPerTurn;
		// Caffeination adds a second allowance, so the turn has 3 + 3 = 6 moves.
		if(CurrentPlayer.HasSkill(Skill.Caffeination)){
			movesRemaining += movesPerTurn;
			if (OnSkillUsed != null) {
				OnSkillUsed (CurrentPlayer, Skill.Caffeination);
			}
		}
		tentativeMove = CurrentPlayer.Loc;
		// Room distances are measured from the player's real location; FinalizeMovement and
		// PayForConstruction read them through TentativeRoom.
		map.CalculateDistancesFrom (CurrentPlayer.Loc);
		// Rush checks the target only when a new round begins, so every player gets the same
		// number of turns before the game ends.
		if (mode == GameMode.Rush && (currentPlayerNum == 0 || passedFirstPlayer) && TargetScoreReached) {
			gameIsOver = true;
			Phase = TurnPhase.GameOver;
			if (OnGameComplete != null) {
				OnGameComplete ();
			}
			return;
		}
		// Crisis ends by turn count, not by score; with turnNum starting at 0, turns 0 to 24 are
		// played.
		if (mode == GameMode.Crisis && turnNum >= 25) {
			gameIsOver = true;
			Phase = TurnPhase.GameOver;
			if (OnGameComplete != null) {
				OnGameComplete();
			}
			return;
		}
		Phase = TurnPhase.Start;
		if (OnStartTurn != null) {
			OnStartTurn (CurrentPlayer);
		}
		AutoAdvance ();
	}

	/// <summary>
	/// Moves to the next player who is still playing. If NextPlayerNum finds none, nothing changes,
	/// including the turn number.
	/// </summary>
	private void StartNextTurn (bool incrementTurnNumber = true) {
		int nextPlayerNum = NextPlayerNum ();
		if (nextPlayerNum >= 0) {
			if (incrementTurnNumber) {
				turnNum++;
			}
			// With 3 players, going from player 2 to player 0 counts as passing the first player.
			// If player 0 has retired, the step from 2 to 1 also counts (1 <= 2). When only one
			// player is left, next equals current, so every turn counts.
			bool passedFirstPlayer = nextPlayerNum <= currentPlayerNum;
			currentPlayerNum = nextPlayerNum;
			StartUpTurn (passedFirstPlayer);
		}
	}

	/// <summary>
	/// The steps below are plain ifs in a row, so one call can pass through several phases: for
	/// example Start, then Discard (hand within limit), then Move. Each step either waits for an
	/// order, starts a subsequence and returns, or changes the phase for the next step.
	/// </summary>
	public void AutoAdvance () {
		if (subseq != null) {
			if (subseqPhase == SubseqPhase.Start) {
				StartSubseq (subseq);
			}
			// Draws from the discard pile are never generated here; they wait for an order.
			if (subseqPhase == SubseqPhase.Draw && authoritative && subseq.drawType != SubseqType.FromDiscard) {
				var drawOrder = subseq.InventDraw (this);
				if (OnOrderGenerated != null) {
					OnOrderGenerated (drawOrder);
				}
				DoOrder (drawOrder);
				return;
			}
			// The first tile during setup is turned so that a randomly chosen door faces back
			// toward the connection found from the root. When there is no such connection or
			// nothing has been drawn yet, a random rotation is used instead.
			if (subseqPhase == SubseqPhase.Choose && authoritative && Phase == TurnPhase.SetupMap) {
				int rotation;
				var foundLoc = map.GoThrough (initialConnectionRoot, initialConnectionDir, true);
				if(foundLoc != null && tilesFound.Count >= 1 && map.Count >= 1) {
					var newTile = tilesFound[0];
					var doorIndex = rand.Next (newTile.doors.Count);
					var placementLoc = (LocAndFacing)foundLoc;
					// Reverses the facing of the spot found, then turns it back by the direction
					// of the chosen door.
					rotation = (int)(Directions.RotateBy(Directions.Reverse (placementLoc.facing), -(int)newTile.doors [doorIndex].direction));
				}else{
					rotation = rand.Next (Directions.directionCount);
				}
				var rotateOrder = Order.RotateTile (rotation);
				if (OnOrderGenerated != null) {
					OnOrderGenerated (rotateOrder);
				}
				DoOrder (rotateOrder);
				return;
			}
			// The subsequence moves itself forward. If subseqPhase isn't Done afterwards, the turn
			// waits for more orders; otherwise subseq is cleared and the phase steps below run.
			subseq.AutoAdvance (this);
			if (subseqPhase != SubseqPhase.Done) {
				return;
			}
			subseq = null;
		}
		if (Phase == TurnPhase.SetupMap) {
			var startingRoom = map [startingLocation];
			if(startingRoom == null) {
				throw new Exception ("Failed to draw starting room tile");
			}
			// A tunnel tile can't be the starting room. The start moves to the next spot (or one
			// step east if GoFrom finds none), and another tile is drawn with auto-advance, which
			// comes back to this step.
			if (startingRoom.Tile.tunnel != Tunnel.None) {
				var newLoc = map.GoFrom (initialConnectionRoot, initialConnectionDir, true);
				if (newLoc != null) {
					startingLocation = (Loc)newLoc;
				} else {
					startingLocation = startingLocation + new Loc (1, 0);
				}
				StartSubseq (buildDraw, true);
				return;
			}else{
				foreach (var player in players) {
					player.Loc = startingLocation;
				}
				Phase = TurnPhase.SetupSkills;
				// Set to -1 so that the increment at the top of the SetupSkills step lands on
				// player 0.
				currentPlayerNum = -1;
			}
		}
		// Each pass goes to the next player. A player whose skill is still None either keeps None,
		// copies player 0's skill (Same mode, after player 0 has drawn) or draws a skill. A draw
		// returns, and this step carries on with the next player once the draw is done.
		if (Phase == TurnPhase.SetupSkills) {
			currentPlayerNum++;
			while (currentPlayerNum < players.Count) {
				if (CurrentPlayer.skill == Skill.None) {
					switch (creationFlags & GameSetupFlags.SkillModeMask) {
					case GameSetupFlags.SkillModeNone:
						CurrentPlayer.skill = Skill.None;
						break;
					case GameSetupFlags.SkillModeSame:
						if (currentPlayerNum > 0) {
							CurrentPlayer.skill = players [0].skill;
						} else {
							StartSubseq (skillDraw, true);
							return;
						}
						break;
					default:
						StartSubseq (skillDraw, true);
						return;
					}
				}
				currentPlayerNum++;
			}
			// Skills are done, so cards are dealt starting with player 0; each SetupCards pass
			// below deals to the next player.
			currentPlayerNum = 0;
			Phase = TurnPhase.SetupCards;
			DrawStartingCards ();
			return;
		}
		// After the last hand is dealt, turn 0 begins with player 0.
		if(Phase == TurnPhase.SetupCards){
			currentPlayerNum++;
			if (currentPlayerNum < players.Count) {
				DrawStartingCards ();
				return;
			} else {
				currentPlayerNum = 0;
				turnNum = 0;
				StartUpTurn ();
				return;
			}
		}
		// A Prestidigitation player with cards left to draw stops here until Confirm (draw) or
		// Cancel (skip) comes; every other player moves straight on to Discard.
		if (Phase == TurnPhase.Start) {
			if (CurrentPlayer.HasSkill (Skill.Prestidigitation) && DrawableCardCount > 0) {
				return;
			} else {
				Phase = TurnPhase.Discard;
			}
		}
		// A hand within the limit skips the discard choice; otherwise the turn waits in Discard
		// for a ChooseCard order. Preservation is reported when the hand is over handMax but still
		// within the player's current limit.
		if(Phase == TurnPhase.Discard && CurrentPlayer.hand.Count <= CurrentPlayer.CurrentHandLimit){
			if (CurrentPlayer.HasSkill (Skill.Preservation) && CurrentPlayer.hand.Count > handMax && !CurrentPlayer.patience) {
				if (OnSkillUsed != null) {
					OnSkillUsed (CurrentPlayer, Skill.Preservation);
				}
			}
			CurrentPlayer.patience = false;
			Phase = TurnPhase.Move;
		}
		// Moves the player through the newly built door. If the spot behind it is still empty
		// after the build draw, another tile is drawn, and this step runs again when that draw is
		// done.
		if (Phase == TurnPhase.Enter) {
			var newLoc = map.GoFrom (tentativeMove, buildDirection);
			if (newLoc != null) {
				if (map [(Loc)newLoc] != null) {
					tentativeMove = (Loc)newLoc;
					CurrentPlayer.Loc = (Loc)newLoc;
					map.CalculateDistancesFrom (CurrentPlayer.Loc);
					Phase = TurnPhase.Move;
					if (trackAchievements) {
						var room = map[(Loc)newLoc];
						if(room != null) {
							roomsEnteredThisTurn.Add (room);
						}
					}
				}else{
					StartSubseq (buildDraw, true);
					return;
				}
			}else{
				throw new Exception ("Newly-built door leads nowhere");
			}
		}
		// Phase becomes Burn before any bonus draw starts, so the step below runs when AutoAdvance
		// returns after that draw is done.
		if (Phase == TurnPhase.AfterAction) {
			Phase = TurnPhase.Burn;
			transmogrifiedCard = null;
			// With fewer than 3 cards, Conjuration starts the shared three-card draw that is
			// marked to draw up to its amount.
			if (CurrentPlayer.HasSkill (Skill.Conjuration) && CurrentPlayer.hand.Count < 3) {
				if (OnSkillUsed != null) {
					OnSkillUsed (CurrentPlayer, Skill.Conjuration);
				}
				StartSubseq (conjurationDraw, true);
				return;
			}
			// If the hand is bigger than at turn start, Contemplation draws one more card.
			if(CurrentPlayer.HasSkill(Skill.Contemplation) && CurrentPlayer.hand.Count > CurrentPlayer.cardsAtTurnStart){
				if (OnSkillUsed != null) {
					OnSkillUsed (CurrentPlayer, Skill.Contemplation);
				}
				StartSubseq (defaultDraw, true);
				return;
			}
		}
		// Only Crisis waits for a BurnCards order; in other modes Burn ends the turn at once.
		if (Phase == TurnPhase.Burn && mode != GameMode.Crisis) {
			Phase = TurnPhase.Done;
		}
		if (Phase == TurnPhase.Done) {
			CurrentPlayer.turnsTaken++;
			if (trackAchievements) {
				int turnScore = CurrentPlayer.score - scoreAtTurnStart;
				// The streaks count turns in a row: a turn that scores less than 2 (or 4) sets the
				// matching counter back to 0.
				if (turnScore >= 2) {
					CurrentPlayer.turnsScoring2plus++;
				} else {
					CurrentPlayer.turnsScoring2plus = 0;
				}
				if (turnScore >= 4) {
					CurrentPlayer.turnsScoring4plus++;
				} else {
					CurrentPlayer.turnsScoring4plus = 0;
				}
			}
			if (OnTurnComplete != null) {
				OnTurnComplete (CurrentPlayer);
			}
			StartNextTurn ();
		}
	}

	/// <summary>
	/// Looks at the players after the given one in seat order and comes back round. The given
	/// player is checked last (i == Count), so with 4 players after player 3 the order is 0, 1, 2,
	/// 3.
	/// </summary>
	private int NextPlayerNum(int afterPlayerNum) {
		for (int i = 1; i <= players.Count; i++) {
			int candidateNum = (afterPlayerNum + i) % players.Count;
			if (players [candidateNum].IsPlaying ()) {
				return candidateNum;
			}
		}
		// Should not be reached, because we should check for all players having retired before calling the function
		return -1;
	}

	private int NextPlayerNum() {
		return NextPlayerNum (currentPlayerNum);
	}

	/// <summary>
	/// Adding Count keeps the modulo from going negative: before player 0 with 4 players, (0 - 1 +
	/// 4) % 4 = 3.
	/// </summary>
	private int PrevPlayerNum(int beforePlayerNum) {
		for (int i = 1; i <= players.Count; i++) {
			int candidateNum = (beforePlayerNum - i + players.Count) % players.Count;
			if (players [candidateNum].IsPlaying ()) {
				return candidateNum;
			}
		}
		// Should not be reached, because we should check for all players having retired before calling the function
		return -1;
	}

	private int PrevPlayerNum() {
		return PrevPlayerNum (currentPlayerNum);
	}

	/// <summary>
	/// Runs the same code as DoOrder with checking only, so nothing changes and no events are
	/// raised.
	/// </summary>
	public OrderLegality CanDoOrder(Order order) {
		return DoOrder (order, true);
	}

	/// <summary>
	/// Phase-free orders are tried first. Anything still marked ProcessingFailure goes to the
	/// active subsequence if there is one, and otherwise to the handler for the current phase. A
	/// Confirm in Start from a player without Prestidigitation keeps ProcessingFailure as its
	/// result.
	/// </summary>
	public OrderLegality DoOrder(Order order, bool onlyCheckLegality = false) {
		OrderLegality legality = OrderLegality.ProcessingFailure;
		switch (order.type) {
		case OrderType.UseSkill:
			switch (CurrentPlayer.skill) {
			case Skill.Harmonization:
			case Skill.Purification:
				legality = TransmogrifyCard (order.args [0], onlyCheckLegality);
				break;
			default:
				legality = OrderLegality.SkillPassive;
				break;
			}
			break;
		case OrderType.NewGame:
			legality = NewGameFromOrder (order,	onlyCheckLegality);
			break;
		case OrderType.ChangePlayerStatus:
			if (order.args.Length < 2) {
				legality = OrderLegality.InvalidArgCount;
			} else {
				legality = ChangePlayerStatus (order.args [0], order.args [1], onlyCheckLegality);
			}
			break;
		case OrderType.SetPlayerSkill:
			if (order.args.Length < 2) {
				legality = OrderLegality.InvalidArgCount;
			} else {
				legality = SetPlayerSkill (order.args [0], order.args [1], onlyCheckLegality);
			}
			break;
		}
		if (legality == OrderLegality.ProcessingFailure) {
			if (subseq != null) {
				legality = subseq.DoOrder (this, order, onlyCheckLegality);
			} else {
				switch (order.type) {
				case OrderType.Cancel:
					switch (Phase) {
					case TurnPhase.Start:
						legality = OrderLegality.Legal;
						if (!onlyCheckLegality) {
							Phase = TurnPhase.Discard;
						}
						break;
					case TurnPhase.Build:
						legality = OrderLegality.Legal;
						if (!onlyCheckLegality) {
							Phase = TurnPhase.Move;
						}
						break;
					default:
						legality = OrderLegality.WrongPhase;
						break;
					}
					break;
				case OrderType.Confirm:
					switch (Phase) {
					case TurnPhase.Start:
						// Confirm on Prestidigitation records the hand size, moves on to Discard
						// and starts a one-card draw.
						switch (CurrentPlayer.skill) {
						case Skill.Prestidigitation:
							legality = OrderLegality.Legal;
							if (!onlyCheckLegality) {
								Phase = TurnPhase.Discard;
								CurrentPlayer.prestidigitationLimit = CurrentPlayer.hand.Count;
								StartSubseq (defaultDraw);
								if (OnSkillUsed != null) {
									OnSkillUsed (CurrentPlayer, Skill.Prestidigitation);
								}
							}
							break;
						default:
							break;
						}
						break;
					default:
						legality = OrderLegality.WrongPhase;
						break;
					}
					break;
				case OrderType.ChooseLocation:
					legality = MoveTo (order.GetArgsAsLoc (), onlyCheckLegality);
					break;
				case OrderType.Warp:
					legality = WarpstoneForMovement (order.args, onlyCheckLegality);
					break;
				case OrderType.Build:
					legality = BuildInDir(order.GetArgsAsDir(), onlyCheckLegality);
					break;
				case OrderType.UseRoom:
					legality = UseRoom (onlyCheckLegality);
					break;
				case OrderType.DefaultAction:
					legality = DefaultAction (onlyCheckLegality);
					break;
				case OrderType.ChooseCard:
					switch (Phase) {
					case TurnPhase.Discard:
						legality = DiscardToHandLimit (order.args, onlyCheckLegality);
						break;
					case TurnPhase.Build:
						legality = PayForConstruction (order.args, false, onlyCheckLegality);
						break;
					case TurnPhase.Burn:
						legality = BurnCards (order.args, onlyCheckLegality);
						break;
					default:
						legality = OrderLegality.WrongPhase;
						break;
					}
					break;
				case OrderType.ConstructWithWarpstone:
					legality = PayForConstruction (order.args, true, onlyCheckLegality);
					break;
				case OrderType.ConsiderCards:
					legality = ConsiderCards (order.args, onlyCheckLegality);
					break;
				case OrderType.ChooseRotation:
				case OrderType.ConsiderNames:
				case OrderType.DrawCard:
				case OrderType.DrawTile:
				case OrderType.DrawSkill:
					// These orders belong only to subsequences, so with none active they are
					// refused without raising any event.
					return OrderLegality.WrongPhase;
				default:
					return OrderLegality.UnrecognizedOrder;
				}
			}
		}
		// Listeners see the state right after the order with OnOrderCompleted, then again after
		// AutoAdvance with OnOrderFollowupCompleted. AutoAdvance can itself run generated orders
		// through DoOrder, so these calls can nest.
		if (legality == OrderLegality.Legal && !onlyCheckLegality) {
			if (OnOrderCompleted != null) {
				OnOrderCompleted (order);
			}
			AutoAdvance ();
			if (OnOrderFollowupCompleted != null) {
				OnOrderFollowupCompleted (order);
			}
		}
		return legality;
	}

	/// <summary>
	/// Only stores the IDs; none are checked against any hand.
	/// </summary>
	private OrderLegality ConsiderCards (int[] cardIDs, bool onlyCheckLegality = false){
		if (Phase != TurnPhase.Burn) {
			return OrderLegality.WrongPhase;
		}
		if (!onlyCheckLegality) {
			consideredCardIDs = cardIDs.ToList ();
		}
		return OrderLegality.Legal;
	}

	/// <summary>
	/// The number of discarded cards must bring the hand exactly to the current limit: with 6 cards
	/// and a limit of 4, exactly 2 IDs are legal.
	/// </summary>
	private OrderLegality DiscardToHandLimit (int[] cardIDs, bool onlyCheckLegality = false) {
		if (Phase != TurnPhase.Discard) {
			return OrderLegality.WrongPhase;
		}
		if (!CurrentPlayer.hand.ContainsIDs (cardIDs)) {
			return OrderLegality.CardMissing;
		}
		int eventualHandSize = CurrentPlayer.hand.Count - cardIDs.Length;
		int handLimit = CurrentPlayer.CurrentHandLimit;
		if (eventualHandSize < handLimit) {
			return OrderLegality.TooManyChoices;
		} else if (eventualHandSize > handLimit) {
			return OrderLegality.TooFewChoices;
		}
		if (!onlyCheckLegality) {
			gemDiscard.AddRange (CurrentPlayer.hand.RemoveIDs (cardIDs));
			ReportCardsMoved(cardIDs, CardLocations.HandOfPlayer(currentPlayerNum), CardLocation.DiscardPile);
			if (CurrentPlayer.HasSkill (Skill.Preservation) && CurrentPlayer.hand.Count > handMax && !CurrentPlayer.patience) {
				if (OnSkillUsed != null) {
					OnSkillUsed (CurrentPlayer, Skill.Preservation);
				}
			}
			CurrentPlayer.prestidigitationLimit = -1;
			CurrentPlayer.patience = false;
			// This flag is also set when a discard empties the hand, not only when a build does.
			if (trackAchievements && CurrentPlayer.hand.Count == 0) {
				handEmptiedOnConstructionThisTurn = true;
			}
			Phase = TurnPhase.Move;
		}
		return OrderLegality.Legal;
	}

	/// <summary>
	/// Crisis burns three cards a turn in total. The chosen cards come from any players' hands, and
	/// the subsequence burns the rest from the drawable piles.
	/// </summary>
	private OrderLegality BurnCards (int[] cardIDs, bool onlyCheckLegality = false) {
		if (mode != GameMode.Crisis) {
			return OrderLegality.WrongMode;
		}
		if (Phase != TurnPhase.Burn) {
			return OrderLegality.WrongPhase;
		}
		if(cardIDs.Length > burnsPerTurn) {
			return OrderLegality.TooManyChoices;
		}
		// For example, choosing 1 card needs at least 2 cards across the draw and discard piles.
		if(burnsPerTurn - cardIDs.Length > DrawableCardCount) {
			return OrderLegality.TooFewChoices;
		}
		// Each card held anywhere removes one matching ID from the list, so an unknown ID, or the
		// same ID given twice, is left over and refused.
		var notYetDiscoveredList = new List<int>(cardIDs);
		foreach(var player in players){
			foreach(var card in player.hand){
				notYetDiscoveredList.Remove (card.id);
			}
		}
		if (notYetDiscoveredList.Count > 0) {
			return OrderLegality.CardMissing;
		}
		if (!onlyCheckLegality) {
			foreach (var player in players) {
				var burned = new List<int>();
				foreach (var card in player.hand) {
					if (cardIDs.Contains (card.id)) {
						burned.Add (card.id);
						gemBurned.Add (card);
					}
				}
				if (burned.Count > 0) {
					player.hand.RemoveAll (card => burned.Contains (card.id));
					ReportCardsMoved(burned, CardLocations.HandOfPlayer(player.playerNum), CardLocation.BurnPile);
				}
			}
			// The Burn subsequence is started before the phase is set to Done, so AutoAdvance only
			// reaches the Done step after that subsequence reports Done.
			StartSubseq (new Subsequence (SubseqType.Burn, burnsPerTurn - cardIDs.Length));
			Phase = TurnPhase.Done;
		}
		return OrderLegality.Legal;
	}

	/// <summary>
	/// Only sets the target; reachability and cost are checked later by FinalizeMovement. An empty
	/// spot is accepted here, and only tunnel rooms are refused.
	/// </summary>
	private OrderLegality MoveTo (Loc destination, bool onlyCheckLegality = false) {
		if (Phase != TurnPhase.Move) {
			return OrderLegality.WrongPhase;
		}
		var room = map[destination];
		if (room != null && room.Tile.tunnel != Tunnel.None) {
			return OrderLegality.Tunnel;
		}
		if (!onlyCheckLegality) {
			tentativeMove = destination;
			if (OnTentativeMove != null) {
				OnTentativeMove (CurrentPlayer, tentativeMove);
			}
		}
		return OrderLegality.Legal;
	}

	/// <summary>
	/// distFromPlayer comes from the last CalculateDistancesFrom; a negative value means no path.
	/// With 3 moves, a room at distance 2 leaves 1 move.
	/// </summary>
	private OrderLegality FinalizeMovement(bool onlyCheckLegality = false) {
		if (TentativeRoom == null) {
			return OrderLegality.TileUnspecified;
		}
		if (TentativeRoom.distFromPlayer < 0) {
			return OrderLegality.NoPath;
		}
		if (TentativeRoom.distFromPlayer > movesRemaining) {
			return OrderLegality.MovementInsufficient;
		}
		if (!onlyCheckLegality) {
			// Runs before the location and distances change, while the cameFrom links still lead
			// back to where the player started.
			RecordRoomsOnPath ();
			movesRemaining -= TentativeRoom.distFromPlayer;
			CurrentPlayer.Loc = tentativeMove;
			map.CalculateDistancesFrom (tentativeMove);
		}
		return OrderLegality.Legal;
	}

	/// <summary>
	/// Follows cameFrom links back from the tentative room and adds each room that has a
	/// predecessor; a room whose cameFrom is null ends the walk without being added.
	/// </summary>
	void RecordRoomsOnPath() {
		if (trackAchievements) {
			IRoom curTile = map [tentativeMove];
			Loc? nextLoc = curTile?.cameFrom;
			// The walk stops after 25 steps at most, even if the links go on.
			for (int i = 0; i < 25; i++) {
				if (nextLoc == null) {
					break;
				}
				roomsEnteredThisTurn.Add (curTile);
				curTile = map [(Loc)nextLoc];
				if (curTile == null) {
					break;
				}
				nextLoc = curTile.cameFrom;
			}
		}
	}

	/// <summary>
	/// Spends exactly one card with a Warpstone gem to jump to the tentative spot without checking
	/// distance or using moves. The gem check looks at the first matching card before the count is
	/// checked.
	/// </summary>
	private OrderLegality WarpstoneForMovement (int[] cardIDs, bool onlyCheckLegality = false) {
		if (Phase != TurnPhase.Move) {
			return OrderLegality.WrongPhase;
		}
		if (!CurrentPlayer.hand.ContainsIDs (cardIDs)) {
			return OrderLegality.CardMissing;
		}
		var card = CurrentPlayer.hand.CardsOfIDs (cardIDs).FirstOrDefault ();
		if (card == null || !card.CurrentGems (this, CurrentPlayer).Contains (Gem.Warpstone)) {
			return OrderLegality.GemsInsufficient;
		}
		if (cardIDs.Length < 1) {
			return OrderLegality.TooFewChoices;
		} else if (cardIDs.Length > 1) {
			return OrderLegality.TooManyChoices;
		}
		if (!onlyCheckLegality) {
			if (trackAchievements) {
				var room = map[tentativeMove];
				if(room != null) {
					roomsEnteredThisTurn.Add (room);
				}
			}
			// Spend Warpstone
			gemDiscard.AddRange (CurrentPlayer.hand.RemoveIDs (cardIDs));
			ReportCardsMoved(cardIDs, CardLocations.HandOfPlayer(currentPlayerNum), CardLocation.DiscardPile);

			// No movement cost
			CurrentPlayer.Loc = tentativeMove;
			// Distances are measured again from the new spot so that later moves and builds start
			// from there.
			map.CalculateDistancesFrom (tentativeMove);
			if (OnWarp != null) {
				OnWarp (CurrentPlayer);
			}
		}
		return OrderLegality.Legal;
	}

	/// <summary>
	/// The door must lead from the tentative spot to a map position that has no room yet. Build
	/// then waits for payment cards (ChooseCard) or a Cancel that returns to Move.
	/// </summary>
	private OrderLegality BuildInDir (Direction dir, bool onlyCheckLegality = false) {
		if (Phase != TurnPhase.Move) {
			return OrderLegality.WrongPhase;
		}
		var testLoc = map.GoFrom (tentativeMove, dir);
		if (testLoc == null) {
			return OrderLegality.NoDoor;
		}
		var testRoom = map[(Loc)testLoc];
		if (testRoom != null) {
			return OrderLegality.AlreadyBuilt;
		}
		if (!onlyCheckLegality) {
			buildDirection = dir;
			Phase = TurnPhase.Build;
		}
		return OrderLegality.Legal;
	}

	/// <summary>
	/// Pays for the door with hand cards and charges movement, applies skill adjustments, adds
	/// points and discards the cards. It then draws the new room tile and switches to Enter. Every
	/// check comes before any change, so a refused order leaves the state as it was.
	/// </summary>
	private OrderLegality PayForConstruction(int[] cardIDs, bool forceUseWarpstone, bool onlyCheckLegality = false) {
		if (Phase != TurnPhase.Build) {
			return OrderLegality.WrongPhase;
		}
		var paidCards = CurrentPlayer.hand.CardsOfIDs (cardIDs).ToList();
		if (paidCards.Count != cardIDs.Length) {
			return OrderLegality.CardMissing;
		}
		GemGroup cardGems = new GemGroup (paidCards, this, CurrentPlayer);
		// Walking to the tentative room plus stepping through the door must fit in the moves left,
		// otherwise Warpstone has to cover the movement.
		if (TentativeRoom.distFromPlayer + 1 > movesRemaining) {
			forceUseWarpstone = true;
		}
		GemGroup remainingGems;
		int missingGems = cardGems.TryPayFor (DoorBeingBuilt.cost, CurrentPlayer, forceUseWarpstone, out remainingGems);
		int warpstoneLeftAfterMoney = remainingGems [Gem.Warpstone];
		int orichalcumLeft = remainingGems [Gem.Orichalcum];
		int movesLeftAfterPaying = movesRemaining;
		// Any Warpstone left after the gem cost pays for the movement. Without it, walking costs
		// distance + 1: distance 2 with 3 moves leaves 0, while distance 3 gives -1 and is
		// refused.
		if (warpstoneLeftAfterMoney <= 0) {
			movesLeftAfterPaying -= TentativeRoom.distFromPlayer;
			movesLeftAfterPaying--;
		}
		if(movesLeftAfterPaying < 0) {
			return OrderLegality.MovementInsufficient;
		}
		// Excavation clears every missing gem, but only on a 1-point door and once per turn
		// through skillExhausted.
		bool useExcavation = false;
		if (CurrentPlayer.HasSkill (Skill.Excavation)) {
			if (!CurrentPlayer.skillExhausted && DoorBeingBuilt.points == 1) {
				if (missingGems > 0) {
					useExcavation = true;
					missingGems = 0;
				}
			}
		}
		// Preparation pays two moves for one missing gem. With 3 moves and the room at distance 0,
		// paying leaves 2, so one gem is covered and movesRemaining ends at 3 - 1 - 2 = 0.
		bool usePreparation = false;
		if (CurrentPlayer.HasSkill (Skill.Preparation)) {
			if (movesLeftAfterPaying >= 2 && missingGems > 0) {
				usePreparation = true;
				--missingGems;
			}
		}
		if (CurrentPlayer.HasSkill (Skill.Oblation)) {
		} else if (missingGems > 0) {
			return OrderLegality.GemsInsufficient;	
		}
		// Checked after the gem count, so a payment that is short and also includes unneeded cards
		// reports the shortage.
		if (!DoorBeingBuilt.cost.AllCardsAllowed(paidCards, this, CurrentPlayer, true)) {
			return OrderLegality.IrrelevantCard;
		}
		if (!onlyCheckLegality) {
			// Each comparison that shows the player's skill changed the result raises OnSkillUsed
			// separately, so one build can report the skill more than once.
			if (OnSkillUsed != null) {
				var gemsWithoutPlayer = new GemGroup (paidCards, this, null);
				if (gemsWithoutPlayer.MissingGemsWhenPayingFor (DoorBeingBuilt.cost, CurrentPlayer, false) > missingGems) {
					OnSkillUsed (CurrentPlayer, CurrentPlayer.skill);
				}
				if (cardGems.MissingGemsWhenPayingFor (DoorBeingBuilt.cost, null, false) > missingGems) {
					OnSkillUsed (CurrentPlayer, CurrentPlayer.skill);
				}
				if (gemsWithoutPlayer [Gem.Orichalcum] < cardGems [Gem.Orichalcum]) {
					OnSkillUsed (CurrentPlayer, CurrentPlayer.skill);
				}
			}
			if (useExcavation) {
				CurrentPlayer.skillExhausted = true;
				if (OnSkillUsed != null) {
					OnSkillUsed (CurrentPlayer, CurrentPlayer.skill);
				}
			}
			if (warpstoneLeftAfterMoney <= 0) {
				movesRemaining -= TentativeRoom.distFromPlayer;
				movesRemaining--;
			} else if (OnWarp != null) {
				OnWarp (CurrentPlayer);
			}
			if (usePreparation) {
				movesRemaining -= 2;
				if (OnSkillUsed != null) {
					OnSkillUsed (CurrentPlayer, Skill.Preparation);
				}
			}
			// Each Orichalcum gem left over after paying adds one point. Example: a 3-point door
			// with 1 Orichalcum left and 1 gem missing under Oblation gives 3 + 1 - 1 = 3.
			int pointsEarned = DoorBeingBuilt.points + orichalcumLeft;
			if (CurrentPlayer.HasSkill (Skill.Ostentation) && DoorBeingBuilt.points >= 4) {
				pointsEarned += 2;
				if (OnSkillUsed != null) {
					OnSkillUsed (CurrentPlayer, Skill.Ostentation);
				}
			}
			if (CurrentPlayer.HasSkill (Skill.Oblation) && missingGems > 0) {
				pointsEarned -= missingGems;
				if (OnSkillUsed != null) {
					OnSkillUsed (CurrentPlayer, Skill.Oblation);
				}
			}
			if (CurrentPlayer.HasSkill (Skill.Decoration)) {
				if(cardGems[Gem.Warpstone] > 0 || cardGems[Gem.Orichalcum] > 0){
					pointsEarned += 1;
					if (OnSkillUsed != null) {
						OnSkillUsed (CurrentPlayer, Skill.Decoration);
					}
				}
			}
			// The cards are still in hand at this point, so equal counts mean the whole hand was
			// spent.
			if (CurrentPlayer.HasSkill (Skill.Concentration) && paidCards.Count == CurrentPlayer.hand.Count) {
				pointsEarned += 1;
				if (OnSkillUsed != null) {
					OnSkillUsed (CurrentPlayer, Skill.Concentration);
				}
			}
			if (paidCards.Contains (transmogrifiedCard)) {
				CurrentPlayer.skillExhausted = true;
				if (OnSkillUsed != null) {
					OnSkillUsed (CurrentPlayer, CurrentPlayer.skill);
				}
			}
			CurrentPlayer.AddPoints (pointsEarned);
			IEnumerable<int> cardsToMove = cardIDs;
			// Under Duplication, paid cards that carry the player's colour gem stay in hand; only
			// the others are discarded and reported.
			if (CurrentPlayer.HasSkill (Skill.Duplication)) {
				cardsToMove = paidCards.Where(card => !card.gems.Contains(CurrentPlayer.colorGem)).Select(card => card.id);
				if (cardsToMove.Count () < cardIDs.Length && OnSkillUsed != null) {
					OnSkillUsed (CurrentPlayer, Skill.Duplication);
				}
			}
			gemDiscard.AddRange (CurrentPlayer.hand.RemoveIDs (cardsToMove));
			ReportCardsMoved(cardsToMove, CardLocations.HandOfPlayer(currentPlayerNum), CardLocation.DiscardPile);

			if (trackAchievements) {
				doorsBuiltThisTurn++;
				CurrentPlayer.combinedDoorCost.AddGroup(DoorBeingBuilt.cost);
				CurrentPlayer.RecordDoorScore (pointsEarned);
				if (CurrentPlayer.hand.Count == 0) {
					handEmptiedOnConstructionThisTurn = true;
				}
				if (warpstoneLeftAfterMoney <= 0) { // we moved to the tile by this, so count it as a room we visited
					RecordRoomsOnPath ();
				}

				// Counts toward the total only when every gem counted from the paid cards is a
				// Diamond.
				if (cardGems [Gem.Diamond] == cardGems.Count) {
					diamondOnlyPointsThisTurn += pointsEarned;
				}
			}
			if (OnConstructionFinished != null) {
				OnConstructionFinished (CurrentPlayer, DoorBeingBuilt, cardIDs, pointsEarned, remainingGems);
			}
			// The tile draw starts before the phase becomes Enter. The AutoAdvance after this
			// order finishes the draw, and then runs the Enter step.
			StartSubseq (buildDraw);
			Phase = TurnPhase.Enter;
		}
		return OrderLegality.Legal;

	}

	/// <summary>
	/// Moves onto the tentative room and uses its ability, which is started as a subsequence. For
	/// Portal and Mine Cart the movement is only checked here, so location, moves and phase stay as
	/// they were.
	/// </summary>
	private OrderLegality UseRoom (bool onlyCheckLegality = false) {
		if (Phase != TurnPhase.Move) {
			return OrderLegality.WrongPhase;
		}
		if (TentativeRoom == null) {
			return OrderLegality.TileUnspecified;
		}
		if (TentativeRoom.Tile.ability == null) {
			return OrderLegality.MustHaveAbility;
		}
		// Checking for free movement to Mine Carts and Portals here instead of at movement time
		// allows choosing the destination later without too much trouble and without the complication
		// of having to untie the effect if, e.g., the player changes their mind on Transmogrifier usage
		// mid-movement.
		bool paysForMovement = false;
		switch (TentativeRoom.Name) {
		case "Portal":
			// A Portal at distance 2 with 3 moves takes this path; at distance 3 with 3 moves it
			// doesn't, so the normal movement and ability cost apply.
			paysForMovement = (TentativeRoom.distFromPlayer < movesRemaining);
			break;
		case "Mine Cart":
			paysForMovement = true;
			break;
		default:
			// no changes - continue to base case movement evaluation
			break;
		}
		var legality = FinalizeMovement (onlyCheckLegality ? true : paysForMovement);
		if (legality != OrderLegality.Legal) {
			return legality;
		}
		if (!onlyCheckLegality) {
			if (paysForMovement) {
				// no changes to phase or movement
			} else {
				// Action ends the action part of the turn. Move spends one move, or ends the
				// actions when none are left. Free changes nothing.
				switch (TentativeRoom.Tile.abilityCost) {
				case ActionCost.Action:
					Phase = TurnPhase.AfterAction;
					break;
				case ActionCost.Move:
					if (movesRemaining > 0) {
						movesRemaining--;
					} else {
						Phase = TurnPhase.AfterAction;
					}
					break;
				case ActionCost.Free:
					break;
				default:
					throw new NotImplementedException (
						"Unrecognized room ability cost: " + TentativeRoom.Tile.abilityCost);
				}
			}
			StartSubseq (TentativeRoom.Tile.ability);
		}
		return OrderLegality.Legal;
	}

	/// <summary>
	/// Moves to the tentative spot, draws one card and ends the action part of the turn. The draw
	/// starts before the phase change, so OnBeginSubsequence fires before OnBeginPhase.
	/// </summary>
	private OrderLegality DefaultAction (bool onlyCheckLegality = false) {
		if (Phase != TurnPhase.Move) {
			return OrderLegality.WrongPhase;
		}
		var legality = FinalizeMovement (onlyCheckLegality);
		if (legality != OrderLegality.Legal) {
			return legality;
		}
		if (!onlyCheckLegality) {
			StartSubseq (defaultDraw);
			Phase = TurnPhase.AfterAction;
		}
		return OrderLegality.Legal;
	}

	/// <summary>
	/// Picks, switches or clears the card for Harmonization or Purification; a negative ID clears
	/// it, and picking the current card again clears it too.
	/// </summary>
	private OrderLegality TransmogrifyCard (int cardID, bool onlyCheckLegality) {
		// Relies on the TurnPhase order: only phases strictly between Discard and Done allow a
		// pick.
		if (Phase <= TurnPhase.Discard || Phase >= TurnPhase.Done) {
			return OrderLegality.WrongPhase;
		}
		if (cardID >= 0 && !CurrentPlayer.hand.ContainsIDs (cardID.Yield ())) {
			return OrderLegality.CardMissing;
		}
		if (CurrentPlayer.skillExhausted) {
			return OrderLegality.SkillAlreadyUsed;
		}
		if (!onlyCheckLegality) {
			if (cardID < 0) {
				transmogrifiedCard = null;
			} else {
				var newlySelected = CurrentPlayer.hand.Find (card => card.id == cardID);
				if (transmogrifiedCard == newlySelected) {
					transmogrifiedCard = null;
				} else {
					transmogrifiedCard = newlySelected;
				}
			}
		}
		return OrderLegality.Legal;
	}

	/// <summary>
	/// Any status change sends that player's hand to the discard pile, whatever the new status is.
	/// </summary>
	private OrderLegality ChangePlayerStatus(int playerNum, int status, bool onlyCheckLegality) {
		if (playerNum < 0 || playerNum >= players.Count) {
			return OrderLegality.InvalidTarget;
		}
		if (!onlyCheckLegality) {
			players [playerNum].status = (Player.Status)status;
			// That player's hand goes to the discard pile.
			if (players [playerNum].hand.Count > 0) {
				ReportCardsMoved(players [playerNum].hand.Select(card => card.id), CardLocations.HandOfPlayer(playerNum), CardLocation.DiscardPile);
				gemDiscard.AddRange (players [playerNum].hand);
				players [playerNum].hand.Clear ();
			}
			// When the current player stops playing in mid-turn, their found cards and tiles are
			// put back. In Crisis, if they scored this turn, the turn passes to the previous
			// playing player in the Burn phase so the burn still happens. Otherwise play moves on
			// without counting a new turn.
			if (playerNum == currentPlayerNum && !players [playerNum].IsPlaying ()) {
				CleanUpTurnInProgress ();
				if (mode == GameMode.Crisis && CurrentPlayer.score > scoreAtTurnStart) {
					int prevPlayerNum = PrevPlayerNum ();
					if (prevPlayerNum >= 0) {
						currentPlayerNum = prevPlayerNum;
					}
					Phase = TurnPhase.Burn;
				} else {
					StartNextTurn (false);
				}
			}
		}
		return OrderLegality.Legal;
	}

	/// <summary>
	/// Drops the active subsequence and returns what it had revealed: found cards go to the discard
	/// pile, and found tiles go back on top of the stack.
	/// </summary>
	private void CleanUpTurnInProgress() {
		subseq = null;
		if (gemFound.Count > 0) {
			ReportCardsMoved(gemFound.Select(card => card.id), CardLocation.Revealed, CardLocation.DiscardPile);
			gemDiscard.AddRange (gemFound);
			gemFound.Clear ();
		}
		if (tilesFound.Count > 0) {
			tileStack.AddRange (tilesFound);
			tilesFound.Clear ();
		}
	}

	/// <summary>
	/// Swaps a player's skill: the old one goes back into the deck if Skills.IsEnabled accepts it
	/// and it isn't there already, and the new one is taken out (nothing happens if it's missing).
	/// </summary>
	private OrderLegality SetPlayerSkill(int playerNum, int skillCode, bool onlyCheckLegality) {
		if (playerNum < 0 || playerNum >= players.Count) {
			return OrderLegality.InvalidTarget;
		}
		if (!onlyCheckLegality) {
			Skill oldSkill = players [playerNum].skill;
			if (Skills.IsEnabled (oldSkill) && !skillDeck.Contains (oldSkill)) {
				skillDeck.Add (oldSkill);
			}
			Skill newSkill = (Skill)skillCode;
			players [playerNum].skill = newSkill;
			skillDeck.Remove (newSkill);
		}
		return OrderLegality.Legal;
	}

	/// <summary>
	/// Starting a subsequence and then raising OnBeginSubsequence; with autoAdvance the phase
	/// machine continues at once instead of waiting for the caller's DoOrder.
	/// </summary>
	public void StartSubseq (Subsequence sub, bool autoAdvance = false){
		sub.Start (this, rand); 
		if (OnBeginSubsequence != null) {
			OnBeginSubsequence (sub);
		}
		if (autoAdvance) {
			AutoAdvance ();
		}
	}

	/// <summary>
	/// Deals the current player a full hand of MaxHandSize cards and advances, which leads back
	/// into the SetupCards step.
	/// </summary>
	private void DrawStartingCards() {
		StartSubseq (new Subsequence (SubseqType.Simple, CurrentPlayer.MaxHandSize), true);
	}

	/// <summary>
	/// Takes the top tile, which is the last element, so tiles put back with AddRange or moved by
	/// MoveTileToTop come out first. An empty stack throws here.
	/// </summary>
	private RoomTile DrawRoomTile () {
		int tileIndex = tileStack.Count - 1;
		var tile = tileStack [tileIndex];
		tileStack.RemoveAt (tileIndex);
		return tile;
	}

	/// <summary>
	/// An empty stack is refilled from the complete RoomTiles.deck and shuffled.
	/// </summary>
	public void ReshuffleRoomTilesIfNecessary() {
		if (tileStack.Count <= 0) {
			tileStack.AddRange (RoomTiles.deck);
			tileStack.Shuffle (rand);
		}
	}
}

}
}
