using System;
using System.Collections.Generic;
using System.Linq;

namespace Calvabex.GemRush {

/// <summary>
/// A sequence of steps inside a turn: one of the engine's draws (starting hands, the default draw,
/// the build draw, the skill draw, the Crisis burn) or a room's ability. An instance only describes
/// the steps and is shared by every game that runs it, so all run state lives in the GameState:
/// subseq, subseqPhase, gemFound (revealed cards), tilesFound (revealed tiles), namedGems and
/// prevDiscardIDs. Only InventDraw draws random numbers, on the authoritative game; the order it
/// returns carries what was drawn, and every game applies that order through DoOrder.
/// </summary>
public class Subsequence {
	public delegate bool CardFilter (Card card, GameState gs);

	public SubseqType drawType;
	public int drawAmount;
	public int selectAmount;
	public int gemsToName;
	public CardFilter criteria;
	public DiscardType discard = DiscardType.None;
	public SpecialDrawAmount specialDraw = SpecialDrawAmount.Normal;
	public PointEffect points = PointEffect.None;
	public Subsequence chain;

	public Subsequence (SubseqType drawType, int drawAmount) {
		this.drawType = drawType;
		this.drawAmount = drawAmount;
	}

	/// <summary>
	/// Runs until the first step that needs a player's choice or a draw. The random generator is
	/// not used: draws are made by InventDraw.
	/// </summary>
	public void Start (GameState gs, System.Random rand) {
		gs.subseq = this;
		gs.namedGems = new Gem[0];
		gs.prevDiscardIDs = new int[0];
		if (discard != DiscardType.None) {
			gs.subseqPhase = SubseqPhase.Discard;
		} else {
			gs.subseqPhase = SubseqPhase.Start;
			AutoAdvance (gs);
		}
	}

	/// <summary>
	/// Enters the first step of the type once the subsequence is in Start (Start itself and the
	/// discard step call this). Every later step that needs neither a choice nor a draw runs inside
	/// DoOrder, so when GameState calls this the subsequence waits for a player or for the
	/// authoritative draw, or is Done, and nothing changes.
	/// </summary>
	public void AutoAdvance (GameState gs) {
		if (gs.subseqPhase != SubseqPhase.Start) {
			return;
		}
		switch (drawType) {
		case SubseqType.Simple:
		case SubseqType.Burn:
		case SubseqType.Skill:
		case SubseqType.BuildRoom:
		case SubseqType.Dig:
		case SubseqType.Choose:
		case SubseqType.DigChoose:
		case SubseqType.Rule:
		case SubseqType.ChooseName:
		case SubseqType.ReorderTiles:
			EnterDraw (gs);
			break;
		case SubseqType.NameRule:
		case SubseqType.NameDig:
			// Gems are named before any card is seen.
			gs.subseqPhase = SubseqPhase.Name;
			break;
		case SubseqType.FromDiscard:
			if (FromDiscardCount (gs) > 0) {
				gs.subseqPhase = SubseqPhase.ConfirmDraw;
			} else {
				Finish (gs, null);
			}
			break;
		case SubseqType.CopyAbility:
		case SubseqType.DestroyRoom:
			gs.subseqPhase = SubseqPhase.Choose;
			break;
		case SubseqType.Portal:
		case SubseqType.MineCart:
			gs.subseqPhase = SubseqPhase.Warp;
			break;
		case SubseqType.SwapPlaces:
			gs.subseqPhase = SubseqPhase.Swap;
			break;
		case SubseqType.MysticElevator:
			gs.subseqPhase = SubseqPhase.MysticElevator;
			break;
		case SubseqType.RefillMovement:
			gs.movesRemaining = Math.Max (gs.movesRemaining, drawAmount);
			Finish (gs, null);
			break;
		case SubseqType.PatienceVein:
			// The hand limit is lifted until the next discard check.
			gs.CurrentPlayer.patience = true;
			Finish (gs, null);
			break;
		default:
			throw new NotImplementedException ("Unrecognized subsequence type: " + drawType);
		}
	}

