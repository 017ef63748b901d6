using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.GemRush.Graphics
{
    /// <summary>
    /// One card of a hand: its id and gems, with a mark while it is selected or considered.
    /// </summary>
    public class CardView : MonoBehaviour
    {
        public Card card;
        public Text text;
        public bool marked;

        public void Set(Card card, bool marked)
        {
            this.card = card;
            this.marked = marked;
            text.text = (marked ? "* #" : "#") + card.id + " " + card;
        }
    }
}
