using Calvabex.GemRush;
using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.Custom
{
    /// <summary>
    /// Rush hotseat hand-over: the switch button opens it, which hides the last player's hand; the
    /// next player presses ready to see theirs.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class SwitchViewpointPanel : MonoBehaviour
    {

        public bool Open { get; private set; }

        public void UpdateFromGameView(GameView view)
        {
            gameObject.SetActive(Open);
            if (Open && view.gameState != null && view.DesiredViewpoint >= 0)
                GetComponent<Text>().text = "Pass the device to the "
                    + view.gameState.players[view.DesiredViewpoint].colorGem.Name() + " dwarf, then press ready";
        }

        /// <summary>
        /// What the viewpoint switch button does.
        /// </summary>
        public void Begin()
        {
            Open = true;
            GameView.one.AllowViewpointChange();
            UpdateFromGameView(GameView.one);
        }

        /// <summary>
        /// What the ready button does.
        /// </summary>
        public void Ready()
        {
            Open = false;
            GameView.one.AllowViewpointChange();
            UpdateFromGameView(GameView.one);
        }
    }
}