	public OrderLegality DoOrder (GameState gs, Order order, bool onlyCheckLegality) {
		switch (order.type) {
		case OrderType.Cancel:
			return Cancel (gs, onlyCheckLegality);
		case OrderType.DrawCard:
		case OrderType.DrawTile:
		case OrderType.DrawSkill:
			if (order.type != DrawOrderType) {
				return OrderLegality.SubsequenceType;
			}
			if (gs.subseqPhase != SubseqPhase.Draw) {
				return OrderLegality.Subsequence;
			}
			switch (order.type) {
			case OrderType.DrawCard:
				return DrawCards (gs, order.args, onlyCheckLegality);
			case OrderType.DrawTile:
				return DrawTiles (gs, order.args, onlyCheckLegality);
			default:
				return DrawSkill (gs, order.args, onlyCheckLegality);
			}
		}
		switch (gs.subseqPhase) {
		case SubseqPhase.Discard:
			if (order.type == OrderType.ChooseCard) {
				return Discard (gs, order.args, onlyCheckLegality);
			}
			break;
		case SubseqPhase.Name:
			if (order.type == OrderType.NameGems || order.type == OrderType.ConsiderNames) {
				return NameGems (gs, order.args, order.type == OrderType.ConsiderNames, onlyCheckLegality);
			}
			break;
		case SubseqPhase.ConfirmDraw:
			if (order.type == OrderType.ChooseCard) {
				return TakeFromDiscard (gs, order.args, onlyCheckLegality);
			}
			break;
		case SubseqPhase.Choose:
			switch (drawType) {
			case SubseqType.BuildRoom:
				if (order.type == OrderType.ChooseRotation) {
					return PlaceRoom (gs, order.args, onlyCheckLegality);
				}
				break;
			case SubseqType.ReorderTiles:
				if (order.type == OrderType.ChooseCard) {
					return ReorderTiles (gs, order.args, onlyCheckLegality);
				}
				break;
			case SubseqType.CopyAbility:
				if (order.type == OrderType.ChooseLocation) {
					return CopyAbility (gs, order.args, onlyCheckLegality);
				}
				break;
			case SubseqType.DestroyRoom:
				if (order.type == OrderType.ChooseLocation) {
					return DestroyRoom (gs, order.args, onlyCheckLegality);
				}
				break;
			default:
				if (order.type == OrderType.ChooseCard) {
					return ChooseFoundCards (gs, order.args, onlyCheckLegality);
				}
				break;
			}
			break;
		case SubseqPhase.Warp:
			if (order.type == OrderType.ChooseLocation) {
				return Warp (gs, order.args, onlyCheckLegality);
			}
			break;
		case SubseqPhase.Swap:
			if (order.type == OrderType.ChoosePlayer) {
				return SwapPlaces (gs, order.args, onlyCheckLegality);
			}
			break;
		case SubseqPhase.MysticElevator:
			if (order.type == OrderType.ChooseLocation) {
				return ChooseElevatorSite (gs, order.args, onlyCheckLegality);
			} else if (order.type == OrderType.ChooseRotation) {
				return MoveElevator (gs, order.args, onlyCheckLegality);
			}
			break;
		}
		// Anything else has to wait until the subsequence is resolved.
		return OrderLegality.Subsequence;
	}

	/// <summary>
	/// Called on the authoritative game in the Draw phase. Cards are picked at random from the
	/// draw pile, then from the discard pile (which a draw reshuffles when the draw pile runs
	/// out): online games leave the draw pile unshuffled. A dig picks until its target count of
	/// cards meeting the criteria, or until nothing is left.
	/// </summary>
	public Order InventDraw (GameState gs) {
		int count = DrawCount (gs);
		switch (DrawOrderType) {
		case OrderType.DrawTile:
			gs.ReshuffleRoomTilesIfNecessary ();
			// The top of the stack is its last element, and it comes first.
			var tileIDs = new List<int> ();
			for (int i = 0; i < count; i++) {
				tileIDs.Add (gs.tileStack [gs.tileStack.Count - 1 - i].id);
			}
			return new Order (OrderType.DrawTile, tileIDs);
		case OrderType.DrawSkill:
			return new Order (OrderType.DrawSkill, (int)gs.skillDeck [gs.rand.Next (gs.skillDeck.Count)]);
		case OrderType.DrawCard:
			var pool = new List<Card> (gs.gemDraw);
			var reserve = new List<Card> (gs.gemDiscard);
			var cardIDs = new List<int> ();
			int matches = 0;
			while (IsDig ? matches < count : cardIDs.Count < count) {
				if (pool.Count == 0) {
					if (reserve.Count == 0) {
						break;
					}
					pool = reserve;
					reserve = new List<Card> ();
				}
				var card = pool [gs.rand.Next (pool.Count)];
				pool.Remove (card);
				cardIDs.Add (card.id);
				if (IsDig && Matches (card, gs)) {
					matches++;
				}
			}
			return new Order (OrderType.DrawCard, cardIDs);
		default:
			throw new InvalidOperationException ("Nothing to draw for subsequence type " + drawType);
		}
	}

