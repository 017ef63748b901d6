using System.Linq;
using Calvabex.GemRush;
using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.Custom
{
    /// <summary>
    /// Open while a door is being paid for: its cost and points, and whether the selected cards
    /// pay it, with or without forcing the use of Warpstone. Pay and cancel are GameView's
    /// ConfirmHandSelection and Cancel.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class ConstructionPanel : MonoBehaviour
    {
        public Toggle forceUseWarpstone;

        public bool Open { get; private set; }

        void Awake()
        {
            // The toggle is a child of the panel; a scene that wires its own keeps it.
            if (forceUseWarpstone == null)
            {
                var toggleObject = new GameObject("forceUseWarpstone");
                toggleObject.transform.SetParent(transform);
                forceUseWarpstone = toggleObject.AddComponent<Toggle>();
            }
            forceUseWarpstone.onValueChanged.AddListener((bool on) => UpdateFromGameView(GameView.one));
        }

        public void UpdateFromGameView(GameView view)
        {
            var gs = view.gameState;
            Open = gs != null && gs.subseq == null && gs.Phase == TurnPhase.Build;
            gameObject.SetActive(Open);
            if (!Open)
                return;
            var door = gs.DoorBeingBuilt;
            var selected = view.selectedHandCards.Where(cardView => cardView != null).Select(cardView => cardView.card).ToList();
            bool useWarpstone = forceUseWarpstone != null && forceUseWarpstone.isOn;
            var payment = new Order(useWarpstone ? OrderType.ConstructWithWarpstone : OrderType.ChooseCard,
                selected.Select(card => card.id));
            GetComponent<Text>().text = string.Format("Door {0} of {1}: cost {2}, {3} points\nSelected: {4}\n{5}{6}",
                gs.buildDirection, gs.tentativeMove, door.cost, door.points,
                selected.Count == 0 ? "nothing" : string.Join(" ", selected.Select(card => "(" + string.Join("+", card.CurrentGems(gs, gs.CurrentPlayer)) + ")")),
                gs.CanDoOrder(payment) == OrderLegality.Legal ? "These cards pay for it" : "These cards don't pay for it",
                useWarpstone ? " (using Warpstone)" : ""
                );
        }
    }
}
