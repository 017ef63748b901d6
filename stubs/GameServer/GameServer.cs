// Stand-in for the game's online server, which can't be had here. It speaks the wire format of
// src/Calvabex/GemRushServer/Transmission/NetProtocol.cs as JSON over plain HTTP on 127.0.0.1:
//   POST /login            LoginRequest                  -> Response<LoginResult>  (any login name is accepted)
//   POST /games/{id}       SessionAnd<UpdateRequest>     -> Response<NetGame>      (no game when unchanged since prevTimestamp)
//   POST /games/{id}/orders SessionAnd<OrderLog>         -> Response<NetGame>      (refusal: InvalidState, with the game)
//   POST /games/{id}/hide  SessionAnd                    -> Response<NetGame>      (sets NetPlayer.Flags.Hide on a finished game)
// Each game keeps its NetGame, its order log and an authoritative GameState that checks and applies
// the submitted orders and generates the draws, which are appended to the log.
using Calvabex.GemRush;
using Calvabex.GemRushServer.Transmission;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using UnityEngine;

namespace GameServerStandIn
{
    public class GameServer
    {
        class HeldGame
        {
            public NetGame netGame;
            public OrderLog log = new OrderLog();
            public GameState state = new GameState();
        }

        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, long> userIDs = new Dictionary<string, long>();
        readonly Dictionary<long, long> sessions = new Dictionary<long, long>();
        readonly Dictionary<long, HeldGame> games = new Dictionary<long, HeldGame>();
        readonly System.Random keys = new System.Random();
        readonly object sync = new object();
        Thread loop;

        public int Port { get; private set; }

        /// <summary>
        /// gameSpecs: "id:Mode:login=Colour,login=Colour,...", e.g. "1:Crisis:alice=Soulstone,bob=Electrum";
        /// "login=Colour/Skill" gives that player the skill instead of a drawn one.
        /// </summary>
        public GameServer(int port, IEnumerable<string> gameSpecs)
        {
            Port = port;
            foreach (var spec in gameSpecs)
            {
                AddGame(spec);
            }
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            loop = new Thread(Serve) { IsBackground = true };
            loop.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        long UserID(string loginName)
        {
            long id;
            if (!userIDs.TryGetValue(loginName, out id))
            {
                id = userIDs.Count + 1;
                userIDs[loginName] = id;
            }
            return id;
        }

        void AddGame(string spec)
        {
            var parts = spec.Split(':');
            var mode = (GameMode)Enum.Parse(typeof(GameMode), parts[1], true);
            var held = new HeldGame();
            var game = NetGame.NewWithDefaultSettings();
            game.gameID = long.Parse(parts[0]);
            game.flags = mode == GameMode.Crisis ? GameFlags.Crisis : 0;
            game.players = new List<NetPlayer>();
            var colours = new List<Gem>();
            var skills = new List<Order>();
            foreach (var seat in parts[2].Split(','))
            {
                var nameAndColour = seat.Split('=', '/');
                var player = new NetPlayer();
                player.playerNum = game.players.Count;
                player.playerID = game.gameID * 100 + player.playerNum;
                player.name = nameAndColour[0];
                player.userID = UserID(player.name);
                game.players.Add(player);
                colours.Add((Gem)Enum.Parse(typeof(Gem), nameAndColour[1], true));
                if (nameAndColour.Length > 2)
                {
                    skills.Add(Order.SetPlayerSkill(player.playerNum, (Skill)Enum.Parse(typeof(Skill), nameAndColour[2], true)));
                }
            }
            game.maxPlayers = game.players.Count;
            game.status = NetGame.Status.InProgress;
            held.netGame = game;
            games[game.gameID] = held;

            // As GameView.StartGame: the new-game order and the given skills first, then authority,
            // then play starts; every draw the state generates goes into the log as it is applied.
            held.state.OnOrderGenerated += (Order generated) => held.log.orders.Add(generated);
            foreach (var setup in new[] { Order.NewGame(mode, colours) }.Concat(skills))
            {
                held.log.orders.Add(setup);
                held.state.DoOrder(setup);
            }
            held.state.authoritative = true;
            held.state.AutoAdvance();
            Changed(held, true);
        }

        void Changed(HeldGame held, bool turnChanged)
        {
            var game = held.netGame;
            game.ordersJson = JsonUtility.ToJson(held.log);
            game.activeUserID = game.players[held.state.currentPlayerNum].userID;
            if (turnChanged)
            {
                game.turnStartTime = DateTime.UtcNow;
            }
            if (held.state.gameIsOver)
            {
                game.status = NetGame.Status.Finished;
            }
            game.CopyDatesToStrings();
            game.SetModifiedNow();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string body;
                try
                {
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                }
                catch (Exception)
                {
                    continue; // The client went away or the server is stopping.
                }
                string answer;
                try
                {
                    lock (sync)
                    {
                        answer = Answer(context.Request.Url.AbsolutePath.Trim('/').Split('/'), body);
                    }
                }
                catch (Exception e)
                {
                    answer = JsonUtility.ToJson(Response<string>.Fail("Bad request: " + e.Message));
                }
                var bytes = Encoding.UTF8.GetBytes(answer);
                try
                {
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // The client went away or the server is stopping.
                }
            }
        }