	/// <summary>
	/// The draw order this type takes in its Draw phase; null for the types that draw nothing.
	/// </summary>
	private OrderType? DrawOrderType {
		get {
			switch (drawType) {
			case SubseqType.BuildRoom:
			case SubseqType.ReorderTiles:
				return OrderType.DrawTile;
			case SubseqType.Skill:
				return OrderType.DrawSkill;
			case SubseqType.Simple:
			case SubseqType.Burn:
			case SubseqType.Dig:
			case SubseqType.Choose:
			case SubseqType.DigChoose:
			case SubseqType.Rule:
			case SubseqType.ChooseName:
			case SubseqType.NameRule:
			case SubseqType.NameDig:
				return OrderType.DrawCard;
			default:
				return null;
			}
		}
	}

	/// <summary>
	/// A dig draws until it has found its count of cards meeting the criteria.
	/// </summary>
	private bool IsDig {
		get {
			return drawType == SubseqType.Dig || drawType == SubseqType.DigChoose || drawType == SubseqType.NameDig;
		}
	}

	/// <summary>
	/// The criteria; the naming types without criteria want a named gem, the others take any card.
	/// </summary>
	private bool Matches (Card card, GameState gs) {
		if (criteria != null) {
			return criteria (card, gs);
		}
		switch (drawType) {
		case SubseqType.ChooseName:
		case SubseqType.NameRule:
		case SubseqType.NameDig:
			return RoomTiles.HasGem (gs.namedGems) (card);
		default:
			return true;
		}
	}

	private int BaseAmount (GameState gs) {
		switch (specialDraw) {
		case SpecialDrawAmount.Normal:
			return drawAmount;
		case SpecialDrawAmount.DrawUpTo:
			return Math.Max (0, drawAmount - gs.CurrentPlayer.hand.Count);
		case SpecialDrawAmount.AmountDiscarded:
			return gs.prevDiscardIDs.Length;
		case SpecialDrawAmount.AmountInHand:
			return gs.CurrentPlayer.hand.Count;
		case SpecialDrawAmount.PlayersAheadInScore:
			return gs.players.Count (player => player.score > gs.CurrentPlayer.score);
		default:
			throw new NotImplementedException ("Unrecognized special draw amount: " + specialDraw);
		}
	}

	/// <summary>
	/// Divination adds a card (two to draws above 4) to the draws that show cards to choose from.
	/// </summary>
	private int DivinationBonus (GameState gs) {
		if (!gs.CurrentPlayer.HasSkill (Skill.Divination)) {
			return 0;
		}
		switch (drawType) {
		case SubseqType.Choose:
		case SubseqType.Rule:
		case SubseqType.NameRule:
		case SubseqType.ChooseName:
			int baseAmount = BaseAmount (gs);
			if (baseAmount < 1) {
				return 0;
			}
			return baseAmount > 4 ? 2 : 1;
		default:
			return 0;
		}
	}

	/// <summary>
	/// Cards (or tiles) the Draw phase takes; for a dig, the count of matching cards it looks for.
	/// Zero means there is nothing to draw. The state does not change while Draw waits, so every
	/// game computes the same count.
	/// </summary>
	private int DrawCount (GameState gs) {
		switch (drawType) {
		case SubseqType.BuildRoom:
			return 1;
		case SubseqType.Skill:
			return gs.skillDeck.Count > 0 ? 1 : 0;
		case SubseqType.ReorderTiles:
			// An empty stack is refilled from the whole deck before tiles are drawn.
			return Math.Min (drawAmount, gs.tileStack.Count > 0 ? gs.tileStack.Count : RoomTiles.deck.Count);
		default:
			int amount = BaseAmount (gs) + DivinationBonus (gs);
			if (IsDig) {
				return gs.DrawableCardCount > 0 ? amount : 0;
			}
			return Math.Min (amount, gs.DrawableCardCount);
		}
	}

	private void EnterDraw (GameState gs) {
		if (DrawCount (gs) > 0) {
			gs.subseqPhase = SubseqPhase.Draw;
		} else {
			Finish (gs, null);
		}
	}

	/// <summary>
	/// Points, then the next link of the chain, or Done.
	/// </summary>
	private void Finish (GameState gs, IEnumerable<Card> cardsGained) {
		ApplyPoints (gs, cardsGained);
		if (chain != null) {
			gs.StartSubseq (chain);
		} else {
			gs.subseqPhase = SubseqPhase.Done;
		}
	}

	private void ApplyPoints (GameState gs, IEnumerable<Card> cardsGained) {
		switch (points) {
		case PointEffect.None:
			break;
		case PointEffect.PerRawHope:
			int rawHope = 0;
			if (cardsGained != null) {
				rawHope = cardsGained.Sum (card => card.gems.Count (gem => gem == Gem.RawHope));
			}
			if (rawHope > 0) {
				gs.CurrentPlayer.AddPoints (rawHope);
			}
			break;
		default:
			gs.CurrentPlayer.AddPoints ((int)points);
			break;
		}
	}

