using System.Linq;
using Calvabex.GemRush;
using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.Custom
{
    /// <summary>
    /// Open at the end of a Rush game: the winner, or the players tied for the lead, and every
    /// final score from the highest.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class WinRushPanel : MonoBehaviour
    {

        public void UpdateFromGameView(GameView view)
        {
            var gs = view.gameState;
            bool open = gs != null && gs.gameIsOver && gs.mode == GameMode.Rush;
            gameObject.SetActive(open);
            if (!open)
                return;
            var ranking = gs.players.OrderByDescending(player => player.score).ToList();
            var leaders = ranking.Where(player => player.score == ranking[0].score).ToList();
            GetComponent<Text>().text = (leaders.Count == 1
                    ? "The " + leaders[0].colorGem.Name() + " dwarf wins!"
                    : "Tie between " + string.Join(" and ", leaders.Select(player => player.colorGem.Name())) + "!")
                + "\n" + string.Join("\n", ranking.Select(player => player.colorGem.Name() + ": " + player.score));
        }
    }
}
