/*
 * Shows a fixed summary of the rules, set on the Text each time the panel is shown.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.Custom
{
    /// <summary>
    /// The rules in brief, shown on demand.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class GameplayBasics : HideActive
    {
        private const string basics = "Each turn, move up to 3 rooms through built doors.\n"
            + "Build a door leading to an empty square by paying its gems with cards from your hand; a new room is drawn there and you score the door's points.\n"
            + "Instead, use the ability of the room you stand in, or take the default action and draw a card.\n"
            + "Keep at most 4 cards at the start of your turn.\n"
            + "Rush: once a dwarf reaches the target score, the game ends when play is back to the first player and the highest score wins.\n"
            + "Crisis: the team must reach the target score in 25 turns, burning 3 cards at the end of each turn.";

        protected override void _Show(float time, LeanTweenType ease)
        {
            // The text is set before base._Show so the panel appears with it already in place;
            // HostShell prints its line breaks as " / ".
            GetComponent<Text>().text = basics;
            base._Show(time, ease);
        }
    }
}
