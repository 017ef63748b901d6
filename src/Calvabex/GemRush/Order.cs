using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Calvabex.GemRush
{
    [Serializable]
    public class Order
    {
        public OrderType type;
        /// <summary>
        /// Positions depend on type: ChooseLocation holds x then y, Build a direction, NewGame the
        /// mode, target, flags and then one entry per colour.
        /// </summary>
        public int[] args;

        // Only used by JsonUtility.
        public Order() { }

        public Order(OrderType type, params int[] args)
        {
            this.type = type;
            // A null params array becomes an empty one, so the Length checks in ==, GetHashCode
            // and ToString find an array.
            this.args = args ?? new int[0];
        }

        public Order(OrderType type, IEnumerable<int> args)
        {
            this.type = type;
            this.args = args == null ? new int[0] : args.ToArray();
        }

        /// <summary>
        /// Expects at least two args, x then y, as ToLoc writes them.
        /// </summary>
        public Loc GetArgsAsLoc() { return new Loc(args[0], args[1]); }
        public Direction GetArgsAsDir() { return (Direction)args[0]; }

        /// <summary>
        /// True only for the six types listed.
        /// </summary>
        public bool RequiresAuthority()
        {
            switch (type)
            {
                case OrderType.DrawCard:
                case OrderType.DrawTile:
                case OrderType.DrawSkill:
                case OrderType.NewGame:
                case OrderType.ChangePlayerStatus:
                case OrderType.SetPlayerSkill:
                    return true;
                default:
                    return false;
            }
        }

        public static Order ToLoc(Loc loc)
        {
            return new Order(OrderType.ChooseLocation, loc.x, loc.y);
        }
        public static Order BuildInDir(Direction dir) { return new Order(OrderType.Build, (int)dir); }
        /// <summary>
        /// Shared instances with empty args; == compares by value, so a separately built UseRoom
        /// order still matches.
        /// </summary>
        public static readonly Order UseRoom = new Order(OrderType.UseRoom);
        public static readonly Order DefaultAction = new Order(OrderType.DefaultAction);
        public static Order RotateTile(int rotation)
        {
            return new Order(OrderType.ChooseRotation, rotation);
        }

        public static Order ChooseCards(IEnumerable<Card> cards)
        {
            // The args are the card ids in the order the cards are enumerated.
            return new Order(OrderType.ChooseCards, cards.Select(c => c.id));
        }

        public static Order SetPlayerSkill(int playerNum, Skill skill)
        {
            return new Order(OrderType.SetPlayerSkill, playerNum, (int)skill);
        }

        /// <summary>
        /// Layout: args[0] mode, args[1] target, args[2] flags, then the colours; e.g. three
        /// colours give six args. playerColors is enumerated twice, once to count and once to copy.
        /// </summary>
        public static Order NewGame(GameMode mode, int target, IEnumerable<Gem> playerColors, int flags = 0)
        {
            int numPlayers = playerColors.Count();
            var order = new Order(OrderType.NewGame);
            order.args = new int[numPlayers + 3];
            order.args[0] = (int)mode;
            order.args[1] = target;
            order.args[2] = flags;
            int index = 3;
            foreach (var color in playerColors)
            {
                order.args[index] = (int)color;
                ++index;
            }
            return order;
        }

        public static Order NewGame(GameMode mode, IEnumerable<Gem> playerColors, int flags = 0)
        {
            // The default target is 20 for up to four colours and 15 for more.
            int target = playerColors.Count() <= 4 ? 20 : 15;
            return NewGame(mode, target, playerColors, flags);
        }

        public override string ToString()
        {
            switch (type)
            {
                case OrderType.Build:
                    // A Build order shows its argument as a Direction name; other types list raw
                    // ints, e.g. "ChooseLocation (2, 5)".
                    return string.Format("Build ({0})", GetArgsAsDir());
                default:
                    StringBuilder sb = new StringBuilder(type.ToString());
                    if (args != null && args.Length > 0)
                    {
                        sb.Append (" (");
                        sb.Append (args[0]);
                        for (int i = 1; i < args.Length; ++i)
                        {
                            sb.Append(", ");
                            sb.Append(args[i]);
                        }
                        sb.Append(")");
                    }
                    return sb.ToString();
            }
        }

        public static bool operator == (Order l, Order r)
        {
            // Reference checks come first so that null operands are settled before any field is
            // read; two nulls compare equal.
            if (object.ReferenceEquals(l, r))
                return true;
            if (object.ReferenceEquals(l, null))
                return false;
            if (object.ReferenceEquals(r, null))
                return false;
            if (l.type != r.type)
                return false;
            // Args are compared element by element, so orders built separately with the same type
            // and values are equal.
            if (l.args.Length != r.args.Length)
                return false;
            for (int arg = 0; arg < l.args.Length; ++arg)
            {
                if (l.args[arg] != r.args[arg])
                    return false;
            }
            return true;
        }

        public static bool operator != (Order l, Order r)
        {
            return !(l == r);
        }

        public override bool Equals(object obj)
        {
            // Defers to the operator, so Equals and == always agree.
            return obj is Order && this == (Order)obj;
        }
        
        public override int GetHashCode()
        {
            // Starts from the type, XORs in a flag bit that differs for each arg count up to four,
            // so equal values of different lengths differ, then spreads each arg with its own
            // shift.
            int hash = (int)type;
            switch (args.Length)
            {
                case 0:
                    // unchecked is needed because 0x80000000 is out of int range as a constant.
                    hash ^= unchecked((int)0x80000000);
                    break;
                case 1:
                    hash ^= (0x20000000);
                    hash ^= args[0] << 10;
                    break;
                case 2:
                    hash ^= (0x40000000);
                    hash ^= args[0] << 9;
                    hash ^= args[1] << 18;
                    break;
                case 3:
                    hash ^= (0x10000000);
                    hash ^= args[0] << 7;
                    hash ^= args[1] << 14;
                    hash ^= args[2] << 21;
                    break;
                case 4:
                    hash ^= (0x08000000);
                    hash ^= args[0] << 4;
                    hash ^= args[1] << 10;
                    hash ^= args[2] << 16;
                    hash ^= args[3] << 22;
                    break;
                default:
                    int shift = 0;
                    for (int i = 0; i < args.Length; ++i)
                    {
                        // Beyond four args the shift cycles modulo 27; for five args the shifts
                        // are 8, 16, 24, 5 and 13.
                        shift = (shift + 8) % 27;
                        hash ^= args[i] << shift;
                    }
                    break;
            }
            return hash;
        }
    }
}
