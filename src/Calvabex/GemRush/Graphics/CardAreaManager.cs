/*
 * Keeps three CardStack children, made in Awake, in step with a GameState's draw, discard and burn
 * piles. MoveCards writes a status line for each non-empty move, resyncs the piles and pushes
 * AnimationFinishTime later. lastMoveGame links the two syncs: SyncPileSizes clears the status
 * line whenever it is given a game state other than the one of the last move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.GemRush.Graphics
{
    /// <summary>
    /// The draw, discard and burn piles, and the card moves between piles and hands. Each move
    /// plays for cardMoveTime seconds after the ones before it.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class CardAreaManager : MonoBehaviour
    {
        public static CardAreaManager one;

        /// <summary>
        /// one is set on construction; the latest instance wins.
        /// </summary>
        public CardAreaManager()
        {
            one = this;
        }

        private CardStack drawPile;
        public CardStack discard;
        private CardStack burnPile;
        private const float cardMoveTime = 0.5f;
        /// <summary>
        /// The state of the last reported move; a different state passed to SyncPileSizes erases
        /// the move message.
        /// </summary>
        private GameState lastMoveGame;

        public float AnimationFinishTime { get; private set; }

        void Awake()
        {
            drawPile = NewStack("drawPile", "Draw pile");
            discard = NewStack("discardPile", "Discard pile");
            burnPile = NewStack("burnPile", "Burned");
        }

        private CardStack NewStack(string name, string title)
        {
            var stackObject = new GameObject(name);
            stackObject.transform.SetParent(transform);
            var stack = stackObject.AddComponent<CardStack>();
            stack.title = title;
            return stack;
        }

        public void SyncPileSizes(GameState gs)
        {
            if (gs != lastMoveGame)
                GetComponent<Text>().text = "";
            // The draw pile is face down.
            drawPile.Set(gs.gemDraw.Count, null);
            burnPile.Set(gs.gemBurned.Count, gs.gemBurned.LastOrDefault());
        }

        public void SyncTopDiscard(GameState gs)
        {
            discard.Set(gs.gemDiscard.Count, gs.gemDiscard.LastOrDefault());
        }

        public void MoveCards(IEnumerable<int> cardIDs, CardLocation from, CardLocation to, GameState gs)
        {
            int count = cardIDs.Count();
            // An empty move leaves the text, piles and finish time untouched.
            if (count == 0)
                return;
            // This must come before SyncPileSizes below, or a move in a new game state would erase
            // the message just written.
            lastMoveGame = gs;
            GetComponent<Text>().text = string.Format("{0} card(s) moved from {1} to {2}",
                count, PlaceName(from, gs), PlaceName(to, gs));
            SyncPileSizes(gs);
            SyncTopDiscard(gs);
            // Moves queue: finish 10.2 at time 10.0 gives 10.7; a finish already past (9.0 at
            // 10.0) restarts from now, giving 10.5.
            AnimationFinishTime = Math.Max(AnimationFinishTime, Time.realtimeSinceStartup) + cardMoveTime;
        }

        private static string PlaceName(CardLocation place, GameState gs)
        {
            // Hands share their numbers with the players.
            if ((int)place >= 0 && (int)place < gs.players.Count)
                return gs.players[(int)place].colorGem.Name() + "'s hand";
            return place.ToString();
        }
    }
}