	/// <summary>
	/// Gives up the rest of the subsequence: no points and no chain. Only while the player is to
	/// decide and nothing revealed is waiting.
	/// </summary>
	private OrderLegality Cancel (GameState gs, bool onlyCheckLegality) {
		bool cancellable;
		switch (gs.subseqPhase) {
		case SubseqPhase.Discard:
		case SubseqPhase.Name:
		case SubseqPhase.ConfirmDraw:
		case SubseqPhase.Swap:
		case SubseqPhase.Warp:
		case SubseqPhase.MysticElevator:
			cancellable = true;
			break;
		case SubseqPhase.Choose:
			cancellable = drawType == SubseqType.CopyAbility || drawType == SubseqType.DestroyRoom;
			break;
		default:
			cancellable = false;
			break;
		}
		if (!cancellable || gs.gemFound.Count > 0 || gs.tilesFound.Count > 0) {
			return OrderLegality.Subsequence;
		}
		if (!onlyCheckLegality) {
			if (drawType == SubseqType.MysticElevator) {
				// A chosen elevator destination is dropped.
				gs.tentativeMove = gs.CurrentPlayer.Loc;
			}
			gs.subseqPhase = SubseqPhase.Done;
		}
		return OrderLegality.Legal;
	}

	private bool FitsDiscard (Card card) {
		switch (discard) {
		case DiscardType.One:
			return true;
		case DiscardType.OrichalcumOrDiamond:
			return card.gems.Contains (Gem.Orichalcum) || card.gems.Contains (Gem.Diamond);
		default:
			// A Diamond spends as any standard gem.
			var gem = (Gem)discard;
			return card.gems.Contains (gem) || (gem.IsStandard () && card.gems.Contains (Gem.Diamond));
		}
	}

	private OrderLegality Discard (GameState gs, int[] cardIDs, bool onlyCheckLegality) {
		var hand = gs.CurrentPlayer.hand;
		if (!hand.ContainsIDs (cardIDs)) {
			return OrderLegality.CardMissing;
		}
		if (cardIDs.Distinct ().Count () < cardIDs.Length) {
			return OrderLegality.DuplicateChoice;
		}
		switch (discard) {
		case DiscardType.All:
			if (cardIDs.Length < hand.Count) {
				return OrderLegality.TooFewChoices;
			}
			break;
		case DiscardType.AnyAmount:
			break;
		default:
			if (cardIDs.Length < 1) {
				return OrderLegality.TooFewChoices;
			} else if (cardIDs.Length > 1) {
				return OrderLegality.TooManyChoices;
			}
			if (!FitsDiscard (hand.Find (card => card.id == cardIDs [0]))) {
				return OrderLegality.IrrelevantCard;
			}
			break;
		}
		if (!onlyCheckLegality) {
			gs.gemDiscard.AddRange (hand.RemoveIDs (cardIDs));
			if (cardIDs.Length > 0) {
				gs.ReportCardsMoved (cardIDs, CardLocations.HandOfPlayer (gs.currentPlayerNum), CardLocation.DiscardPile);
			}
			gs.prevDiscardIDs = cardIDs.ToArray ();
			gs.subseqPhase = SubseqPhase.Start;
			AutoAdvance (gs);
		}
		return OrderLegality.Legal;
	}

