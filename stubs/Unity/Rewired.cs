// Stand-in for the Rewired input asset: players whose buttons the frame loop's driver presses; a pressed
// button is down during the next frame only. The driver presses only positive buttons, so no negative one is ever down.
using System.Collections.Generic;

namespace Rewired
{
    public static class ReInput
    {
        public static readonly PlayerHelper players = new PlayerHelper();

        public sealed class PlayerHelper
        {
            readonly Dictionary<int, Player> byId = new Dictionary<int, Player>();

            public Player GetPlayer(int playerId)
            {
                if (!byId.TryGetValue(playerId, out Player player))
                    byId[playerId] = player = new Player();
                return player;
            }

            internal void BeginFrame()
            {
                foreach (Player p in byId.Values)
                    p.BeginFrame();
            }

            internal void EndFrame()
            {
                foreach (Player p in byId.Values)
                    p.EndFrame();
            }

            internal void Clear() { byId.Clear(); }
        }
    }

    public class Player
    {
        readonly HashSet<string> pressed = new HashSet<string>();
        readonly HashSet<string> down = new HashSet<string>();

        internal Player() { }

        /// <summary>For the driver: the action's button is down during the next frame.</summary>
        public void Press(string actionName) { pressed.Add(actionName); }

        public bool GetButtonDown(string actionName) { return down.Contains(actionName); }
        public bool GetAnyButtonDown() { return down.Count > 0; }
        public bool GetAnyNegativeButtonDown() { return false; }

        internal void BeginFrame()
        {
            down.UnionWith(pressed);
            pressed.Clear();
        }

        internal void EndFrame()
        {
            down.Clear();
        }
    }
}
