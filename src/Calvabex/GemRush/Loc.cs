/*
 * Integer grid coordinate with vector arithmetic, value equality and conversion from a compass
 * Direction, where East is +x and North is +y.
 */
using System;
using UnityEngine;

namespace Calvabex.GemRush {
  [Serializable]
  public struct Loc {

    public static Loc Zero { get { return new Loc(0, 0); } }

    public int x, y;

    public Loc(int x, int y) { this.x = x; this.y = y; }
    public Loc(Loc other) { x = other.x; y = other.y; }
    
    /// <summary>
    /// Sums the signed components rather than their absolute values, so (-1,1) has Mag 0.
    /// </summary>
    public int Mag { get { return x + y; } }

    /// <summary>
    /// Converts each compass direction to a unit step; any other Direction value throws.
    /// </summary>
    public static explicit operator Loc(Direction dir) {
      switch (dir) {
        case Direction.East: return new Loc(1, 0);
        case Direction.North: return new Loc(0, 1);
        case Direction.West: return new Loc(-1, 0);
        case Direction.South: return new Loc(0, -1);
        default:
          throw new ArgumentException("Invalid movement direction: " + dir);
      }
    }

    public static Loc operator +(Loc l, Loc r) { return new Loc(l.x + r.x, l.y + r.y); }
    public static Loc operator -(Loc l, Loc r) { return new Loc(l.x - r.x, l.y - r.y); }


    public static bool operator ==(Loc l, Loc r) { return l.x == r.x && l.y == r.y; }
    public static bool operator !=(Loc l, Loc r) { return !(l == r); }
    public override bool Equals(object obj) { return (obj is Loc) && this == (Loc)obj; }
    /// <summary>
    /// Equal locations give equal hashes. Shifting x by 8 keeps (1,0), which hashes to 256, apart
    /// from (0,1), which hashes to 1.
    /// </summary>
    public override int GetHashCode() { return y ^ (x << 8) ; }

    // move and rotate
    public static Loc operator +(Loc start, Direction dir) { return start + (Loc)dir; }
    /// <summary>
    /// Adding a Direction moves one step that way and subtracting steps back, e.g. (2,3) + North is
    /// (2,4).
    /// </summary>
    public static Loc operator -(Loc start, Direction dir) { return start - (Loc)dir; }

    public override string ToString() {
      return String.Format("({0},{1})", x, y);
    }
  }
}
