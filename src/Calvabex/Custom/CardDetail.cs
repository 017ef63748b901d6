using System.Linq;
using Calvabex.GemRush;
using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.Custom
{
    /// <summary>
    /// A card's gems with what each does, and the gem the viewing player's skill adds to it. A
    /// reversed card is seen turned round, its gems in the other order.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class CardDetail : HideActive
    {

        public void Set(Card card, Player viewpointPlayer, bool reverse)
        {
            var gems = reverse ? card.gems.Reverse() : card.gems;
            GetComponent<Text>().text = "Card #" + card.id + "\n"
                + string.Join("\n\n", gems.Select(gem => gem.Name() + ": " + gem.Description()));
            var extra = card.ExtraGemForPlayer(viewpointPlayer);
            if (extra != null)
                GetComponent<Text>().text += "\n\nYour skill adds " + extra.Value.Name();
        }
    }
}
