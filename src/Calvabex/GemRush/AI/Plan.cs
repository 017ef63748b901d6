using System.Collections.Generic;
using System.Linq;


namespace Calvabex.GemRush.AI {

	/// <summary>
	/// A sequence of orders a bot may send, with what it is expected to change: points, cards in
	/// hand and moves left. Where the plan ends up (loc, dir) and which squares it empties or fills
	/// (clearedLoc, blockedLoc) let plans be combined; cardIDsNeeded lists the hand cards the orders
	/// use up.
	/// </summary>
	public class Plan {

		public List<Order> orders = new List<Order>();
		public Loc? loc;
		public Direction? dir;
		public Loc? clearedLoc;
		public Loc? blockedLoc;
		public float rating;
		public float noise;
		public int pointsDelta;
		public float cardsDelta;
		public int movesDelta;
		public List<int> cardIDsNeeded = new List<int>();

		/// <summary>
		/// A copy of the same runtime type with lists of its own, so the copy can be changed while
		/// this plan is reused.
		/// </summary>
		public virtual Plan Clone () {
			var copy = (Plan)MemberwiseClone();
			copy.orders = new List<Order>(orders);
			copy.cardIDsNeeded = new List<int>(cardIDsNeeded);
			return copy;
		}

		/// <summary>
		/// A new plan of this plan's type: this plan's orders then the other's, with the deltas,
		/// ratings and needed cards added together. Where the other plan says where it ends up or
		/// what it clears or blocks, that wins, since it happens later.
		/// </summary>
		public virtual Plan Concat (Plan other) {
			var joined = Clone();
			joined.orders.AddRange(other.orders);
			joined.cardIDsNeeded.AddRange(other.cardIDsNeeded);
			joined.loc = other.loc ?? loc;
			joined.dir = other.dir ?? dir;
			joined.clearedLoc = other.clearedLoc ?? clearedLoc;
			joined.blockedLoc = other.blockedLoc ?? blockedLoc;
			joined.rating += other.rating;
			joined.noise += other.noise;
			joined.pointsDelta += other.pointsDelta;
			joined.cardsDelta += other.cardsDelta;
			joined.movesDelta += other.movesDelta;
			return joined;
		}

		/// <summary>
		/// This plan can come before the other one when they never use the same card.
		/// </summary>
		public virtual bool CanPreceed (Plan other) {
			return ! Overlaps(other);
		}

		public virtual bool Overlaps (Plan other) {
			return cardIDsNeeded.Any(id => other.cardIDsNeeded.Contains(id));
		}
	}


}
