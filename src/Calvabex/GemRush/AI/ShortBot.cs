/*
 * Chooses the orders a computer player should issue in a gem, card and room-building board game.
 * BeginThink is the entry point. In the Discard and Move phases with no subsequence pending, it
 * builds candidate plans by crossing discard choices with move, build and room-action options,
 * scores each with RateNormalPlan, and keeps the highest. In every other phase or subsequence it
 * hands off to one Decide method, which mostly picks at random or by a small heuristic. All
 * choices share the injected random source and currentNoise, which UpdateNoise must set before any
 * plan or rotation is rated. PreferredMoves then exposes the winning plan's orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Calvabex.GemRush.AI {

	/// <summary>
	/// Plans are created with new PlanType() throughout, so the plan type needs a parameterless
	/// constructor. The public fields switch individual rating terms on or off and can be set
	/// before BeginThink.
	/// </summary>
	public class ShortBot<PlanType> : IBot where PlanType : Plan, new () {

		/// <summary>
		/// Stands for the card a Harmonization transformation would produce when payments are
		/// enumerated. Its negative id lets BuildOptionsForLocAndFacing find it in card-id lists
		/// and swap in the real card that was transformed.
		/// </summary>
		protected static readonly Card dummyCardHarmonization = new Card(new[] {
			Gem.Echoglass, Gem.Echoglass
		}, -1);
		/// <summary>
		/// Purification counterpart of the card above, with one Diamond gem. Its distinct id -2
		/// lets it be told apart from the Harmonization card.
		/// </summary>
		protected static readonly Card dummyCardPurification = new Card(new[] {
			Gem.Diamond
		}, -2);


		/// <summary>
		/// Upper bound of the uniform noise added to ratings. UpdateNoise copies it into
		/// currentNoise, and RatingNoise reads it directly only when noiseLayers is outside 0 to 4.
		/// </summary>
		public float noiseLevel = 50f;
		public bool verbose = false;
		/// <summary>
		/// Noise bound in force for the current decision. UpdateNoise rewrites it before rating and
		/// clamps it to 1..3000 when banding is active.
		/// </summary>
		protected float currentNoise;
		/// <summary>
		/// Scales how far currentNoise moves with the gap between this game's average points per
		/// turn and targetPointsPerTurn. At 0.001 or below, banding is ignored.
		/// </summary>
		public float banding = 0;
		public float targetPointsPerTurn; // Only used if banding is > 0
		/// <summary>
		/// Number of nested uniform draws in RatingNoise. Each layer draws below the previous
		/// result, so more layers push noise toward zero.
		/// </summary>
		public int noiseLayers = 2;
		public bool usePatience = true;
		public bool countCards = true;
		/// <summary>
		/// Subtracted in RateNormalPlan from plans that end in a room action or default action,
		/// which those plans mark with movesDelta -1000.
		/// </summary>
		public float actionPenalty = 100;
		/// <summary>
		/// These three flags turn on, in RateNormalPlan, the bonus for unspent moves, the value of
		/// cards above the hand limit, and counting cards a plan spends (negative cardsDelta)
		/// against the hand.
		/// </summary>
		public bool considerSpareMove = true;
		public bool considerSpareCards = true;
		public bool considerCardsSpent = true;
		/// <summary>
		/// The rotateFor flags enable separate score terms in PickRotation: a flat door bonus, hand
		/// fit, door type and skill interactions.
		/// </summary>
		public bool rotateForDoors = true;
		public bool rotateForDoorType = true;
		public bool rotateForHand = true;
		public bool rotateForSkills = true;
		public bool rotateForBurn = false;
		public bool rotateForDiscard = false;
		/// <summary>
		/// Chooses between GetMovePlansAdvanced, which follows refills, mine carts, portals and
		/// swaps, and GetMovePlansSimple, which uses map distances only.
		/// </summary>
		public bool useAdvancedPathing = true;
		/// <summary>
		/// When true, move plans may relocate a Mystic Elevator room. BuildOptions also then allows
		/// building onto an existing Mystic Elevator site.
		/// </summary>
		public bool useMysticElevator = false;

		protected IRand rand;
		/// <summary>
		/// Number of simulated draws EstimateKeepCount averages over.
		/// </summary>
		protected int drawTrials;

		/// <summary>
		/// Share of the deck one card represents; each gem occurrence in the deck adds this to
		/// gemFrequency.
		/// </summary>
		protected float freqIncr;
		/// <summary>
		/// Indexed by (int)Gem. Each entry ends as the average number of that gem per deck card.
		/// For example, a gem appearing on 10 cards of a 100-card deck gets 0.1.
		/// </summary>
		protected float[] gemFrequency;

		/// <summary>
		/// Reset at the start of every BeginThink. It may stay null if no plan or fallback was
		/// found, in which case PreferredMoves is empty.
		/// </summary>
		protected PlanType bestPlanSoFar;

		public ShortBot (IRand rand, int drawTrials = 20) {
			this.rand = rand;
			this.drawTrials = drawTrials;

			// Sized by Gems.AllCount so every gem value cast to int has a slot.
			gemFrequency = new float[Gems.AllCount];
			freqIncr = 1f/Cards.deck.Count;
			foreach (var card in Cards.deck) {
				foreach (var gem in card.gems) {
					gemFrequency[(int)gem] += freqIncr;
				}
			}
		}

		/// <summary>
		/// Creates a plan holding just the given orders, with every delta left at the plan type's
		/// defaults.
		/// </summary>
		protected virtual PlanType NewPlan (params Order[] orders) {
			var plan = new PlanType();
			plan.orders.AddRange(orders);
			return plan;
		}

		/// <summary>
		/// Yields the concatenation of every start plan that start.CanPreceed accepts with every
		/// end plan. The outer loop runs over ends, so results come out grouped by end plan. An
		/// empty starts or ends sequence yields nothing, which is why GetDiscardPlans always
		/// supplies at least one plan.
		/// </summary>
		protected virtual IEnumerable<PlanType> LegalCombos
			(IEnumerable<PlanType> starts, IEnumerable<PlanType> ends) {

			foreach (var end in ends) {
				foreach (var start in starts) {
					if (start.CanPreceed(end)) {
						yield return (PlanType)start.Concat(end);
					}
				}
			}
		}

		// PREFERENCES:
		// move -> move card -> build -> action

		#region IBot implementation

		public virtual int ThinkID { get; protected set; }
		/// <summary>
		/// Set true at the start of BeginThink and false before whenFinished runs. Thinking is
		/// synchronous, so callers only see it true from inside the call.
		/// </summary>
		public virtual bool Thinking { get; protected set; }

		/// <summary>
		/// Returns the best plan's live order list, not a copy, or an empty sequence when no plan
		/// was chosen.
		/// </summary>
		public virtual IEnumerable<Order> PreferredMoves {
			get {
				if ( bestPlanSoFar != null ) {
					return bestPlanSoFar.orders;
				}
				return Enumerable.Empty<Order>();
			}
		}

		/// <summary>
		/// Computes the best plan synchronously, then invokes whenFinished once with this bot.
		/// thinkID is only stored, so a caller can match a callback to the request that started it.
		/// </summary>
		public virtual void BeginThink (GameState gs, int thinkID, Action<IBot> whenFinished = null) {
			ThinkID = thinkID;
			Thinking = true;
			// Cleared first so a plan from an earlier state can never be offered for this one.
			bestPlanSoFar = null;

			// Normal phases get the full search. SpecialState returns true for any pending
			// subsequence and for every phase other than Discard and Move.
			if ( ! SpecialState(gs) ) {
				// Must run before any rating, because RateNormalPlan gets its noise from
				// RatingNoise, which reads currentNoise.
				UpdateNoise(gs);
				var patience = CalcPatience(gs);
				// Hook for subclasses to prepare per-decision data; it does nothing here.
				BeforeRatingPlans(gs, gs.CurrentPlayer, patience);

				// Options arrive lazily from iterators and are rated one at a time. The strict
				// comparison keeps the earliest plan on ties.
				foreach ( var plan in GetNormalOptions(gs) ) {
					RateNormalPlan(plan, gs, patience);
					if ( bestPlanSoFar == null || plan.rating > bestPlanSoFar.rating ) {
						bestPlanSoFar = plan;
					}
				}
			} else {

				// With no subsequence pending, the choice depends on the turn phase alone. Phases
				// not listed leave bestPlanSoFar null for the fallback below.
				if ( gs.subseq == null ) {
					switch ( gs.Phase ) {
					case TurnPhase.Start:
						bestPlanSoFar = DecidePrestidigitation(gs);
						break;
					case TurnPhase.Burn:
						bestPlanSoFar = DecideBurn(gs);
						break;
					// In the Build phase outside a subsequence this bot always issues Cancel.
					case TurnPhase.Build:
						bestPlanSoFar = new PlanType();
						bestPlanSoFar.orders.Add(new Order(OrderType.Cancel));
						break;
					}
				} else {
					switch ( gs.subseqPhase ) {
					case SubseqPhase.Discard:
						bestPlanSoFar = DecideDiscardForAbility(gs);
						break;
					// Confirming a draw is a ChooseCard order with no card arguments.
					case SubseqPhase.ConfirmDraw:
						bestPlanSoFar = new PlanType();
						bestPlanSoFar.orders.Add(new Order(OrderType.ChooseCard));
						break;
					case SubseqPhase.Choose:
						// A Choose step inside a room-building subsequence is the rotation of the
						// new room, not a card pick.
						if ( gs.subseq.drawType == SubseqType.BuildRoom ) {
							bestPlanSoFar = DecideRotation(gs);
						} else {
							bestPlanSoFar = DecideCardsToKeep(gs);
						}
						break;
					case SubseqPhase.Name:
						bestPlanSoFar = DecideNames(gs);
						break;
					case SubseqPhase.Swap:
						bestPlanSoFar = DecideSwap(gs);
						break;
					case SubseqPhase.Warp:
						bestPlanSoFar = DecideWarp(gs);
						break;
					}
				}

				// Fallback logic in case we didn't find anything
				if ( bestPlanSoFar == null ) {
					// Used when no Decide method produced a plan, or one returned null (DecideSwap
					// and PickRotation can). The plan is only adopted if the game state reports
					// Cancel as legal; otherwise PreferredMoves stays empty.
					var cancelOrder = new Order(OrderType.Cancel);
					if ( gs.CanDoOrder(cancelOrder) == OrderLegality.Legal ) {
						bestPlanSoFar = new PlanType();
						bestPlanSoFar.orders.Add(cancelOrder);
					}
				}
			}

			// Cleared before the callback so the callback sees a finished bot.
			Thinking = false;
			if ( verbose ) {
				UnityEngine.Debug.Log("Bot plan: " + string.Join("; ", PreferredMoves));
			}
			if ( whenFinished != null ) {
				whenFinished(this);
			}
		}

		/// <summary>
		/// Answers a room ability's discard request. AnyAmount and All are answered directly. Every
		/// other type sets a filter and one random matching card is chosen, or Cancel is issued
		/// when none matches.
		/// </summary>
		protected virtual PlanType DecideDiscardForAbility (GameState gs) {
			Func<Card,bool> criteria = null;
			switch ( gs.subseq.discard ) {
			case DiscardType.AnyAmount:
				// Each hand card is included independently whenever RandFloat() exceeds 0.5, so
				// the chosen set can be empty or the whole hand.
				var keepCards = new List<Card>();
				foreach ( var card in gs.CurrentPlayer.hand ) {
					// Give each card a 50% chance to be kept
					if ( rand.RandFloat() > 0.5f ) {
						keepCards.Add(card);
					}
				}
				return NewPlan(new Order(OrderType.ChooseCard, keepCards.Select(c => c.id)));
			case DiscardType.All:
				return NewPlan(new Order(OrderType.ChooseCard, gs.CurrentPlayer.hand.Select(c => c.id)));
			case DiscardType.One:
				criteria = (c) => true;
				break;
			case DiscardType.FireRuby:
			case DiscardType.Obsidian:
			case DiscardType.Permafrost:
			case DiscardType.Electrum:
			case DiscardType.Soulstone:
			case DiscardType.RawHope:
			case DiscardType.StarTear:
			case DiscardType.Diamond:
			case DiscardType.Echoglass:
			case DiscardType.Warpstone:
			case DiscardType.Orichalcum:
				// The cast reads the discard type's numeric value as a Gem, so these discard
				// members must share values with the matching Gem members.
				criteria = (c) => c.gems.Contains((Gem)gs.subseq.discard);
				break;
			case DiscardType.OrichalcumOrDiamond:
				criteria = (c) => c.gems.Contains(Gem.Diamond) || c.gems.Contains(Gem.Orichalcum);
				break;
			case DiscardType.None:
				// A Discard subsequence with type None is treated as an inconsistent state and
				// throws rather than guessing.
				throw new Exception("In subsequence phase Discard with a discard type of None");
			default:
				throw new NotImplementedException("Unrecognized discard type: " + gs.subseq.discard);
			}

			// SelectRandom with a count of 1 gives at most one card; FirstOrDefault returns null
			// when the filter matched nothing.
			var discard = gs.CurrentPlayer.hand
				.Where(criteria)
				.SelectRandom(rand, 1)
				.FirstOrDefault();
			if ( discard == null ) {
				var plan = new PlanType();
				plan.orders.Add(new Order(OrderType.Cancel));
				return plan;
			} else {
				var plan = new PlanType();
				plan.orders.Add(new Order(OrderType.ChooseCard, discard.id));
				return plan;
			}
		}

		/// <summary>
		/// Tries the heuristic rotation first. If that gives null, it takes one random legal
		/// rotation; if none is legal the plan is empty.
		/// </summary>
		protected virtual PlanType DecideRotation (GameState gs) {
			var plan = PickRotation(gs);
			if ( plan != null ) {
				return plan;
			}

			plan = new PlanType();
			var randomRotation = PossibleRotationOrders(gs).SelectRandom(rand, 1);
			plan.orders.AddRange(randomRotation);
			return plan;
		}

		/// <summary>
		/// Absent is the default value, so freshly allocated presence arrays mean "nobody has this
		/// skill".
		/// </summary>
		protected enum SkillPresence {
			Absent, Own, Ally, Enemy
		}

		/// <summary>
		/// Rates each door of the room being placed, then scores every legal rotation as the sum of
		/// ratings of doors that land on a side where the map reports no entrance at the build
		/// site. Noise is added and the highest rotation wins. Returns null when no tile was found,
		/// the build site is off the map, or no rotation is legal.
		/// </summary>
		protected virtual PlanType PickRotation (GameState gs) {
			// The first found tile is taken as the room being built.
			var buildingFrom = gs.tilesFound.FirstOrDefault();
			if ( buildingFrom == null ) {
				return null;
			}
			// The site is one step from the tentative move location in the build direction;
			// GoThrough returns null when there is no such site.
			var buildSite = gs.map.GoThrough(gs.tentativeMove, gs.buildDirection);
			if ( buildSite == null ) {
				return null;
			}
			var siteLoc = buildSite.Value.loc;

			SkillPresence[] skillPresence = null;
			Gem[] skillColorGems = null;
			if ( rotateForSkills ) {
				// Indexed by (int)Skill, so the skill enum must have fewer than 22 members. The
				// current player always marks its own skill as Own, even after another player set
				// it. Other players only fill slots still Absent, so the first such player's color
				// gem is recorded.
				skillPresence = new SkillPresence[22];
				skillColorGems = new Gem[22];
				// In Crisis mode other players count as allies; in every other mode as enemies.
				var othersPresence = gs.mode != GameMode.Crisis? SkillPresence.Enemy: SkillPresence.Ally;
				foreach ( var player in gs.players) {
					if (player == gs.CurrentPlayer) {
						skillPresence[(int)player.skill] = SkillPresence.Own;
						skillColorGems[(int)player.skill] = player.colorGem;
					} else if (skillPresence[(int)player.skill] == SkillPresence.Absent) {
						skillPresence[(int)player.skill] = othersPresence;
						skillColorGems[(int)player.skill] = player.colorGem;
					}
				}
			}
			// Rotation choices skip the normal BeginThink path, so noise and patience are
			// refreshed here.
			UpdateNoise(gs);
			var patience = CalcPatience(gs);

			var doorRatings = new List<float>(buildingFrom.doors.Count);
			for ( var i=0; i < buildingFrom.doors.Count; i++ ) {
				var door = buildingFrom.doors[i];
				float rating = 0f;
				int numGems = door.cost.Count;
				if ( rotateForDoors ) {
					rating += 50;
				}
				// Doors with an empty cost get only the flat rotateForDoors bonus; every other
				// term needs at least one gem in the cost.
				if ( numGems > 0 ) {
					if ( rotateForHand ) {
						// In Crisis mode each other player's hand adds 30% of its fit value, since
						// a door they can pay for still helps the shared goal.
						rating += RateDoorForHand(door, gs.CurrentPlayer, gs, numGems, patience);
						if ( gs.mode == GameMode.Crisis ) {
							foreach ( var p in gs.players ) {
								if ( p == gs.CurrentPlayer ) { continue; }
								rating += 0.3f*RateDoorForHand(door, p, gs, numGems, patience);
							}
						}
					}
					if ( rotateForDoorType ) {
						var doorTypeEval = 0f;
						// Only 1-point doors are adjusted: -20 with a 2-gem cost, +20 otherwise.
						// Rush scales this by 0.7, so a 1-point 3-gem door gives +14 there.
						switch ( door.points ) {
						case 1:
							if ( numGems == 2 ) {
								doorTypeEval += -20f;
							} else {
								doorTypeEval += 20f;
							}
							break;
						}

						if ( gs.mode == GameMode.Rush ) {
							doorTypeEval *= 0.7f;
						}

						rating += doorTypeEval;
					}

					if (rotateForSkills) {
						// flex is cost.UniqueTypes and nonflex is the rest of the gem count. The
						// Improvisation table rewards high flex, and the Harmonization table
						// rewards nonflex of 2 or 3 and penalises 0.
						var flex = door.cost.UniqueTypes;
						var nonflex = numGems - flex;
						switch (skillPresence[(int)Skill.Improvisation]) {
							case SkillPresence.Own:
								switch (flex) {
									case 6:
										rating += 30;
									break;
									case 5:
										rating += 25;
									break;
									case 4:
										rating += 20;
									break;
									case 3:
										rating += 10;
									break;
								} 
							break;
							case SkillPresence.Ally:
								switch (flex) {
									case 6:
										rating += 15;
									break;
									case 5:
										rating += 10;
									break;
									case 4:
										rating += 5;
									break;
								} 
							break;
							case SkillPresence.Enemy:
								switch (flex) {
									case 6:
										rating -= 10;
									break;
									case 5:
										rating -= 7;
									break;
									case 4:
										rating -= 3;
									break;
								} 
							break;
						}
						switch (skillPresence[(int)Skill.Harmonization]) {
						case SkillPresence.Own:
							switch (nonflex) {
								case 3:
									rating += 50;
								break;
								case 2:
									rating += 30;
								break;
								case 0:
									rating -= 15;
								break;
							} 
						break;
						case SkillPresence.Ally:
							switch (nonflex) {
								case 3:
									rating += 35;
								break;
								case 2:
									rating += 20;
								break;
								case 0:
									rating -= 5;
								break;
							} 
						break;
						case SkillPresence.Enemy:
							switch (nonflex) {
								case 3:
									rating += -30;
								break;
								case 2:
									rating += -15;
								break;
								case 0:
									rating += 5;
								break;
							} 
						break;
						}
						// Matches PaymentOptions, which grants Ostentation 2 extra points on doors
						// worth 4 or more.
						switch (skillPresence[(int)Skill.Ostentation]) {
						case SkillPresence.Own:
							if (door.points >= 4)
								rating += 20;
						break;
						case SkillPresence.Ally:
							if (door.points >= 4)
								rating += 5;
						break;
						case SkillPresence.Enemy:
							if (door.points >= 4)
								rating -= 10;
						break;
						}
						// Pairs with PaymentOptions treating a 1-point door as fully paid under
						// Excavation, so 1-point doors weigh heavily here.
						switch (skillPresence[(int)Skill.Excavation]) {
						case SkillPresence.Own:
							if (door.points == 1)
								rating += 20*4;
						break;
						case SkillPresence.Ally:
							if (door.points == 1)
								rating += 10*4;
						break;
						case SkillPresence.Enemy:
							if (door.points == 1)
								rating -= 10*3;
						break;
						}
						switch (skillPresence[(int)Skill.Purification]) {
						case SkillPresence.Own:
							if (door.cost[Gem.Diamond] > 0)
								rating += 20;
						break;
						case SkillPresence.Ally:
							if (door.cost[Gem.Diamond] > 0)
								rating += 5;
						break;
						case SkillPresence.Enemy:
							if (door.cost[Gem.Diamond] > 0)
								rating -= 10;
						break;
						}
						// Evocation, Duplication, Permeation and Specialization look up the cost
						// of the skill holder's color gem recorded above. Evocation adds 20 per
						// such gem for its owner: two of them in the cost add 40.
						switch (skillPresence[(int)Skill.Evocation]) {
						case SkillPresence.Own:
							rating += 20 * door.cost[skillColorGems[(int)Skill.Evocation]];
						break;
						case SkillPresence.Ally:
							rating += 15 * door.cost[skillColorGems[(int)Skill.Evocation]];
						break;
						case SkillPresence.Enemy:
							rating -= 10 * door.cost[skillColorGems[(int)Skill.Evocation]];
						break;
						}
						// Duplication adds a flat amount when the color gem appears in the cost at
						// all, plus an amount per gem. For the owner, two color gems give 15 + 20
						// = 35.
						switch (skillPresence[(int)Skill.Duplication]) {
						case SkillPresence.Own:
							if (door.cost[skillColorGems[(int)Skill.Duplication]] > 0)
								rating += 15;
							rating += 10 * door.cost[skillColorGems[(int)Skill.Duplication]];
						break;
						case SkillPresence.Ally:
							if (door.cost[skillColorGems[(int)Skill.Duplication]] > 0)
								rating += 5;
							rating += 2 * door.cost[skillColorGems[(int)Skill.Duplication]];
						break;
						case SkillPresence.Enemy:
							if (door.cost[skillColorGems[(int)Skill.Duplication]] > 0)
								rating -= 10;
							rating -= 3 * door.cost[skillColorGems[(int)Skill.Duplication]];
						break;
						}
						switch (skillPresence[(int)Skill.Permeation]) {
						case SkillPresence.Own:
							if (door.cost[skillColorGems[(int)Skill.Permeation]] > 0)
								rating += 20;
						break;
						case SkillPresence.Ally:
							if (door.cost[skillColorGems[(int)Skill.Permeation]] > 0)
								rating += 5;
						break;
						case SkillPresence.Enemy:
							if (door.cost[skillColorGems[(int)Skill.Permeation]] > 0)
								rating -= 10;
						break;
						}
						switch (skillPresence[(int)Skill.Specialization]) {
						case SkillPresence.Own:
							rating -= 12 * door.cost[skillColorGems[(int)Skill.Specialization]];
						break;
						case SkillPresence.Ally:
							rating -= 8 * door.cost[skillColorGems[(int)Skill.Specialization]];
						break;
						case SkillPresence.Enemy:
							rating += 5 * door.cost[skillColorGems[(int)Skill.Specialization]];
						break;
						}
						// Linear in points above 2: an owner gets +20 for a 4-point door and -10
						// for a 1-point door.
						switch (skillPresence[(int)Skill.Oblation]) {
						case SkillPresence.Own:
							rating += 10 * (door.points-2);
						break;
						case SkillPresence.Ally:
							rating += 2 * (door.points-2);
						break;
						case SkillPresence.Enemy:
							rating -= 2 * (door.points-2);
						break;
						}
						// Linear in points below 4: an owner gets +20 for a 2-point door and -10
						// for a 5-point door.
						switch (skillPresence[(int)Skill.Decoration]) {
						case SkillPresence.Own:
							rating -= 10 * (door.points-4);
						break;
						case SkillPresence.Ally:
							rating -= 2 * (door.points-4);
						break;
						case SkillPresence.Enemy:
							rating += 2 * (door.points-4);
						break;
						}
					}
				}

				// doorRatings[j] lines up with buildingFrom.doors[j], which the rotation loop
				// below depends on.
				doorRatings.Add(rating);
			}

			// A side counts only when the map reports no entrance into the site from that
			// direction.
			var openSides = new bool[Directions.directionCount];
			for ( var i=0; i < Directions.directionCount; i++ ) {
				openSides[i] = !gs.map.HasEntranceFrom(siteLoc, (Direction)i);
			}

			var combinedRatings = new float[Directions.directionCount];
			var orders = new Order[Directions.directionCount];
			for ( var i=0; i < Directions.directionCount; i++ ) {
				orders[i] = new Order(OrderType.ChooseRotation, i);
				if ( gs.CanDoOrder(orders[i]) == OrderLegality.Legal ) {
					combinedRatings[i] = 0;
					for ( var j=0; j < buildingFrom.doors.Count; j++ ) {
						var door = buildingFrom.doors[j];
						// Rotating by i turns each door's direction by i steps. With four
						// directions, a door at direction 3 under rotation 2 lands on direction 1.
						var newDir = ((int)door.direction + i) % Directions.directionCount;
						if ( openSides[newDir] ) {
							combinedRatings[i] += doorRatings[j];
						}
					}
				} else {
					// Illegal rotations get float.MinValue. Adding noise leaves them below the
					// -99999 start, so they are never picked. If every rotation is illegal,
					// bestDir stays -1 and null is returned.
					combinedRatings[i] = float.MinValue;
				}
			}

			var bestDir = -1;
			var bestRating = -99999f;
			for ( var i=0; i < Directions.directionCount; i++ ) {
				combinedRatings[i] += RatingNoise();
				if ( combinedRatings[i] > bestRating ) {
					bestRating = combinedRatings[i];
					bestDir = i;
				}
			}
			if ( bestDir == -1 ) {
				return null;
			}
			var plan = new PlanType();
			plan.orders.Add(orders[bestDir]);
			return plan;
		}

		/// <summary>
		/// Estimates how much a door is worth to a player given their hand. Gems are counted from
		/// the cards allowed for the cost, interpreted for the current player. Only doors missing
		/// between zero and two gems, and fewer gems than the whole cost, score; each missing gem
		/// cuts the weight and charges extra cards. Example, patience 1, 2-point door, two cards,
		/// nothing missing, moves left: 200 - 140 = 60. With no moves left: 0.9 * 60 = 54. With one
		/// gem missing instead: 0.3 * (200 - 210) = -3.
		/// </summary>
		protected virtual float RateDoorForHand (Door door, Player player, GameState gs, int gemsInCost, float patience) {
			var availableCards = door.cost.AllowedCards(player.hand, gs, gs.CurrentPlayer, true);
			var gemsFromHand = new GemGroup(availableCards, gs, gs.CurrentPlayer);
			GemGroup gemsLeftOver;
			var gemsMissing = gemsFromHand.TryPayFor(door.cost, gs.CurrentPlayer, true, out gemsLeftOver);
			if ( gemsMissing < gemsInCost && gemsMissing < 3 ) {
				// Leftover Orichalcum is counted as an extra point each, as PaymentOptions also
				// does.
				var points = door.points + gemsLeftOver[Gem.Orichalcum];
				var cardsRequired = availableCards.Count();
				switch ( gemsMissing ) {
				case 0:
					// Have cards now
					if ( gs.movesRemaining > 0 ) {
						return 100*points - patience*70*cardsRequired;
					} else {
						return patience*0.9f * (100*points - patience*70*cardsRequired);
					}
				case 1:
					return patience*0.3f * (100*points - patience*70*(1+cardsRequired));
				case 2:
					return patience*0.1f * (100*points - patience*70*(1.5f+cardsRequired));
				}
			}
			return 0f;
		}

		/// <summary>
		/// Yields only the rotation orders the game state currently accepts, in direction order.
		/// </summary>
		protected virtual IEnumerable<Order> PossibleRotationOrders (GameState gs) {
			for ( var i=0; i < Directions.directionCount; i++ ) {
				var order = new Order(OrderType.ChooseRotation, i);
				if ( gs.CanDoOrder(order) == OrderLegality.Legal ) {
					yield return order;
				}
			}
		}

		/// <summary>
		/// Picks selectAmount random cards from the found cards. When a criteria function exists
		/// and the draw is not DigChoose, only cards failing that criteria are eligible.
		/// </summary>
		protected virtual PlanType DecideCardsToKeep (GameState gs) {
			IEnumerable<Card> cardsToKeep;
			if ( gs.subseq.criteria == null || gs.subseq.drawType == SubseqType.DigChoose ) {
				cardsToKeep = gs.gemFound;
			} else {
				cardsToKeep = gs.gemFound.Where(card => ! gs.subseq.criteria(card, gs));
			}
			
			var discards = cardsToKeep.SelectRandom(rand, gs.subseq.selectAmount);
			return NewPlan(new Order(OrderType.ChooseCard, discards.Select(c => c.id)));
		}

		/// <summary>
		/// For ChooseName draws, tries every gem group of the required size and scores it by how
		/// many found cards share a gem with it, plus a random tie-breaker. Any other draw type, or
		/// no group at all, falls back to random names.
		/// </summary>
		protected virtual PlanType DecideNames (GameState gs) {
			var subseq = gs.subseq;
			if ( subseq.drawType == SubseqType.ChooseName ) {
				IEnumerable<Gem> bestNameGroup = null;
				var bestNameScore = -9999f;
				foreach ( var nameGroup in Gems.All.SubsequencesOfLength(subseq.gemsToName) ) {
					float groupScore = gs.gemFound.Count(card => card.gems.HasOverlap(nameGroup));
					groupScore += rand.RandFloat();
					if ( groupScore > bestNameScore ) {
						bestNameScore = groupScore;
						bestNameGroup = nameGroup;
					}
				}

				if ( bestNameGroup != null ) {
					// Gems are sent as their integer values in the NameGems order.
					return NewPlan(new Order(OrderType.NameGems, bestNameGroup.Cast<int>()));
				}
			}

			var names = Gems.All.SelectRandom(rand, gs.subseq.gemsToName);
			return NewPlan(new Order(OrderType.NameGems, names.Cast<int>()));
		}

		/// <summary>
		/// Picks a random player standing somewhere other than the current player. With none, it
		/// cancels when legal, or returns null so BeginThink's fallback runs.
		/// </summary>
		protected virtual PlanType DecideSwap (GameState gs) {
			var otherPlayers = gs.players.Where(player => player.Loc != gs.CurrentPlayer.Loc);
			var toSwap = otherPlayers.SelectRandom(rand, 1).FirstOrDefault();

			if ( toSwap != null ) {
				return NewPlan(new Order(OrderType.ChoosePlayer, toSwap.playerNum));
			} else {
				var cancel = new Order(OrderType.Cancel);
				if ( gs.CanDoOrder(cancel) == OrderLegality.Legal ) {
					return NewPlan(cancel);
				}
			}

			return null;
		}

		/// <summary>
		/// Warps to a random room with no tunnel; loc is set so later code knows where the plan
		/// ends.
		/// </summary>
		protected virtual PlanType DecideWarp (GameState gs) {
			var map = gs.map;
			var destinationKVPs = map.Where(pair => pair.Value != null && pair.Value.Tile.tunnel == Tunnel.None);
			var destination = destinationKVPs.SelectRandom(rand, 1).FirstOrDefault();

			var plan = new PlanType();
			plan.orders.Add(Order.ToLoc(destination.Key));
			plan.loc = destination.Key;
			return plan;
		}

		/// <summary>
		/// Confirms only when cards can be drawn and the hand is not empty; otherwise it cancels.
		/// </summary>
		protected virtual PlanType DecidePrestidigitation (GameState gs) {
			if ( gs.DrawableCardCount > 0 && gs.CurrentPlayer.hand.Count > 0 ) {
				return NewPlan(new Order(OrderType.Confirm));
			} else {
				return NewPlan(new Order(OrderType.Cancel));
			}
		}

		/// <summary>
		/// The number to discard is the burn quota minus the cards still drawable. A negative
		/// result means nothing needs burning. Zero or a count the hand can cover is taken from the
		/// own hand at random, for example one random card when the quota exceeds drawable cards by
		/// one. A larger count is drawn from all players' hands.
		/// </summary>
		protected virtual PlanType DecideBurn (GameState gs) {
			var discardRequired = GameState.burnsPerTurn - gs.DrawableCardCount;
			if ( discardRequired < 0) {
				// Can burn nothing
				return NewPlan(new Order(OrderType.ChooseCard));
			} else if ( discardRequired <= gs.CurrentPlayer.hand.Count ) {
				// Can discard from own hand
				var toDisc = gs.CurrentPlayer.hand.SelectRandom(rand, discardRequired);
				return NewPlan(new Order(OrderType.ChooseCard, toDisc.Select(c => c.id).ToArray()));
			} else {
				var toDisc = AllPlayerCards(gs).SelectRandom(rand, discardRequired);
				return NewPlan(new Order(OrderType.ChooseCard, toDisc.Select(c => c.id).ToArray()));
			}
		}

		/// <summary>
		/// Hands are walked in player order; the sequence is lazy and reflects hands at enumeration
		/// time.
		/// </summary>
		protected virtual IEnumerable<Card> AllPlayerCards (GameState gs) {
			foreach ( var player in gs.players ) {
				foreach ( var card in player.hand ) {
					yield return card;
				}
			}
		}

		/// <summary>
		/// True for any pending subsequence and for every turn phase except Discard and Move, which
		/// BeginThink handles with full plan search.
		/// </summary>
		protected virtual bool SpecialState (GameState gs) {
			if ( gs.subseq != null ) {
				return true;
			}
			switch ( gs.Phase ) {
			case TurnPhase.Discard:
			case TurnPhase.Move:
				return false;
			default:
				return true;
			}
		}

		#endregion

		/// <summary>
		/// Returns a 0..1 factor that scales how much future value (cards kept, door fit) is worth
		/// when the game may end soon. Rush mode looks at how close other players could come to the
		/// target score, counting each card they can hold as a possible point. Crisis mode looks at
		/// the turns remaining.
		/// </summary>
		protected virtual float CalcPatience (GameState gs) {
			if ( ! usePatience ) {
				return 1f;
			}
			switch ( gs.mode ) {
			case GameMode.Rush:
				var maxAheadScore = 0f;
				var maxBehindScore = 0f;
				// Players before the current one in turn order; if one of them already meets the
				// target, future value is worth nothing.
				for ( var i=0; i < gs.currentPlayerNum; i++ ) {
					var player = gs.players[i];
					if ( player.score >= gs.targetScore ) {
						return 0f;
					}
					var maxScore = player.score + Math.Min(player.hand.Count, player.CurrentHandLimit);
					maxAheadScore = Math.Max(maxAheadScore, maxScore);
				}
				for ( var i=gs.currentPlayerNum + 1; i < gs.players.Count; i++ ) {
					var player = gs.players[i];
					var maxScore = player.score + Math.Min(player.hand.Count, player.CurrentHandLimit);
					maxBehindScore = Math.Max(maxBehindScore, maxScore);
				}

				// Example: target 10, a later player with score 7 and two usable cards gives 9.
				// That is not 10 or more but is at least 8, so patience is 0.5.
				if ( maxBehindScore >= gs.targetScore ) {
					return 0.3f;
				}
				if ( maxBehindScore >= gs.targetScore - 2 ) {
					return 0.5f;
				}
				if ( maxAheadScore >= gs.targetScore ) {
					return 0.7f;
				}
				return 1f;
			case GameMode.Crisis:
				// Integer division: at turn 20 with 4 players, (25-20)/4 is 1, giving 0.7. At turn
				// 22 it is 0, giving 0.
				var turnsLeft = (25 - gs.turnNum)/gs.players.Count;
				if ( turnsLeft < 1 ) {
					return 0f;
				}
				if ( turnsLeft < 2 ) {
					return 0.7f;
				}
				return 1f;
			default:
				return 1f;
			}
		}

		/// <summary>
		/// Called once per normal decision after patience is known and before any plan is rated.
		/// </summary>
		protected virtual void BeforeRatingPlans (GameState gs, Player player, float patience) {}

		/// <summary>
		/// Sets plan.rating from noise, points gained, spare moves and the value of the resulting
		/// hand. Deltas are relative to the current state. Plans ending in an action carry
		/// movesDelta near -1000, which the movesMetric &lt; -100 test uses to recognise them.
		/// </summary>
		protected virtual void RateNormalPlan (PlanType plan, GameState gs, float patience) {
			plan.rating = RatingNoise();
			// The noise part is kept separately on the plan.
			plan.noise = plan.rating;
			// A plan that gains no points, cards or moves is pushed down by 100.
			if ( plan.pointsDelta <= 0 && plan.cardsDelta <= 0 && plan.movesDelta <= 0 ) {
				plan.rating -= 100;
			}
			plan.rating += 100 * plan.pointsDelta;
			if ( plan.pointsDelta > 0 ) {
				plan.rating += 10;
				// In Rush mode a plan reaching the target score outweighs any ordinary rating.
				if ( gs.mode == GameMode.Rush && plan.pointsDelta + gs.CurrentPlayer.score >= gs.targetScore ) {
					plan.rating += 1000;
				}
			}
			var cardMetric = (float)gs.CurrentPlayer.hand.Count;
			// Without considerCardsSpent, a negative cardsDelta is ignored, so paying cards for a
			// door does not reduce the hand value.
			if ( plan.cardsDelta > 0 || considerCardsSpent ) {
				cardMetric += plan.cardsDelta;
			}
			if ( gs.CurrentPlayer.HasSkill(Skill.Contemplation) && cardMetric > gs.CurrentPlayer.cardsAtTurnStart ) {
				// Contemplation adds at most one extra card's worth when the hand would exceed its
				// size at turn start.
				cardMetric += Math.Min(1f, cardMetric - gs.CurrentPlayer.cardsAtTurnStart);
			}
			var movesMetric = gs.movesRemaining + plan.movesDelta;
			if ( movesMetric > 0 && considerSpareMove ) {
				plan.rating += 20*movesMetric;
			}
			// Action plans pay actionPenalty, and a default action a further 10. With Conjuration
			// the hand is valued as if it held at least three cards.
			if ( movesMetric < -100 ) {
				plan.rating -= actionPenalty;
				if ( plan.orders[plan.orders.Count-1].type == OrderType.DefaultAction ) {
					plan.rating -= 10;
				}
				if ( gs.CurrentPlayer.HasSkill(Skill.Conjuration) ) {
					cardMetric = Math.Max(cardMetric, 3);
				}
			}
			// The first value is cards up to the max hand size and the second is cards above it.
			// For example, 8 cards with a max of 6 give 6 and 2. The
			// first six are worth 60*6+5*36=540.
			var cardsUpToHandLimit = Math.Min( cardMetric, gs.CurrentPlayer.MaxHandSize );
			// Extra cards are worth 25 each, with 7 per card removed beyond the 2nd, 4th and 6th
			// extra. Five extra cards give 125 - 21 - 7 = 97.
			var cardsOverHandLimit = cardMetric - cardsUpToHandLimit;
			var cardRating = 60*cardsUpToHandLimit + 5*cardsUpToHandLimit*cardsUpToHandLimit;
			if ( cardsOverHandLimit > 0 && considerSpareCards ) {
				cardRating += 25 * cardsOverHandLimit;
				if ( cardsOverHandLimit > 2 ) {
					cardsOverHandLimit -= 2;
					cardRating -= 7 * cardsOverHandLimit;
					if ( cardsOverHandLimit > 2 ) {
						cardsOverHandLimit -= 2;
						cardRating -= 7 * cardsOverHandLimit;
						if ( cardsOverHandLimit > 2 ) {
							cardsOverHandLimit -= 2;
							cardRating -= 7 * cardsOverHandLimit;
						}
					}
				}
			}
			// Patience scales only the hand value, so near the end of a game points dominate.
			plan.rating += patience * cardRating;
		}

		/// <summary>
		/// Sets currentNoise from noiseLevel. With banding active and at least one turn taken,
		/// noise rises when the game's average points per turn beat the target. Example: noiseLevel
		/// 50, banding 10, score 12 over 4 turns against a target of 2 gives 50 + 10 * (3 - 2) =
		/// 60.
		/// </summary>
		protected virtual void UpdateNoise (GameState gs) {
			currentNoise = noiseLevel;
			if ( gs.CurrentPlayer.turnsTaken > 0 && banding > 0.001f ) {
				var avgPointsPerTurnThisGame = (float)gs.scoreAtTurnStart/gs.CurrentPlayer.turnsTaken;
				currentNoise += banding*(avgPointsPerTurnThisGame - targetPointsPerTurn);
				currentNoise = Math.Max(1f, Math.Min(currentNoise, 3000f));
			}
		}

		/// <summary>
		/// Draws noise in [0, currentNoise] through noiseLayers nested uniform draws. Two layers
		/// with currentNoise 50 first draw a bound such as 30, then a value below it. Layer counts
		/// outside 0 to 4 use the loop below, which starts from noiseLevel rather than
		/// currentNoise. A negative count returns noiseLevel itself.
		/// </summary>
		protected virtual float RatingNoise () {
			switch ( noiseLayers ) {
			case 0:
				return 0f;
			case 1:
				return rand.RandFloat(0, currentNoise);
			case 2:
				return rand.RandFloat(0, rand.RandFloat(0, currentNoise));
			case 3:
				return rand.RandFloat(0, rand.RandFloat(0, rand.RandFloat(0, currentNoise)));
			case 4:
				return rand.RandFloat(0, rand.RandFloat(0, rand.RandFloat(0, rand.RandFloat(0, currentNoise))));
			}
			var noise = noiseLevel;
			for ( int i=0; i < noiseLayers; i++ ) {
				noise = rand.RandFloat(0, noise);
			}
			return noise;
		}

		/// <summary>
		/// Produces every normal-phase candidate. Discard choices are crossed with move-then-build
		/// plans, and then with room-action plans.
		/// </summary>
		protected virtual IEnumerable<PlanType> GetNormalOptions (GameState gs) {
			// The options don't simply iterate though each possibility because that would create way too many combinations for discard+move.

			// Find optional things which can influence other areas
			var discardPlans = GetDiscardPlans(gs).ToList();

			// Find optional things and group them by location
			var movePlans = GetMovePlans(gs).ToList();
			var movePlansByLoc = new Dictionary<Loc,List<PlanType>>();
			foreach ( var mp in movePlans ) {
				List<PlanType> plansForThisLoc;
				// Move plans always carry a loc, so Value is safe here; several routes to one room
				// share a list.
				if ( movePlansByLoc.TryGetValue(mp.loc.Value, out plansForThisLoc) ) {
					plansForThisLoc.Add(mp);
				} else {
					plansForThisLoc = new List<PlanType>(mp.Yield());
					movePlansByLoc.Add(mp.loc.Value, plansForThisLoc);
				}
			}
			// BuildOptions is keyed by location and facing, so the LocAndFacing overload below is
			// the one called.
			var buildPlansByLocAndFacing = BuildOptions(gs);

			var moveBuildPlans = CombineMoveAndBuildPlans(movePlansByLoc, buildPlansByLocAndFacing, gs.movesRemaining, gs);

			foreach ( var p in LegalCombos(discardPlans, moveBuildPlans) ) {
				yield return p;
			}

			var actionPlans = ActionOptions(gs, movePlans);
			foreach ( var p in LegalCombos(discardPlans, actionPlans) ) {
				yield return p;
			}
		}

		/// <summary>
		/// For each room and facing with build options, pairs the move plans that end in that room
		/// with each build plan. Pairs are dropped when the move blocks the build site, or when the
		/// site is occupied and the move did not clear it. A warp-funded build reachable only by
		/// moving keeps only the build's move cost. Every other pair must fit within maxMove once
		/// the move and build costs are added.
		/// </summary>
		protected virtual IEnumerable<PlanType> CombineMoveAndBuildPlans
			(IDictionary<Loc,List<PlanType>> movePlansByLoc, IDictionary<LocAndFacing,IEnumerable<PlanType>> buildPlansByLocAndFacing,
			int maxMove, GameState gs) {

			foreach ( var buildPair in buildPlansByLocAndFacing ) {
				var buildSite = gs.map.GoFrom(buildPair.Key.loc, buildPair.Key.facing).Value;

				List<PlanType> movesForLoc;
				if ( movePlansByLoc.TryGetValue(buildPair.Key.loc, out movesForLoc) ) {

					var buildsForLoc = buildPair.Value;
					foreach ( var buildPlan in buildsForLoc ) {

						foreach ( var movePlan in movesForLoc ) {
							if ( movePlan.blockedLoc == buildSite ) {
								continue;
							}
							if ( gs.map[buildSite] != null && movePlan.clearedLoc != buildSite ) {
								continue;
							}

							// buildPlan.rating holds leftover Warpstone from PaymentOptions. At
							// least one means the build carries its own movement, so travelling
							// there is not charged.
							if ( movePlan.movesDelta < 0 && buildPlan.rating >= 1f && buildPlan.movesDelta + maxMove >= 0 ) {
								// If we can build w/o moving then only show that
								if ( movePlan.blockedLoc == null ) {
									// Apply a simplification to the way we describe the warp
									if ( movePlan.orders.Count > 1 ) {
										var simplifiedMovePlan = new PlanType();
										// A multi-step route is replaced by one direct ToLoc order
										// to the destination.
										simplifiedMovePlan.orders = new List<Order>(Order.ToLoc(movePlan.loc.Value).Yield());
										yield return (PlanType)simplifiedMovePlan.Concat(buildPlan);
									} else {
										var warpPlan = (PlanType)movePlan.Concat(buildPlan);
										warpPlan.movesDelta = buildPlan.movesDelta;
										yield return warpPlan;
									}
									continue;
								}
							}

							if ( movePlan.movesDelta + buildPlan.movesDelta + maxMove >= 0 ) {
								yield return (PlanType)movePlan.Concat(buildPlan);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Same pairing as the overload above, for build plans keyed only by room; the build site
		/// comes from each build plan's loc and dir.
		/// </summary>
		protected virtual IEnumerable<PlanType> CombineMoveAndBuildPlans
			(IDictionary<Loc,List<PlanType>> movePlansByLoc, IDictionary<Loc,IEnumerable<PlanType>> buildPlansByLoc,
			int maxMove, GameState gs) {

			foreach ( var buildPair in buildPlansByLoc ) {
				List<PlanType> movesForLoc;
				if ( movePlansByLoc.TryGetValue(buildPair.Key, out movesForLoc) ) {

					var buildsForLoc = buildPair.Value;
					foreach ( var buildPlan in buildsForLoc ) {
						var buildSite = gs.map.GoFrom(buildPlan.loc.Value, buildPlan.dir.Value).Value;

						foreach ( var movePlan in movesForLoc ) {
							if ( movePlan.blockedLoc == buildSite ) {
								continue;
							}
							if ( gs.map[buildSite] != null && movePlan.clearedLoc != buildSite ) {
								continue;
							}

							if ( movePlan.movesDelta < 0 && buildPlan.rating >= 1f && buildPlan.movesDelta + maxMove >= 0 ) {
								// If we can build w/o moving then only show that
								if ( movePlan.blockedLoc == null ) {
									// Apply a simplification to the way we describe the warp
									if ( movePlan.orders.Count > 1 ) {
										var simplifiedMovePlan = new PlanType();
										simplifiedMovePlan.orders = new List<Order>(Order.ToLoc(movePlan.loc.Value).Yield());
										yield return (PlanType)simplifiedMovePlan.Concat(buildPlan);
									} else {
										var warpPlan = (PlanType)movePlan.Concat(buildPlan);
										warpPlan.movesDelta = buildPlan.movesDelta;
										yield return warpPlan;
									}
									continue;
								}
							}

							if ( movePlan.movesDelta + buildPlan.movesDelta + maxMove >= 0 ) {
								yield return (PlanType)movePlan.Concat(buildPlan);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Outside the Discard phase a single empty plan is yielded so LegalCombos still pairs
		/// every other option with something. In the Discard phase, every subset of exactly the
		/// excess size becomes a plan; eight cards against a limit of six gives all 28 pairs.
		/// </summary>
		protected virtual IEnumerable<PlanType> GetDiscardPlans (GameState gs) {
			if ( gs.Phase != TurnPhase.Discard ) {
				yield return new PlanType();
				yield break;
			}

			var cardLimit = gs.CurrentPlayer.CurrentHandLimit;
			var numToDiscard = gs.CurrentPlayer.hand.Count - cardLimit;
			if ( numToDiscard <= 0 ) {
				// Without excess cards, the phase is answered with an empty ChooseCard order.
				yield return NewPlan(new Order(OrderType.ChooseCard));
				yield break;
			}

			foreach ( var discardGroup in gs.CurrentPlayer.hand.SubsequencesOfLength(numToDiscard) ) {
				var plan = new PlanType();
				plan.cardIDsNeeded.AddRange(discardGroup.Select(c => c.id));
				plan.orders.Add(new Order(OrderType.ChooseCard, plan.cardIDsNeeded));
				plan.cardsDelta = -numToDiscard;
				yield return plan;
			}
		}

		protected virtual IEnumerable<PlanType> GetMovePlans (GameState gs) {
			if ( useAdvancedPathing ) {
				return GetMovePlansAdvanced(gs);
			} else {
				return GetMovePlansSimple(gs);
			}
		}

		/// <summary>
		/// One plan per tunnel-free room, charged its map distance. Unreachable rooms get
		/// int.MinValue so their move totals stay negative and they count as needing a warp.
		/// </summary>
		protected virtual IEnumerable<PlanType> GetMovePlansSimple (GameState gs) {
			foreach ( var kvp in gs.map ) {
				if ( kvp.Value == null ) {
					continue;
				}
				if ( kvp.Value.Tile.tunnel == Tunnel.None ) {
					// Basic move tiles are possibilities
					var plan = new PlanType();
					plan.orders.Add(Order.ToLoc(kvp.Key));
					plan.loc = kvp.Key;
					var dist = kvp.Value.distFromPlayer;
					if ( dist >= 0 ) {
						plan.movesDelta = -dist;
					} else {
						plan.movesDelta = int.MinValue;
					}
					yield return plan;
				}
			}
		}

		/// <summary>
		/// movesLeft is the best move count found on arrival. ordersBeforeHere holds the orders
		/// that precede the final ToLoc; entries can share one list until a path copies and extends
		/// it.
		/// </summary>
		protected class PathData {
			public int movesLeft;
			public List<Order> ordersBeforeHere;
		}

		/// <summary>
		/// Turns the paths found by FindAdvancedPaths into move plans, each ending in a ToLoc. A
		/// reachable refill room that raises moves above the arrival count gets a UseRoom order.
		/// With useMysticElevator, a reachable elevator room also yields plans that move the
		/// elevator to a build site and walk on from it. The plain move plan is always yielded as
		/// well.
		/// </summary>
		protected virtual IEnumerable<PlanType> GetMovePlansAdvanced (GameState gs) {
			var startLoc = gs.CurrentPlayer.Loc;
			var startingMove = gs.movesRemaining;
			var pathsToHere = FindAdvancedPaths(gs, startLoc, startingMove);

			// Convert this list of paths into plans
			foreach ( var pair in pathsToHere ) {
				var movePlan = new PlanType();
				movePlan.orders.AddRange(pair.Value.ordersBeforeHere);
				movePlan.orders.Add(Order.ToLoc(pair.Key));
				movePlan.loc = pair.Key;
				movePlan.movesDelta = pair.Value.movesLeft - startingMove;
				var ability = gs.map[pair.Key].Tile.ability;
				if ( ability != null ) {
					if ( ability.drawType == SubseqType.RefillMovement && pair.Value.movesLeft >= 0 && ability.drawAmount > pair.Value.movesLeft ) {
						movePlan.orders.Add(Order.UseRoom);
						movePlan.movesDelta = ability.drawAmount - startingMove;
					} else if ( useMysticElevator && ability.drawType == SubseqType.MysticElevator && pair.Value.movesLeft >= 1 ) {
						// The elevator's current spot is emptied in a copy so its old position is
						// not counted as a connection.
						var noElevatorMap = new Map(gs.map);
						noElevatorMap[pair.Key] = null;
						var possibleRotations = new List<int>() { 0, 1, 2, 3 };
						foreach ( var dest in noElevatorMap.AllBuildSites() ) {
							possibleRotations.Shuffle(rand);
							// Rotations are tried in shuffled order, and only the first rotation
							// that connects to the destination is used.
							foreach ( var rotation in possibleRotations ) {

								var elevator = new Room(gs.map[pair.Key].Tile, rotation);
								var foundConnectingDoor = false;
								foreach ( var d in EnumUtil.GetValues<Direction>() ) {
									if ( elevator.GetDoor(d) != null && noElevatorMap.HasEntranceFrom(dest, d) ) {
										foundConnectingDoor = true;
										break;
									}
								}
								if ( ! foundConnectingDoor ) {
									continue;
								}

								var eleMap = new Map(noElevatorMap);
								eleMap[dest] = elevator;
								// Distances are recomputed from the new elevator spot. A room
								// qualifies when it is farther than zero and within the moves left
								// on arrival.
								eleMap.CalculateDistancesFrom(dest);
								foreach ( var elePair in eleMap ) {
									if ( elePair.Value != null && elePair.Value.Tile.tunnel == Tunnel.None && elePair.Value.distFromPlayer > 0 &&
										elePair.Value.distFromPlayer <= pair.Value.movesLeft ) {

										var elePlan = (PlanType)movePlan.Clone();
										elePlan.orders.Add(Order.UseRoom);
										elePlan.orders.Add(Order.ToLoc(dest));
										elePlan.orders.Add(new Order(OrderType.ChooseRotation, rotation));
										elePlan.orders.Add(Order.ToLoc(elePair.Key));
										elePlan.movesDelta -= elePair.Value.distFromPlayer;
										elePlan.loc = elePair.Key;
										// Marks the old elevator spot as freed and the new one as
										// occupied, which CombineMoveAndBuildPlans checks against
										// build sites.
										elePlan.clearedLoc = pair.Key;
										elePlan.blockedLoc = dest;
										yield return elePlan;
									}
								}

								break;
							}
						}
					}
				}
				yield return movePlan;
			}
		}

		/// <summary>
		/// Finds, for each tunnel-free room, the most moves that can remain on arrival, and the
		/// orders needed before the final step. Values start from plain map distances, with -99999
		/// for unreachable rooms. A worklist then improves them through refill rooms, mine carts,
		/// portals, swaps and steps to neighbours. A room is queued again only after a strict
		/// improvement, which makes the search finish.
		/// </summary>
		protected virtual Dictionary<Loc,PathData> FindAdvancedPaths (GameState gs, Loc startLoc, int startingMove) {
			var pathsToHere = new Dictionary<Loc,PathData>();
			var remainingToCheckForCarts = new HashSet<Loc>();

			var noOrders = new List<Order>();
			foreach ( var kvp in gs.map ) {
				if ( kvp.Value == null ) {
					continue;
				}

				if ( kvp.Value.Tile.tunnel == Tunnel.None ) {
					// Basic move tiles are possibilities for the same reason as in the simple version
					var pd = new PathData();
					if ( kvp.Value.distFromPlayer >= 0 ) {
						pd.movesLeft = startingMove - kvp.Value.distFromPlayer;
					} else {
						pd.movesLeft = -99999;
					}
					pd.ordersBeforeHere = noOrders;
					pathsToHere[kvp.Key] = pd;

					if ( kvp.Value.Tile.ability != null ) {
						switch ( kvp.Value.Tile.ability.drawType ) {
						case SubseqType.SwapPlaces:
						case SubseqType.MysticElevator:
						case SubseqType.RefillMovement:
							// Rooms with these abilities are seeded only if reachable with enough
							// moves left to pay a Move-cost ability.
							if ( pd.movesLeft >= ((kvp.Value.Tile.abilityCost == ActionCost.Move) ? 1 : 0) ) {
								remainingToCheckForCarts.Add(kvp.Key);
							}
							break;
						}
					}
				}
			}

			while ( remainingToCheckForCarts.Count > 0 ) {
				// HashSet order is unspecified, so the order rooms are processed in is not fixed.
				var checking = remainingToCheckForCarts.First();
				remainingToCheckForCarts.Remove(checking);

				var movesLeftHere = pathsToHere[checking].movesLeft;
				var abilityHere = gs.map[checking].Tile.ability;
				var ordersHere = pathsToHere[checking].ordersBeforeHere;
				if ( abilityHere != null ) {
					switch ( abilityHere.drawType ) {
					case SubseqType.RefillMovement: {
						// A refill only helps when it raises the count; the order list is copied
						// before appending, so other paths sharing it are unaffected.
						if ( movesLeftHere < abilityHere.drawAmount ) {
							movesLeftHere = abilityHere.drawAmount;
							ordersHere = new List<Order>(ordersHere);
							ordersHere.Add(Order.ToLoc(checking));
							ordersHere.Add(Order.UseRoom);
						}
					} break;
					case SubseqType.MineCart: {
						foreach ( var pair in gs.map ) {
							// Every mine cart reachable with fewer moves inherits this room's
							// count at no cost.
							if ( pair.Value.IsMineCart() && pathsToHere[pair.Key].movesLeft < movesLeftHere ) {
								pathsToHere[pair.Key].movesLeft = movesLeftHere;
								pathsToHere[pair.Key].ordersBeforeHere = ordersHere;
								remainingToCheckForCarts.Add(pair.Key);
							}
						}
					} break;
					case SubseqType.Portal: {
						if ( gs.map[checking].Tile.abilityCost == ActionCost.Move ) {
							foreach ( var pair in gs.map ) {
								PathData pd;
								// A Move-cost portal reaches any known room for one move. Only
								// refill rooms reached this way are queued again, and adjacency is
								// skipped for the portal room.
								if ( pathsToHere.TryGetValue(pair.Key, out pd) && pd.movesLeft < movesLeftHere - 1) {
									pd.movesLeft = movesLeftHere - 1;
									pd.ordersBeforeHere = ordersHere;
									// Check for minecarts after we jump
									if ( pair.Value.Tile.ability != null && pair.Value.Tile.ability.drawType == SubseqType.RefillMovement ) {
										remainingToCheckForCarts.Add(pair.Key);
									}
								}
							}
							continue; // Skip all the normal checking stuff
						}
					} break;
					}
				}

				// Stepping to a neighbour costs one move; the decremented value is also what a
				// swap below passes on.
				movesLeftHere--;
				foreach ( Direction d in EnumUtil.GetValues<Direction>() ) {
					var adjacent = gs.map.GoFrom(checking, d);
					if ( adjacent != null ) {
						PathData adjPd;
						if ( pathsToHere.TryGetValue(adjacent.Value, out adjPd) && adjPd.movesLeft < movesLeftHere ) {
							adjPd.movesLeft = movesLeftHere;
							adjPd.ordersBeforeHere = ordersHere;
							// Only check for carts again if the cart count is lower
							if ( movesLeftHere > 0 ) {
								remainingToCheckForCarts.Add(adjacent.Value);
							} else if ( movesLeftHere >= 0) {
								var adjAbility = gs.map[adjacent.Value].Tile.ability;
								if ( adjAbility != null && adjAbility.drawType == SubseqType.RefillMovement ) {
									remainingToCheckForCarts.Add(adjacent.Value);
								}
							}
						}
					}
				}
				if ( abilityHere != null ) {
					switch ( abilityHere.drawType ) {
					// Swapping puts the current player on another player's location with the moves
					// left after the step, and records the orders to get there.
					case SubseqType.SwapPlaces: {
						foreach ( var player in gs.players ) {
							if ( player == gs.CurrentPlayer ) {
								continue;
							}
							var otherLoc = player.Loc;
							if ( pathsToHere[otherLoc].movesLeft < movesLeftHere ) {
								pathsToHere[otherLoc].movesLeft = movesLeftHere;
								pathsToHere[otherLoc].ordersBeforeHere = new List<Order>(ordersHere);
								pathsToHere[otherLoc].ordersBeforeHere.Add(Order.ToLoc(checking));
								pathsToHere[otherLoc].ordersBeforeHere.Add(Order.UseRoom);
								pathsToHere[otherLoc].ordersBeforeHere.Add(new Order(OrderType.ChoosePlayer, player.playerNum));
								if ( movesLeftHere > 0 ) {
									remainingToCheckForCarts.Add(otherLoc);
								} else if ( movesLeftHere >= 0) {
									var otherAbility = gs.map[otherLoc].Tile.ability;
									if ( otherAbility != null && otherAbility.drawType == SubseqType.RefillMovement ) {
										remainingToCheckForCarts.Add(otherLoc);
									}
								}
							}
						}
					} break;
					}
				}
			}

			return pathsToHere;
		}

		/// <summary>
		/// Prefixes each combination of up to maxUsableCards - 1 real cards with the skill card.
		/// The empty combination is included, so the skill card alone is one option.
		/// </summary>
		protected virtual IEnumerable<IEnumerable<Card>> DummyCombos (Card dummyCard, IEnumerable<Card> regularCards,
			int maxUsableCards) {

			foreach ( var combo in regularCards.SubsequencesUpToLength(maxUsableCards - 1) ) {
				yield return dummyCard.Yield().Concat(combo);
			}
		}

		// The returned object is indexed first by display location and second by direction from that location.
		protected virtual IDictionary<LocAndFacing,IEnumerable<PlanType>> BuildOptions (GameState gs) {
			// Returns build plans keyed by a room location and the facing of the door to build
			// through. Payment combos are every subset of the hand up to the usable count; a hand
			// of five with a limit of four gives subsets of zero to four cards. An unspent
			// Harmonization or Purification skill adds combos that include the skill card, plus
			// one transform plan per card that could be transformed.
			var usableCards = gs.CurrentPlayer.hand;
			var maxUsableCards = Math.Min(gs.CurrentPlayer.CurrentHandLimit, gs.CurrentPlayer.hand.Count);
			var cardCombos = usableCards.SubsequencesUpToLength(maxUsableCards).ToList();

// NOTE that multiple Door Searches in a row distorts things in a way that we don't simulate here. The second Door Search will have
// the modified criteria of not being a white card or a card of the previous Door Search color.
			Card dummyCard = null;
			var dummyTransmogrifies = new List<PlanType>();
			IEnumerable<IEnumerable<Card>> dummyCardCombos = Enumerable.Empty<IEnumerable<Card>>();

			if ( ! gs.CurrentPlayer.skillExhausted ) {
				if ( gs.CurrentPlayer.HasSkill(Skill.Harmonization) || gs.CurrentPlayer.HasSkill(Skill.Purification) ) {
					if ( gs.CurrentPlayer.HasSkill(Skill.Harmonization) ) {
						dummyCard = dummyCardHarmonization;
					} else {
						dummyCard = dummyCardPurification;
					}
					// Note that all combos of regular cards only have effectively x-1 regular cards, where x is the actual amount.
					dummyCardCombos = DummyCombos(dummyCard, usableCards, maxUsableCards).ToList();
					
					foreach ( var regular in usableCards ) {
						// Under Purification, cards that already contain Diamond are not offered
						// for transformation.
						if ( ReferenceEquals(dummyCard,dummyCardPurification) && regular.gems.Contains(Gem.Diamond) ) {
							continue;
						}
						var plan = new PlanType();
						plan.orders.Add(new Order(OrderType.UseSkill, regular.id));
						plan.cardIDsNeeded.Add(regular.id);
						dummyTransmogrifies.Add(plan);
					}
				}
			}

			var doors = new Dictionary<LocAndFacing,IEnumerable<PlanType>>();
			foreach ( var kvp in gs.map ) {
				if ( kvp.Value.Tile.tunnel != Tunnel.None ) {
					continue;
				}
				foreach ( Direction direction in EnumUtil.GetValues<Direction>() ) {
					LocAndFacing lf;
					lf.loc = kvp.Key;
					lf.facing = direction;

					// Passing !useMysticElevator as onlyBuildable lets builds replace an existing
					// Mystic Elevator only when elevator handling is enabled.
					var options = BuildOptionsForLocAndFacing(lf.loc, lf.facing, gs, cardCombos, maxUsableCards,
						! useMysticElevator, true, dummyCard, dummyTransmogrifies, dummyCardCombos);
					// The stored options are a lazy iterator; each enumeration recomputes payments
					// and creates new plan objects.
					if ( options.Any() ) {
						doors.Add(lf, options);
					}
				}
			}
			return doors;
		}

		/// <summary>
		/// Overload without the transform skill: no skill card, transform plans or transformed
		/// combos.
		/// </summary>
		protected virtual IEnumerable<PlanType> BuildOptionsForLocation (Loc loc, GameState gs, IEnumerable<IEnumerable<Card>> cardCombos, int maxUsableCards,
			bool onlyBuildable = true, bool requireCardsLegal = true) {

			return BuildOptionsForLocation(loc, gs, cardCombos, maxUsableCards, onlyBuildable, requireCardsLegal, null, null, null);
		}
		
		/// <summary>
		/// Collects build options for every facing of one location.
		/// </summary>
		protected virtual IEnumerable<PlanType> BuildOptionsForLocation (Loc loc, GameState gs, IEnumerable<IEnumerable<Card>> cardCombos, int maxUsableCards,
			bool onlyBuildable, bool requireCardsLegal,
			Card dummyCard, IEnumerable<PlanType> transmogrifyPlans, IEnumerable<IEnumerable<Card>> transmogrifiedCardCombos) {
			foreach ( var dir in EnumUtil.GetValues<Direction>() ) {
				foreach ( var plan in BuildOptionsForLocAndFacing(loc, dir, gs, cardCombos, maxUsableCards,
					onlyBuildable, requireCardsLegal, dummyCard, transmogrifyPlans, transmogrifiedCardCombos) ) {
					yield return plan;
				}
			}
		}

		/// <summary>
		/// Yields build plans through the door at loc facing the given direction. The target site
		/// must be empty, or, when onlyBuildable is false, hold a Mystic Elevator. Each plan's
		/// orders are the build order, an optional skill order, then the card choice.
		/// </summary>
		protected virtual IEnumerable<PlanType> BuildOptionsForLocAndFacing (Loc loc, Direction facing, GameState gs,
			IEnumerable<IEnumerable<Card>> cardCombos, int maxUsableCards,
			bool onlyBuildable, bool requireCardsLegal, Card dummyCard,
			IEnumerable<PlanType> transmogrifyPlans, IEnumerable<IEnumerable<Card>> transmogrifiedCardCombos) {

			var buildSite = gs.map.GoFrom(loc, facing);
			if ( buildSite == null ) {
				yield break;
			}
			var allow = gs.map[buildSite.Value] == null
				|| ! onlyBuildable && gs.map[buildSite.Value].Name == "Mystic Elevator";
			if ( allow ) {
				var room = gs.map[loc];
				var door = room.GetDoor(facing);
				var buildOrder = Order.BuildInDir(facing);
				// Materialised with ToList so the order insertions below change the same plan
				// objects that are yielded.
				var paymentPlans = PaymentOptions(gs, door, cardCombos, maxUsableCards, requireCardsLegal).ToList();
				// When a card has already been transformed and the skill is not yet spent, every
				// payment starts with the skill order using -1 as its argument.
				if ( gs.transmogrifiedCard != null && Skills.TargetsCard(gs.CurrentPlayer.skill) && ! gs.CurrentPlayer.skillExhausted ) {
					var transmogrifyingOrder = new Order(OrderType.UseSkill, -1);
					foreach ( var pp in paymentPlans ) {
						pp.orders.Insert(0, transmogrifyingOrder);
					}
				}
				foreach ( var paymentPlan in paymentPlans ) {
					// Inserted at index 0 after any skill order, which leaves the build order
					// first.
					paymentPlan.orders.Insert(0, buildOrder);
					paymentPlan.loc = loc;
					paymentPlan.dir = facing;
					yield return paymentPlan;
				}

				// The rules say a player with the Harmonization or Purification Portal Skill may transmogrify all cards for the Door Search
				// except for the one played, but that would add lots of options, although the card played has to be used, so the
				// transmogrified cards wouldn't be totally different.
				if ( dummyCard != null ) {
					// The ChooseCard order is the only order PaymentOptions adds, so it sits at
					// index 0. Each payment that used the skill card is paired with every
					// transform plan that tplan.Overlaps does not report as overlapping. The skill
					// card's id is then replaced by the transformed card's id in the order
					// arguments and in cardIDsNeeded.
					var specialPaymentPlans = PaymentOptions(gs, door, transmogrifiedCardCombos, maxUsableCards, requireCardsLegal);
					foreach ( var pplan in specialPaymentPlans ) {
						foreach ( var tplan in transmogrifyPlans ) {
							if ( ! tplan.Overlaps(pplan) ) {
								var tCardID = tplan.orders[0].args[0];
								// The argument array is cloned so the original payment plan's
								// order stays unchanged.
								var revisedOrder = new Order(OrderType.ChooseCard, (int[])pplan.orders[0].args.Clone());
								for ( int i = 0; i < revisedOrder.args.Length; i++ ) {
									if ( revisedOrder.args[i] == dummyCard.id ) {
										revisedOrder.args[i] = tCardID;
									}
								}
								var revisedPlan = (PlanType)pplan.Clone();
								revisedPlan.orders.Clear();
								revisedPlan.orders.Add(buildOrder);
								revisedPlan.orders.AddRange(tplan.orders);
								revisedPlan.orders.Add(revisedOrder);
								revisedPlan.loc = loc;
								revisedPlan.dir = facing;
								for ( int i = 0; i < revisedPlan.cardIDsNeeded.Count; i++ ) {
									if ( revisedPlan.cardIDsNeeded[i] == dummyCard.id ) {
										revisedPlan.cardIDsNeeded[i] = tCardID;
									}
								}
								yield return revisedPlan;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Turns each card combination into a payment plan for the door, or skips it when illegal
		/// or short of gems. Skill bonuses alter the shortfall and the points. cardsDelta counts
		/// the cards spent, movesDelta charges the build step, and rating carries leftover
		/// Warpstone. Example: a 3-point door with one leftover Orichalcum, paid with the maximum
		/// card count under Concentration, scores 3 + 1 + 1 = 5.
		/// </summary>
		protected virtual IEnumerable<PlanType> PaymentOptions (GameState gs, Door door,
			IEnumerable<IEnumerable<Card>> cardCombos, int maxUsableCards, bool requireCardsLegal = true) {

			var cost = door.cost;

			foreach ( var usedCards in cardCombos ) {
				if ( requireCardsLegal && ! door.cost.AllCardsAllowed(usedCards, gs, gs.CurrentPlayer) ) {
					continue;
				}
				var spentGems = new GemGroup();
				foreach ( var card in usedCards ) {
					spentGems.AddRange(card.GemsForPlayer(gs.CurrentPlayer));
				}
				GemGroup leftoverGems;
				// Unlike RateDoorForHand, this passes false as the third argument to TryPayFor.
				var missingGemCount = spentGems.TryPayFor(cost, gs.CurrentPlayer, false, out leftoverGems);
				var extraWarpstone = leftoverGems[Gem.Warpstone];
				var extraOrichalcum = leftoverGems[Gem.Orichalcum];

				// Apply bonuses
				if ( gs.CurrentPlayer.HasSkill(Skill.Excavation) && ! gs.CurrentPlayer.skillExhausted &&
					door.points == 1 && missingGemCount > 0 ) {

					// Excavation treats a 1-point door as fully paid, however many gems are
					// missing.
					missingGemCount = 0;
				}

				var usedPreparation = false;
				// Preparation forgives one missing gem and costs two extra moves below.
				if ( gs.CurrentPlayer.HasSkill(Skill.Preparation) && missingGemCount > 0 ) {
					missingGemCount--;
					usedPreparation = true;
				}

				// Only Oblation allows an incomplete payment; any other shortfall drops the combo,
				// and Oblation instead loses one point per missing gem.
				if ( gs.CurrentPlayer.HasSkill(Skill.Oblation) ) {
				} else if ( missingGemCount > 0 ) {
					continue;
				}

				var pointsScored = door.points + extraOrichalcum;
				if ( gs.CurrentPlayer.HasSkill(Skill.Ostentation) && door.points >= 4 ) {
					pointsScored += 2;
				}
				if ( gs.CurrentPlayer.HasSkill(Skill.Oblation) && missingGemCount > 0 ) {
					pointsScored -= missingGemCount;
				}
				if ( gs.CurrentPlayer.HasSkill(Skill.Decoration) ) {
					if ( spentGems[Gem.Warpstone] > 0 || spentGems[Gem.Orichalcum] > 0 ) {
						pointsScored++;
					}
				}
				if ( gs.CurrentPlayer.HasSkill(Skill.Concentration) && usedCards.Count() == maxUsableCards ) {
					pointsScored++;
				}

				var payPlan = new PlanType();
				var cardOrder = new Order(OrderType.ChooseCard, usedCards.Select(c => c.id));
				payPlan.orders.Add(cardOrder);
				payPlan.cardIDsNeeded.AddRange(cardOrder.args);
				payPlan.pointsDelta += pointsScored;
				payPlan.cardsDelta -= cardOrder.args.Length;
				if ( gs.CurrentPlayer.HasSkill(Skill.Duplication) ) {
					foreach ( var card in usedCards ) {
						if ( card.gems.Contains(gs.CurrentPlayer.colorGem) ) {
							// Duplication returns one card for each spent card showing the
							// player's color gem.
							payPlan.cardsDelta++;
						}
					}
				}
				// Leftover Warpstone pays for the build step; without it the build costs one move.
				if ( extraWarpstone <= 0 ) {
					payPlan.movesDelta--;
				}
				if ( usedPreparation ) {
					payPlan.movesDelta -= 2;
				} 
				// CombineMoveAndBuildPlans reads this value to let warp-funded builds skip the
				// travel cost.
				payPlan.rating = extraWarpstone;

				yield return payPlan;
			}
		}
	
		/// <summary>
		/// For each move plan, yields a default action plan and the room-ability plans of the
		/// destination room. A room out of walking range can only be reached by playing a Warpstone
		/// card, which adds one option per such card and leaves one fewer card for the ability.
		/// Missing loc or room throws.
		/// </summary>
		protected virtual IEnumerable<PlanType> ActionOptions (GameState gs, IEnumerable<PlanType> movePlans) {
			var startingCards = Math.Min(gs.CurrentPlayer.hand.Count, gs.CurrentPlayer.CurrentHandLimit);
			foreach ( var movePlan in movePlans ) {
				int availableCards = startingCards;
				if ( movePlan.loc == null ) {
					throw new ArgumentException("Trying to build from plan with null loc");
				}
				var room = gs.map[movePlan.loc.Value];
				if ( room == null ) {
					throw new ArgumentException("Trying to do action in null room");
				}

				IEnumerable<PlanType> plansToGetHere = movePlan.Yield();
				if ( movePlan.movesDelta + gs.movesRemaining < 0 ) {
					// We're trying to spend a card to move here. This isn't really a move at all, it's
					// (an imperfect way of) generating a list of all the rooms from which this room is
					// accessible and moving from one of them to here using a card
					availableCards--;
					var newOptions = new List<PlanType>();
					foreach ( var card in gs.CurrentPlayer.hand ) {
						if ( card.gems.Contains(Gem.Warpstone) ) {
							var option = (PlanType)movePlan.Clone();
							option.orders.Add(new Order(OrderType.Warp, card.id));
							option.cardsDelta--;
							option.cardIDsNeeded.Add(card.id);
							newOptions.Add(option);
						}
					}
					plansToGetHere = newOptions;
				}
				foreach ( var basePlan in plansToGetHere ) {
					// Rooms named "Patience Vein" offer no default action here.
					if ( room.Tile.name != "Patience Vein" ) {
						yield return DefaultAbilityPlan(gs, basePlan);
					}
					var roomPlan = (PlanType)basePlan.Clone();
					roomPlan.orders.Add(Order.UseRoom);
					// The -1000 marks the plan as ending the turn's movement, which RateNormalPlan
					// detects.
					roomPlan.movesDelta = -1000;
					foreach ( var plan in RoomAbilityOptions(gs, roomPlan, room, availableCards) ) {
						yield return plan;
					}
				}
			}
		}

		/// <summary>
		/// A default action gains one card and carries the -1000 moves marker used for action
		/// plans.
		/// </summary>
		protected virtual PlanType DefaultAbilityPlan (GameState gs, PlanType planToGetHere) {
			var plan = (PlanType)planToGetHere.Clone();
			plan.orders.Add(new Order(OrderType.DefaultAction));
			plan.cardsDelta++;
			plan.movesDelta = -1000;
			return plan;
		}

		/// <summary>
		/// Builds plans for using a room's ability, following ability.chain. Fixed effects are
		/// added to basePlan. Each choice point (discards, named gems, copied abilities, portal
		/// destination) adds a stage of alternative plans. At the end, stages are merged from the
		/// last one back with LegalCombos. An ability marked invalid yields nothing. maxRecursion
		/// limits nested copying of other rooms' abilities to one level by default.
		/// </summary>
		protected virtual IEnumerable<PlanType> RoomAbilityOptions (GameState gs, PlanType basePlan, IRoom room, int availableCards, int maxRecursion = 1) {
			var planStages = new List<List<PlanType>>();
			planStages.Add(new List<PlanType>());
			planStages[0].Add(basePlan);
			var ability = room.Tile.ability;
			var valid = ability != null;
			while ( valid && ability != null ) {
				// Determine any prerequisites of performing the ability
				if ( ability.discard == DiscardType.AnyAmount ) {
					var anyPlans = new List<PlanType>();
					planStages.Add(anyPlans);
					var plan = new PlanType();
					anyPlans.Add(plan);
					plan.loc = basePlan.loc;
					plan.dir = basePlan.dir;
					plan.orders.Add(new Order(OrderType.ChooseCard)); // This has no arguments; it represents a placeholder order for the AI to fill in the discard choice later
				} else if ( ability.discard != DiscardType.None ) {
					if ( ability.discard == DiscardType.All ) {
						// Discarding everything costs all usable cards and needs no choice stage.
						basePlan.cardsDelta -= availableCards;
					} else {
						var discardPlans = new List<PlanType>();
						planStages.Add(discardPlans);
						foreach ( var card in gs.CurrentPlayer.hand) {
							var matchesCriteria = false;
							switch ( ability.discard ) {
							case DiscardType.One:
								matchesCriteria = true;
								break;
							case DiscardType.OrichalcumOrDiamond:
								matchesCriteria = card.gems.Contains(Gem.Diamond) || card.gems.Contains(Gem.Orichalcum);
								break;
							case DiscardType.FireRuby:
							case DiscardType.Obsidian:
							case DiscardType.Permafrost:
							case DiscardType.Electrum:
							case DiscardType.Soulstone:
							case DiscardType.RawHope:
							case DiscardType.StarTear:
								var gem = (Gem)ability.discard;
								// These colored-gem discards also accept any card containing
								// Diamond.
								matchesCriteria = card.gems.Contains(gem) || card.gems.Contains(Gem.Diamond);
								break;
							case DiscardType.Diamond:
							case DiscardType.Echoglass:
							case DiscardType.Warpstone:
							case DiscardType.Orichalcum:
								matchesCriteria = card.gems.Contains((Gem)ability.discard);
								break;
							}
							if ( matchesCriteria ) {
								var plan = new PlanType();
								discardPlans.Add(plan);
								plan.loc = basePlan.loc;
								plan.dir = basePlan.dir;
								plan.orders.Add(new Order(OrderType.ChooseCard, card.id));
								plan.cardsDelta--;
								plan.cardIDsNeeded.Add(card.id);
							}
						}
						// With no card able to satisfy the discard the ability is unusable; break
						// leaves the chain loop.
						if ( discardPlans.Count == 0 ) {
							valid = false;
							break;
						}
					}
				}

				// Get information about what we're going to draw
				var drawAmount = 0;
				// DrawUpTo draws only up to the target: a target of 5 with 3 cards draws 2.
				// AmountDiscarded stays 0 here.
				switch ( ability.specialDraw ) {
				case SpecialDrawAmount.Normal:
					drawAmount = ability.drawAmount;
					break;
				case SpecialDrawAmount.DrawUpTo:
					drawAmount = ability.drawAmount - availableCards;
					break;
				case SpecialDrawAmount.AmountDiscarded:
					break;
				case SpecialDrawAmount.AmountInHand:
					drawAmount = availableCards;
					break;
				case SpecialDrawAmount.PlayersAheadInScore:
					foreach ( var player in gs.players ) {
						if ( player.score > gs.CurrentPlayer.score ) {
							drawAmount++;
						}
					}
					break;
				}
				// Divination draws extra for these draw types: 5 becomes 7 and 3 becomes 4.
				if ( gs.CurrentPlayer.HasSkill(Skill.Divination) ) {
					switch ( ability.drawType ) {
					case SubseqType.Choose: case SubseqType.Rule:
					case SubseqType.NameRule: case SubseqType.ChooseName:
						if ( drawAmount > 4 ) {
							drawAmount += 2;
						} else {
							drawAmount += 1;
						}
						break;
					}
				}
				var numberScored = 0;

				// Interpret the draw and keep type to decide how many cards we keep.
				switch ( ability.drawType ) {
				case SubseqType.Simple: case SubseqType.Dig:
					basePlan.cardsDelta += drawAmount;
					break;
				case SubseqType.FromDiscard:
					basePlan.cardsDelta += Math.Min(drawAmount, gs.gemDiscard.Count);
					break;
				case SubseqType.Choose:
						// Choose-style draws keep selectAmount cards whatever the number drawn.
						basePlan.cardsDelta += ability.selectAmount;
					break;
				case SubseqType.DigChoose:
						basePlan.cardsDelta += ability.selectAmount;
					break;
				case SubseqType.Rule:
					// For "Chaos Fountain", each discard plan in the latest stage gets the
					// expected number of drawn cards sharing no gem with the cards it discards.
					// Card ids index Cards.deck directly.
					if ( room.Tile.name == "Chaos Fountain" ) {
						var previousStage = planStages[planStages.Count - 1];
						foreach ( var plan in previousStage ) {
							if ( plan.cardIDsNeeded.Count > 0 ) {
								var givenGems = new List<Gem>();
								foreach ( var id in plan.cardIDsNeeded ) {
									givenGems.AddRange(Cards.deck[id].gems);
								}
								plan.cardsDelta += EstimateKeepCount(gs, drawAmount, KeepNonOverlapsGems(givenGems), drawTrials);
							}
						}
					} else {
						// Expected cards matching the ability's criteria, plus the fixed selection
						// amount.
						basePlan.cardsDelta += EstimateKeepCount(gs, drawAmount, KeepMatching(ability.criteria), drawTrials);
						basePlan.cardsDelta += ability.selectAmount;
					}
					break;
				case SubseqType.ChooseName:
					basePlan.cardsDelta += EstimateKeepCount(gs, drawAmount, KeepBestName, drawTrials);
					break;
				case SubseqType.NameRule:
					// Apply a rule to a named group of cards
					var criteriaType = 0; // 0 = overlaps, 1 = doesn't overlap
					if ( room.Tile.name == "Dissonance Fountain" ) {
						criteriaType = 1;
					}
					var nameRulePlans = new List<PlanType>();
					planStages.Add(nameRulePlans);
					foreach ( var names in Gems.All.SubsequencesOfLength(ability.gemsToName) ) {
						var plan = new PlanType();
						plan.loc = basePlan.loc;
						plan.dir = basePlan.dir;
						plan.orders.Add(new Order(OrderType.NameGems, names.Cast<int>()));
						switch ( criteriaType ) {
						case 0:
							// Each named gem group becomes its own plan; the expected keep count
							// is assigned rather than added to that plan's cardsDelta.
							plan.cardsDelta = EstimateKeepCount(gs, drawAmount, KeepOverlapsGems(names, 1), drawTrials);
							break;
						case 1:
							plan.cardsDelta = EstimateKeepCount(gs, drawAmount, KeepNonOverlapsGems(names, 0), drawTrials);
							break;
						default:
							throw new NotImplementedException("nameRuleCriteriaType = " + criteriaType);
						}
						nameRulePlans.Add(plan);
					}
					break;
				case SubseqType.NameDig:
					basePlan.cardsDelta += ability.selectAmount;
					break;
				case SubseqType.CopyAbility:
					// Copying is allowed only while recursion depth remains; the break leaves the
					// switch, and valid ends the chain loop.
					if ( maxRecursion <= 0 ) {
						valid = false;
						break;
					}
					var copyPlans = new List<PlanType>();
					planStages.Add(copyPlans);
					var usedLocs = new HashSet<Loc>();
					if ( basePlan.loc != null ) {
						usedLocs.Add(basePlan.loc.Value);
					}
					// Try to target each opponent, sometimes two players use the same room
					foreach ( var player in gs.players ) {
						// Each location is used once, and players already swapped with earlier in
						// the plan are skipped.
						if ( player == gs.CurrentPlayer || usedLocs.Contains(player.Loc) ) {
							continue;
						}
						var usedSwap = false;
						foreach ( var order in basePlan.orders ) {
							if ( order.type == OrderType.ChoosePlayer &&
								order.args.Length > 0 && order.args[0] == player.playerNum ) {
								usedSwap = true;
								break;
							}
						}
						if ( usedSwap ) {
							continue;
						}
						usedLocs.Add(player.Loc);
						var checkRoom = gs.map[player.Loc];
						if ( checkRoom != null && checkRoom.Tile.ability != null ) {
							var copyPlan = new PlanType();
							copyPlan.loc = basePlan.loc;
							copyPlan.dir = basePlan.dir;
							copyPlan.clearedLoc = basePlan.clearedLoc;
							copyPlan.blockedLoc = basePlan.blockedLoc;
							copyPlan.orders.Add(Order.ToLoc(player.Loc));
							foreach ( var copyResult in RoomAbilityOptions(gs, copyPlan, checkRoom, availableCards, maxRecursion - 1) ) {
								copyPlans.Add(copyResult);
							}
						}
					}
					break;
				case SubseqType.PatienceVein:
					break;
				case SubseqType.Portal:
					// A random tunnel-free room other than the cleared location is the portal
					// stage. With none, FirstOrDefault gives a default pair whose Value is null,
					// and the throw below is reached.
					var otherRooms = gs.map.Where(pair => pair.Value != null && pair.Value.Tile.tunnel == Tunnel.None &&
						pair.Key != basePlan.clearedLoc);
					var destination = otherRooms.SelectRandom(rand, 1).FirstOrDefault();
					if ( destination.Value != null ) {
						var plan = new PlanType();
						plan.orders.Add(Order.ToLoc(destination.Key));
						plan.loc = destination.Key;
						planStages.Add(plan.Yield().ToList());
					} else {
						throw new System.ArgumentException("Random room is null");
					}
					break;
				// Abilities that move players or change the map are not modelled as actions, so
				// the whole option is discarded.
				case SubseqType.ReorderTiles:  case SubseqType.MineCart:
				case SubseqType.RefillMovement: case SubseqType.SwapPlaces:
				case SubseqType.DestroyRoom: case SubseqType.MysticElevator:
					valid = false;
					break;

				case SubseqType.BuildRoom: case SubseqType.Skill: case SubseqType.Burn:
					valid = false; // Cannot use these abilities in these ways
					break;
				default:
					throw new NotImplementedException("Unrecognized subseq type: " + ability.drawType);
				}

				// Determine the points effect
				switch ( ability.points ) {
				case PointEffect.None:
					break;
				case PointEffect.PerRawHope:
					valid = false;
					break;
				case PointEffect.MinusOne: case PointEffect.One: case PointEffect.Two:
					// Adds the enum member's numeric value, so these members' values are the
					// points gained or lost.
					basePlan.pointsDelta += (int)ability.points;
					break;
				default:
					throw new NotImplementedException("Unrecognized point effect: " + ability.points);
				}

				ability = ability.chain;
			}

			if ( valid ) {
				// Stages merge from the end. With [base], [two discards], [three names], the last
				// two combine into up to six plans, which then combine with base.
				while ( planStages.Count > 1 ) {
					var nextStage = planStages[planStages.Count - 1];
					var prevStage = planStages[planStages.Count - 2];
					planStages[planStages.Count - 2] = LegalCombos(prevStage, nextStage).ToList();
					planStages.RemoveAt(planStages.Count - 1);
				}
				foreach ( var plan in planStages[0] ) {
					yield return plan;
				}
			}
		}

		/// <summary>
		/// Returns how many cards from one simulated draw would be kept.
		/// </summary>
		protected delegate int CardKeeper (IEnumerable<Card> cards);

		protected CardKeeper KeepMatching (Subsequence.CardFilter criteria) {
			return cards => {
				var matching = 0;
				foreach ( var c in cards ) {
					// The criteria runs with a null game state.
					if ( criteria(c, null) ) {
						matching++;
					}
				}
				return matching;
			};
		}

		/// <summary>
		/// Counts cards sharing at least minOverlap gems with desiredGems; a gem repeated on a card
		/// counts each time.
		/// </summary>
		protected CardKeeper KeepOverlapsGems (IEnumerable<Gem> desiredGems, int minOverlap = 1) {
			return cards => {
				var matching = 0;
				foreach ( var c in cards ) {
					var overlap = 0;
					foreach ( var gem in c.gems ) {
						if (desiredGems.Contains(gem) ) {
							overlap++;
						}
					}
					if ( overlap >= minOverlap ) {
						matching++;
					}
				}
				return matching;
			};
		}

		/// <summary>
		/// Counts cards sharing at most maxOverlap gems with avoidedGems.
		/// </summary>
		protected CardKeeper KeepNonOverlapsGems (IEnumerable<Gem> avoidedGems, int maxOverlap = 0) {
			return cards => {
				var matching = 0;
				foreach ( var c in cards ) {
					var overlap = 0;
					foreach ( var gem in c.gems ) {
						if ( avoidedGems.Contains(gem) ) {
							overlap++;
						}
					}
					if ( overlap <= maxOverlap ) {
						matching++;
					}
				}
				return matching;
			};
		}

		/// <summary>
		/// Returns the largest number of cards that share any one gem, each card counted once per
		/// gem. Cards {Diamond, Obsidian}, {Diamond} and {FireRuby} give 2.
		/// </summary>
		protected int KeepBestName (IEnumerable<Card> cards) {
			var bestScore = 0;
			foreach ( var gem in Gems.All ) {
				var gemScore = 0;
				foreach ( var c in cards ) {
					foreach ( var cardGem in c.gems ) {
						if ( gem == cardGem ) {
							gemScore++;
							break;
						}
					}
				}
				if ( gemScore > bestScore ) {
					bestScore = gemScore;
				}
			}
			return bestScore;
		}

		/// <summary>
		/// Averages the keeper's count over numTrials simulated draws: 30 kept over 20 trials gives
		/// 1.5.
		/// </summary>
		protected virtual float EstimateKeepCount (GameState gs, int amountToDraw, CardKeeper cardKeeper, int numTrials) {
			var keepCount = 0;
			for ( var i=0; i < numTrials; i++ ) {
				keepCount += cardKeeper(SimulateDraw(gs, amountToDraw)) ;
			}
			return ((float)keepCount)/numTrials;
		}

		protected virtual IEnumerable<Card> SimulateDraw (GameState gs, int amountToDraw) {
			return SimulateDraw(gs, amountToDraw, PotentialDraws(gs, gs.CurrentPlayer));
		}

		/// <summary>
		/// Draws from the unseen pool as many cards as the draw pile holds, and the rest from the
		/// discard pile. Drawing 3 with 2 in the draw pile takes 2 unseen cards and 1 discarded
		/// card.
		/// </summary>
		protected virtual IEnumerable<Card> SimulateDraw (GameState gs, int amountToDraw, IEnumerable<Card> unseenCards) {
			int numFromDeck = Math.Min(amountToDraw, gs.gemDraw.Count);
			int numFromDiscard = amountToDraw - numFromDeck;
			foreach ( var c in unseenCards.SelectRandom(rand, numFromDeck) ) {
				yield return c;
			}
			if ( numFromDiscard > 0 ) {
				foreach ( var c in gs.gemDiscard.SelectRandom(rand, numFromDiscard) ) {
					yield return c;
				}
			}
		}

		/// <summary>
		/// Without card counting, any deck card may come up. In Crisis mode every hand counts as
		/// visible, leaving the draw pile. Otherwise only the given player's hand is excluded.
		/// </summary>
		protected virtual IEnumerable<Card> PotentialDraws (GameState gs, Player player) {
			if ( ! countCards ) {
				return Cards.deck;
			} else if ( gs.mode == GameMode.Crisis ) {
				return UnseenCards(gs, gs.players);
			}
			return UnseenCards(gs, player.Yield());
		}

		/// <summary>
		/// The draw pile followed by the hands of players not in visiblePlayers, read lazily.
		/// </summary>
		protected virtual IEnumerable<Card> UnseenCards (GameState gs, IEnumerable<Player> visiblePlayers) {
			foreach ( var c in gs.gemDraw ) {
				yield return c;
			}
			foreach ( var p in gs.players ) {
				if ( ! visiblePlayers.Contains(p) ) {
					foreach ( var c in p.hand ) {
						yield return c;
					}
				}
			}
		}

	}


}
