using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Calvabex.GemRush;
using Calvabex.GemRushServer.Transmission;
using GameServerStandIn;
using Host;
using UnityEngine;
using Xunit;

// A net game: the host's scene and NetworkManager against the server stand-in on a free loopback port.
public class OnlineTests : EngineTest
{
	readonly GameServer server;
	readonly GameScene scene;
	readonly HostShell shell;
	readonly string url;

	public OnlineTests()
	{
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		server = new GameServer(port, new[] { "1:Crisis:alice=Soulstone/Purification,bob=Electrum/Harmonization" });
		server.Start();
		url = "http://127.0.0.1:" + port;
		scene = GameScene.Build(url);
		shell = new HostShell(scene);
		shell.Execute("frames 2");
	}

	public override void Dispose()
	{
		Environment.SetEnvironmentVariable("TZ", null);
		TimeZoneInfo.ClearCachedData();
		server.Stop();
		base.Dispose();
	}

	GameState Game { get { return scene.gameView.gameState; } }

	// After each line, time for the orders the server adds to be replayed.
	string PlayAs(string login, params string[] lines)
	{
		shell.Execute("networkManager LogIn " + login);
		string seen = shell.Execute("networkManager OpenGame 1");
		foreach (var line in lines)
		{
			shell.Execute(line);
			seen = shell.Execute("frames 60");
		}
		return seen;
	}

	static T Post<T>(string url, object body)
	{
		using (var http = new HttpClient())
		{
			var reply = http.PostAsync(url, new StringContent(JsonUtility.ToJson(body))).Result;
			return JsonUtility.FromJson<T>(reply.Content.ReadAsStringAsync().Result);
		}
	}

	[Fact]
	public void TwoPlayersTakeTurnsAndEachSeesTheOthersMoves()
	{
		// The server's times are UTC; this device's clock is five hours behind.
		Environment.SetEnvironmentVariable("TZ", "Etc/GMT+5");
		TimeZoneInfo.ClearCachedData();
		Assert.Contains("errorMessage: Login names have 2 to 32 characters", shell.Execute("networkManager LogIn \"\""));

		string seen = PlayAs("alice", "gameView DefaultAction", "gameView BurnConsideredCards");
		Assert.Contains("Waiting for the Electrum dwarf", seen);

		// Bob plays his turn from another device while alice's device polls and replays it.
		var bob = Post<Response<LoginResult>>(url + "/login", LoginRequest.Pass("bob", "")).data;
		var turn = new OrderLog(Order.DefaultAction, new Order(OrderType.ChooseCard));
		Assert.True(Post<Response<NetGame>>(url + "/games/1/orders", new SessionAnd<OrderLog>(bob.token, turn)).IsSuccess());
		seen = shell.Execute("frames 300");
		Assert.Equal(2, Game.turnNum);
		Assert.Contains("Soulstone dwarf (to play)", seen);
		Assert.Contains("gameClock: Turn time left", seen);
		Assert.InRange(scene.gameView.gameClock.Game.BankNeeded(), -86400, -86000); // the turn has just begun
		int aliceHand = Game.players[0].hand.Count, bobHand = Game.players[1].hand.Count;

		// A device that joins late loads the whole log.
		PlayAs("bob");
		Assert.Equal(2, Game.turnNum);
		Assert.Equal(new[] { aliceHand, bobHand }, Game.players.Select(p => p.hand.Count));
		Assert.Equal(1, scene.gameView.ViewpointPlayerNum);
	}

	[Fact]
	public void AnOrderTheServerRefusesIsReportedAndTheServersGameIsReloaded()
	{
		PlayAs("alice");
		var before = Game;

		scene.networkManager.SubmitOrders(new List<Order> { new Order(OrderType.DrawCard, 5) });
		string seen = shell.Execute("frames 2");
		Assert.Contains("errorMessage: Server refused DrawCard (5): only the server may give it", seen);
		Assert.NotSame(before, Game);
		Assert.Equal(TurnPhase.Move, Game.Phase);
	}

	[Fact]
	public void ARefusedOpenKeepsTheOpenGameAndForgettingItLeavesTheLogin()
	{
		PlayAs("alice");
		Assert.Contains("errorMessage: No such game", shell.Execute("networkManager OpenGame 9"));
		Assert.True(scene.networkManager.PlayingNetGame);
		Assert.Contains("networkStatus: alice: game 1", HostShell.Visible());
		scene.networkManager.ForgetNetGame();
		Assert.Contains("networkStatus: Logged in as alice", HostShell.Visible());
	}

	[Fact]
	public void AServerLogThatConflictsWithPendingOrdersDropsThemAndReloads()
	{
		PlayAs("alice");
		var game = JsonUtility.FromJson<NetGame>(JsonUtility.ToJson(scene.gameView.gameClock.Game));
		var build = Enumerable.Range(0, 4).Select(d => Order.BuildInDir((Direction)d)).First(o => Game.CanDoOrder(o) == OrderLegality.Legal);

		// DefaultAction goes out and waits for the server's echo, which is held back while the
		// server's log, as another device saw it, has a Build there instead.
		scene.gameView.DefaultAction();
		FrameLoop.Step();
		var log = JsonUtility.FromJson<OrderLog>(game.ordersJson);
		log.orders.Add(build);
		game.ordersJson = JsonUtility.ToJson(log);
		scene.gameView.LoadNetGame(game);

		Assert.Equal(TurnPhase.Build, Game.Phase);
		Assert.Contains("errorMessage: Synchronizing with server...", HostShell.Visible());
	}
}
