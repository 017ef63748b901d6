using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.GemRush.Graphics
{
    /// <summary>
    /// One card of a hand: its id and gems, with a mark while it is selected or considered.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class CardView : MonoBehaviour
    {
        public Card card;
        public CardSpread cardSpread;
        public bool marked;

        public void Set(Card card, bool marked)
        {
            this.card = card;
            this.marked = marked;
            var gs = GameView.one.gameState;
            var gems = card.CurrentGems(gs, gs.players.Find(player => player.hand.Contains(card)));
            // The spread's name says whose hand it is.
            GetComponent<Text>().text = (marked ? "* " : "") + "(" + string.Join("+", gems) + ") in " + cardSpread.name;
        }

        /// <summary>
        /// What a click on the card does.
        /// </summary>
        public void Click()
        {
            cardSpread.spread.Click(gameObject);
        }
    }
}
