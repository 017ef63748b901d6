using System;
using Calvabex.GemRushServer.Transmission;
using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.Custom
{
    /// <summary>
    /// A net game's time left for the current turn, counted every frame; once the turn allowance
    /// is used up it shows the overrun.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class Clock : MonoBehaviour
    {

        private NetGame game;
        public NetGame Game
        {
            get { return game; }
            set
            {
                game = value;
                Redraw();
            }
        }

        void Update()
        {
            Redraw();
        }

        private void Redraw()
        {
            if (game == null || !game.IsInProgress())
            {
                GetComponent<Text>().text = "";
                return;
            }
            int overrun = game.BankNeeded();
            if (game.TimeExpired())
                GetComponent<Text>().text = "Time expired";
            else if (overrun <= 0)
                GetComponent<Text>().text = "Turn time left " + TimeSpan.FromSeconds(-overrun);
            else
                GetComponent<Text>().text = "Over turn time by " + TimeSpan.FromSeconds(overrun);
        }
    }
}
