using System;
using System.Collections.Generic;
using System.Linq;


namespace Calvabex.GemRush.AI {

	/// <summary>
	/// A plan that also carries sample outcomes of the cards it draws; each sample stands for one
	/// way all of the plan's draws could turn out.
	/// </summary>
	public class PlanWithDraws : Plan {

		public List<SampleDraw> sampleDraws = new List<SampleDraw>();

		/// <summary>
		/// The cards the plan is expected to add to the hand by drawing, averaged over the samples.
		/// </summary>
		public float AverageDrawCount {
			get {
				if ( sampleDraws.Count == 0 ) {
					return 0f;
				}
				return (float)sampleDraws.Sum(sample => sample.Count)/sampleDraws.Count;
			}
		}

		public override Plan Clone () {
			var copy = (PlanWithDraws)base.Clone();
			copy.sampleDraws = new List<SampleDraw>(sampleDraws);
			return copy;
		}

		/// <summary>
		/// When both plans draw, the k-th sample of the result joins the k-th samples of both (the
		/// shorter list starting over), so every sample still stands for all the draws.
		/// </summary>
		public override Plan Concat (Plan other) {
			var joined = (PlanWithDraws)base.Concat(other);
			var otherDraws = other as PlanWithDraws;
			if ( otherDraws == null || otherDraws.sampleDraws.Count == 0 ) {
				return joined;
			}
			if ( sampleDraws.Count == 0 ) {
				joined.sampleDraws = new List<SampleDraw>(otherDraws.sampleDraws);
				return joined;
			}
			joined.sampleDraws = new List<SampleDraw>();
			var count = Math.Max(sampleDraws.Count, otherDraws.sampleDraws.Count);
			for ( var k=0; k < count; k++ ) {
				var first = sampleDraws[k % sampleDraws.Count];
				var second = otherDraws.sampleDraws[k % otherDraws.sampleDraws.Count];
				var both = new SampleDraw();
				both.autoCards.AddRange(first.autoCards);
				both.autoCards.AddRange(second.autoCards);
				both.pickableCards.AddRange(first.pickableCards);
				both.pickableCards.AddRange(second.pickableCards);
				if ( first.pickLimit < 0 || second.pickLimit < 0 ) {
					both.pickLimit = -1;
				} else {
					both.pickLimit = first.pickLimit + second.pickLimit;
				}
				joined.sampleDraws.Add(both);
			}
			return joined;
		}
	}


}
