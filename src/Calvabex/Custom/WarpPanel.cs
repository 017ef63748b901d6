using Calvabex.GemRush;
using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.Custom
{
    /// <summary>
    /// Open while a Warpstone card is selected to warp to the chosen room without paying for the
    /// walk: GameView's ConfirmWarp and CancelWarp answer it.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class WarpPanel : MonoBehaviour
    {

        public bool Open { get; private set; }

        public void UpdateFromGameView(GameView view)
        {
            var gs = view.gameState;
            // The chosen square may still be empty (aiming to build), where there is nothing to warp to.
            Open = view.selectedHandCards.Count > 0 && view.ClientHasControl && gs.TentativeRoom != null
                && view.WarpPossible();
            gameObject.SetActive(Open);
            if (Open)
                GetComponent<Text>().text = "Warp to " + gs.tentativeMove + " (" + gs.TentativeRoom.Name + ") by spending "
                    + view.selectedHandCards[0].card + "? Confirm or cancel";
        }
    }
}
