using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.GemRush.Graphics
{
    /// <summary>
    /// One dwarf's score, skill and hand size, with its hand of cards when they may be seen. A
    /// skill that was just used shines until the next turn.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class DwarfStatus : MonoBehaviour
    {
        public CardSpread hand;
        public int playerNum = -1;

        private Player player;
        private GameState gameState;
        private Skill shiningSkill = Skill.None;
        private int shineTurn;

        /// <summary>
        /// A status display with its hand as a child.
        /// </summary>
        public static DwarfStatus Create(Transform parent, string name)
        {
            var statusObject = new GameObject(name);
            statusObject.transform.SetParent(parent);
            var status = statusObject.AddComponent<DwarfStatus>();
            var handObject = new GameObject(name + "Hand");
            handObject.transform.SetParent(statusObject.transform);
            status.hand = handObject.AddComponent<CardSpread>();
            return status;
        }

        /// <summary>
        /// A null player empties and hides the display.
        /// </summary>
        public void Set(Player player, GameState gs, bool showCards)
        {
            if (gs != gameState)
                shiningSkill = Skill.None;
            this.player = player;
            gameState = gs;
            playerNum = player == null ? -1 : player.playerNum;
            gameObject.SetActive(player != null);
            hand.Sync(player == null ? new CardPile() : player.hand);
            hand.gameObject.SetActive(showCards);
            Redraw();
        }

        public void ShineSkill(Skill skill)
        {
            shiningSkill = skill;
            shineTurn = gameState.turnNum;
            Redraw();
        }

        private void Redraw()
        {
            if (player == null)
            {
                GetComponent<Text>().text = "";
                return;
            }
            bool shining = shiningSkill != Skill.None && shineTurn == gameState.turnNum;
            GetComponent<Text>().text = string.Format("{0} dwarf{1}: {2} points, skill {3}{4}, {5} cards{6}",
                player.colorGem.Name(),
                player.playerNum == gameState.currentPlayerNum && !gameState.gameIsOver ? " (to play)" : "",
                player.score,
                player.skill,
                shining ? " (" + shiningSkill + " used)" : "",
                player.hand.Count,
                player.IsPlaying() ? "" : " [" + player.status + "]"
                );
        }
    }
}
