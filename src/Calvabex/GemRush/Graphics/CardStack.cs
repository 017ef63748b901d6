using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.GemRush.Graphics
{
    /// <summary>
    /// A pile of cards on the table: how many it holds and, where it is face up, its top card.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class CardStack : MonoBehaviour
    {
        public string title;

        public void Set(int count, Card top)
        {
            if (count == 0)
                GetComponent<Text>().text = title + ": empty";
            else
                GetComponent<Text>().text = title + ": " + count + " cards" + (top == null ? "" : ", top " + top);
        }

        public void Clear()
        {
            Set(0, null);
        }
    }
}
