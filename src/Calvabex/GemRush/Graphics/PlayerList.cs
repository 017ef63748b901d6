using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace Calvabex.GemRush.Graphics
{
    /// <summary>
    /// The game's mode, turn and score line, the viewpoint dwarf with its hand, the dwarf to play,
    /// and one status per player. Other players' cards are shown only in Crisis, where the team
    /// burns from every hand.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class PlayerList : MonoBehaviour
    {
        /// <summary>
        /// Where the per-player displays go: the part of the list that can be expanded.
        /// </summary>
        public Transform expanded;
        public DwarfStatus viewpointPlayer;
        public DwarfStatus currentPlayer;
        public List<DwarfStatus> dwarfDisplays = new List<DwarfStatus>();

        private GameMode mode;

        void Awake()
        {
            // GameView.Start hooks every display's hand, so all of them exist before any game.
            viewpointPlayer = DwarfStatus.Create(transform, "viewpointPlayer");
            currentPlayer = DwarfStatus.Create(transform, "currentPlayer");
            for (int p = 0; p < GameState.maxPlayers; p++)
            {
                dwarfDisplays.Add(DwarfStatus.Create(expanded, "dwarf" + p));
            }
        }

        public void SetMode(GameMode mode)
        {
            this.mode = mode;
        }

        public void SyncCards(GameState gs)
        {
            int teamScore = 0;
            foreach (var player in gs.players)
            {
                teamScore += player.score;
            }
            GetComponent<Text>().text = string.Format("{0}: turn {1}, round {2}, target {3}{4}",
                mode, gs.turnNum, gs.RoundNum, gs.targetScore,
                mode == GameMode.Crisis ? ", team score " + teamScore : ""
                );
            int viewpoint = GameView.one.ViewpointPlayerNum;
            viewpointPlayer.Set(viewpoint >= 0 && viewpoint < gs.players.Count ? gs.players[viewpoint] : null, gs, true);
            currentPlayer.Set(gs.gameIsOver ? null : gs.CurrentPlayer, gs, false);
            for (int p = 0; p < dwarfDisplays.Count; p++)
            {
                dwarfDisplays[p].Set(p < gs.players.Count ? gs.players[p] : null, gs,
                    mode == GameMode.Crisis && p != viewpoint);
            }
        }

        public void UpdateFromGameState(GameState gs)
        {
            if (gs == null)
            {
                GetComponent<Text>().text = "No game";
                viewpointPlayer.Set(null, null, false);
                currentPlayer.Set(null, null, false);
                foreach (var display in dwarfDisplays)
                {
                    display.Set(null, null, false);
                }
                return;
            }
            SyncCards(gs);
        }

        public void ShineSkill(Player player, Skill skill)
        {
            foreach (var display in dwarfDisplays)
            {
                if (display.playerNum == player.playerNum)
                    display.ShineSkill(skill);
            }
            if (viewpointPlayer.playerNum == player.playerNum)
                viewpointPlayer.ShineSkill(skill);
            if (currentPlayer.playerNum == player.playerNum)
                currentPlayer.ShineSkill(skill);
        }
    }
}
