using System.Collections.Generic;
using System.Linq;
using Calvabex.GemRush;
using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.Custom
{
    /// <summary>
    /// Open while cards are revealed by a room: the cards, and while a choice is asked, the ones
    /// picked to keep.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class RevealedCardsPanel : MonoBehaviour
    {

        private List<int> chosen = new List<int>();

        public void SyncCards(GameView view)
        {
            chosen.Clear();
            UpdateFromGameView(view);
        }

        public void UpdateFromGameView(GameView view)
        {
            var gs = view.gameState;
            bool open = gs != null && gs.gemFound != null && gs.gemFound.Count > 0;
            gameObject.SetActive(open);
            if (!open)
            {
                chosen.Clear();
                return;
            }
            chosen.RemoveAll(id => !gs.gemFound.Any(card => card.id == id));
            GetComponent<Text>().text = "Revealed: " + string.Join(" ", gs.gemFound.Select(card => (chosen.Contains(card.id) ? "*#" : "#") + card.id + " " + card));
            if (Choosing(gs))
                GetComponent<Text>().text += "\nChoose " + gs.subseq.selectAmount + " to keep";
        }

        private static bool Choosing(GameState gs)
        {
            return gs.subseq != null && gs.subseqPhase == SubseqPhase.Choose;
        }

        /// <summary>
        /// What a click on a revealed card does: picks it to keep, or drops it again.
        /// </summary>
        public void Select(int cardId)
        {
            var view = GameView.one;
            if (view.ClientHasControl && Choosing(view.gameState))
            {
                if (!chosen.Remove(cardId))
                    chosen.Add(cardId);
                UpdateFromGameView(view);
            }
        }

        /// <summary>
        /// What the keep button does.
        /// </summary>
        public void Keep()
        {
            var view = GameView.one;
            if (view.ClientHasControl && view.TryOrder(new Order(OrderType.ChooseCard, chosen)) == OrderLegality.Legal)
            {
                chosen.Clear();
            }
        }
    }
}
