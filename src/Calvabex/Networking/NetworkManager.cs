using Calvabex.GemRush;
using Calvabex.GemRushServer.Transmission;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.Networking
{
    /// <summary>
    /// The client of the game's online server: logs in, opens one game by id, keeps it in step by
    /// polling and hands every update to GameView.LoadNetGame, submits local orders, and hides a
    /// finished game. Requests go out one at a time, in the order they were asked for, so an older
    /// answer never overtakes a newer one. The HTTP work runs off the main thread; answers are
    /// handed back to Update.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        /// <summary>
        /// Base address of the server, e.g. "http://127.0.0.1:8080". Empty means offline.
        /// </summary>
        public string serverAddress = "";
        /// <summary>
        /// Seconds between two polls of the open game.
        /// </summary>
        private const float pollInterval = 1f;

        public GameView gameView;
        public Text statusText;

        /// <summary>
        /// 0 until logged in (the server's user ids start at 1).
        /// </summary>
        public long OurUserID { get; protected set; }
        private string displayName;
        private bool LoggedIn { get { return token != null; } }

        /// <summary>
        /// Whether orders go to the server: a game is open and has been loaded.
        /// </summary>
        public bool PlayingNetGame { get { return openGameID >= 0 && netGame != null; } }

        /// <summary>
        /// A request is waiting or out.
        /// </summary>
        public bool Busy { get { return requestInFlight || waitingRequests.Count > 0; } }

        protected SessionToken token;
        protected long openGameID = -1;
        protected NetGame netGame;
        protected float lastPollTime = float.MinValue;

        private static readonly HttpClient http = new HttpClient();
        private readonly Queue<Func<Action>> waitingRequests = new Queue<Func<Action>>();
        private readonly ConcurrentQueue<Action> answers = new ConcurrentQueue<Action>();
        private bool requestInFlight;

        private GameView View { get { return gameView != null ? gameView : GameView.one; } }

        public void LogIn(string loginName, string password = "")
        {
            if (!Online())
            {
                return;
            }
            if (loginName == null || !LoginRequest.LegalLoginName(loginName))
            {
                ShowMessage(string.Format("Login names have {0} to {1} characters",
                    LoginRequest.minNameLength, LoginRequest.maxNameLength));
                return;
            }
            var request = LoginRequest.Pass(loginName, password);
            Send("login", request, (Response<LoginResult> response) =>
            {
                if (!response.IsSuccess() || response.data == null || response.data.token == null)
                {
                    ShowMessage("Login failed: " + response.message);
                    return;
                }
                token = response.data.token;
                OurUserID = response.data.userID;
                displayName = response.data.displayName;
                SetStatus("Logged in as " + displayName);
            });
        }

        /// <summary>
        /// Opens a game and loads its whole log; polling keeps it in step from then on.
        /// </summary>
        public void OpenGame(long gameID)
        {
            if (!Online())
            {
                return;
            }
            if (!LoggedIn)
            {
                ShowMessage("Log in first");
                return;
            }
            long shownGameID = openGameID;
            NetGame shownGame = netGame;
            openGameID = gameID;
            netGame = null;
            RequestGame(true, () =>
            {
                openGameID = shownGameID;
                netGame = shownGame;
            });
        }

        public void ForgetNetGame()
        {
            openGameID = -1;
            netGame = null;
            if (LoggedIn)
            {
                SetStatus("Logged in as " + displayName);
            }
        }

        /// <summary>
        /// The list is copied, as the caller clears it straight after.
        /// </summary>
        public void SubmitOrders(List<Order> orders)
        {
            if (!PlayingNetGame)
            {
                return;
            }
            var log = new OrderLog(orders.ToArray());
            long gameID = openGameID;
            Send("games/" + gameID + "/orders", new SessionAnd<OrderLog>(token, log), (Response<NetGame> response) =>
            {
                if (gameID != openGameID)
                {
                    return;
                }
                if (response.IsSuccess())
                {
                    Received(response.data, false);
                }
                else
                {
                    // The local game ran ahead of the server: show why and take the server's game
                    // as it is.
                    ShowMessage(response.message);
                    Received(response.data, true);
                }
            });
        }

        public void HideGame(long gameID)
        {
            if (!LoggedIn)
            {
                return;
            }
            Send("games/" + gameID + "/hide", new SessionAnd { token = token }, (Response<NetGame> response) =>
            {
                if (!response.IsSuccess())
                {
                    ShowMessage(response.message);
                }
            });
        }

        void Update()
        {
            Action answer;
            while (answers.TryDequeue(out answer))
            {
                requestInFlight = false;
                answer();
            }
            if (requestInFlight)
            {
                return;
            }
            if (waitingRequests.Count > 0)
            {
                requestInFlight = true;
                var request = waitingRequests.Dequeue();
                System.Threading.Tasks.Task.Run(() => answers.Enqueue(request()));
            }
            else if (PlayingNetGame && !netGame.HasEnded()
                && Time.realtimeSinceStartup > lastPollTime + pollInterval)
            {
                RequestGame(false);
            }
        }

        /// <summary>
        /// Asks for the open game; a poll names the version we have, and the server answers no game
        /// when nothing changed. whenRefused runs when the server refuses.
        /// </summary>
        protected void RequestGame(bool forceNew, Action whenRefused = null)
        {
            lastPollTime = Time.realtimeSinceStartup;
            long gameID = openGameID;
            var since = new UpdateRequest(forceNew || netGame == null ? "" : netGame.modifiedTimeStr);
            Send("games/" + gameID, new SessionAnd<UpdateRequest>(token, since), (Response<NetGame> response) =>
            {
                if (gameID != openGameID)
                {
                    return;
                }
                if (!response.IsSuccess())
                {
                    ShowMessage(response.message);
                    if (whenRefused != null)
                    {
                        whenRefused();
                    }
                    return;
                }
                Received(response.data, forceNew);
            });
        }

        protected void Received(NetGame game, bool forceNew)
        {
            if (game == null)
            {
                return;
            }
            game.CopyStringsToDates();
            netGame = game;
            SetStatus(string.Format("{0}: game {1}", displayName, game.gameID));
            View.LoadNetGame(game, forceNew);
        }

        /// <summary>
        /// Queues a POST of the body as JSON; the answer's handler runs in Update. A failed
        /// connection is answered as a GeneralError response.
        /// </summary>
        protected void Send<TAnswer>(string path, object body, Action<Response<TAnswer>> whenAnswered)
        {
            string url = serverAddress.TrimEnd('/') + "/" + path;
            string json = JsonUtility.ToJson(body);
            waitingRequests.Enqueue(() =>
            {
                Response<TAnswer> response;
                try
                {
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    var reply = http.PostAsync(url, content).Result;
                    response = JsonUtility.FromJson<Response<TAnswer>>(reply.Content.ReadAsStringAsync().Result);
                    if (response == null)
                    {
                        response = Response<TAnswer>.Fail("Server sent no answer (" + (int)reply.StatusCode + ")");
                    }
                }
                catch (Exception e)
                {
                    response = Response<TAnswer>.Fail("Can't reach the server: " + e.GetBaseException().Message);
                }
                return () => whenAnswered(response);
            });
        }

        private bool Online()
        {
            if (string.IsNullOrEmpty(serverAddress))
            {
                ShowMessage("Playing offline: no server address");
                return false;
            }
            return true;
        }

        private void ShowMessage(string message)
        {
            Debug.LogWarning(message);
            if (View != null && View.errorMessage != null)
            {
                View.errorMessage.ShowMessage(message);
            }
        }

        private void SetStatus(string status)
        {
            if (statusText != null)
            {
                statusText.text = status;
            }
        }
    }
}