	/// <summary>
	/// Applies the cards the authoritative game drew. They must come from the draw pile, which is
	/// refilled from the discard pile whenever it runs out.
	/// </summary>
	private OrderLegality DrawCards (GameState gs, int[] cardIDs, bool onlyCheckLegality) {
		int count = DrawCount (gs);
		var pool = new List<Card> (gs.gemDraw);
		var reserve = new List<Card> (gs.gemDiscard);
		int matches = 0;
		for (int i = 0; i < cardIDs.Length; i++) {
			if (IsDig ? matches >= count : i >= count) {
				return OrderLegality.InvalidArgCount;
			}
			if (pool.Count == 0 && reserve.Count > 0) {
				pool = reserve;
				reserve = new List<Card> ();
			}
			int id = cardIDs [i];
			var card = pool.Find (c => c.id == id);
			if (card == null) {
				return Array.IndexOf (cardIDs, id) < i ? OrderLegality.DuplicateChoice : OrderLegality.CardMissing;
			}
			pool.Remove (card);
			if (IsDig && Matches (card, gs)) {
				matches++;
			}
		}
		// A dig stops short of its count only when nothing is left to draw.
		if (IsDig ? matches < count && pool.Count + reserve.Count > 0 : cardIDs.Length < count) {
			return OrderLegality.InvalidArgCount;
		}
		if (onlyCheckLegality) {
			return OrderLegality.Legal;
		}
		var drawn = new List<Card> ();
		foreach (var id in cardIDs) {
			if (gs.gemDraw.Count == 0 && gs.gemDiscard.Count > 0) {
				gs.gemDraw.AddRange (gs.gemDiscard);
				gs.gemDiscard.Clear ();
				gs.ReportShuffleGems ();
			}
			drawn.AddRange (gs.gemDraw.RemoveIDs (id.Yield ()));
		}
		if (DivinationBonus (gs) > 0) {
			gs.ReportSkillUsed (gs.CurrentPlayer, Skill.Divination);
		}
		switch (drawType) {
		case SubseqType.Simple:
			gs.CurrentPlayer.hand.AddRange (drawn);
			gs.ReportCardsMoved (cardIDs, CardLocation.DrawPile, CardLocations.HandOfPlayer (gs.currentPlayerNum));
			Finish (gs, drawn);
			break;
		case SubseqType.Burn:
			gs.gemBurned.AddRange (drawn);
			gs.ReportCardsMoved (cardIDs, CardLocation.DrawPile, CardLocation.BurnPile);
			Finish (gs, null);
			break;
		default:
			gs.gemFound.AddRange (drawn);
			gs.ReportCardsMoved (cardIDs, CardLocation.DrawPile, CardLocation.Revealed);
			if (drawType == SubseqType.ChooseName) {
				// The player names gems having seen the cards.
				gs.subseqPhase = SubseqPhase.Name;
			} else if (IsDig) {
				var misses = gs.gemFound.Where (card => !Matches (card, gs)).ToList ();
				if (misses.Count > 0) {
					gs.gemFound.RemoveAll (card => misses.Contains (card));
					gs.gemDiscard.AddRange (misses);
					gs.ReportCardsMoved (misses.Select (card => card.id).ToList (), CardLocation.Revealed, CardLocation.DiscardPile);
				}
				Resolve (gs);
			} else {
				Resolve (gs);
			}
			break;
		}
		return OrderLegality.Legal;
	}

	/// <summary>
	/// Revealed cards the player keeps without choosing: those meeting the rule, and whatever a dig
	/// found.
	/// </summary>
	private bool KeptAutomatically (Card card, GameState gs) {
		switch (drawType) {
		case SubseqType.Rule:
		case SubseqType.NameRule:
		case SubseqType.ChooseName:
			return Matches (card, gs);
		case SubseqType.Dig:
		case SubseqType.NameDig:
			return true;
		default:
			return false;
		}
	}

	/// <summary>
	/// The revealed cards the player may pick from (up to selectAmount of them).
	/// </summary>
	private List<Card> Choices (GameState gs) {
		switch (drawType) {
		case SubseqType.Choose:
		case SubseqType.DigChoose:
		case SubseqType.Rule:
		case SubseqType.NameRule:
			return gs.gemFound.Where (card => !KeptAutomatically (card, gs)).ToList ();
		default:
			return new List<Card> ();
		}
	}

	/// <summary>
	/// Asks for a choice only when there are more choices than picks.
	/// </summary>
	private void Resolve (GameState gs) {
		var choices = Choices (gs);
		if (selectAmount > 0 && choices.Count > selectAmount) {
			gs.subseqPhase = SubseqPhase.Choose;
		} else {
			KeepFound (gs, selectAmount > 0 ? choices : new List<Card> ());
		}
	}

	private OrderLegality ChooseFoundCards (GameState gs, int[] cardIDs, bool onlyCheckLegality) {
		if (cardIDs.Length < selectAmount) {
			return OrderLegality.TooFewChoices;
		} else if (cardIDs.Length > selectAmount) {
			return OrderLegality.TooManyChoices;
		}
		var chosen = new List<Card> ();
		foreach (var id in cardIDs) {
			var card = gs.gemFound.Find (c => c.id == id);
			if (card == null) {
				return OrderLegality.CardMissing;
			}
			if (chosen.Contains (card)) {
				return OrderLegality.DuplicateChoice;
			}
			if (KeptAutomatically (card, gs)) {
				return OrderLegality.InvalidTarget;
			}
			chosen.Add (card);
		}
		if (!onlyCheckLegality) {
			KeepFound (gs, chosen);
		}
		return OrderLegality.Legal;
	}

	/// <summary>
	/// The chosen and the automatically kept revealed cards go to the hand, the rest to the
	/// discard pile.
	/// </summary>
	private void KeepFound (GameState gs, List<Card> chosen) {
		var kept = gs.gemFound.Where (card => chosen.Contains (card) || KeptAutomatically (card, gs)).ToList ();
		var rest = gs.gemFound.Where (card => !kept.Contains (card)).ToList ();
		gs.gemFound.Clear ();
		gs.CurrentPlayer.hand.AddRange (kept);
		if (kept.Count > 0) {
			gs.ReportCardsMoved (kept.Select (card => card.id).ToList (), CardLocation.Revealed, CardLocations.HandOfPlayer (gs.currentPlayerNum));
		}
		gs.gemDiscard.AddRange (rest);
		if (rest.Count > 0) {
			gs.ReportCardsMoved (rest.Select (card => card.id).ToList (), CardLocation.Revealed, CardLocation.DiscardPile);
		}
		switch (drawType) {
		case SubseqType.Choose:
		case SubseqType.Rule:
		case SubseqType.ChooseName:
		case SubseqType.NameRule:
			gs.EchoCardsKept (gs.CurrentPlayer, kept.Count);
			break;
		}
		Finish (gs, kept);
	}

