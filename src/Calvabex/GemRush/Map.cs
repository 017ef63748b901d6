/*
 * Holds rooms in a dictionary keyed by Loc and walks routes between them. TraceRoute leaves a room
 * through a door and keeps stepping while the next room is a tunnel, taking each tunnel's exit as
 * the new facing; GoThrough and GoFrom keep only the last step of that route. EnterFrom follows
 * the same links backward to find the room and door that lead into a location. The build queries
 * look for doors whose route ends at an empty location. CalculateDistancesFrom runs a
 * breadth-first search over these routes and writes distFromPlayer and cameFrom into each room.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Calvabex.GemRush
{
    /// <summary>
    /// A collection of rooms keyed by location. To add or remove a room, use the indexer (setting null removes it).
    /// </summary>
    public class Map : IEnumerable<KeyValuePair<Loc, IRoom>>
    {
        /// <summary>
        /// Raised on every indexer set, including a removal, where the room passed is null.
        /// </summary>
        public event Action<Loc, IRoom> OnRoomAdded;

        public Map()
        {
            Clear();
        }

        // Not a real copy constructor, the tiles and doors are shared (immutable).
        public Map(Map toCopy)
        {
            rooms = new Dictionary<Loc, IRoom>();
            foreach (var pair in toCopy.rooms)
            {
                // Only entries that are Room get copied; the new Room shares its tile and door
                // array with the source.
                var room = pair.Value as Room;
                if (room != null)
                    rooms[pair.Key] = new Room(room);
            }
        }

        public void Clear()
        {
            rooms = new Dictionary<Loc, IRoom>();
        }

        public IRoom this[Loc loc]
        {
            get
            {
                IRoom room;
                // A location with no room reads as null rather than throwing.
                return rooms.TryGetValue(loc, out room) ? room : null;
            }
            set
            {
                if (value == null)
                    rooms.Remove(loc);
                else
                    rooms[loc] = value;

                // Fires for replacements and removals as well as new rooms.
                if (OnRoomAdded != null)
                    OnRoomAdded(loc, value);
            }
        }

        public int Count { get { return rooms.Count; } }

        /// <summary>
        /// Null when TraceRoute yields nothing, which happens when the start room or its door is
        /// missing and ignoreMissingStartRoom is false.
        /// </summary>
        public Loc? GoFrom(Loc start, Direction direction, bool ignoreMissingStartRoom = false)
        {
            var endOfRoute = GoThrough(start, direction, ignoreMissingStartRoom);
            if (endOfRoute == null)
                return null;
            return endOfRoute.Value.loc;
        }

        public LocAndFacing? GoThrough(LocAndFacing start, bool ignoreMissingStartRoom = false)
        {
            return GoThrough(start.loc, start.facing, ignoreMissingStartRoom);
        }

        public LocAndFacing? GoThrough(Loc start, Direction direction, bool ignoreMissingStartRoom = false)
        {
            LocAndFacing? final = null;
            // The whole route is walked so that only its last step is returned.
            foreach (var laf in TraceRoute(start, direction, ignoreMissingStartRoom))
                final = laf;
            return final;
        }

        /// <summary>
        /// If there's a room after the last on this route, it will also be included.
        /// </summary>
        public IEnumerable<LocAndFacing> TraceRoute(Loc start, Direction direction, bool ignoreMissingStartRoom = false)
        {
            var startRoom = this[start];
            // Without a start room or a door in this direction the route is empty, unless
            // ignoreMissingStartRoom lets the walk begin anyway.
            if (startRoom == null || startRoom.GetDoor(direction) == null)
            {
                if (!ignoreMissingStartRoom)
                    yield break;
            }

            var next = new LocAndFacing(start, direction);
            next.Step(1);
            var currentRoom = this[next.loc];
            // Each tunnel is entered on the side opposite the current facing, and TunnelExit gives
            // the facing to leave by. The loop stops at an empty location or a non-tunnel room,
            // and that final step is yielded too, so a route can end on a spot with no room.
            while (currentRoom != null && currentRoom.Tile.tunnel != Tunnel.None)
            {
                next.facing = currentRoom.TunnelExit(next.facing.Reverse());
                yield return next;
                next.Step(1);
                currentRoom = this[next.loc];
            }
            yield return next;
        }

        /// <summary>
        /// Returns the LocAndFacing of entry into the first room ahead of end in the
        /// given direction, or null if from is not a valid entrance to end.
        /// </summary>
        public LocAndFacing? EnterFrom(Loc end, Direction from)
        {
            // start is the neighbour of end on the from side; that neighbour must be the room or
            // tunnel leading in.
            var start = end + from;
            var startRoom = this[start];
            if (startRoom == null)
                return null;

            var inDir = from.Reverse();
            // An ordinary room is an entrance only if it has a door on the side facing end.
            if (startRoom.Tile.tunnel == Tunnel.None)
            {
                if (startRoom.GetDoor(inDir) == null)
                    return null;
                return new LocAndFacing(start, inDir);
            }

            // A tunnel is followed backward: its other opening is found through TunnelExit, and
            // the search repeats from the tunnel's location in that direction.
            var outDir = startRoom.TunnelExit(inDir);
            return EnterFrom(start, outDir);
        }

        public bool HasEntranceFrom(Loc end, Direction from)
        {
            return EnterFrom(end, from) != null;
        }

        public bool HasAnyEntrance(Loc end)
        {
            foreach (Direction dir in EnumUtil.GetValues<Direction>())
            {
                if (HasEntranceFrom(end, dir))
                    return true;
            }
            return false;
        }

        public bool DoorIsBuildable(Loc start, Direction direction)
        {
            var target = GoFrom(start, direction);
            // Buildable only when the start room has a door this way and the route ends where no
            // room stands.
            return target != null && this[target.Value] == null;
        }

        public IEnumerable<LocAndFacing> AllBuildableDoors()
        {
            foreach (var pair in rooms)
            {
                var room = pair.Value;
                // Tunnels are never sources of buildable doors.
                if (room.Tile.tunnel != Tunnel.None)
                    continue;

                Loc loc = pair.Key;
                foreach (Direction dir in EnumUtil.GetValues<Direction>())
                {
                    if (DoorIsBuildable(loc, dir))
                        yield return new LocAndFacing(loc, dir);
                }
            }
        }

        public IEnumerable<Loc> AllBuildSites()
        {
            var dests = new List<Loc>();
            foreach (var source in AllBuildableDoors())
            {
                LocAndFacing? res = GoThrough(source);
                if (res != null)
                    dests.Add(res.Value.loc);
            }
            // Distinct drops repeats when several doors lead to the same empty location.
            return dests.Distinct();
        }

        /// <summary>
        /// Marks a room the distance search has not reached.
        /// </summary>
        public const int invalidDistance = -1;

        public bool CalculateDistancesFrom(Loc origin)
        {
            // Returns false and leaves every room unchanged when origin holds no room.
            if (!rooms.ContainsKey(origin))
                return false;

            foreach (Room room in rooms.Values)
            {
                room.distFromPlayer = invalidDistance;
                room.cameFrom = null;
            }

            rooms[origin].distFromPlayer = 0;
            // A LinkedList serves as the queue because the mine cart step must remove entries and
            // push them to the front.
            var queue = new LinkedList<Loc>();
            queue.AddFirst(origin);
            bool minecartDone = false;

            while (queue.Count > 0)
            {
                Loc srcloc = queue.First();
                queue.RemoveFirst();
                IRoom src = rooms[srcloc];
                int dist = src.distFromPlayer + 1;

                // If we are scoring from a mine cart, then we connect all mine cart tiles.
                if (!minecartDone && src.IsMineCart()) {
                    foreach (var pair in rooms) {
                        if (pair.Value.IsMineCart()) {
                            if (pair.Value.distFromPlayer == invalidDistance || pair.Value.distFromPlayer > src.distFromPlayer) {
                                queue.Remove(pair.Key);
                                pair.Value.cameFrom = srcloc;
                                pair.Value.distFromPlayer = src.distFromPlayer;
                                queue.AddFirst(pair.Key);
                            }
                        }
                    }
                    minecartDone = true;
                }
                
                foreach (Direction exitdir in EnumUtil.GetValues<Direction>())
                {
                    Loc? destloc = GoFrom(srcloc, exitdir);
                    if (destloc == null)
                        continue;
                    IRoom dest = this[destloc.Value];
                    // A room is set only on first reach, so breadth-first order gives each room
                    // its smallest step count.
                    if (dest == null || dest.distFromPlayer != invalidDistance)
                        continue;

                    dest.cameFrom = srcloc;
                    dest.distFromPlayer = dist;
                    queue.AddLast(destloc.Value);
                }

                // If we are scoring from a portal room, then every room not yet reached is one step away.
                if (src.IsPortal())
                {
                    foreach (var pair in rooms) {
                        if (pair.Value.distFromPlayer == invalidDistance) {
                            pair.Value.cameFrom = srcloc;
                            pair.Value.distFromPlayer = dist;
                        }
                    }
                }
            }
            return true;
        }

        public IEnumerator<KeyValuePair<Loc, IRoom>> GetEnumerator()
        {
            return rooms.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerable<IRoom> Rooms()
        {
            return rooms.Values;
        }

        IDictionary<Loc, IRoom> rooms;
    }
}
