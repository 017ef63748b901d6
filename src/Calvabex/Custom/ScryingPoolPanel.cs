using System.Collections.Generic;
using System.Linq;
using Calvabex.GemRush;
using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.Custom
{
    /// <summary>
    /// Open while the Scrying Pool's revealed room tiles wait to be put back: the tiles, and the
    /// order picked so far (first picked is drawn next). Confirming with none picked keeps the
    /// drawn order.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class ScryingPoolPanel : MonoBehaviour
    {

        private List<int> order = new List<int>();

        public void UpdateFromGameView(GameView view)
        {
            var gs = view.gameState;
            bool open = gs != null && gs.subseq != null && gs.subseq.drawType == SubseqType.ReorderTiles
                && gs.subseqPhase == SubseqPhase.Choose;
            gameObject.SetActive(open);
            if (!open)
            {
                order.Clear();
                return;
            }
            GetComponent<Text>().text = "Revealed tiles: " + string.Join(", ", gs.tilesFound.Select(tile => tile.id + " " + tile.name))
                + "\nNew order: " + (order.Count == 0 ? "as drawn" : string.Join(", ", order));
        }

        /// <summary>
        /// What a click on a revealed tile does: puts it next in the order, or takes it out.
        /// </summary>
        public void Choose(int tileId)
        {
            var view = GameView.one;
            if (view.ClientHasControl && view.gameState.tilesFound.Any(tile => tile.id == tileId))
            {
                if (!order.Remove(tileId))
                    order.Add(tileId);
                UpdateFromGameView(view);
            }
        }

        /// <summary>
        /// What the confirm button does.
        /// </summary>
        public void Confirm()
        {
            var view = GameView.one;
            if (view.ClientHasControl && view.TryOrder(new Order(OrderType.ChooseCard, order)) == OrderLegality.Legal)
            {
                order.Clear();
            }
        }
    }
}
