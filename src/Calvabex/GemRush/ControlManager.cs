using Calvabex.GemRush.AI;
using Calvabex.GemRushServer.Transmission;
using System.Collections.Generic;

namespace Calvabex.GemRush
{
    /// <summary>
    /// Holds one controller per seat, in player order. localHuman is the one human of this device
    /// who earns achievements: the first local human seat, or the seat of our user in a net game.
    /// </summary>
    public class ControlManager
    {
        public List<PlayerController> controllerForPlayer = new List<PlayerController>();
        public PlayerController localHuman;

        /// <summary>
        /// True while a net game's seats are not known yet (its player list was empty).
        /// </summary>
        public bool UnknownPlayers { get; protected set; }

        public void InitHotseat(int playerCount)
        {
            var types = new List<PlayerControlType>();
            for (int p = 0; p < playerCount; p++)
            {
                types.Add(PlayerControlType.LocalHuman);
            }
            InitHotseat(types);
        }

        public void InitHotseat(IEnumerable<PlayerControlType> controlTypes)
        {
            Clear();
            foreach (var controlType in controlTypes)
            {
                var controller = new PlayerController(controlType);
                if (controller.IsBot())
                {
                    controller.bot = new DrawBot<PlanWithDraws>(UnityIRand.Instance);
                }
                if (localHuman == null && controlType == PlayerControlType.LocalHuman)
                {
                    localHuman = controller;
                }
                controllerForPlayer.Add(controller);
            }
        }

        /// <summary>
        /// Every seat is remote until the net game tells who sits where.
        /// </summary>
        public void InitUnknown(int playerCount)
        {
            Clear();
            for (int p = 0; p < playerCount; p++)
            {
                controllerForPlayer.Add(new PlayerController(PlayerControlType.Remote));
            }
            UnknownPlayers = true;
        }

        /// <summary>
        /// Our user's seat is the local human; every other seat is played on its owner's device.
        /// </summary>
        public void InitFromNetGame(NetGame netGame, long ourUserID)
        {
            Clear();
            var seats = new List<NetPlayer>(netGame.players);
            seats.Sort((NetPlayer l, NetPlayer r) => l.playerNum.CompareTo(r.playerNum));
            foreach (var netPlayer in seats)
            {
                if (netPlayer.userID == ourUserID && localHuman == null)
                {
                    localHuman = new PlayerController(PlayerControlType.LocalHuman);
                    controllerForPlayer.Add(localHuman);
                }
                else
                {
                    controllerForPlayer.Add(new PlayerController(PlayerControlType.Remote));
                }
            }
        }

        public IBot GetBot(PlayerController controller)
        {
            if (controller == null || !controller.IsBot())
            {
                return null;
            }
            return controller.bot;
        }

        private void Clear()
        {
            controllerForPlayer = new List<PlayerController>();
            localHuman = null;
            UnknownPlayers = false;
        }
    }
}
