/*
 * Door holds a cost, a point value and the side it faces. Room places a RoomTile at a rotation:
 * its constructor rotates each of the tile's doors into an array indexed by direction, GetDoor
 * reads that array, and TunnelExit maps the side a tunnel is entered on to the side it is left by.
 * BaseRoom adds the distFromPlayer and cameFrom properties that Map's distance search writes, and
 * IRoomExt classifies a room by its tile's ability.
 */
using System;
using System.Collections.Generic;

namespace Calvabex.GemRush
{
    [Serializable]
    public class Door
    {
        public Door (GemGroup cost, int points, Direction direction)
        {
            this.cost = cost;
            this.points = points;
            this.direction = direction;
        }

        public GemGroup cost;
        public int points;
        public Direction direction;
    }

    public abstract class BaseRoom : IRoom
    {
        protected BaseRoom()
        {
        }

        public abstract RoomTile Tile { get; }
        public abstract string Name { get; }
        public abstract IEnumerable<Door> Doors { get; }
        public abstract Door GetDoor(Direction leadingDirection);
        public abstract Direction TunnelExit(Direction entryDirection);

        /// <summary>
        /// Set by the map's distance search; invalidDistance and a null cameFrom mean unreached.
        /// </summary>
        public virtual int distFromPlayer { get; set; }
        public virtual Loc? cameFrom { get; set; }
        public virtual int tileRotation { get; protected set; }
    }

    public static class IRoomExt
    {
        public static bool IsMineCart(this IRoom room)
        {
            // A null ability means the tile has none.
            return room.Tile.ability != null && room.Tile.ability.drawType == SubseqType.MineCart;
        }

        public static bool IsPortal(this IRoom room)
        {
            // A portal needs both the Portal draw type and a Move ability cost.
            return (room.Tile.ability != null
                && room.Tile.ability.drawType == SubseqType.Portal
                && room.Tile.abilityCost == ActionCost.Move);
        }
    }

    public class Room : BaseRoom
    {
        public Room(RoomTile tile, int rotation = 0)
        {
            _tile = tile;
            tileRotation = rotation;
            // One slot per direction; sides without a door stay null, and GetDoor returns that
            // null.
            doors = new Door[Directions.directionCount];
            foreach (var door in tile.doors)
            {
                // The rotation is added to the door's enum value; e.g. a door at value 0 with
                // rotation 1 goes to slot 1.
                int d = (int)door.direction.RotateBy(rotation);
                doors[d] = new Door(door.cost, door.points, (Direction)d);
            }
        }

        public Room(Room toCopy)
        {
            _tile = toCopy.Tile;
            // The tile and the already rotated door array are shared with the source;
            // distFromPlayer and cameFrom are not copied.
            doors = toCopy.doors;
            tileRotation = toCopy.tileRotation;
        }

        public override RoomTile Tile { get { return _tile; } }
        public override string Name { get { return Tile.name; } }
        public override IEnumerable<Door> Doors { get { return doors; } }

        public override Door GetDoor(Direction leadingDirection)
        {
            return doors[(int)leadingDirection];
        }

        public override Direction TunnelExit(Direction entryDirection)
        {
            // Map calls this only for rooms whose tunnel is not None; such a room throws.
            switch (_tile.tunnel)
            {
                case Tunnel.None:
                    throw new Exception("Not a tunnel");
                case Tunnel.Overpass:
                    // An overpass goes straight through, leaving by the side opposite the entry.
                    return entryDirection.Reverse();
                case Tunnel.Turn:
                    {
                        // A turn undoes the tile rotation, applies the fixed pairing North with
                        // West and South with East, then rotates back; e.g. with rotation 0,
                        // entering on North leaves by West.
                        var unrotatedDir = entryDirection.RotateBy(-tileRotation);
                        switch (unrotatedDir)
                        {
                            case Direction.North:
                                unrotatedDir = Direction.West;
                                break;
                            case Direction.West:
                                unrotatedDir = Direction.North;
                                break;
                            case Direction.South:
                                unrotatedDir = Direction.East;
                                break;
                            case Direction.East:
                                unrotatedDir = Direction.South;
                                break;
                            default:
                                throw new NotImplementedException("Unrecognized direction: " + unrotatedDir);
                        }
                        return unrotatedDir.RotateBy(tileRotation);
                    }
                default:
                    throw new NotImplementedException("Unrecognized tunnel type: " + _tile.tunnel);
            }
        }

        RoomTile _tile;
        Door[] doors;
    }
}
