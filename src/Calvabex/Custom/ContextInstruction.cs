/*
 * Picks one instruction line from the GameView's state and writes it into the sibling Text,
 * rebuilding the whole line on each call. The checks run in a fixed order: no game, game over, bot
 * demo, another player's control, a skill in use, an open subsequence by its phase, and only then
 * the turn phase. The first check that applies decides the text.
 */
using Calvabex.GemRush;
using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.Custom
{
    /// <summary>
    /// One line telling the player on this device what to do now, or whom play is waiting for.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class ContextInstruction : MonoBehaviour
    {

        public void UpdateFromGameView(GameView view)
        {
            GetComponent<Text>().text = Instruction(view);
        }

        private static string Instruction(GameView view)
        {
            var gs = view.gameState;
            if (gs == null)
                return "Start a game";
            if (gs.gameIsOver)
                return "The game is over";
            // The current player is read once here and used by every message that names a dwarf, a
            // skill or a hand limit.
            var player = gs.CurrentPlayer;
            // botLoop is checked before ClientHasControl, so during a demo the line names the
            // dwarf playing rather than saying it is waiting.
            if (view.botLoop)
                return "Demo: the " + player.colorGem.Name() + " dwarf is playing";
            if (!view.ClientHasControl)
                return "Waiting for the " + player.colorGem.Name() + " dwarf";
            if (view.UsingSkill)
                return "Choose a card for " + player.skill + ", or cancel";
            // An open subsequence takes precedence, so its instruction replaces the turn-phase one
            // until it ends.
            if (gs.subseq != null)
            {
                var sub = gs.subseq;
                switch (gs.subseqPhase)
                {
                    case SubseqPhase.Discard:
                        return DiscardInstruction(sub.discard) + ", then confirm (or cancel)";
                    case SubseqPhase.Name:
                        return "Name " + sub.gemsToName + " gem(s), then confirm";
                    case SubseqPhase.ConfirmDraw:
                        return "Confirm to take cards from the discard pile (or cancel)";
                    case SubseqPhase.Choose:
                        // buildDraw is a shared GameState instance compared by reference; when it
                        // is the open subsequence, the choice is the new room's rotation.
                        if (sub == GameState.buildDraw)
                            return "Choose the new room's rotation";
                        switch (sub.drawType)
                        {
                            case SubseqType.ReorderTiles:
                                return "Put the revealed room tiles in the order they will be drawn";
                            case SubseqType.CopyAbility:
                                return "Choose a room with another dwarf in it to copy its ability";
                            case SubseqType.DestroyRoom:
                                return "Choose an empty room to destroy";
                            default:
                                // Any other draw type is a choice among revealed cards, and
                                // selectAmount gives the count, for example "Choose 1 revealed
                                // card(s) to keep".
                                return "Choose " + sub.selectAmount + " revealed card(s) to keep";
                        }
                    case SubseqPhase.Swap:
                        return "Choose a dwarf to swap places with";
                    case SubseqPhase.Warp:
                        return "Choose a room to travel to";
                    case SubseqPhase.MysticElevator:
                        return "Choose where the elevator goes, then its rotation";
                    default:
                        // A phase not handled here gives an empty line, and HostShell.Visible
                        // leaves out a Text with no text.
                        return "";
                }
            }
            switch (gs.Phase)
            {
                case TurnPhase.Start:
                    return "Use Prestidigitation? Confirm or cancel";
                case TurnPhase.Discard:
                    return "Discard down to " + player.CurrentHandLimit + " cards";
                case TurnPhase.Move:
                    return "Move (" + gs.movesRemaining + " moves left), build a door, use a room or take the default action";
                case TurnPhase.Build:
                    return "Pay " + gs.DoorBeingBuilt.cost + " for the door with cards from your hand, or cancel";
                case TurnPhase.Burn:
                    return "Choose up to 3 cards to burn from any hand";
                default:
                    return "";
            }
        }

        private static string DiscardInstruction(DiscardType discard)
        {
            switch (discard)
            {
                case DiscardType.One:
                    return "Discard one card";
                case DiscardType.All:
                    return "Discard your whole hand";
                case DiscardType.AnyAmount:
                    return "Discard any number of cards";
                case DiscardType.OrichalcumOrDiamond:
                    return "Discard a card with Orichalcum or Diamond";
                default:
                    // The other kinds are named after the gem the card must show.
                    return "Discard a card with " + ((Gem)discard).Name();
            }
        }
    }
}
