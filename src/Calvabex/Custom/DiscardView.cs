using System.Linq;
using Calvabex.GemRush;
using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.Custom
{
    /// <summary>
    /// The discard pile card by card, latest first, and how many cards have been burned.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class DiscardView : HideActive
    {

        public void RedrawFromGameView(GameView view)
        {
            var gs = view.gameState;
            if (gs == null)
            {
                GetComponent<Text>().text = "No game";
                return;
            }
            GetComponent<Text>().text = "Discard pile (" + gs.gemDiscard.Count + "): "
                + string.Join(" ", gs.gemDiscard.AsEnumerable().Reverse().Select(card => "#" + card.id + " " + card))
                + "\nBurned: " + gs.gemBurned.Count;
        }
    }
}
