using System;
using System.Collections.Generic;


namespace Calvabex.GemRush.AI {

	/// <summary>
	/// One imagined outcome of a plan's draws: the cards that would join the hand by themselves,
	/// and the cards of which the player could keep up to pickLimit (any number when negative).
	/// </summary>
	public class SampleDraw {

		public List<Card> autoCards = new List<Card>();
		public List<Card> pickableCards = new List<Card>();
		public int pickLimit;

		/// <summary>
		/// The cards this outcome adds to the hand, keeping as many pickable cards as allowed.
		/// </summary>
		public int Count {
			get {
				if ( pickLimit < 0 ) {
					return autoCards.Count + pickableCards.Count;
				}
				return autoCards.Count + Math.Min(pickLimit, pickableCards.Count);
			}
		}

		/// <summary>
		/// Every set of pickable cards the player could keep: as many as allowed, or any number
		/// when there is no limit.
		/// </summary>
		public IEnumerable<IEnumerable<Card>> PossiblePickSets () {
			if ( pickLimit < 0 ) {
				return pickableCards.SubsequencesUpToLength(pickableCards.Count);
			}
			return pickableCards.SubsequencesOfLength(Math.Min(pickLimit, pickableCards.Count));
		}

		/// <summary>
		/// An outcome where every card joins the hand.
		/// </summary>
		public static SampleDraw All (IEnumerable<Card> cards) {
			var sample = new SampleDraw();
			sample.autoCards.AddRange(cards);
			return sample;
		}

		/// <summary>
		/// An outcome where the player keeps amountToKeep of the cards.
		/// </summary>
		public static SampleDraw Pick (IEnumerable<Card> cards, int amountToKeep) {
			var sample = new SampleDraw();
			sample.pickableCards.AddRange(cards);
			sample.pickLimit = amountToKeep;
			return sample;
		}
	}


}
