/*
 * Tests the Gem Rush bots, ShortBot over Plan and DrawBot over PlanWithDraws, against a GameState
 * that is driven only through orders. BotsPlayAWholeGame lets the bots make every decision of a
 * game until it ends. The other tests reach one particular decision by replaying the orders a
 * replica receives, through SetUp and BuildFromStart. BotsAnswer then checks that both kinds of
 * bot open with a fitting order and that all their orders are legal. Legal applies an order; when
 * the order is refused, it fails with the legality, phase, subsequence and turn. Bots are seeded
 * by seat or with a fixed seed, so every run repeats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calvabex;
using Calvabex.GemRush;
using Calvabex.GemRush.AI;
using Xunit;

public class BotTests
{
    /// <summary>
    /// Seat colours; a game takes the first one for each player, so no more than four players fit.
    /// </summary>
    static readonly Gem[] colours = { Gem.FireRuby, Gem.Obsidian, Gem.Permafrost, Gem.Electrum };

    static IBot NewBot(bool drawBot, int seed)
    {
        // The bot is seeded, so its choices repeat from run to run.
        var rand = new SysIRand(new Random(seed));
        if (drawBot)
            return new DrawBot<PlanWithDraws>(rand);
        return new ShortBot<Plan>(rand);
    }

    static void Legal(GameState gs, Order order)
    {
        var legality = gs.DoOrder(order);
        Assert.True(legality == OrderLegality.Legal,
            $"{order}: {legality} in {gs.Phase}/{(gs.subseq == null ? "-" : gs.subseq.drawType + " " + gs.subseqPhase)}, turn {gs.turnNum}");
    }

    // As GameView runs bot seats: each decision comes from BeginThink's callback and its
    // PreferredMoves, and every order of the plan is applied in turn.
    [Theory]
    [InlineData(false, GameMode.Rush, 3)]
    [InlineData(false, GameMode.Crisis, 4)]
    [InlineData(true, GameMode.Rush, 3)]
    [InlineData(true, GameMode.Crisis, 4)]
    public void BotsPlayAWholeGame(bool drawBot, GameMode mode, int playerCount)
    {
        var gs = new GameState();
        // Seeding the game's own randomness with the player count makes each case play the same
        // game on every run.
        gs.overrideRng = new Random(playerCount);
        Legal(gs, Order.NewGame(mode, colours.Take(playerCount)));
        // This state is marked authoritative and AutoAdvance is called once. SetUp below, which
        // plays a replica, instead gives every draw as an explicit order.
        gs.authoritative = true;
        gs.AutoAdvance();
        var bots = Enumerable.Range(0, playerCount).Select(seat => NewBot(drawBot, seat)).ToList();

        for (var decisions = 0; !gs.gameIsOver; decisions++)
        {
            // A cap of 2000 decisions turns a game that never ends into a failure instead of a
            // hang.
            Assert.True(decisions < 2000, "the game does not end");
            var bot = bots[gs.currentPlayerNum];
            IBot finished = null;
            // The callback must run before BeginThink returns. finished is checked right after,
            // must be this same bot, and the bot must have stopped thinking.
            bot.BeginThink(gs, decisions, b => finished = b);
            Assert.Same(bot, finished);
            Assert.False(finished.Thinking);
            var orders = finished.PreferredMoves.ToList();
            Assert.NotEmpty(orders);
            // The whole plan is applied, not just its first order, so one decision can take
            // several orders.
            foreach (var order in orders)
                Legal(gs, order);
        }

        Assert.Equal(TurnPhase.GameOver, gs.Phase);
        // Rush ends once a player reaches the target score; Crisis is expected to end on turn 25.
        if (mode == GameMode.Rush)
            Assert.Contains(gs.players, player => player.score >= gs.targetScore);
        else
            Assert.Equal(25, gs.turnNum);
    }

    static RoomTile Room(Func<Subsequence, bool> ability)
    {
        // Takes the first tile in deck order with Tunnel.None whose ability passes the test. It is
        // used as the starting room, so UseRoom reaches the ability straight after SetUp.
        return RoomTiles.deck.First(tile => tile.tunnel == Tunnel.None && tile.ability != null && ability(tile.ability));
    }

    static IEnumerable<RoomTile> PlainRooms
    {
        get { return RoomTiles.deck.Where(tile => tile.tunnel == Tunnel.None && tile.ability == null); }
    }

    static Order DrawCards(GameState gs, int count)
    {
        // Orders the top count cards of the gem draw pile, by id.
        return new Order(OrderType.DrawCard, gs.gemDraw.Take(count).Select(card => card.id));
    }

    // Sets a game up by the orders a replica gets from the authority: the starting room, one
    // skill per player and each starting hand from the top of the draw pile.
    static GameState SetUp(GameMode mode, RoomTile startingRoom, params Skill[] skills)
    {
        var gs = new GameState();
        Legal(gs, Order.NewGame(mode, colours.Take(skills.Length)));
        Legal(gs, new Order(OrderType.DrawTile, startingRoom.id));
        Legal(gs, Order.RotateTile(0));
        foreach (var skill in skills)
            Legal(gs, new Order(OrderType.DrawSkill, (int)skill));
        // Players draw in seat order, each up to MaxHandSize, so each takes whatever cards are
        // then on top.
        foreach (var player in gs.players)
            Legal(gs, DrawCards(gs, player.MaxHandSize));
        return gs;
    }

    // Player 0 (with Oblation, so an empty payment builds) builds a door of the starting room and
    // the new room is drawn; its rotation is then pending.
    static GameState BuildFromStart(RoomTile newRoom)
    {
        var gs = SetUp(GameMode.Rush, PlainRooms.First(), Skill.Oblation, Skill.Ostentation);
        // Takes the first direction in enum order where building is legal, so the test does not
        // depend on the plain room's door layout.
        var dir = Enum.GetValues(typeof(Direction)).Cast<Direction>()
            .First(d => gs.CanDoOrder(Order.BuildInDir(d)) == OrderLegality.Legal);
        Legal(gs, Order.BuildInDir(dir));
        // A ChooseCard with no card ids is the empty payment.
        Legal(gs, new Order(OrderType.ChooseCard));
        // The test names the new room itself instead of drawing it, so its ability is known.
        Legal(gs, new Order(OrderType.DrawTile, newRoom.id));
        return gs;
    }

    // Both bots give a plan for the state reach() leads to: it starts with one of the expected
    // answers and every order of it is legal.
    static void BotsAnswer(Func<GameState> reach, params OrderType[] answers)
    {
        foreach (var drawBot in new[] { false, true })
        {
            // reach is called once for each bot kind, so each bot works on a fresh state and the
            // first bot's orders don't affect the second's.
            var gs = reach();
            var bot = NewBot(drawBot, 5);
            // With no callback, PreferredMoves is read at once; this relies on thinking finishing
            // inside BeginThink, as BotsPlayAWholeGame checks. The 1 stands where that test passes
            // its decision count.
            bot.BeginThink(gs, 1);
            var orders = bot.PreferredMoves.ToList();
            Assert.NotEmpty(orders);
            // Only the first order must be one of the answers; later orders only need to be legal
            // in turn.
            Assert.Contains(orders[0].type, answers);
            foreach (var order in orders)
                Legal(gs, order);
        }
    }

    [Fact]
    public void BotsDiscardForARoomAbility()
    {
        BotsAnswer(() =>
        {
            // Player 0's starting room asks for one discard, so using it stops in the Discard
            // phase.
            var gs = SetUp(GameMode.Rush, Room(ability => ability.discard == DiscardType.One), Skill.Ostentation, Skill.Excavation);
            Legal(gs, Order.UseRoom);
            Assert.Equal(SubseqPhase.Discard, gs.subseqPhase);
            return gs;
        }, OrderType.ChooseCard);
    }

    [Fact]
    public void BotsRotateANewRoom()
    {
        BotsAnswer(() =>
        {
            var gs = BuildFromStart(PlainRooms.Skip(1).First());
            Assert.Equal(SubseqType.BuildRoom, gs.subseq.drawType);
            Assert.Equal(SubseqPhase.Choose, gs.subseqPhase);
            return gs;
        }, OrderType.ChooseRotation);
    }

    [Fact]
    public void BotsChooseCardsToKeep()
    {
        BotsAnswer(() =>
        {
            var gs = SetUp(GameMode.Rush, Room(ability => ability.drawType == SubseqType.Choose), Skill.Ostentation, Skill.Excavation);
            Legal(gs, Order.UseRoom);
            // Draws exactly the number of cards the ability asks for, after which the state waits
            // for the player to choose.
            Legal(gs, DrawCards(gs, gs.subseq.drawAmount));
            Assert.Equal(SubseqPhase.Choose, gs.subseqPhase);
            return gs;
        }, OrderType.ChooseCard);
    }

    [Fact]
    public void BotsNameGems()
    {
        BotsAnswer(() =>
        {
            var gs = SetUp(GameMode.Rush, Room(ability => ability.drawType == SubseqType.ChooseName), Skill.Ostentation, Skill.Excavation);
            Legal(gs, Order.UseRoom);
            Legal(gs, DrawCards(gs, gs.subseq.drawAmount));
            Assert.Equal(SubseqPhase.Name, gs.subseqPhase);
            return gs;
        }, OrderType.NameGems);
    }

    [Fact]
    public void BotsPickAPlayerToSwapWith()
    {
        BotsAnswer(() =>
        {
            var gs = BuildFromStart(Room(ability => ability.drawType == SubseqType.SwapPlaces));
            // The drawn room's rotation is still pending, so the first of the four rotations that
            // is legal is applied before the room is used.
            Legal(gs, Order.RotateTile(Enumerable.Range(0, 4).First(r => gs.CanDoOrder(Order.RotateTile(r)) == OrderLegality.Legal)));
            Legal(gs, Order.UseRoom);
            Assert.Equal(SubseqPhase.Swap, gs.subseqPhase);
            return gs;
        }, OrderType.ChoosePlayer);
    }

    [Fact]
    public void BotsPickAWarpDestination()
    {
        BotsAnswer(() =>
        {
            var gs = SetUp(GameMode.Rush, RoomTiles.deck.First(tile => tile.name == "Portal"), Skill.Ostentation, Skill.Excavation);
            Legal(gs, Order.UseRoom);
            Assert.Equal(SubseqPhase.Warp, gs.subseqPhase);
            return gs;
        }, OrderType.ChooseLocation);
    }

    [Fact]
    public void BotsAnswerPrestidigitation()
    {
        BotsAnswer(() =>
        {
            // Player 0 holds Prestidigitation and the game waits at the start of the turn, where
            // either Confirm or Cancel is accepted.
            var gs = SetUp(GameMode.Rush, PlainRooms.First(), Skill.Prestidigitation, Skill.Ostentation);
            Assert.Equal(TurnPhase.Start, gs.Phase);
            return gs;
        }, OrderType.Confirm, OrderType.Cancel);
    }

    // Payments are reckoned with the cards' own gems, so a card the skill has transformed is
    // changed back first.
    [Fact]
    public void BotsUndoATransformationBeforePaying()
    {
        Func<GameState> transformed = () =>
        {
            var gs = new GameState();
            Legal(gs, Order.NewGame(GameMode.Rush, colours.Take(2)));
            // Fixed tile and card ids replay one opening. The first DrawCard fills player 0's hand
            // and the second fills player 1's. UseSkill then names card 23 from player 0's hand.
            Legal(gs, new Order(OrderType.DrawTile, 6));
            Legal(gs, Order.RotateTile(0));
            Legal(gs, new Order(OrderType.DrawSkill, (int)Skill.Harmonization));
            Legal(gs, new Order(OrderType.DrawSkill, (int)Skill.Ostentation));
            Legal(gs, new Order(OrderType.DrawCard, 23, 16, 67, 37));
            Legal(gs, new Order(OrderType.DrawCard, 40, 35, 15, 36));
            Legal(gs, new Order(OrderType.UseSkill, 23));
            return gs;
        };
        BotsAnswer(transformed, OrderType.ChooseLocation);
        // Once the transformed card has paid for a door, the spent skill can't undo it.
        BotsAnswer(() =>
        {
            var gs = transformed();
            // Builds north paying with cards 23 and 16, then draws tile 12 and rotates it. The
            // skill is asserted exhausted, so the bot must plan without it.
            Legal(gs, Order.BuildInDir(Direction.North));
            Legal(gs, new Order(OrderType.ChooseCard, 23, 16));
            Legal(gs, new Order(OrderType.DrawTile, 12));
            Legal(gs, Order.RotateTile(0));
            Assert.True(gs.CurrentPlayer.skillExhausted);
            return gs;
        }, OrderType.ChooseLocation);
    }

    [Fact]
    public void BotsBurnInCrisis()
    {
        BotsAnswer(() =>
        {
            var gs = SetUp(GameMode.Crisis, PlainRooms.First(), Skill.Ostentation, Skill.Excavation);
            // In Crisis, the default action followed by drawing one card leads to the Burn phase,
            // where the bot answers by choosing a card.
            Legal(gs, Order.DefaultAction);
            Legal(gs, DrawCards(gs, 1));
            Assert.Equal(TurnPhase.Burn, gs.Phase);
            return gs;
        }, OrderType.ChooseCard);
    }
}
