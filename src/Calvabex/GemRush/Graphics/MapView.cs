using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.GemRush.Graphics
{
    /// <summary>
    /// The mine: one child per room with its doors, one per dwarf pawn, and a summary of where the
    /// view is centred, the current route and the room under construction with the rotations it
    /// may take. Panning moves the map so the chosen square is in the middle.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class MapView : MonoBehaviour
    {
        private const float cellSize = 100f;
        private const float panTime = 0.5f;

        private Dictionary<Loc, Text> rooms = new Dictionary<Loc, Text>();
        private Dictionary<Gem, Text> pawns = new Dictionary<Gem, Text>();
        private GameState gameState;
        private bool pawnsClickable;
        private Loc centre;
        private string route = "";
        private string construction = "";
        private int panTween;

        public void SyncToGameState(GameState gs)
        {
            gameState = gs;
            DestroyAll(rooms);
            foreach (var pair in gs.map)
            {
                AddRoom(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Also called with a null room when a room is removed.
        /// </summary>
        public void AddRoom(Loc loc, IRoom room)
        {
            Text roomText;
            if (room == null)
            {
                if (rooms.TryGetValue(loc, out roomText))
                {
                    Destroy(roomText.gameObject);
                    rooms.Remove(loc);
                }
                return;
            }
            if (!rooms.TryGetValue(loc, out roomText))
            {
                roomText = NewChild("room" + loc, loc);
                rooms[loc] = roomText;
            }
            roomText.text = RoomLine(loc, room);
        }

        public void UpdateAllDoors(GameState gs)
        {
            gameState = gs;
            foreach (var pair in rooms)
            {
                pair.Value.text = RoomLine(pair.Key, gs.map[pair.Key]);
            }
        }

        private string RoomLine(Loc loc, IRoom room)
        {
            var line = new StringBuilder();
            line.Append(room.Name);
            if (room.Tile.ability != null)
                line.Append(" [").Append(room.Tile.abilityCost).Append(" ability]");
            foreach (Direction dir in EnumUtil.GetValues<Direction>())
            {
                var door = room.GetDoor(dir);
                if (door != null && room.Tile.tunnel == Tunnel.None)
                {
                    line.Append(", ").Append(dir).Append(' ').Append(door.cost).Append(' ').Append(door.points).Append("pt");
                    if (gameState != null && gameState.map.DoorIsBuildable(loc, dir))
                        line.Append(" (build)");
                }
            }
            return line.ToString();
        }

        public void Clear()
        {
            DestroyAll(rooms);
            DestroyAll(pawns);
            route = "";
            construction = "";
            Redraw();
        }

        public void AddPawns(GameView view)
        {
            gameState = view.gameState;
            foreach (var player in gameState.players)
            {
                pawns[player.colorGem] = NewChild("pawn" + player.playerNum, player.Loc);
            }
            UpdateAllPawnPositions(gameState);
        }

        /// <summary>
        /// A null game state means the one last shown. The current player's pawn stands on the
        /// square chosen for this turn.
        /// </summary>
        public void UpdateAllPawnPositions(GameState gs)
        {
            if (gs != null)
                gameState = gs;
            if (gameState == null || gameState.players == null)
                return;
            foreach (var player in gameState.players)
            {
                MovePawn(player.colorGem,
                    player.playerNum == gameState.currentPlayerNum ? gameState.tentativeMove : player.Loc,
                    gameState);
            }
        }

        public void MovePawn(Gem colour, Loc loc, GameState gs)
        {
            Text pawn;
            var player = gs.PlayerOfGem(colour);
            if (player == null || !pawns.TryGetValue(colour, out pawn))
                return;
            ((RectTransform)pawn.transform).anchoredPosition = new Vector2(loc.x * cellSize, loc.y * cellSize);
            pawn.text = string.Format("{0} dwarf at {1}{2}{3}",
                colour.Name(), player.Loc,
                loc != player.Loc ? ", heading to " + loc : "",
                pawnsClickable && player.playerNum != gs.currentPlayerNum ? " [click to swap]" : ""
                );
        }

        /// <summary>
        /// GameView calls this on every soft update, so every pawn is redrawn here, also where it
        /// stands: the game moves dwarves without a tentative move too (entering a new room, warp,
        /// swap, the elevator).
        /// </summary>
        public void SetPawnsClickable(bool clickable)
        {
            pawnsClickable = clickable;
            UpdateAllPawnPositions(null);
        }

        /// <summary>
        /// What a click on a player's pawn does while a swap is being chosen.
        /// </summary>
        public void ClickPawn(int playerNum)
        {
            var view = GameView.one;
            if (pawnsClickable && view.ClientHasControl)
            {
                view.TryOrder(new Order(OrderType.ChoosePlayer, playerNum));
            }
        }

        /// <summary>
        /// Follows cameFrom back from the chosen square to the current player's room.
        /// </summary>
        public void CreateRoute(GameState gs)
        {
            var target = gs.TentativeRoom;
            if (gs.gameIsOver || gs.Phase != TurnPhase.Move || gs.tentativeMove == gs.CurrentPlayer.Loc)
            {
                route = "";
            }
            else if (target == null)
            {
                route = "Aiming at " + gs.tentativeMove;
            }
            else if (target.distFromPlayer < 0)
            {
                route = "No path to " + gs.tentativeMove;
            }
            else
            {
                var steps = new List<Loc> { gs.tentativeMove };
                Loc? from = target.cameFrom;
                while (from != null && steps.Count <= target.distFromPlayer)
                {
                    steps.Insert(0, from.Value);
                    from = gs.map[from.Value] == null ? null : gs.map[from.Value].cameFrom;
                }
                route = string.Format("Route ({0} of {1} moves): {2}",
                    target.distFromPlayer, gs.movesRemaining, string.Join(" > ", steps));
            }
            Redraw();
        }

        /// <summary>
        /// The room being placed: a freshly drawn tile waiting for its rotation, or the Mystic
        /// Elevator on its way to a new site.
        /// </summary>
        public void SyncConstruction(GameState gs)
        {
            construction = "";
            if (gs.subseq == GameState.buildDraw && gs.subseqPhase == SubseqPhase.Choose && gs.tilesFound.Count > 0)
            {
                // During setup the tile goes to the starting square.
                var site = gs.Phase == TurnPhase.SetupMap ? gs.startingLocation : gs.map.GoFrom(gs.tentativeMove, gs.buildDirection);
                construction = "New room " + gs.tilesFound[0].name + (site == null ? "" : " at " + site.Value)
                    + Rotations(gs, gs.tilesFound[0]);
            }
            else if (gs.subseq != null && gs.subseqPhase == SubseqPhase.MysticElevator && gs.map[gs.CurrentPlayer.Loc] != null)
            {
                construction = "Moving " + gs.map[gs.CurrentPlayer.Loc].Name + " to " + gs.tentativeMove
                    + Rotations(gs, gs.map[gs.CurrentPlayer.Loc].Tile);
            }
            Redraw();
        }

        private static string Rotations(GameState gs, RoomTile tile)
        {
            var line = new StringBuilder();
            // A tunnel's doors tell nothing: each rotation says where it leads from the side the route enters it.
            var entered = gs.map.GoThrough(gs.tentativeMove, gs.buildDirection)?.facing.Reverse();
            for (int rotation = 0; rotation < Directions.directionCount; rotation++)
            {
                if (gs.CanDoOrder(Order.RotateTile(rotation)) == OrderLegality.Legal)
                {
                    line.Append("\n  rotation ").Append(rotation).Append(": ").Append(tile.tunnel != Tunnel.None && entered != null
                        ? "from " + entered + ", leads " + new Room(tile, rotation).TunnelExit(entered.Value)
                        : string.Join(", ", new Room(tile, rotation).Doors.Where(door => door != null).Select(door => door.direction + " " + door.cost + " " + door.points + "pt")));
                }
            }
            return line.Length == 0 ? "; no rotation fits yet" : line.ToString();
        }

        /// <summary>
        /// What choosing a rotation for the room being placed does.
        /// </summary>
        public void Rotate(int rotation)
        {
            var view = GameView.one;
            if (view.ClientHasControl)
            {
                view.TryOrder(Order.RotateTile(rotation));
            }
        }

        public void PanTo(Loc loc, bool instant)
        {
            centre = loc;
            LeanTween.cancel(panTween);
            panTween = LeanTween.move((RectTransform)transform,
                new Vector2(-loc.x * cellSize, -loc.y * cellSize), instant ? 0f : panTime).uniqueId;
            Redraw();
        }

        private static void DestroyAll<TKey>(Dictionary<TKey, Text> children)
        {
            foreach (var child in children.Values)
            {
                Destroy(child.gameObject);
            }
            children.Clear();
        }

        private Text NewChild(string name, Loc loc)
        {
            var child = new GameObject(name);
            child.transform.SetParent(transform);
            ((RectTransform)child.transform).anchoredPosition = new Vector2(loc.x * cellSize, loc.y * cellSize);
            return child.AddComponent<Text>();
        }

        private void Redraw()
        {
            GetComponent<Text>().text = "Map centred on " + centre
                + (route.Length > 0 ? "\n" + route : "")
                + (construction.Length > 0 ? "\n" + construction : "");
        }
    }
}
