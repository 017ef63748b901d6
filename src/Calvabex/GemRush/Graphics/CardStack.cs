using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.GemRush.Graphics
{
    /// <summary>
    /// A pile of cards on the table: how many it holds and, where it is face up, its top card.
    /// </summary>
    public class CardStack : MonoBehaviour
    {
        public string title;
        public Text text;

        public void Set(int count, Card top)
        {
            if (count == 0)
                text.text = title + ": empty";
            else
                text.text = title + ": " + count + " cards" + (top == null ? "" : ", top " + top);
        }

        public void Clear()
        {
            Set(0, null);
        }
    }
}
