using System.Linq;
using Calvabex.GemRush;
using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.Custom
{
    /// <summary>
    /// Open while gems are to be named: how many, and the ones named so far. Each pick is sent as a
    /// ConsiderNames preview, so every device sees it; confirming sends NameGems.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class NameGemsPanel : MonoBehaviour
    {

        public void SyncGems(GameView view)
        {
            var gs = view.gameState;
            var named = gs == null || gs.namedGems == null ? new Gem[0] : gs.namedGems;
            GetComponent<Text>().text = "Named: " + (named.Length == 0 ? "none" : string.Join(", ", named.Select(gem => gem.Name())));
            if (gs != null && gs.subseq != null)
                GetComponent<Text>().text = "Name " + gs.subseq.gemsToName + " gem(s)\n" + GetComponent<Text>().text;
        }

        public void UpdateFromGameView(GameView view)
        {
            bool open = Naming(view.gameState);
            gameObject.SetActive(open);
            if (open)
                SyncGems(view);
        }

        private static bool Naming(GameState gs)
        {
            return gs != null && gs.subseq != null && gs.subseqPhase == SubseqPhase.Name;
        }

        /// <summary>
        /// What a click on a gem does: names it, or takes the name back.
        /// </summary>
        public void Select(Gem gem)
        {
            var view = GameView.one;
            if (view.ClientHasControl && Naming(view.gameState))
            {
                var named = view.gameState.namedGems.ToList();
                if (!named.Remove(gem))
                    named.Add(gem);
                view.TryOrder(new Order(OrderType.ConsiderNames, named.Cast<int>()));
            }
        }

        /// <summary>
        /// What the confirm button does.
        /// </summary>
        public void Confirm()
        {
            var view = GameView.one;
            if (view.ClientHasControl && Naming(view.gameState))
            {
                view.TryOrder(new Order(OrderType.NameGems, view.gameState.namedGems.Cast<int>()));
            }
        }
    }
}
