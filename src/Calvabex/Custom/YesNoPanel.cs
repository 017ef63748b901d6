using Calvabex.GemRush;
using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.Custom
{
    /// <summary>
    /// Open while Prestidigitation waits at the start of the turn: yes is GameView's Confirm (draw a
    /// card, then discard down to the lower of the old hand size and the hand limit), no is its Cancel.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class YesNoPanel : MonoBehaviour
    {

        public void UpdateFromGameView(GameView view)
        {
            var gs = view.gameState;
            bool open = view.ClientHasControl && gs.subseq == null && gs.Phase == TurnPhase.Start
                && gs.CurrentPlayer.HasSkill(Skill.Prestidigitation);
            gameObject.SetActive(open);
            if (open)
                GetComponent<Text>().text = "Use Prestidigitation? Draw a card, then discard down to "
                    + System.Math.Min(gs.CurrentPlayer.CurrentHandLimit, gs.CurrentPlayer.hand.Count) + " cards. Yes or no";
        }
    }
}
