using System.Linq;
using Calvabex.GemRush;
using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.Custom
{
    /// <summary>
    /// Open at the end of a Crisis game: whether the team's total reached the target, and what each
    /// dwarf scored.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class WinCrisisPanel : MonoBehaviour
    {

        public void UpdateFromGameView(GameView view)
        {
            var gs = view.gameState;
            bool open = gs != null && gs.gameIsOver && gs.mode == GameMode.Crisis;
            gameObject.SetActive(open);
            if (!open)
                return;
            int teamScore = gs.players.Sum(player => player.score);
            GetComponent<Text>().text = (gs.TargetScoreReached ? "The team averted the crisis: " : "The team fell short: ")
                + teamScore + " of " + gs.targetScore + " points\n"
                + string.Join("\n", gs.players.Select(player => player.colorGem.Name() + ": " + player.score));
        }
    }
}