	/// <summary>
	/// Applies the tiles the authoritative game drew from the top of the stack; replicas shuffle
	/// their stacks differently, so each tile is found by id (its top-most copy).
	/// </summary>
	private OrderLegality DrawTiles (GameState gs, int[] tileIDs, bool onlyCheckLegality) {
		if (tileIDs.Length != DrawCount (gs)) {
			return OrderLegality.InvalidArgCount;
		}
		// An empty stack is refilled from the whole deck before tiles are drawn.
		var stack = new List<RoomTile> (gs.tileStack.Count > 0 ? gs.tileStack : RoomTiles.deck);
		foreach (var id in tileIDs) {
			int index = stack.FindLastIndex (tile => tile.id == id);
			if (index < 0) {
				return OrderLegality.InvalidTarget;
			}
			stack.RemoveAt (index);
		}
		if (!onlyCheckLegality) {
			gs.ReshuffleRoomTilesIfNecessary ();
			foreach (var id in tileIDs) {
				int index = gs.tileStack.FindLastIndex (tile => tile.id == id);
				gs.tilesFound.Add (gs.tileStack [index]);
				gs.tileStack.RemoveAt (index);
			}
			gs.subseqPhase = SubseqPhase.Choose;
		}
		return OrderLegality.Legal;
	}

	private OrderLegality DrawSkill (GameState gs, int[] args, bool onlyCheckLegality) {
		if (args.Length != 1) {
			return OrderLegality.InvalidArgCount;
		}
		var skill = (Skill)args [0];
		if (!gs.skillDeck.Contains (skill)) {
			return OrderLegality.InvalidTarget;
		}
		if (!onlyCheckLegality) {
			gs.skillDeck.Remove (skill);
			gs.CurrentPlayer.skill = skill;
			Finish (gs, null);
		}
		return OrderLegality.Legal;
	}

	/// <summary>
	/// Places the drawn tile: during map setup on the starting location, in any rotation; otherwise
	/// beyond the door being built, where a room must get a door facing back the way it is entered.
	/// </summary>
	private OrderLegality PlaceRoom (GameState gs, int[] args, bool onlyCheckLegality) {
		if (args.Length < 1) {
			return OrderLegality.InvalidArgCount;
		}
		int rotation = args [0];
		if (rotation < 0 || rotation >= Directions.directionCount) {
			return OrderLegality.InvalidTarget;
		}
		var tile = gs.tilesFound [0];
		var room = new Room (tile, rotation);
		Loc site;
		if (gs.Phase == TurnPhase.SetupMap) {
			site = gs.startingLocation;
		} else {
			var entry = (LocAndFacing)gs.map.GoThrough (gs.tentativeMove, gs.buildDirection);
			site = entry.loc;
			if (tile.tunnel == Tunnel.None && room.GetDoor (entry.facing.Reverse ()) == null) {
				return OrderLegality.NeedReverseDoor;
			}
		}
		if (!onlyCheckLegality) {
			gs.tilesFound.Clear ();
			gs.map [site] = room;
			if (gs.trackAchievements) {
				gs.lastBuiltLoc = site;
			}
			Finish (gs, null);
		}
		return OrderLegality.Legal;
	}

	/// <summary>
	/// NameGems names exactly gemsToName distinct gems and moves on; ConsiderNames (up to that many)
	/// only shows them while the player decides.
	/// </summary>
	private OrderLegality NameGems (GameState gs, int[] gemIDs, bool onlyConsidering, bool onlyCheckLegality) {
		if (gemIDs.Length < gemsToName && !onlyConsidering) {
			return OrderLegality.TooFewChoices;
		} else if (gemIDs.Length > gemsToName) {
			return OrderLegality.TooManyChoices;
		}
		if (gemIDs.Any (id => id < 0 || id >= Gems.AllCount)) {
			return OrderLegality.InvalidTarget;
		}
		if (gemIDs.Distinct ().Count () < gemIDs.Length) {
			return OrderLegality.DuplicateChoice;
		}
		if (!onlyCheckLegality) {
			gs.namedGems = gemIDs.Select (id => (Gem)id).ToArray ();
			if (!onlyConsidering) {
				if (drawType == SubseqType.ChooseName) {
					Resolve (gs);
				} else {
					EnterDraw (gs);
				}
			}
		}
		return OrderLegality.Legal;
	}