        string Answer(string[] path, string body)
        {
            if (path.Length == 1 && path[0] == "login")
            {
                return JsonUtility.ToJson(LogIn(JsonUtility.FromJson<LoginRequest>(body)));
            }
            if (path.Length < 2 || path[0] != "games")
            {
                return JsonUtility.ToJson(Response<string>.Fail("No such request"));
            }
            long userID;
            var session = JsonUtility.FromJson<SessionAnd>(body);
            if (session == null || session.token == null || !sessions.TryGetValue(session.token.key, out userID))
            {
                return JsonUtility.ToJson(Response<NetGame>.Fail("Log in first", RespCode.AccessDenied));
            }
            HeldGame held;
            if (!games.TryGetValue(long.Parse(path[1]), out held))
            {
                return JsonUtility.ToJson(Response<NetGame>.Fail("No such game", RespCode.InvalidState));
            }
            if (path.Length == 2)
            {
                var since = JsonUtility.FromJson<SessionAnd<UpdateRequest>>(body).data;
                if (since != null && since.prevTimestamp == held.netGame.modifiedTimeStr)
                {
                    return JsonUtility.ToJson(new Response<NetGame>(null, "Unchanged"));
                }
                return JsonUtility.ToJson(new Response<NetGame>(held.netGame));
            }
            if (path[2] == "orders")
            {
                return JsonUtility.ToJson(TakeOrders(held, userID, JsonUtility.FromJson<SessionAnd<OrderLog>>(body).data));
            }
            if (path[2] == "hide")
            {
                return JsonUtility.ToJson(Hide(held, userID));
            }
            return JsonUtility.ToJson(Response<NetGame>.Fail("No such request"));
        }

        Response<LoginResult> LogIn(LoginRequest request)
        {
            // The sign-in stand-in: any login name of legal length is let in, whatever the password.
            if (request == null || request.loginname == null || !LoginRequest.LegalLoginName(request.loginname))
            {
                return Response<LoginResult>.Fail("Login refused", RespCode.AccessDenied);
            }
            var token = new SessionToken();
            token.key = keys.Next(1, int.MaxValue) * (long)int.MaxValue + keys.Next();
            long userID = UserID(request.loginname);
            sessions[token.key] = userID;
            return new Response<LoginResult>(new LoginResult(token, userID, request.loginname));
        }

        /// <summary>
        /// Applies the orders in turn; the first one refused stops the rest, and the answer carries
        /// the game as the server has it.
        /// </summary>
        Response<NetGame> TakeOrders(HeldGame held, long userID, OrderLog submitted)
        {
            var state = held.state;
            int turnBefore = state.turnNum, playerBefore = state.currentPlayerNum;
            string refusal = null;
            RespCode code = RespCode.InvalidState;
            foreach (var order in submitted == null ? new List<Order>() : submitted.orders)
            {
                var legality = state.CanDoOrder(order);
                if (held.netGame.HasEnded() || held.netGame.players[state.currentPlayerNum].userID != userID)
                {
                    refusal = "It is not your turn: " + order + " refused";
                    code = RespCode.AccessDenied;
                }
                else if (order.RequiresAuthority())
                {
                    refusal = "Server refused " + order + ": only the server may give it";
                    code = RespCode.AccessDenied;
                }
                else if (legality != OrderLegality.Legal)
                {
                    refusal = "Server refused " + order + ": " + legality;
                }
                if (refusal != null)
                {
                    break;
                }
                held.log.orders.Add(order);
                state.DoOrder(order);
            }
            Changed(held, state.turnNum != turnBefore || state.currentPlayerNum != playerBefore);
            if (refusal != null)
            {
                return new Response<NetGame>(held.netGame, refusal, code);
            }
            return new Response<NetGame>(held.netGame);
        }

        Response<NetGame> Hide(HeldGame held, long userID)
        {
            if (!held.netGame.HasEnded())
            {
                return new Response<NetGame>(held.netGame, "Only a finished game can be hidden", RespCode.InvalidState);
            }
            foreach (var player in held.netGame.players.Where(p => p.userID == userID))
            {
                player.flags |= NetPlayer.Flags.Hide;
            }
            held.netGame.SetModifiedNow();
            return new Response<NetGame>(held.netGame);
        }
    }
}
