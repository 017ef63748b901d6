/*
 * Pairs a grid location with a facing so a walker can step forward and turn in place; both fields
 * of this struct are mutable.
 */
using System;

namespace Calvabex.GemRush {
  public struct LocAndFacing {
    public Loc loc;
    public Direction facing;

    public LocAndFacing(Loc loc, Direction facing) {
      this.loc = loc; this.facing = facing;
    }
    public LocAndFacing(int x, int y, Direction facing) {
      this.loc = new Loc(x, y); this.facing = facing;
    }
    public LocAndFacing(LocAndFacing other) {
      loc = other.loc; facing = other.facing;
    }

    /// <summary>
    /// Moves dist cells along the facing, e.g. facing West at (3,0), Step(2) gives (1,0); a
    /// negative dist moves backward. This mutates the struct, so calling it on a copy leaves the
    /// original unchanged.
    /// </summary>
    public void Step(int dist = 1) {
      switch (facing) {
        case Direction.East:
          loc.x += dist; break;
        case Direction.North: 
          loc.y += dist; break;
        case Direction.West:
          loc.x -= dist; break;
        case Direction.South:
          loc.y -= dist; break;
        default:
          throw new ArgumentException("Invalid movement direction: " + facing);
      }
    }

    public void Turn(int rotation) {
      facing = Directions.RotateBy(facing, rotation);
    }

    public static bool operator ==(LocAndFacing l, LocAndFacing r) { return l.loc == r.loc && l.facing == r.facing; }
    public static bool operator !=(LocAndFacing l, LocAndFacing r) { return !(l == r); }
    public override bool Equals(object obj) { return (obj is LocAndFacing) && this == (LocAndFacing)obj; }
    /// <summary>
    /// The facing is shifted 24 bits, above the low bits that small locations fill.
    /// </summary>
    public override int GetHashCode() { return loc.GetHashCode() ^ (((int)facing) << 24); }

    public override string ToString() {
      return String.Format("({0},{1},{2})", loc.x, loc.y, this.facing);
    }
  }
}