	private int FromDiscardCount (GameState gs) {
		return Math.Min (BaseAmount (gs), gs.gemDiscard.Count);
	}

	/// <summary>
	/// No ids takes the latest discards; otherwise the ids pick the cards from the discard pile.
	/// </summary>
	private OrderLegality TakeFromDiscard (GameState gs, int[] cardIDs, bool onlyCheckLegality) {
		int count = FromDiscardCount (gs);
		if (cardIDs.Length == 0) {
			cardIDs = gs.gemDiscard.Skip (gs.gemDiscard.Count - count).Select (card => card.id).ToArray ();
		}
		if (!gs.gemDiscard.ContainsIDs (cardIDs)) {
			return OrderLegality.CardMissing;
		}
		if (cardIDs.Distinct ().Count () < cardIDs.Length) {
			return OrderLegality.DuplicateChoice;
		}
		if (cardIDs.Length < count) {
			return OrderLegality.TooFewChoices;
		} else if (cardIDs.Length > count) {
			return OrderLegality.TooManyChoices;
		}
		if (!onlyCheckLegality) {
			var taken = gs.gemDiscard.RemoveIDs (cardIDs).ToList ();
			gs.CurrentPlayer.hand.AddRange (taken);
			gs.ReportCardsMoved (cardIDs, CardLocation.DiscardPile, CardLocations.HandOfPlayer (gs.currentPlayerNum));
			Finish (gs, taken);
		}
		return OrderLegality.Legal;
	}

	/// <summary>
	/// The drawn tiles go back on top of the stack, the first listed on top; no ids keeps the order
	/// they were drawn in.
	/// </summary>
	private OrderLegality ReorderTiles (GameState gs, int[] tileIDs, bool onlyCheckLegality) {
		if (tileIDs.Length == 0) {
			tileIDs = gs.tilesFound.Select (tile => tile.id).ToArray ();
		}
		var tiles = new List<RoomTile> ();
		foreach (var id in tileIDs) {
			var tile = gs.tilesFound.Find (t => t.id == id && !tiles.Contains (t));
			if (tile == null) {
				return tiles.Any (t => t.id == id) ? OrderLegality.DuplicateChoice : OrderLegality.CardMissing;
			}
			tiles.Add (tile);
		}
		if (tiles.Count < gs.tilesFound.Count) {
			return OrderLegality.TooFewChoices;
		}
		if (!onlyCheckLegality) {
			tiles.Reverse ();
			gs.tileStack.AddRange (tiles);
			gs.tilesFound.Clear ();
			Finish (gs, null);
		}
		return OrderLegality.Legal;
	}

	/// <summary>
	/// Runs the ability of a room where another player stands, in place of this one's chain; the
	/// copied room's cost is not charged.
	/// </summary>
	private OrderLegality CopyAbility (GameState gs, int[] args, bool onlyCheckLegality) {
		if (args.Length < 2) {
			return OrderLegality.InvalidArgCount;
		}
		var loc = new Loc (args [0], args [1]);
		var room = gs.map [loc];
		if (room == null) {
			return OrderLegality.NoRoom;
		}
		var ability = room.Tile.ability;
		if (ability == null) {
			return OrderLegality.MustHaveAbility;
		}
		if (!gs.players.Any (player => player.Loc == loc && player != gs.CurrentPlayer)) {
			return OrderLegality.MustHavePlayer;
		}
		if (ability.drawType == SubseqType.CopyAbility || ability.drawType == SubseqType.MysticElevator) {
			return OrderLegality.InvalidTarget;
		}
		if (!onlyCheckLegality) {
			ApplyPoints (gs, null);
			gs.StartSubseq (ability);
		}
		return OrderLegality.Legal;
	}

	/// <summary>
	/// Takes an empty room out of the mine; its tile leaves play.
	/// </summary>
	private OrderLegality DestroyRoom (GameState gs, int[] args, bool onlyCheckLegality) {
		if (args.Length < 2) {
			return OrderLegality.InvalidArgCount;
		}
		var loc = new Loc (args [0], args [1]);
		var room = gs.map [loc];
		if (room == null) {
			return OrderLegality.NoRoom;
		}
		if (room.Tile.tunnel != Tunnel.None) {
			return OrderLegality.Tunnel;
		}
		if (gs.players.Any (player => player.Loc == loc)) {
			return OrderLegality.MustBeEmpty;
		}
		if (!onlyCheckLegality) {
			gs.map [loc] = null;
			gs.map.CalculateDistancesFrom (gs.CurrentPlayer.Loc);
			Finish (gs, null);
		}
		return OrderLegality.Legal;
	}

