/*
 * Tests the rules engine through Driver. Driver.Game wraps an authoritative GameState with a
 * seeded RNG. It logs every order applied and every order the state generates for its own draws,
 * and it counts every event raised. Try proves that CanDoOrder changes neither the Snapshot nor
 * the event count. Do applies legal orders and then checks that each card of the deck sits in
 * exactly one pile or hand. The helpers Give, EndTurn, TryBuild and PlayTurn build on Do to reach
 * positions and play whole turns. RulesTests use them for setup, phases, skills, game ends and
 * replaying the log into a replica.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calvabex;
using Calvabex.GemRush;
using Xunit;
using static Calvabex.GemRush.OrderLegality;
using static Driver;

// The rules engine as the game drives it: an authoritative GameState takes orders, generates its
// draws (OnOrderGenerated), and a replica fed the same orders follows it.
public static class Driver
{
    public class Game
    {
        /// <summary>
        /// Only the authoritative state makes its own draws and reports them through
        /// OnOrderGenerated. The replica in the replay test is built without this flag.
        /// </summary>
        public readonly GameState gs = new GameState { authoritative = true };
        public readonly List<Order> log = new List<Order>();
        /// <summary>
        /// Counts events of every kind. Try compares it before and after CanDoOrder, so a check
        /// that raised any event fails the test.
        /// </summary>
        int events;

        public Game(int seed)
        {
            // A fixed seed makes every run of a test draw the same cards and tiles.
            gs.overrideRng = new Random(seed);
            // Draws generated during DoOrder land in the log right after the order that caused
            // them.
            gs.OnOrderGenerated += log.Add;
            gs.OnCardsMoved += (ids, from, to) => events++;
            gs.OnBeginPhase += phase => events++;
            gs.OnBeginSubsequence += sub => events++;
            gs.OnShuffleGems += () => events++;
            gs.OnSkillUsed += (player, skill) => events++;
            gs.map.OnRoomAdded += (loc, room) => events++;
        }

        // CanDoOrder, checked to change nothing and raise nothing.
        public OrderLegality Try(Order order)
        {
            string before = Snapshot(gs);
            int seen = events;
            var result = gs.CanDoOrder(order);
            // CanDoOrder must be a pure check: same snapshot and no events afterwards.
            Assert.Equal(before, Snapshot(gs));
            Assert.Equal(seen, events);
            return result;
        }

        // Applies a legal order (logged before the draws it generates), checking every card is in one place.
        public OrderLegality Do(Order order)
        {
            var result = Try(order);
            if (result == Legal)
            {
                // The order is logged before DoOrder runs, because the draws it generates are
                // appended during DoOrder. Replaying the log in sequence then gives each order
                // before its draws.
                log.Add(order);
                Assert.Equal(Legal, gs.DoOrder(order));
                // Gathers every card id from the four piles and all hands and sorts them. Matching
                // 0..deck count-1 exactly rules out both a lost card and a card held in two
                // places.
                var all = gs.gemDraw.Concat(gs.gemDiscard).Concat(gs.gemBurned).Concat(gs.gemFound)
                    .Concat(gs.players.SelectMany(p => p.hand)).Select(c => c.id).OrderBy(id => id);
                Assert.Equal(Enumerable.Range(0, Cards.deck.Count), all);
            }
            return result;
        }
    }

    /// <summary>
    /// Renders every part of the state the tests compare as one string, including phase, turn, map,
    /// players, piles, tiles and skills. Before a game has players, it returns the empty string.
    /// </summary>
    public static string Snapshot(GameState gs)
    {
        if (gs.players == null)
            return "";
        // Sorts ids, so two states holding the same cards in a pile in different order give the
        // same snapshot.
        Func<IEnumerable<Card>, string> ids = cards => string.Join(",", cards.Select(c => c.id).OrderBy(id => id));
        // Map entries are sorted as strings, so the snapshot doesn't depend on the map's
        // enumeration order.
        return string.Join("|", gs.Phase, gs.turnNum, gs.currentPlayerNum, gs.movesRemaining, gs.tentativeMove,
            gs.subseq == null ? "-" : gs.subseq.drawType + " " + gs.subseqPhase,
            string.Join(",", gs.map.Select(p => p.Key + ":" + p.Value.Tile.id + "r" + ((Room)p.Value).tileRotation).OrderBy(s => s)),
            string.Join(";", gs.players.Select(p => p.Loc + " " + p.skill + " " + p.score + " " + p.status + " " + ids(p.hand))),
            ids(gs.gemDraw), ids(gs.gemDiscard), ids(gs.gemBurned), ids(gs.gemFound),
            string.Join(",", gs.tilesFound.Select(t => t.id)), gs.tileStack.Count,
            string.Join(",", gs.skillDeck.OrderBy(s => s)), gs.transmogrifiedCard?.id, string.Join(",", gs.consideredCardIDs));
    }

    /// <summary>
    /// With no ids, the order chooses nothing; tests use this both for an empty burn and to provoke
    /// TooFewChoices.
    /// </summary>
    public static Order Choose(params int[] ids) { return new Order(OrderType.ChooseCard, ids); }

    public static Game Tutorial()
    {
        var g = new Game(1);
        g.gs.StartTutorialGame();
        return g;
    }

    // Moves cards from the draw pile into a player's hand.
    public static void Give(GameState gs, int playerNum, params int[] ids)
    {
        foreach (var id in ids)
        {
            var card = gs.gemDraw.Find(c => c.id == id);
            gs.gemDraw.Remove(card);
            gs.players[playerNum].hand.Add(card);
        }
    }

    // Discards down to the limit if needed, takes the default action, then burns from the piles in Crisis.
    public static void EndTurn(Game g)
    {
        var hand = g.gs.CurrentPlayer.hand;
        if (g.gs.Phase == TurnPhase.Discard)
            Assert.Equal(Legal, g.Do(Choose(hand.Take(hand.Count - g.gs.CurrentPlayer.CurrentHandLimit).Select(c => c.id).ToArray())));
        Assert.Equal(Legal, g.Do(Order.DefaultAction));
        if (g.gs.Phase == TurnPhase.Burn)
            Assert.Equal(Legal, g.Do(Choose()));
    }

    // Builds through the first door some cards of the hand pay for, in the first rotation that leads back.
    public static bool TryBuild(Game g)
    {
        var gs = g.gs;
        // Tries the doors in Direction's declared order. A direction whose build order is refused
        // changes nothing and is skipped.
        foreach (Direction dir in Enum.GetValues(typeof(Direction)))
        {
            if (gs.Phase != TurnPhase.Move || g.Do(Order.BuildInDir(dir)) != Legal)
                continue;
            // Takes the first non-empty group of hand cards that Try accepts as payment, in the
            // order SubsequencesUpToLength yields them.
            var pay = gs.CurrentPlayer.hand.SubsequencesUpToLength(gs.CurrentPlayer.hand.Count)
                .Select(cards => Choose(cards.Select(c => c.id).ToArray()))
                .FirstOrDefault(order => order.args.Length > 0 && g.Try(order) == Legal);
            if (pay == null)
            {
                // Cancelling leaves the build and returns to the Move phase; without it, the next
                // direction would fail the phase check.
                Assert.Equal(Legal, g.Do(new Order(OrderType.Cancel)));
                continue;
            }
            g.Do(pay);
            while (gs.subseq == GameState.buildDraw && gs.subseqPhase == SubseqPhase.Choose)
                g.Do(Enumerable.Range(0, 4).Select(Order.RotateTile).First(order => g.Try(order) == Legal));
            // Stops after one successful build, so a caller that wants more builds calls again.
            return true;
        }
        return false;
    }

    /// <summary>
    /// Plays one order per pass until turnNum changes or the game ends. Start confirms, Discard
    /// drops from the front, Burn chooses from the hands, and Move tries a build or else takes the
    /// default action.
    /// </summary>
    public static void PlayTurn(Game g)
    {
        var gs = g.gs;
        int turn = gs.turnNum;
        while (!gs.gameIsOver && gs.turnNum == turn)
        {
            var hand = gs.CurrentPlayer.hand.Select(c => c.id).ToList();
            if (gs.Phase == TurnPhase.Start)
                g.Do(new Order(OrderType.Confirm));
            else if (gs.Phase == TurnPhase.Discard)
                g.Do(Choose(hand.Take(hand.Count - gs.CurrentPlayer.CurrentHandLimit).ToArray()));
            else if (gs.Phase == TurnPhase.Burn)
                Assert.Equal(Legal, g.Do(Choose(gs.players.SelectMany(p => p.hand).Take(Math.Max(0, 3 - gs.DrawableCardCount)).Select(c => c.id).ToArray())));
            else if (!TryBuild(g))
                Assert.Equal(Legal, g.Do(Order.DefaultAction));
        }
    }
}

public class RulesTests
{
    [Fact]
    public void NewGameSetsUpTheStartingRoomSkillsAndHands()
    {
        // Each tuple gives a mode, a player count and setup flags. The count also seeds the game,
        // so each case draws differently.
        var games = new[] { (GameMode.Rush, 1, GameSetupFlags.None), (GameMode.Crisis, 7, GameSetupFlags.SkillModeNone),
            (GameMode.Rush, 3, GameSetupFlags.SkillModeSame) };
        foreach (var (mode, count, flags) in games)
        {
            var g = new Game(count);
            var gs = g.gs;
            Assert.Equal(Legal, g.Do(Order.NewGame(mode, Gems.Standard.Take(count), (int)flags)));
            Assert.Equal(0, gs.turnNum);
            Assert.Equal(0, gs.currentPlayerNum);
            // A game opens in Start only when the first player has Prestidigitation; otherwise it
            // goes straight to Move.
            Assert.Equal(gs.CurrentPlayer.HasSkill(Skill.Prestidigitation) ? TurnPhase.Start : TurnPhase.Move, gs.Phase);
            Assert.Equal(Calvabex.GemRush.Tunnel.None, gs.map[gs.startingLocation].Tile.tunnel);
            Assert.Equal(count, gs.players.Count);
            foreach (var player in gs.players)
            {
                Assert.Equal(gs.startingLocation, player.Loc);
                // Every player starts with a full hand at the starting room.
                Assert.Equal(player.MaxHandSize, player.hand.Count);
                if (flags == GameSetupFlags.SkillModeNone)
                    Assert.Equal(Skill.None, player.skill);
                else if (flags == GameSetupFlags.SkillModeSame)
                    Assert.Equal(gs.players[0].skill, player.skill);
                else
                    Assert.True(Skills.IsEnabled(player.skill));
            }
            if (flags == GameSetupFlags.None)
                Assert.Equal(count, gs.players.Select(p => p.skill).Distinct().Count());
        }
    }

    [Fact]
    public void ReplicaFedTheSameOrdersEndsInTheSameState()
    {
        var g = new Game(3);
        g.Do(Order.NewGame(GameMode.Crisis, 30, Gems.Standard.Take(3)));
        for (int turn = 0; turn < 9; turn++)
            PlayTurn(g);
        // At least one tile draw must be in the log, so the replica had to take tiles from logged
        // orders.
        Assert.Contains(g.log, order => order.type == OrderType.DrawTile);
        // The replica is not authoritative and has a different seed. Matching snapshots therefore
        // show it takes every draw from the logged orders rather than from its own RNG.
        var replica = new GameState { overrideRng = new Random(4) };
        foreach (var order in g.log)
            Assert.Equal(Legal, replica.DoOrder(order));
        Assert.Equal(Snapshot(g.gs), Snapshot(replica));
    }

    [Fact]
    public void TurnDiscardsMovesBuildsPaysPlacesEntersAndDraws()
    {
        var g = Tutorial();
        var gs = g.gs;
        EndTurn(g);
        EndTurn(g);
        Assert.Equal(TurnPhase.Discard, gs.Phase); // five cards, four allowed
        // Exactly one card must be discarded: two are too many and none too few.
        Assert.Equal(TooManyChoices, g.Do(Choose(9, 38)));
        Assert.Equal(TooFewChoices, g.Do(Choose()));
        Assert.Equal(Legal, g.Do(Choose(38)));
        gs.map[new Loc(3, 0)] = new Room(RoomTiles.deck[0]); // a tunnel, and a room no door leads to
        gs.map[new Loc(-3, 3)] = new Room(RoomTiles.deck[60]);
        // The map entries are placed directly, without orders, to set up a tunnel and an
        // unreachable room.
        Assert.Equal(OrderLegality.Tunnel, g.Do(Order.ToLoc(new Loc(3, 0))));
        Assert.Equal(AlreadyBuilt, g.Do(Order.BuildInDir(Direction.East)));
        Assert.Equal(Legal, g.Do(Order.BuildInDir(Direction.West))); // the start room's west door costs one Raw Hope
        // Card 9 alone doesn't pay, and once card 54 is chosen, 9 adds nothing and is refused.
        Assert.Equal(GemsInsufficient, g.Do(Choose(9)));
        Assert.Equal(IrrelevantCard, g.Do(Choose(54, 9)));
        Assert.Equal(Legal, g.Do(new Order(OrderType.ConstructWithWarpstone, 54)));
        // Paying with 54 through ConstructWithWarpstone draws tile 8, the only tile found.
        Assert.Equal(8, gs.tilesFound.Single().id);
        // While the build subsequence is open, movement is refused.
        Assert.Equal(OrderLegality.Subsequence, g.Do(Order.ToLoc(Loc.Zero)));
        // Rotation 1 leaves no door back toward the player, and rotation 0 places the room and
        // moves the player into it.
        Assert.Equal(NeedReverseDoor, g.Do(Order.RotateTile(1)));
        Assert.Equal(Legal, g.Do(Order.RotateTile(0)));
        Assert.Equal(new Loc(-1, 0), gs.CurrentPlayer.Loc);
        Assert.Equal(TurnPhase.Move, gs.Phase);
        Assert.Equal(2, gs.movesRemaining);
        Assert.Equal(1, gs.CurrentPlayer.score);
        // The new room has no west door, so it can't be built on to the west.
        Assert.Equal(NoDoor, g.Do(Order.BuildInDir(Direction.West)));
        g.Do(Order.ToLoc(new Loc(-3, 3)));
        // ToLoc only sets the target; the default action then reports why the player can't go
        // there.
        Assert.Equal(NoPath, g.Do(Order.DefaultAction));
        g.Do(Order.ToLoc(new Loc(1, 2)));
        Assert.Equal(MovementInsufficient, g.Do(Order.DefaultAction));
        g.Do(Order.ToLoc(Loc.Zero));
        EndTurn(g);
        // The default action walked player 0 back to Loc.Zero, and the turn end refilled the hand
        // to four. Three turns have now ended.
        Assert.Equal(Loc.Zero, gs.players[0].Loc);
        Assert.Equal(4, gs.players[0].hand.Count);
        Assert.Equal(1, gs.currentPlayerNum);
        Assert.Equal(3, gs.turnNum);
    }

    [Fact]
    public void WarpstoneCardMovesForFree()
    {
        var g = Tutorial();
        Give(g.gs, 0, 15); // Fire Ruby + Warpstone
        g.Do(Order.ToLoc(new Loc(1, 2)));
        // Card 9 can't pay for a warp, but card 15 can.
        Assert.Equal(GemsInsufficient, g.Do(new Order(OrderType.Warp, 9)));
        Assert.Equal(Legal, g.Do(new Order(OrderType.Warp, 15)));
        Assert.Equal(new Loc(1, 2), g.gs.CurrentPlayer.Loc);
        // The warp moved the player without using any of the three moves, and card 15 went to the
        // discards.
        Assert.Equal(3, g.gs.movesRemaining);
        Assert.Contains(g.gs.gemDiscard, c => c.id == 15);
    }

    [Fact]
    public void TransmogrifiedCardsPayAndSkillsAreReassigned()
    {
        var g = Tutorial();
        var gs = g.gs;
        // The tutorial has only players 0 and 1, so player 2 is an invalid target.
        Assert.Equal(InvalidTarget, g.Do(Order.SetPlayerSkill(2, Skill.Harmonization)));
        Assert.Equal(Legal, g.Do(Order.SetPlayerSkill(1, Skill.Harmonization)));
        // Player 1's previous skill went back to the skill deck, and the new one left it.
        Assert.Contains(Skill.Contemplation, gs.skillDeck);
        Assert.DoesNotContain(Skill.Harmonization, gs.skillDeck);
        // Purification: Fire Ruby + Permafrost counts as a Diamond and pays the Raw Hope door.
        Assert.Equal(Legal, g.Do(new Order(OrderType.UseSkill, 9)));
        g.Do(Order.BuildInDir(Direction.West));
        Assert.Equal(Legal, g.Do(Choose(9)));
        // The skill counts as used once the payment is made.
        Assert.True(gs.players[0].skillExhausted);
        g.Do(Order.RotateTile(0));
        EndTurn(g);
        // Harmonization: Electrum + Orichalcum becomes two Echoglass, copying the Fire Ruby of the other card.
        g.Do(Order.BuildInDir(Direction.South));
        // Without the skill, cards 13 and 43 don't pay the south door; after it, they pay and
        // player 1 scores.
        Assert.Equal(GemsInsufficient, g.Do(Choose(13, 43)));
        Assert.Equal(Legal, g.Do(new Order(OrderType.UseSkill, 43)));
        Assert.Equal(Legal, g.Do(Choose(13, 43)));
        Assert.Equal(2, gs.players[1].score);
    }

    [Fact]
    public void TransmutationPaysWithPairsOfSpareGemsAndSpareDiamondsScoreNothing()
    {
        var g = Tutorial();
        var gs = g.gs;
        g.Do(Order.SetPlayerSkill(0, Skill.Transmutation));
        int diamond = gs.gemDraw.First(c => c.id < 8).id;
        // Moved in with Give, not by an order.
        Give(gs, 0, diamond);
        g.Do(Order.BuildInDir(Direction.West)); // one Raw Hope, paid by the two Fire Rubies of 9 and 35
        // The spare Diamond is accepted in the payment but adds no score beyond the one room.
        Assert.Equal(Legal, g.Do(Choose(9, 35, diamond)));
        Assert.Equal(1, gs.players[0].score);
    }

    [Fact]
    public void PrestidigitationConfirmDrawsAndCancelSkips()
    {
        var g = Tutorial();
        var gs = g.gs;
        g.Do(Order.SetPlayerSkill(1, Skill.Prestidigitation));
        EndTurn(g);
        Assert.Equal(TurnPhase.Start, gs.Phase);
        // Confirm takes the extra draw, bringing the hand to five, and a card must then be put
        // back before Move.
        Assert.Equal(Legal, g.Do(new Order(OrderType.Confirm)));
        Assert.Equal(5, gs.CurrentPlayer.hand.Count);
        Assert.Equal(TooFewChoices, g.Do(Choose()));
        Assert.Equal(Legal, g.Do(Choose(13)));
        Assert.Equal(TurnPhase.Move, gs.Phase);
        EndTurn(g);
        EndTurn(g);
        Assert.Equal(TurnPhase.Start, gs.Phase);
        // Cancel skips the extra draw and goes straight to Discard, where the hand is already at
        // five.
        Assert.Equal(Legal, g.Do(new Order(OrderType.Cancel)));
        Assert.Equal(5, gs.CurrentPlayer.hand.Count);
        Assert.Equal(TurnPhase.Discard, gs.Phase);
    }

    [Fact]
    public void ConjurationAndContemplationDrawAfterTheAction()
    {
        var g = Tutorial();
        var gs = g.gs;
        g.Do(Order.SetPlayerSkill(0, Skill.Conjuration));
        g.Do(Order.DefaultAction);
        Assert.Equal(Legal, g.Do(Choose(9, 38, 54))); // the burn takes three of player 0's five cards
        g.Do(Order.DefaultAction); // player 1's hand grew, so Contemplation draws another card
        Assert.Equal(6, gs.players[1].hand.Count);
        // Player 0 chooses its whole remaining hand together with card 0.
        g.Do(Choose(gs.players[0].hand.Select(c => c.id).Append(0).ToArray()));
        g.Do(Order.DefaultAction); // player 0 draws one, then Conjuration draws up to three
        Assert.Equal(3, gs.players[0].hand.Count);
    }

    [Fact]
    public void CrisisBurnsThreeCardsATurnAndEndsAtTurn25()
    {
        var g = new Game(5);
        var gs = g.gs;
        g.Do(Order.NewGame(GameMode.Crisis, 99, Gems.Standard.Take(2)));
        while (!gs.gameIsOver)
        {
            // Steps through the other phases one order at a time until the burn comes round.
            if (gs.Phase != TurnPhase.Burn)
            {
                PlayTurnUntilBurn(g);
                continue;
            }
            // Picks from the hands only what the drawable cards can't cover toward three. Either
            // way, exactly three cards are burned each turn.
            var burn = gs.players.SelectMany(p => p.hand).Take(Math.Max(0, 3 - gs.DrawableCardCount)).Select(c => c.id).ToArray();
            Assert.Equal(Legal, g.Do(new Order(OrderType.ConsiderCards, burn)));
            // ConsiderCards records the selection in consideredCardIDs without burning anything.
            Assert.Equal(burn, gs.consideredCardIDs);
            int burned = gs.gemBurned.Count;
            Assert.Equal(Legal, g.Do(Choose(burn)));
            Assert.Equal(burned + 3, gs.gemBurned.Count);
        }
        Assert.Equal(25, gs.turnNum);
        Assert.Equal(TurnPhase.GameOver, gs.Phase);
        // At turn 25 the game is over, and every card of the deck has been burned.
        Assert.Equal(Cards.deck.Count, gs.gemBurned.Count);
    }

    /// <summary>
    /// Takes one order for the current non-burn phase. Cancel at Start skips the Prestidigitation
    /// draw.
    /// </summary>
    static void PlayTurnUntilBurn(Driver.Game g)
    {
        var hand = g.gs.CurrentPlayer.hand.Select(c => c.id).ToList();
        if (g.gs.Phase == TurnPhase.Start)
            g.Do(new Order(OrderType.Cancel));
        else if (g.gs.Phase == TurnPhase.Discard)
            g.Do(Choose(hand.Take(hand.Count - g.gs.CurrentPlayer.CurrentHandLimit).ToArray()));
        else
            Assert.Equal(Legal, g.Do(Order.DefaultAction));
    }

    [Fact]
    public void RushEndsAtTheEndOfTheRoundTheTargetIsReached()
    {
        var g = new Game(11);
        var gs = g.gs;
        g.Do(Order.NewGame(GameMode.Rush, 1, Gems.Standard.Take(3)));
        // Plays at most 60 turns. The target is one point, so the first score ends the game.
        for (int turn = 0; turn < 60 && !gs.gameIsOver; turn++)
            PlayTurn(g);
        Assert.Equal(TurnPhase.GameOver, gs.Phase);
        Assert.Contains(gs.players, p => p.score >= 1);
        // The game ends only when the round is complete, so every player has taken the same number
        // of turns.
        Assert.All(gs.players, p => Assert.Equal(gs.players[0].turnsTaken, p.turnsTaken));
    }

    [Fact]
    public void RetiringTheCurrentPlayerDiscardsTheHandAndPassesTheTurn()
    {
        var g = Tutorial();
        var gs = g.gs;
        // The arguments are the player number and the status; player 2 doesn't exist in the
        // tutorial.
        Assert.Equal(InvalidTarget, g.Do(new Order(OrderType.ChangePlayerStatus, 2, 1)));
        Assert.Equal(Legal, g.Do(new Order(OrderType.ChangePlayerStatus, 0, (int)Player.Status.Dropped)));
        Assert.Empty(gs.players[0].hand);
        // The current player's four cards go to the discards, and the turn passes to player 1
        // without starting a new turn number.
        Assert.Equal(4, gs.gemDiscard.Count);
        Assert.Equal(1, gs.currentPlayerNum);
        Assert.Equal(0, gs.turnNum);
        EndTurn(g);
        // The dropped player is skipped, so player 1 plays again, now on turn 1.
        Assert.Equal(1, gs.currentPlayerNum); // player 0 no longer plays
        Assert.Equal(1, gs.turnNum);

        // Another player's retirement discards that player's hand, not the current one's.
        g = Tutorial();
        Assert.Equal(Legal, g.Do(new Order(OrderType.ChangePlayerStatus, 1, (int)Player.Status.Dropped)));
        Assert.Empty(g.gs.players[1].hand);
        Assert.Equal(4, g.gs.players[0].hand.Count);
        Assert.Equal(0, g.gs.currentPlayerNum);
    }

    [Fact]
    public void EmptyDrawPileIsRefilledFromTheDiscards()
    {
        var g = Tutorial();
        var gs = g.gs;
        // Empties the draw pile into the discards, so the default action's draw has to refill it.
        gs.gemDiscard.AddRange(gs.gemDraw);
        gs.gemDraw.Clear();
        int shuffles = 0;
        gs.OnShuffleGems += () => shuffles++;
        Assert.Equal(Legal, g.Do(Order.DefaultAction));
        Assert.Equal(1, shuffles);
        // The single shuffle moves every discard back into the draw pile before the hand is filled
        // to five.
        Assert.Empty(gs.gemDiscard);
        Assert.Equal(5, gs.players[0].hand.Count);
    }

    [Fact]
    public void TutorialDealsFixedHandsAndDrawsTheScriptedTiles()
    {
        List<Order> firstRun = null;
        // Plays the tutorial twice, each time to six placed rooms, and requires both runs to log
        // the same orders.
        for (int run = 0; run < 2; run++)
        {
            var g = Tutorial();
            var placed = new List<int>();
            g.gs.map.OnRoomAdded += (loc, room) => placed.Add(room.Tile.id);
            // The tutorial deals these hands regardless of the shuffle.
            Assert.Equal(new[] { 9, 38, 54, 35 }, g.gs.players[0].hand.Select(c => c.id));
            Assert.Equal(new[] { 13, 32, 0, 43 }, g.gs.players[1].hand.Select(c => c.id));
            Assert.Equal(TurnPhase.Move, g.gs.Phase);
            // Builds when a payment and rotation exist, else ends the turn; it stops after six
            // rooms or 20 steps.
            for (int step = 0; step < 20 && placed.Count < 6; step++)
                if (!TryBuild(g))
                    EndTurn(g);
            Assert.Equal(new[] { 8, 56, 72, 12, 67, 42 }, placed.Take(6));
            if (firstRun != null)
                Assert.Equal(firstRun, g.log);
            firstRun = g.log;
        }
    }
}