	/// <summary>
	/// Portal and Mine Cart. In Move the room paid for the walk (GameState.UseRoom), so the moves
	/// to the destination are charged here; the distances already count the jump. After the action
	/// the ride is free.
	/// </summary>
	private OrderLegality Warp (GameState gs, int[] args, bool onlyCheckLegality) {
		if (args.Length < 2) {
			return OrderLegality.InvalidArgCount;
		}
		var loc = new Loc (args [0], args [1]);
		var room = gs.map [loc];
		if (room == null) {
			return OrderLegality.NoRoom;
		}
		if (room.Tile.tunnel != Tunnel.None) {
			return OrderLegality.Tunnel;
		}
		if (drawType == SubseqType.MineCart && !room.IsMineCart ()) {
			return OrderLegality.InvalidTarget;
		}
		bool paysMoves = gs.Phase == TurnPhase.Move;
		if (paysMoves && room.distFromPlayer < 0) {
			return OrderLegality.NoPath;
		}
		if (paysMoves && room.distFromPlayer > gs.movesRemaining) {
			return OrderLegality.MovementInsufficient;
		}
		if (!onlyCheckLegality) {
			if (paysMoves) {
				gs.movesRemaining -= room.distFromPlayer;
			}
			MoveCurrentPlayer (gs, loc);
			if (gs.trackAchievements) {
				gs.roomsEnteredThisTurn.Add (room);
			}
			Finish (gs, null);
		}
		return OrderLegality.Legal;
	}

	private void MoveCurrentPlayer (GameState gs, Loc loc) {
		gs.CurrentPlayer.Loc = loc;
		gs.tentativeMove = loc;
		gs.map.CalculateDistancesFrom (loc);
	}

	private OrderLegality SwapPlaces (GameState gs, int[] args, bool onlyCheckLegality) {
		if (args.Length < 1) {
			return OrderLegality.InvalidArgCount;
		}
		int playerNum = args [0];
		if (playerNum < 0 || playerNum >= gs.players.Count || playerNum == gs.currentPlayerNum) {
			return OrderLegality.InvalidTarget;
		}
		if (!onlyCheckLegality) {
			var other = gs.players [playerNum];
			var ownLoc = gs.CurrentPlayer.Loc;
			MoveCurrentPlayer (gs, other.Loc);
			other.Loc = ownLoc;
			Finish (gs, null);
		}
		return OrderLegality.Legal;
	}

	/// <summary>
	/// The mine as it is without the elevator the current player stands in.
	/// </summary>
	private Map MapWithoutElevator (GameState gs) {
		var map = new Map (gs.map);
		map [gs.CurrentPlayer.Loc] = null;
		return map;
	}

	/// <summary>
	/// Picks (or picks again) the empty site the elevator is to move to.
	/// </summary>
	private OrderLegality ChooseElevatorSite (GameState gs, int[] args, bool onlyCheckLegality) {
		if (args.Length < 2) {
			return OrderLegality.InvalidArgCount;
		}
		var site = new Loc (args [0], args [1]);
		if (gs.map [site] != null) {
			return OrderLegality.MustBeEmpty;
		}
		if (!MapWithoutElevator (gs).AllBuildSites ().Contains (site)) {
			return OrderLegality.InvalidTarget;
		}
		if (!onlyCheckLegality) {
			gs.tentativeMove = site;
		}
		return OrderLegality.Legal;
	}

	/// <summary>
	/// Moves the elevator, and everyone in it, to the chosen site in a rotation that gives it a
	/// door joined to a room there.
	/// </summary>
	private OrderLegality MoveElevator (GameState gs, int[] args, bool onlyCheckLegality) {
		if (args.Length < 1) {
			return OrderLegality.InvalidArgCount;
		}
		var from = gs.CurrentPlayer.Loc;
		var site = gs.tentativeMove;
		int rotation = args [0];
		if (rotation < 0 || rotation >= Directions.directionCount || site == from) {
			return OrderLegality.InvalidTarget;
		}
		var room = new Room (gs.map [from].Tile, rotation);
		var map = MapWithoutElevator (gs);
		if (!EnumUtil.GetValues<Direction> ().Any (dir => room.GetDoor (dir) != null && map.HasEntranceFrom (site, dir))) {
			return OrderLegality.NeedReverseDoor;
		}
		if (!onlyCheckLegality) {
			gs.map [from] = null;
			gs.map [site] = room;
			foreach (var player in gs.players.Where (player => player.Loc == from && player != gs.CurrentPlayer)) {
				player.Loc = site;
			}
			MoveCurrentPlayer (gs, site);
			Finish (gs, null);
		}
		return OrderLegality.Legal;
	}
}

}
