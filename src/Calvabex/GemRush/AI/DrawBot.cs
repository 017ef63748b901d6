/*
 * Rates candidate plans for a bot that explores a map of rooms and doors paid for with gem cards,
 * and predicts the cards that room abilities and the default action will draw. When predictDraws
 * is on, draw effects attach sets of SampleDraw objects to plans, and RateNormalPlan averages a
 * hand score over those samples. Before a rating pass, BeforeRatingPlans rebuilds doorStats from
 * the doors that can currently be built, and RateHand reads those stats to reward gems that match
 * common door costs. Choosing which found cards to keep and which gems to name both work the same
 * way: they enumerate possible hands, build move and build plans from them, rate those plans and
 * pick the best. Room ability chains are expanded into stages of alternative partial plans, which
 * LegalCombos then joins into full plans.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calvabex.GemRush.AI
{
    /// <summary>
    /// Adds draw prediction on top of ShortBot. PlanType must derive from PlanWithDraws, which
    /// supplies sampleDraws, cardIDsNeeded and AverageDrawCount, and it needs a parameterless
    /// constructor because several methods create fresh plans with new PlanType().
    /// </summary>
    public class DrawBot<PlanType> : ShortBot<PlanType> where PlanType : PlanWithDraws, new()
    {
        /// <summary>
        /// When false, RateNormalPlan, DefaultAbilityPlan and RoomAbilityOptions hand their work
        /// straight to the ShortBot versions, and no sample draws are produced.
        /// </summary>
        public bool predictDraws = true;
        /// <summary>
        /// Picks between two ways RateNormalPlan scores sampled draws: running RateHand on the best
        /// pick set of every sample, which is slower, or using a formula based only on hand size.
        /// </summary>
        public bool ratePredictedDraws = false;

        /// <summary>
        /// Rows are gem indexes, filled as written in UpdateDoorStats and read back in RateHand as
        /// (Gem)k. Columns 0 to 3 stand for a cost of 1 to 4 of that gem. After averaging, each
        /// cell holds the share of buildable doors whose cost has exactly that amount.
        /// </summary>
        private float[,] doorStats = new float[9, 4];
        /// <summary>
        /// Holds the number of buildable doors seen in the last UpdateDoorStats call. It is the
        /// divisor that turns door counts into shares.
        /// </summary>
        private int doorCount = 0;

        /// <summary>
        /// drawTrials is passed to the base class. It sets how many random samples each
        /// GenerateSample* method yields for a single draw effect.
        /// </summary>
        public DrawBot(IRand rand, int drawTrials = 20) : base(rand, drawTrials) { }

        /// <summary>
        /// Rebuilds doorStats from scratch on every call, so the stats always describe the current
        /// map. Example: with 4 buildable doors, 2 of which need exactly two of gem k,
        /// doorStats[k,1] ends up as 0.5. When no doors are buildable, the array stays all zero and
        /// the division is skipped.
        /// </summary>
        protected virtual void UpdateDoorStats(GameState gs)
        {
            // Set the array to zero.
            for (int k = 0; k < 9; ++k)
                for (int i = 0; i < 4; ++i)
                    doorStats[k, i] = 0;
            // The count has to be reset along with the array, or shares from an earlier map would
            // be mixed into the new average.
            doorCount = 0;

            // Gather data. For each door, mark a one on the correct array.
            foreach (var pair in gs.map.AllBuildableDoors())
            {
                ++doorCount;
                // Each buildable door comes back as a location and a facing, and the door object
                // itself is read from the room at that location.
                Door door = gs.map[pair.loc].GetDoor(pair.facing);
                GemGroup costs = door.cost;
                int totalCost = costs.Count;
                int uniqueTypes = costs.UniqueTypes;
                // This is the part of the cost above the number of distinct types. Example: a cost
                // of two of one gem and one of another has Count 3 and UniqueTypes 2, so wildCost
                // is 1 and it is recorded in row 8, column 0.
                int wildCost = totalCost - uniqueTypes;
                // Each standard gem in the cost adds 1 to its own row, in the column for the
                // amount needed minus one.
                foreach (Gem gem in Gems.Standard)
                    if (costs[gem] > 0)
                        doorStats[(int)gem, costs[gem] - 1] += 1;
                // The Diamond amount is also recorded separately in row 7, whatever the standard
                // loop has already recorded.
                if (costs[Gem.Diamond] > 0)
                    doorStats[7, costs[Gem.Diamond] - 1] += 1; // Wild 7
                if (wildCost > 0)
                    doorStats[8, wildCost - 1] += 1; // Wild 8
            }

            // Average data
            if (doorCount > 0)
                for (int k = 0; k < 9; ++k)
                    for (int i = 0; i < 4; ++i)
                        doorStats[k, i] = doorStats[k, i] / doorCount;
        }

        /// <summary>
        /// Called before plans are rated, so that every RateHand call in the same pass uses door
        /// shares taken from the current map.
        /// </summary>
        protected override void BeforeRatingPlans(GameState gs, Player player, float patience)
        {
            UpdateDoorStats(gs);
        }

        /// <summary>
        /// Scores a set of cards as a hand for this player. It adds up the gems from all cards,
        /// subtracts a penalty for going over the hand limit, then adds points for gem count, skill
        /// synergies, gem variety, wilds, special gems and door-cost matches. The result is a
        /// relative score that is only compared with other RateHand results. Noise is included
        /// unless suppressNoise is set.
        /// </summary>
        protected virtual float RateHand(IEnumerable<Card> cards, Player player, bool suppressNoise = false)
        {
            // Rating noise is the starting value, which spreads ties between otherwise equal
            // hands.
            float rating = suppressNoise ? 0f : RatingNoise();

            int cardCount = 0;
            GemGroup gems = new GemGroup();
            foreach (Card card in cards)
            {
                // Gems are taken through GemsForPlayer and not straight from card.gems, so any
                // per-player view of a card's gems is counted.
                gems.AddRange(card.GemsForPlayer(player));
                ++cardCount;
            }
            {
                // The over-limit penalty is 50 per extra card. Then, three times, if more than 2
                // cards remain over, 2 are removed and 7 times the rest is subtracted. Example: 5
                // over gives -250, then -21 with 3 left, then -7 with 1 left, for -278 in total.
                int diffFromLimit = cardCount - player.MaxHandSize;
                // The penalty only applies when the inherited considerSpareCards flag is on.
                // Otherwise going over the limit costs nothing here.
                if (diffFromLimit > 0 && considerSpareCards)
                {
                    rating -= 50 * diffFromLimit;
                    if (diffFromLimit > 2)
                    {
                        diffFromLimit -= 2;
                        rating -= 7 * diffFromLimit;
                        if (diffFromLimit > 2)
                        {
                            diffFromLimit -= 2;
                            rating -= 7 * diffFromLimit;
                            if (diffFromLimit > 2)
                            {
                                diffFromLimit -= 2;
                                rating -= 7 * diffFromLimit;
                            }
                        }
                    } 
                }
            }

            {
                int gemsTotal = gems.Count;
                // Each gem is worth a flat 40, before any bonus for its type.
                rating += 40 * gemsTotal;
                int types = 0;
                // Diamonds are the starting wild count. Purification and Transmutation can add to
                // it further down.
                int wildCount = gems[Gem.Diamond];
                {
                    // These skill-specific adjustments depend on the player's single skill value,
                    // while the checks further down use HasSkill.
                    switch (player.skill)
                    {
                        case Skill.Purification:
                            ++wildCount;
                            break;
                        case Skill.Specialization:
                            rating += 25 * gems[player.colorGem];
                            rating -= 5 * gems[Gem.Echoglass];
                            break;
                        case Skill.Duplication:
                            rating += 10 * gems[player.colorGem];
                            break;
                        case Skill.Evocation:
                            rating -= 10 * gems[player.colorGem];
                            break;
                        case Skill.Decoration:
                            rating += 10 * gems[Gem.Orichalcum];
                            rating += 10 * gems[Gem.Warpstone];
                            break;
                    }

                    // types counts the distinct standard gems held. Each standard gem held two or
                    // more times adds 5. With Transmutation, every pair also counts as a wild and
                    // adds 20. Example: 5 of one gem gives 2 pairs, so 2 more wilds and +40.
                    foreach (Gem gem in Gems.Standard)
                    {
                        if (gems[gem] >= 1)
                        {
                            ++types;
                            if (gems[gem] >= 2)
                            {
                                rating += 5;
                                if (player.HasSkill(Skill.Transmutation))
                                {
                                    int transmutablePairs = gems[gem] / 2;
                                    wildCount += transmutablePairs;
                                    rating += 20 * transmutablePairs;
                                }
                            }
                        }
                    }
                    // Variety is worth 20 for each distinct standard gem type.
                    rating += 20 * types;
                    // The wild bonus is 0 for none, 25 for one, 35 for two, and 29 + 3 × n after
                    // that. Example: 3 wilds give 38 and 4 give 41, so each wild beyond the second
                    // adds only 3.
                    switch (wildCount)
                    {
                        case 0:
                            break;
                        case 1:
                            rating += 25;
                            break;
                        case 2:
                            rating += 35;
                            break;
                        default:
                            rating += 29 + 3 * wildCount;
                            break;
                    }

                    // Echoglass is worth more the more distinct types are held: 3 × types for each
                    // Echoglass.
                    rating += 3 * types * gems[Gem.Echoglass];
                    if (player.HasSkill(Skill.Harmonization))
                        rating += 10 * types;
                    if (player.HasSkill(Skill.Transmutation))
                        rating += 10 * gems[Gem.Echoglass];
                    if (player.HasSkill(Skill.Improvisation) && gems[Gem.Echoglass] > 0)
                        rating += 20;
                    // Diamonds add 40 each on top of the 40 per gem and their part in the wild
                    // bonus. Conjuration and Specialization add more.
                    if (gems[Gem.Diamond] >= 1)
                    {
                        rating += 40 * gems[Gem.Diamond];
                        if (player.HasSkill(Skill.Conjuration))
                        {
                            rating += 10;
                            rating += 5 * gems[Gem.Diamond];
                        }
                        if (player.HasSkill(Skill.Specialization))
                            rating += 10 * gems[Gem.Diamond];
                    }
                    // Orichalcum gives 20 for the first and another 10 once there are two or more.
                    // Further copies add nothing here.
                    if (gems[Gem.Orichalcum] >= 1)
                    {
                        rating += 20;
                        if (gems[Gem.Orichalcum] >= 2)
                            rating += 10;
                    }
                    // Warpstone adds 35 - 15 × count, which gives 20 for one, 5 for two and -10
                    // for three. Caffeination makes each one cost a further 10, plus a flat 10.
                    if (gems[Gem.Warpstone] >= 1)
                    {
                        rating += 35;
                        rating -= 15 * gems[Gem.Warpstone];
                        if (player.HasSkill(Skill.Conjuration))
                            rating += 20;
                        if (player.HasSkill(Skill.Caffeination))
                        {
                            rating -= 10;
                            rating -= 10 * gems[Gem.Warpstone];
                        }
                    }

                    // Door goal-ratings
                    for (int k = 0; k < 9; ++k)
                    {
                        // Door goal ratings: for each gem row, holding count gems adds the door
                        // shares for costs up to min(count, 4), weighted 50, 100, 200 and 500.
                        // Example: doorStats[k,0] = 0.5 and doorStats[k,1] = 0.25 with count 2
                        // gives 25 + 25 = 50.
                        int count = gems[(Gem)k];
                        if (count > 0)
                        {
                            rating += 50 * doorStats[k, 0];
                            if (count > 1)
                            {
                                rating += 100 * doorStats[k, 1];
                                if (count > 2)
                                {
                                    rating += 200 * doorStats[k, 2];
                                    if (count > 3)
                                    {
                                        rating += 500 * doorStats[k, 3];
                                    }
                                }
                            }
                        }
                    }

                    return rating;
                }
            }
        }

        /// <summary>
        /// Scores one card on its own. Each gem on it adds a set amount: 110 for Diamond, 60 for
        /// Orichalcum, 70 for Warpstone, 55 for Echoglass and 50 for any other gem. A gem of the
        /// player's color adds more with Specialization or Permeation. Example: a card with two
        /// other gems and no color match scores 100 plus noise.
        /// </summary>
        protected virtual float RateCard(Card card, Player player)
        {
            float rating = RatingNoise();
            foreach (Gem gem in card.gems)
            {
                if (gem == player.colorGem)
                {
                    if (player.HasSkill(Skill.Specialization))
                        rating += 15;
                    if (player.HasSkill(Skill.Permeation))
                        rating += 60;
                }

                switch (gem)
                {
                    case Gem.Diamond:
                        rating += 110;
                        break;
                    case Gem.Orichalcum:
                        rating += 60;
                        break;
                    case Gem.Warpstone:
                        rating += 70;
                        break;
                    case Gem.Echoglass:
                        rating += 55;
                        break;
                    default:
                        rating += 50;
                        break;
                }
            }
            // The Duplication bonus is added once per card, however many color gems the card has.
            if (player.HasSkill(Skill.Duplication) && card.gems.Contains(player.colorGem))
                rating += 10;
            return rating;
        }

        /// <summary>
        /// Sets rating, noise, and orders on plan.
        /// Only use this for brand-new plans (not clones/mutations).
        /// </summary>
        protected virtual void RateProspectivePlan(PlanType plan, GameState gs, int startMove, float patience, bool suppressNoise = false)
        {
            // Scores a plan produced by GetProspectiveOptions from points, a Rush win bonus and
            // moves left, then multiplies by patience. Example: pointsDelta 1, startMove 3 and
            // movesDelta -2 give 100 + 20 × 1 = 120, which becomes 60 at patience 0.5, before
            // noise.
            plan.rating = 0;
            plan.noise = suppressNoise ? 0 : RatingNoise();

            plan.rating += 100 * plan.pointsDelta;
            // In Rush mode, a plan that reaches the target score gets a flat +1000, so that it
            // beats any ordinary points gain.
            if (gs.mode == GameMode.Rush
                && plan.pointsDelta + gs.CurrentPlayer.score >= gs.targetScore)
                plan.rating += 1000;

            // Moves left come from the startMove passed in, not from gs.movesRemaining, because
            // callers rate a hypothetical turn that starts with MovesPerTurn.
            int movesLeft = startMove + plan.movesDelta;
            if (movesLeft > 0 && considerSpareMove)
            {
                plan.rating += 20 * movesLeft;
            }

            // Wrap things up.
            plan.rating *= patience;
            // Noise is added after the patience scaling, so low patience does not shrink it.
            plan.rating += plan.noise;
        }

        /// <summary>
        /// Rates a complete plan for the current turn. It combines noise, a penalty for gaining
        /// nothing, points, spare moves, adjustments for default-action plans and Contemplation,
        /// and a card term. The card term either averages RateHand over the sampled draws, uses a
        /// count-based score per sample, or uses the expected final hand size when there are no
        /// samples.
        /// </summary>
        protected override void RateNormalPlan(PlanType plan, GameState gs, float patience)
        {
            if (!predictDraws)
            {
                base.RateNormalPlan(plan, gs, patience);
                return;
            }

            // The same noise value is stored in plan.noise so it can be told apart from the rest
            // of the rating.
            plan.rating = RatingNoise();
            plan.noise = plan.rating;

            // Net expected change in cards: cards the plan gains or spends, plus the plan's
            // AverageDrawCount.
            float cardDifference = plan.cardsDelta + plan.AverageDrawCount;

            // A plan that gains no points, no cards and no moves loses 100, so doing nothing
            // useful ranks below everything else.
            if (plan.pointsDelta <= 0 && cardDifference <= 0 && plan.movesDelta <= 0)
                plan.rating -= 100;

            plan.rating += 100 * plan.pointsDelta;
            // The extra 10 makes any scoring plan beat a non-scoring plan that is otherwise equal.
            if (plan.pointsDelta > 0)
            {
                plan.rating += 10;
                if (gs.mode == GameMode.Rush
                    && plan.pointsDelta + gs.CurrentPlayer.score >= gs.targetScore)
                    plan.rating += 1000;
            }

            int movesLeft = gs.movesRemaining + plan.movesDelta;
            if (movesLeft > 0 && considerSpareMove)
            {
                plan.rating += 20 * movesLeft;
            }
            // DefaultAbilityPlan sets movesDelta to -1000, so this branch is taken for plans that
            // end the turn with the default action. Those plans get the turn-ending adjustments
            // below.
            if (movesLeft < -100) // Infinite moves remaining!
            {
                // Nothing is short-term at this point.
                plan.rating -= 200;
                // Reads the last order, so this branch expects the plan to hold at least one
                // order. DefaultAbilityPlan always adds one.
                if (plan.orders[plan.orders.Count - 1].type == OrderType.DefaultAction)
                {
                    plan.rating -= 10; // Why should you need to pass if you can mine/excavate?
                }
                // Ostentation and Preservation make ending the turn more attractive, in proportion
                // to patience. Conjuration makes it less attractive by a flat 80.
                if (gs.CurrentPlayer.HasSkill(Skill.Ostentation))
                    plan.rating += 100 * patience;
                if (gs.CurrentPlayer.HasSkill(Skill.Preservation))
                    plan.rating += 40 * patience;
                if (gs.CurrentPlayer.HasSkill(Skill.Conjuration))
                    plan.rating -= 80;
            }
            else if (gs.CurrentPlayer.HasSkill(Skill.Contemplation)) // No move gain/loss needed for contemplation
            {
                // Contemplation compares a bonus for the old hand with one for the new hand. The
                // bonus depends on overflow = 1 + cardsAtTurnStart - hand: 80 up to 1, 100 - 20x
                // up to 2, 120 - 30x up to 3, and 0 above that. Example: start 4 and hand 4 give
                // overflow 1, so 80. A new hand of 2 gives overflow 3, so 30, and the result is
                // -50 × patience.
                int handOld = Math.Min(gs.CurrentPlayer.hand.Count, gs.CurrentPlayer.CurrentHandLimit);

                float bonusOld = 0;
                float overflowOld = 1 + gs.CurrentPlayer.cardsAtTurnStart - handOld;
                if (overflowOld <= 1)
                    bonusOld = 80;
                else if (overflowOld <= 2)
                    bonusOld = 100 - 20 * overflowOld;
                else if (overflowOld <= 3)
                    bonusOld = 120 - 30 * overflowOld;

                // Unlike handOld, the new hand is not capped at the hand limit, and it can be
                // fractional because cardDifference includes an average.
                float handNew = gs.CurrentPlayer.hand.Count + cardDifference;

                float bonusNew = 0;
                float overflowNew = 1 + gs.CurrentPlayer.cardsAtTurnStart - handNew;
                if (overflowNew <= 1)
                    bonusNew = 80;
                else if (overflowNew <= 2)
                    bonusNew = 100 - 20 * overflowNew;
                else if (overflowNew <= 3)
                    bonusNew = 120 - 30 * overflowNew;

                plan.rating += (bonusNew - bonusOld) * patience;
            }

            // Plans carrying sample draws are scored per sample and the scores averaged. Plans
            // without samples use the expected hand size in the else branch.
            if (plan.sampleDraws.Count > 0)
            {
                if (ratePredictedDraws)
                {
                    // Cards the plan spends (those in cardIDsNeeded) are left out. Every other
                    // card in hand is assumed to still be held when the draw arrives.
                    List<Card> preserve = new List<Card>(gs.CurrentPlayer.hand.Count);
                    foreach (Card card in gs.CurrentPlayer.hand)
                        if (!plan.cardIDsNeeded.Contains(card.id))
                            preserve.Add(card);
                    float cardRatingTotal = 0f;
                    // For each sample, the held cards and that sample's auto cards are fixed,
                    // every allowed pick set is tried, and only the best RateHand score counts.
                    // The best scores are then averaged over all samples.
                    foreach (SampleDraw sample in plan.sampleDraws)
                    {
                        IEnumerable<Card> cardsToPreserve = preserve.Concat(sample.autoCards);
                        float bestHand = float.MinValue;
                        foreach (IEnumerable<Card> pickedCards in sample.PossiblePickSets())
                        {
                            IEnumerable<Card> handCards = cardsToPreserve.Concat(pickedCards);
                            float handRating = RateHand(handCards, gs.CurrentPlayer);
                            bestHand = Math.Max(bestHand, handRating);
                        }
                        cardRatingTotal += bestHand;
                    }
                    cardRatingTotal /= plan.sampleDraws.Count;
                    plan.rating += patience * cardRatingTotal;
                }
                else
                {
                    // This branch does not look at card contents. It scores each sample from the
                    // hand size it would leave.
                    float predictedHandCount = gs.CurrentPlayer.hand.Count;
                    predictedHandCount += plan.cardsDelta;
                    float cardRatingTotal = 0f;
                    foreach (SampleDraw sample in plan.sampleDraws)
                    {
                        // Hand size after this sample: the current hand, plus cardsDelta, plus the
                        // number of cards in the sample.
                        float futureHandCount = predictedHandCount + sample.Count;
                        // This applies only to default-action plans. Conjuration sets a floor of 3
                        // cards, and Contemplation adds min(1, excess over cardsAtTurnStart).
                        // Example: 5.5 against a start of 5 adds 0.5.
                        if (movesLeft < -100) // Do not consider "future" when computing infinite result
                        {
                            if (gs.CurrentPlayer.HasSkill(Skill.Conjuration))
                                futureHandCount = Math.Max(futureHandCount, 3);
                            if (gs.CurrentPlayer.HasSkill(Skill.Contemplation)
                                && futureHandCount > gs.CurrentPlayer.cardsAtTurnStart)
                            {
                                futureHandCount += Math.Min(1, futureHandCount - gs.CurrentPlayer.cardsAtTurnStart);
                            }
                        }
                        // Cards up to MaxHandSize count toward the main score. Anything above that
                        // is overflow.
                        float futureHandCountMax = Math.Min(futureHandCount, gs.CurrentPlayer.MaxHandSize);
                        float futureHandCountOverflow = futureHandCount - futureHandCountMax;

                        // When a sample limits picks, each pickable card beyond the limit adds 0.8
                        // to overflow. Example: 3 pickable with a limit of 1 adds 1.6.
                        if (sample.pickLimit > 0)
                            futureHandCountOverflow += 0.8f * Math.Max(0, sample.pickableCards.Count - sample.pickLimit); // Encourage storing cards

                        // The score grows with hand size and faster than linearly: 60h + 5h².
                        // Example: h = 4 gives 240 + 80 = 320.
                        float sampleCardRating = 60 * futureHandCountMax + 5 * futureHandCountMax * futureHandCountMax;
                        // Overflow first adds 25 per card, then the same three 2-card steps take
                        // off 7 × remainder each. Example: overflow 3 gives +75, then -7 with 1
                        // left, for 68.
                        if (futureHandCountOverflow > 0 && considerSpareCards)
                        {
                            sampleCardRating += 25 * futureHandCountOverflow;
                            if (futureHandCountOverflow > 2)
                            {
                                futureHandCountOverflow -= 2;
                                sampleCardRating -= 7 * futureHandCountOverflow;
                                if (futureHandCountOverflow > 2)
                                {
                                    futureHandCountOverflow -= 2;
                                    sampleCardRating -= 7 * futureHandCountOverflow;
                                    if (futureHandCountOverflow > 2)
                                    {
                                        futureHandCountOverflow -= 2;
                                        sampleCardRating -= 7 * futureHandCountOverflow;
                                    }
                                }
                            }
                        }
                        cardRatingTotal += sampleCardRating;
                    }
                    // Divides by the sample count, so plans with many samples are not favored.
                    // This cannot be zero because the branch requires at least one sample.
                    cardRatingTotal /= plan.sampleDraws.Count;
                    plan.rating += patience * cardRatingTotal;
                }
            }
            else
            {
                // No predicted cards available.

                float finalHandCount = gs.CurrentPlayer.hand.Count;
                // Spent cards (a negative cardsDelta) only lower the hand when considerCardsSpent
                // is on. Gains always count.
                if (plan.cardsDelta > 0f || considerCardsSpent)
                    finalHandCount += plan.cardsDelta;

                // Same default-action adjustments as in the sampled branch, applied to the single
                // expected hand size.
                if (movesLeft < -100)
                {
                    if (gs.CurrentPlayer.HasSkill(Skill.Conjuration))
                        finalHandCount = Math.Max(finalHandCount, 3);
                    if (gs.CurrentPlayer.HasSkill(Skill.Contemplation)
                        && finalHandCount > gs.CurrentPlayer.cardsAtTurnStart)
                    {
                        finalHandCount += Math.Min(1, finalHandCount - gs.CurrentPlayer.cardsAtTurnStart);
                    }
                }
                float finalHandCountMax = Math.Min(finalHandCount, gs.CurrentPlayer.MaxHandSize);
                float finalHandCountOverflow = finalHandCount - finalHandCountMax;

                // Same size formula and overflow steps as the sampled branch, applied once with no
                // averaging.
                float cardRating = 60 * finalHandCountMax + 5 * finalHandCountMax * finalHandCountMax;

                if (finalHandCountOverflow > 0 && considerSpareCards)
                {
                    cardRating += 25 * finalHandCountOverflow;
                    if (finalHandCountOverflow > 2)
                    {
                        finalHandCountOverflow -= 2;
                        cardRating -= 7 * finalHandCountOverflow;
                        if (finalHandCountOverflow > 2)
                        {
                            finalHandCountOverflow -= 2;
                            cardRating -= 7 * finalHandCountOverflow;
                            if (finalHandCountOverflow > 2)
                            {
                                finalHandCountOverflow -= 2;
                                cardRating -= 7 * finalHandCountOverflow;
                            }
                        }
                    }
                }

                plan.rating += patience * cardRating;
            }
        }

        /// <summary>
        /// Chooses which found cards to keep. It first keeps the cards needed by the best plan
        /// reachable this turn, then fills remaining slots with the subset that gives the best
        /// RateHand score, and then picks at random if slots are still open. If there is no
        /// selection to make, it returns an empty choice. At very low patience it picks at random.
        /// </summary>
        protected override PlanType DecideCardsToKeep(GameState gs)
        {
            // No choice.
            if (gs.subseq.selectAmount <= 0)
                return NewPlan(new Order(OrderType.ChooseCard));

            // Build card groups.
            List<Card> guaranteedCards = new List<Card>(gs.CurrentPlayer.hand);
            // With no criteria, or for DigChoose, every found card is a candidate. Otherwise,
            // cards matching the criteria are kept automatically and only the others are choices.
            // The Where queries are lazy and check the criteria again on each enumeration.
            IEnumerable<Card> cardsToChooseFrom;
            if (gs.subseq.criteria == null || gs.subseq.drawType == SubseqType.DigChoose)
            {
                cardsToChooseFrom = gs.gemFound;
            }
            else
            {
                cardsToChooseFrom = gs.gemFound.Where((card) => !gs.subseq.criteria(card, gs));
                guaranteedCards.AddRange(gs.gemFound.Where((card) => gs.subseq.criteria(card, gs)));
            }

            float patience = CalcPatience(gs);

            // At patience of 0.01 or below, the choice is random and no plans are rated.
            if (patience <= 0.01f)
            {
                IEnumerable<Card> keep = cardsToChooseFrom.SelectRandom(rand, gs.subseq.selectAmount);
                return NewPlan(new Order(OrderType.ChooseCard, keep.Select((Card c) => c.id)));
            }

            // Refreshes the noise source before any plan or hand is rated in this decision.
            UpdateNoise(gs);

            // Because this ability normally comes at the end of a draw,
            // assume that cardsToChooseFrom are cards that were just drawn,
            // and thus the hand prospects must consider them.

            int cardsToChooseFromCount = cardsToChooseFrom.Count(); // Usually 2
            // Cannot be more than the number of candidates, so the later subset search never asks
            // for more cards than exist.
            int cardsToKeepCount = Math.Min(gs.subseq.selectAmount, cardsToChooseFromCount); // Usually 1

            // Evaluating two cards at the same time is not ideal, if you're
            // planning to keep one card and discard the other. In an idea world,
            // we'd consider the options-trees independantly,
            // but we don't have a convenient way to identify which cards are
            // intrinsic to what's already possible, and which are the ones
            // we're deciding on.
            // So instead, we'll evaluate them together this way:
            // - Find the best hand(s) not counting the new cards
            // - Find the best set to keep
            // - If the keep set is deficient, fill it independantly, maximizing
            //   just the hand rating.

            List<Card> startingCards = new List<Card>(gs.CurrentPlayer.hand);
            // Collects the IDs of chosen cards. It is compared against cardsToKeepCount after each
            // filling step.
            List<int> bestPickList = new List<int>();
            int movesThisTurn = gs.CurrentPlayer.MovesPerTurn;

            // Use GetProspectiveOptions just to hit dig combos; we won't use the results.
            IEnumerable<PlanType> prospectiveMovePlans = GetProspectiveOptions(gs, gs.CurrentPlayer, gs.CurrentPlayer.Loc, movesThisTurn, guaranteedCards, cardsToChooseFrom, gs.subseq.selectAmount).ToList();
            // The options were turned into a list with ToList, so the ratings set here stay on the
            // same plan objects that the next loop compares, rather than being lost to a fresh
            // enumeration.
            foreach (PlanType movePlan in prospectiveMovePlans)
                RateProspectivePlan(movePlan, gs, movesThisTurn, patience);
            {
                // Find the best known location
                PlanType bestPlan = null;
                // Keeps the first plan with the highest rating. It stays null only when no plans
                // were produced.
                foreach (PlanType movePlan in prospectiveMovePlans)
                    if (bestPlan == null || movePlan.rating > bestPlan.rating)
                        bestPlan = movePlan;
                if (bestPlan != null)
                {
                    // Put as many of those cards as we can in there
                    foreach (Card card in cardsToChooseFrom)
                    {
                        // Candidates the best plan needs are picked first. They are also added to
                        // startingCards so the subset search below rates hands that already
                        // include them.
                        if (bestPlan.cardIDsNeeded.Contains(card.id))
                        {
                            bestPickList.Add(card.id);
                            startingCards.Add(card);
                        }
                    }
                }

                // If there's room, find the best set in cardsToKeep and fill it
                if (bestPickList.Count < cardsToKeepCount)
                {
                    // Collects the candidates not yet picked, which are the pool for the subset
                    // search.
                    List<Card> cardsToDiscard = new List<Card>();
                    foreach (Card card in cardsToChooseFrom)
                        if (!bestPickList.Contains(card.id))
                            cardsToDiscard.Add(card);
                    IEnumerable<Card> cardsToKeep = null;
                    // Starts at the lowest float, so the first subset always becomes the current
                    // best.
                    float bestRating = Single.MinValue;
                    int loopsTotal = 0;
                    {
                        // Find the best subsequence.
                        foreach (IEnumerable<Card> keepCards
                            in cardsToDiscard.SubsequencesOfLength(cardsToKeepCount - bestPickList.Count))
                        {
                            // Each subset is rated as the cards already secured plus that subset.
                            IEnumerable<Card> keepSet = startingCards.Concat(keepCards);
                            float keepRating = RateHand(keepSet, gs.CurrentPlayer);
                            ++loopsTotal;
                            if (keepRating > bestRating)
                            {
                                bestRating = keepRating;
                                cardsToKeep = keepCards;
                            }
                        }
                        // If no subset was produced, for example because the pool was empty,
                        // nothing is added and the random fill below takes over.
                        if (cardsToKeep != null)
                            foreach (Card card in cardsToKeep)
                                bestPickList.Add(card.id);
                    }
                }

                // If STILL there's room, fill it independantly
                if (bestPickList.Count < cardsToKeepCount)
                {
                    List<Card> cardsToDiscard = new List<Card>();
                    foreach (Card card in cardsToChooseFrom)
                        if (!bestPickList.Contains(card.id))
                            cardsToDiscard.Add(card);
                    // Remaining slots are filled at random from all candidates.
                    foreach (Card addCard in cardsToChooseFrom.SelectRandom(rand, cardsToKeepCount - bestPickList.Count))
                    {
                        bestPickList.Add(addCard.id);
                        // It doesn't really matter whether we update
                        // cardsToDiscard or not right here, since it's
                        // not being used in this loop anymore.
                    }
                }


                // Fall back on base rules if the above fails
                if (bestPickList.Count < cardsToKeepCount)
                    return base.DecideCardsToKeep(gs);

                // The kept cards are sent as a single ChooseCard order.
                return NewPlan(new Order(OrderType.ChooseCard, bestPickList));
            }
        }

        /// <summary>
        /// For ChooseName effects, tries every group of gemsToName gems. Each group's hand is the
        /// current hand plus the found cards that share a gem with it. The group's score is the
        /// best prospective plan rating plus 0.7 × RateHand of that hand, and the highest-scoring
        /// group is named. Other effects, and the case where no group is found, go to the base
        /// class.
        /// </summary>
        protected override PlanType DecideNames(GameState gs)
        {
            // More than one answer is not implemented, and too complicated to think about.

            Subsequence sub = gs.subseq;
            if (sub.drawType == SubseqType.ChooseName)
            {
                float decisionPatience = CalcPatience(gs);

                if (decisionPatience <= 0.01f)
                {
                    // At low patience, gems are named at random without any rating.
                    IEnumerable<Gem> names = Gems.All.SelectRandom(rand, gs.subseq.gemsToName);
                    return NewPlan(new Order(OrderType.NameGems, names.Cast<int>()));
                }

                UpdateNoise(gs);
                int movesThisTurn = gs.CurrentPlayer.MovesPerTurn;
                IEnumerable<Gem> bestNameGroup = null;
                // Any real score beats this starting value, so the first group tried becomes the
                // current best.
                float bestRating = -9999;
                foreach (IEnumerable<Gem> nameGroup in Gems.All.SubsequencesOfLength(sub.gemsToName))
                {
                    List<Card> cardsFromHand = new List<Card>(gs.CurrentPlayer.hand);
                    // Found cards with any gem in the named group are assumed to join the hand.
                    cardsFromHand.AddRange(gs.gemFound.Where((card) => card.gems.HasOverlap(nameGroup)));

                    // Starts at 0, so negative plan ratings never lower a group's score. Only a
                    // positive best plan adds to it.
                    float ratingFromPlans = 0;
                    // No pickable cards are passed, because the named cards have already been
                    // added to cardsFromHand.
                    IEnumerable<PlanType> plans = GetProspectiveOptions(gs, gs.CurrentPlayer, gs.CurrentPlayer.Loc, movesThisTurn,
                                                                        cardsFromHand, Enumerable.Empty<Card>(), 0);
                    foreach (PlanType plan in plans)
                    {
                        RateProspectivePlan(plan, gs, movesThisTurn, decisionPatience);
                        ratingFromPlans = Math.Max(ratingFromPlans, plan.rating);
                    }

                    {
                        float ratingFromHand = RateHand(cardsFromHand, gs.CurrentPlayer);
                        // Plans weigh fully and the hand itself at 0.7. Example: a best plan of
                        // 200 and a hand of 300 score 410.
                        float rating = ratingFromPlans + 0.7f * ratingFromHand;
                        if (rating > bestRating)
                        {
                            bestRating = rating;
                            bestNameGroup = nameGroup;
                        }
                    }
                }
                // When a group was found, its gems are sent as a NameGems order using their
                // integer values.
                if (bestNameGroup != null)
                    return NewPlan(new Order(OrderType.NameGems, bestNameGroup.Cast<int>()));
            }
            return base.DecideNames(gs);
        }

        /// <summary>
        /// The plans are built in this order: the hands this player could end up with, then build
        /// plans at each location for those hands, then move plans to each location from startLoc.
        /// The last two are joined by CombineMoveAndBuildPlans. pickableMax caps how many
        /// pickableCards may join a hand.
        /// </summary>
        protected virtual IEnumerable<PlanType> GetProspectiveOptions(GameState gs, Player player, Loc startLoc, int startMove,
                                                                      IEnumerable<Card> startingCards, IEnumerable<Card> pickableCards, int pickableMax)
        {
            // Outline:
            // Go through all possiblities for hands that can result.
            // Then, go through all possibilities for doors and build options that can be done with those hands.
            // Note: doors (and room build options) are not conditionally built accounting for the route taken to get there.
            // If you can get to a door with two cards and have 3 cards when you get to the door,
            // you should not expect to actually build that door, but you may still be able to build multiple doors.
            // This will be a consideration to add in PlanFromFinalLoc.

            int maxHand = player.CurrentHandLimit;
            // Hands are capped at CurrentHandLimit and include the extra skill-based variants.
            IEnumerable<IEnumerable<Card>> possibleHands = ProspectiveHandsWithSkill(player.skill, startingCards, maxHand, pickableCards, pickableMax);

            // No max needed here.
            IDictionary<Loc, IEnumerable<PlanType>> possibleBuilds = ProspectiveBuildOptions(gs, player, possibleHands, 9999);
            // Move plans are keyed by location, so CombineMoveAndBuildPlans can pair them with the
            // build plans for the same location.
            IDictionary<Loc, List<PlanType>> possibleMoves = GetMovePlansHypothetical(gs, startLoc, startMove);
            return CombineMoveAndBuildPlans(possibleMoves, possibleBuilds, startMove, gs);
        }

        /// <summary>
        /// Generate all possible combinations of half plans that
        /// most directly start at a given location, ending with building a door or passage or room you're standing in.
        /// </summary>
        protected virtual IDictionary<Loc, IEnumerable<PlanType>> ProspectiveBuildOptions(GameState gs, Player player, IEnumerable<IEnumerable<Card>> cardCombos, int maxUsableCards)
        {
            // Builds one entry for every location that is not a tunnel tile. Each entry holds the
            // build options BuildOptionsForLocation finds there across all the given hand
            // combinations.
            Dictionary<Loc, IEnumerable<PlanType>> optionsByLoc = new Dictionary<Loc, IEnumerable<PlanType>>();

            foreach (KeyValuePair<Loc, IRoom> pair in gs.map)
            {
                if (pair.Value.Tile.tunnel != Tunnel.None)
                    continue;

                IEnumerable<PlanType> doorStuff = BuildOptionsForLocation(pair.Key, gs, cardCombos, maxUsableCards, true);

                optionsByLoc.Add(pair.Key, doorStuff);
            }
            return optionsByLoc;
        }

        /// <summary>
        /// Compute the hands that can result after drawing additional cards, optionally placing things in the hand from what you already have.
        /// </summary>
        protected virtual IEnumerable<IEnumerable<Card>> ProspectiveHandsWithSkill(Skill skill, IEnumerable<Card> startingCards, int handMax, IEnumerable<Card> pickableCards, int pickableMax)
        {
            // First yields the ordinary prospective hands. For Harmonization or Purification it
            // also yields hands one card smaller with the matching dummy card added in front, so
            // that plans can rely on that skill's effect. Being an iterator, it regenerates the
            // hands every time it is enumerated.
            foreach (IEnumerable<Card> hand in ProspectiveHands(startingCards, handMax, pickableCards, pickableMax))
                yield return hand;
            switch (skill)
            {
                case Skill.Harmonization:
                    foreach (IEnumerable<Card> hand in ProspectiveHands(startingCards, handMax - 1, pickableCards, pickableMax))
                        yield return dummyCardHarmonization.Yield().Concat(hand);
                    break;
                case Skill.Purification:
                    foreach (IEnumerable<Card> hand in ProspectiveHands(startingCards, handMax - 1, pickableCards, pickableMax))
                        yield return dummyCardPurification.Yield().Concat(hand);
                    break;
            }
        }

        /// <summary>
        /// Simulate discarding cards and picking from piles, without resampling.
        /// </summary>
        protected virtual IEnumerable<IEnumerable<Card>> ProspectiveHands(IEnumerable<Card> startingCards, int handMax, IEnumerable<Card> pickableCards, int pickableMax)
        {
            // Lists the hands reachable from startingCards plus up to pickableMax of
            // pickableCards. If everything fits in handMax, pickable cards are added as they are.
            // Otherwise every hand yielded has exactly handMax cards. Example: 5 starting cards,
            // handMax 4 and pickableMax 2 yield 4-card subsets of the starting cards, then 3
            // starting + 1 picked, then 2 starting + 2 picked.
            int startingCount = startingCards.Count();
            int pickableCount = pickableCards.Count();
            // The pick limit cannot exceed the number of pickable cards, so an oversized limit
            // works the same as "take all".
            pickableMax = Math.Min(pickableMax, pickableCount);
            if (startingCount + pickableMax <= handMax)
            {
                // When every pickable card can be taken, only one hand is possible and no subsets
                // are needed.
                if (pickableMax >= pickableCount)
                {
                    yield return startingCards.Concat(pickableCards);
                }
                else
                {
                    foreach (IEnumerable<Card> pickedCards
                        in pickableCards.SubsequencesOfLength(pickableMax))
                        yield return startingCards.Concat(pickedCards);
                }
            }
            else
            {
                // This is the fewest picks that still fill the hand. If the starting cards already
                // fill it, keeping only starting cards is yielded first, and picking starts at 1.
                int pickMin = handMax - startingCount;
                if (pickMin <= 0)
                {
                    foreach (IEnumerable<Card> handCards
                        in startingCards.SubsequencesOfLength(handMax))
                        yield return handCards;
                    pickMin = 1;
                }

                // Picks are capped at handMax - 1, so every mixed hand keeps at least one starting
                // card.
                int loopMax = Math.Min(pickableMax, handMax - 1);
                for (int picks = pickMin; picks <= loopMax; ++picks)
                    foreach (IEnumerable<Card> handCards
                        in startingCards.SubsequencesOfLength(handMax - picks))
                        foreach (IEnumerable<Card> pickedCards
                            in pickableCards.SubsequencesOfLength(picks))
                            yield return handCards.Concat(pickedCards);
            }
        }

        /// <summary>
        /// Returns plans that consist only of moving a certain distance and stopping on the way.
        /// </summary>
        protected virtual IDictionary<Loc, List<PlanType>> GetMovePlansHypothetical(GameState gs, Loc startLoc, int startingMove)
        {
            // Makes one plan per non-null, non-tunnel room. Each plan holds a single ToLoc order,
            // ends at that room, and has movesDelta set to minus its distance from the player.
            Dictionary<Loc, List<PlanType>> locPlans = new Dictionary<Loc, List<PlanType>>();

            // Distances are calculated from startLoc on a Map built from gs.map.
            Map distMap = new Map(gs.map);
            distMap.CalculateDistancesFrom(startLoc);

            foreach (KeyValuePair<Loc, IRoom> pair in gs.map)
            {
                if (pair.Value == null)
                    continue;

                if (pair.Value.Tile.tunnel != Tunnel.None)
                    continue;

                PlanType moveToPlan = new PlanType();
                moveToPlan.orders.Add(Order.ToLoc(pair.Key));
                moveToPlan.loc = pair.Key;
                int roomDist;
                roomDist = pair.Value.distFromPlayer;
                // A negative distance marks a room that cannot be reached. It gets int.MinValue,
                // so it looks as if it costs far more moves than exist.
                if (roomDist >= 0)
                    moveToPlan.movesDelta = -roomDist;
                else
                    moveToPlan.movesDelta = int.MinValue;

                List<PlanType> movePlans = new List<PlanType>();
                movePlans.Add(moveToPlan);

                locPlans.Add(pair.Key, movePlans);
            }
            return locPlans;
        }

        // Inherited implementation just adds default action end order.
        protected override PlanType DefaultAbilityPlan(GameState gs, PlanType planToGetHere)
        {
            // With prediction on, this copies the plan, adds the DefaultAction order and one-card
            // samples, and sets movesDelta to -1000. RateNormalPlan reads that value (below -100)
            // as a turn-ending plan.
            if (predictDraws)
            {
                PlanType plan = (PlanType)planToGetHere.Clone();
                plan.orders.Add(new Order(OrderType.DefaultAction));
                // An always-true criterion with pickCount 0 makes KeepAndPick put every drawn card
                // into autoCards.
                plan.sampleDraws.AddRange(GenerateSampleDraws(gs, 1, 0, (anyCard, anyGS) => true));
                plan.movesDelta = -1000;
                return plan;
            }
            return base.DefaultAbilityPlan(gs, planToGetHere);
        }

        /// <summary>
        /// With prediction on, room abilities are expanded by RoomAbilityOptionsWithPrediction,
        /// which also attaches sampled draws. Otherwise the ShortBot version is used.
        /// </summary>
        protected override IEnumerable<PlanType> RoomAbilityOptions(GameState gs, PlanType basePlan, IRoom room, int availableCards, int maxRecursion = 1)
        {
            if (predictDraws)
            {
                return RoomAbilityOptionsWithPrediction(gs, basePlan, room, availableCards, maxRecursion);
            }
            return base.RoomAbilityOptions(gs, basePlan, room, availableCards, maxRecursion);
        }

        /// <summary>
        /// Generate all room plans as variants of a starting plan (which may be empty), given such a plan needs placing.
        /// </summary>
        protected virtual IEnumerable<PlanType> RoomAbilityOptionsWithPrediction(GameState gs, PlanType basePlan, IRoom room, int availableCards, int maxRecursion = 1)
        {
            // planStages[0] holds basePlan. Each effect with several alternatives (discard
            // choices, named gems, copied rooms, portal moves) adds a new stage of partial plans
            // that copy loc and dir. Effects without alternatives write their cardsDelta, samples
            // or points straight into basePlan, which is changed in place.
            List<List<PlanType>> planStages = new List<List<PlanType>>();
            planStages.Add(new List<PlanType>());
            planStages[0].Add(basePlan);

            // Follow chains until it becomes invalid or runs out of ChainTo fields.
            Subsequence ability = room.Tile.ability;
            // A room with no ability is invalid from the start, so nothing is yielded.
            bool valid = (ability != null);
            while (valid && ability != null)
            {
                // Discard
                if (ability.discard == DiscardType.AnyAmount)
                {
                    // For AnyAmount, a stage is added holding one plan whose ChooseCard order has
                    // no card, so the modeled choice is to discard nothing.
                    List<PlanType> chooseCardDown = new List<PlanType>();
                    planStages.Add(chooseCardDown);

                    PlanType chooseCardDownBase = new PlanType();
                    chooseCardDown.Add(chooseCardDownBase);
                    chooseCardDownBase.loc = basePlan.loc;
                    chooseCardDownBase.dir = basePlan.dir;
                    chooseCardDownBase.orders.Add(new Order(OrderType.ChooseCard));
                }
                else if (ability.discard != DiscardType.None)
                {
                    if (ability.discard == DiscardType.All)
                    {
                        // Discarding everything is modeled as losing availableCards, with no
                        // choice stage.
                        basePlan.cardsDelta -= availableCards;
                        // Bench mode hard-codes this case.
                        // Score/Experience modes go in computer mode, and plans which discard your entire hand except any acquired redraws are allowed.
                    }
                    else
                    {
                        // Determine which cards can be discarded, make one plan for each.
                        List<PlanType> chooseToDiscard = new List<PlanType>();
                        planStages.Add(chooseToDiscard);

                        // One alternative is made per hand card the discard rule accepts.
                        // cardIDsNeeded records that card so later joining does not use it twice,
                        // and so the special dig rooms can read its gems.
                        foreach (Card card in gs.CurrentPlayer.hand)
                        {
                            bool matches = false;
                            switch (ability.discard)
                            {
                                case DiscardType.One:
                                    matches = true;
                                    break;
                                case DiscardType.OrichalcumOrDiamond:
                                    matches = card.gems.Contains(Gem.Diamond) || card.gems.Contains(Gem.Orichalcum);
                                    break;
                                // gem-specific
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
                                    // For the gem-specific discard types, the DiscardType value is
                                    // cast directly to a Gem, so each of these members has to
                                    // share its underlying value with the gem it names.
                                    matches = card.gems.Contains((Gem)ability.discard);
                                    break;
                            }
                            if (matches)
                            {
                                PlanType discardCard = new PlanType();
                                chooseToDiscard.Add(discardCard);
                                discardCard.loc = basePlan.loc;
                                discardCard.dir = basePlan.dir;
                                discardCard.orders.Add(new Order(OrderType.ChooseCard, card.id));

                                discardCard.cardsDelta -= 1;
                                discardCard.cardIDsNeeded.Add(card.id);
                            }
                        }
                        // Used to return here after adding one for each possibility,
                        // but outputting invalid discards is preferable.
                        if (chooseToDiscard.Count == 0)
                        {
                            // No hand card fits the discard rule, so the chain is marked invalid
                            // and this break leaves the chain loop. Nothing is yielded.
                            valid = false;
                            break;
                        }
                    }
                }

                // Draw phase
                int drawThisEffect = 0;
                // Works out how many cards this effect draws. DrawUpTo subtracts the cards held
                // and can go negative, for example up to 5 while holding 7 gives -2.
                // AmountDiscarded stays 0. PlayersAheadInScore counts players with a strictly
                // higher score.
                switch (ability.specialDraw)
                {
                    case SpecialDrawAmount.Normal:
                        drawThisEffect = ability.drawAmount;
                        break;
                    case SpecialDrawAmount.DrawUpTo:
                        drawThisEffect = ability.drawAmount - availableCards;
                        break;
                    case SpecialDrawAmount.AmountDiscarded:
                        // Concede that this can't work.
                        break;
                    case SpecialDrawAmount.AmountInHand:
                        drawThisEffect = availableCards;
                        break;
                    case SpecialDrawAmount.PlayersAheadInScore:
                        foreach (Player player in gs.players)
                        {
                            if (player.score > gs.CurrentPlayer.score)
                                ++drawThisEffect;
                        }
                        break;
                }

                // With Divination, choice-type effects draw one more card, or two more when they
                // already draw more than 4. Example: 5 becomes 7.
                if (gs.CurrentPlayer.HasSkill(Skill.Divination))
                {
                    // Divination: if drawing a known number of cards, add 1 more card (+1 card and +1 pick)
                    switch (ability.drawType)
                    {
                        case SubseqType.Choose:
                        case SubseqType.Rule:
                        case SubseqType.NameRule:
                        case SubseqType.ChooseName:
                            if (drawThisEffect > 4) // Manual adjustment for costly effect
                                drawThisEffect += 2;
                            else
                                ++drawThisEffect; // Simple case
                            break;
                    }
                }

                // Use Type to determine how draws are handled
                switch (ability.drawType)
                {
                    // Simple draws keep every drawn card, because the criterion always matches and
                    // there are no picks.
                    case SubseqType.Simple:
                        basePlan.sampleDraws.AddRange(GenerateSampleDraws(gs, drawThisEffect, 0, (anyCard, anyGS) => true));
                        break;
                    case SubseqType.Dig:
                        // The tile name chooses a filter. For Chaos Vein and Crystalarium, samples
                        // go onto each discard alternative in the latest stage and are filtered by
                        // the gems of that alternative's first discarded card: lacking them for
                        // Chaos Vein, having them for Crystalarium. Plans with no discarded card
                        // get no samples here.
                        int specialDigRoom = 0;
                        if (room.Tile.name == "Chaos Vein")
                            specialDigRoom = 1;
                        else if (room.Tile.name == "Crystalarium")
                            specialDigRoom = 2;
                        if (specialDigRoom > 0)
                        {
                            List<PlanType> digAdditionPlans = planStages[planStages.Count - 1];
                            foreach (PlanType plan in digAdditionPlans)
                            {
                                if (plan.cardIDsNeeded.Count > 0)
                                {
                                    switch (specialDigRoom)
                                    {
                                        case 1: // Chaos Vein
                                            plan.sampleDraws.AddRange(
                                                GenerateSampleDraws(
                                                    gs, drawThisEffect, ability.selectAmount,
                                                    CardFilterExt.ToFilter(RoomTiles.LacksGem(Cards.deck[plan.cardIDsNeeded[0]].gems))
                                                )
                                            );
                                            break;
                                        case 2: // Crystalarium
                                            plan.sampleDraws.AddRange(
                                                GenerateSampleDraws(
                                                    gs, drawThisEffect, ability.selectAmount,
                                                    CardFilterExt.ToFilter(RoomTiles.HasGem(Cards.deck[plan.cardIDsNeeded[0]].gems))
                                                )
                                            );
                                            break;
                                        default:
                                            throw new NotImplementedException("specialDigRoom = " + specialDigRoom);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Other dig rooms use the ability's own criteria, and the samples go
                            // onto basePlan.
                            basePlan.sampleDraws.AddRange(
                                GenerateSampleDigs(
                                    gs, drawThisEffect, ability.criteria
                                )
                            );
                        }
                        break;
                    case SubseqType.FromDiscard:
                        // Retrieving from the discard pile is deterministic, so it adds one sample
                        // rather than drawTrials. It takes up to drawThisEffect cards from the end
                        // of gemDiscard.
                        SampleDraw specialDraw = new SampleDraw();
                        for (int i = gs.gemDiscard.Count - 1; i >= 0; --i)
                        {
                            if (specialDraw.autoCards.Count >= drawThisEffect)
                                break;
                            specialDraw.autoCards.Add(gs.gemDiscard[i]); // Last card(s) you discarded are retrieved first.
                        }
                        basePlan.sampleDraws.Add(specialDraw);
                        break;
                    case SubseqType.Choose:
                        // With no criteria, KeepAndPick makes every drawn card pickable, limited
                        // to selectAmount.
                        basePlan.sampleDraws.AddRange(
                            GenerateSampleDraws(
                                gs, drawThisEffect, ability.selectAmount, null // No criteria for regular draws.
                            )
                        );
                        break;
                    case SubseqType.DigChoose:
                        // DigChoose samples dig for matching cards and then let the player keep
                        // amountToKeep of them.
                        basePlan.sampleDraws.AddRange(GenerateSampleDigChooses(gs, drawThisEffect, ability.selectAmount, ability.criteria));
                        break;

                    // RULE and NAME/RULE both prompt you to choose a card,
                    // and thus are handled together.
                    // The difference is that RULE is already chosen (Chaos Fountain) or depends
                    // only on known parameters (Onionskin Drum), so it doesn't need a loop.
                    case SubseqType.Rule:
                        // Chaos Fountain will resuse criteria badly, and deserves special handling. (No easy generic case.)
                        if (room.Tile.name == "Chaos Fountain")
                        {
                            // Each discard alternative that names a card gets samples filtered to
                            // cards lacking the gems of its first discarded card. Plans with no
                            // discarded card get nothing.
                            List<PlanType> digAdditionPlans = planStages[planStages.Count - 1];
                            foreach (PlanType plan in digAdditionPlans)
                            {
                                if (plan.cardIDsNeeded.Count > 0)
                                {
                                    // Gather gems per card we're keeping.
                                    List<Gem> discardedGems = new List<Gem>();
                                    foreach (int id in plan.cardIDsNeeded)
                                        discardedGems.AddRange(Cards.deck[id].gems);

                                    plan.sampleDraws.AddRange(
                                        GenerateSampleDraws(
                                            gs, drawThisEffect, ability.selectAmount,
                                            CardFilterExt.ToFilter(RoomTiles.LacksGem(Cards.deck[plan.cardIDsNeeded[0]].gems))
                                        )
                                    );
                                }
                            }
                        }
                        else
                        {
                            // Other Rule rooms use the ability's criteria as the auto-keep filter.
                            // Drawn cards that match are kept and the rest are pickable up to
                            // selectAmount.
                            basePlan.sampleDraws.AddRange(
                                GenerateSampleDraws(
                                    gs, drawThisEffect, ability.selectAmount, ability.criteria
                                )
                            );
                        }
                        break;
                    case SubseqType.ChooseName:
                        // A pickCount of -1 leaves every drawn card pickable, and it skips the
                        // pick-limit overflow adjustment in RateNormalPlan, which only applies
                        // when pickLimit > 0.
                        basePlan.sampleDraws.AddRange(GenerateSampleDraws(gs, drawThisEffect, -1));
                        break;
                    case SubseqType.NameRule:
                        // Adds a stage with one alternative per possible group of gemsToName gems.
                        // Each alternative holds its NameGems order and samples filtered to cards
                        // having the named gems, or lacking them when the tile is Dissonance
                        // Fountain.
                        int nameRuleCriteriaType = 0;
                        if (room.Tile.name == "Dissonance Fountain")
                            nameRuleCriteriaType = 1;

                        List<PlanType> nameAdditionPlans = new List<PlanType>();
                        planStages.Add(nameAdditionPlans);
                        foreach (IEnumerable<Gem> nameGroup in Gems.All.SubsequencesOfLength(ability.gemsToName))
                        {
                            PlanType nameAdditionPlan = new PlanType();
                            nameAdditionPlan.loc = basePlan.loc;
                            nameAdditionPlan.dir = basePlan.dir;
                            nameAdditionPlan.orders.Add(new Order(OrderType.NameGems, nameGroup.Cast<int>()));
                            switch (nameRuleCriteriaType)
                            {
                                case 0:
                                    nameAdditionPlan.sampleDraws.AddRange(
                                        GenerateSampleDraws(
                                            gs, drawThisEffect, ability.selectAmount,
                                            CardFilterExt.ToFilter(RoomTiles.HasGem(nameGroup.ToArray()))
                                        )
                                    );
                                    break;
                                case 1: // Lacks gem
                                    nameAdditionPlan.sampleDraws.AddRange(
                                        GenerateSampleDraws(
                                            gs, drawThisEffect, ability.selectAmount,
                                            CardFilterExt.ToFilter(RoomTiles.LacksGem(nameGroup.ToArray()))
                                        )
                                    );
                                    break;
                                default:
                                    throw new NotImplementedException("nameRuleCriteriaType = " + nameRuleCriteriaType);
                            }
                            nameAdditionPlans.Add(nameAdditionPlan);
                        }
                        break;
                    case SubseqType.NameDig: // Diamond Splitter; special case?
                        // Adds one alternative per group of named gems, each with dig samples.
                        // Diamond Splitter requires a card to have all the named gems, while other
                        // rooms accept any one of them.
                        bool isDiamondSplitter = false;
                        if (room.Name == "Diamond Splitter")
                            isDiamondSplitter = true;

                        List<PlanType> nameDigAdditionPlans = new List<PlanType>();
                        planStages.Add(nameDigAdditionPlans);
                        // Pair "Name any one" with "Draw digging for that card".
                        foreach (IEnumerable<Gem> nameGroup in Gems.All.SubsequencesOfLength(ability.gemsToName))
                        {
                            PlanType digAdditionPlan = new PlanType();
                            digAdditionPlan.loc = basePlan.loc;
                            digAdditionPlan.dir = basePlan.dir;
                            digAdditionPlan.orders.Add(new Order(OrderType.NameGems, nameGroup.Cast<int>()));
                            if (isDiamondSplitter)
                                digAdditionPlan.sampleDraws.AddRange(GenerateSampleDigs(gs, drawThisEffect, CardFilterExt.ToFilter(RoomTiles.HasAllGems(nameGroup.ToArray()))));
                            else
                                digAdditionPlan.sampleDraws.AddRange(GenerateSampleDigs(gs, drawThisEffect, CardFilterExt.ToFilter(RoomTiles.HasGem(nameGroup.ToArray()))));
                            nameDigAdditionPlans.Add(digAdditionPlan);
                        }
                        break;
                    case SubseqType.CopyAbility:
                        // Consider other players' rooms
                        if (maxRecursion <= 0)
                        {
                            // maxRecursion drops by one for each nested copy. When it reaches 0
                            // the chain is invalid. This break only leaves the switch, and the
                            // points step below still runs before the loop ends.
                            valid = false;
                            break;
                        }
                        List<PlanType> copyAdditionPlans = new List<PlanType>();
                        planStages.Add(copyAdditionPlans);
                        {
                            // Tracks rooms already used so that each location is copied at most
                            // once, and the plan's own location is never copied.
                            HashSet<Loc> consideredRooms = new HashSet<Loc>();
                            if (basePlan.loc != null)
                                consideredRooms.Add((Loc)basePlan.loc);
                            foreach (Player otherPlayer in gs.players)
                            {
                                if (otherPlayer != gs.CurrentPlayer && !consideredRooms.Contains(otherPlayer.Loc))
                                {
                                    // For Mystic Mirror, skip this room if copying it would cause recursion.
                                    bool isInfinite = false;
                                    // A player already chosen in basePlan's orders is skipped, so
                                    // a copy chain cannot lead back into itself.
                                    foreach(Order order in basePlan.orders)
                                        if (order.type == OrderType.ChoosePlayer && order.args.Length > 0 && order.args[0] == otherPlayer.playerNum)
                                        {
                                            isInfinite = true;
                                            break;
                                        }
                                    if (isInfinite)
                                        continue;

                                    consideredRooms.Add(otherPlayer.Loc);
                                    IRoom thereRoom = gs.map[otherPlayer.Loc];
                                    if (thereRoom != null && thereRoom.Tile.ability != null)
                                    {
                                        // Each copied room starts a new plan that carries over
                                        // loc, dir, clearedLoc and blockedLoc and adds a ToLoc
                                        // order for the other room. That room's options are then
                                        // expanded recursively with one less level allowed.
                                        PlanType plan = new PlanType();
                                        plan.loc = basePlan.loc;
                                        plan.dir = basePlan.dir;
                                        plan.clearedLoc = basePlan.clearedLoc;
                                        plan.blockedLoc = basePlan.blockedLoc;
                                        plan.orders.Add(Order.ToLoc(otherPlayer.Loc));
                                        foreach (PlanType option in RoomAbilityOptions(gs, plan, thereRoom, availableCards, maxRecursion - 1))
                                            copyAdditionPlans.Add(option);
                                    }
                                }
                            }
                        }
                        break; // CopyAbility

                    // COMPLIANCE
                    case SubseqType.ReorderTiles:
                    case SubseqType.MineCart:
                    case SubseqType.RefillMovement:
                    case SubseqType.SwapPlaces:
                    case SubseqType.DestroyRoom:
                    case SubseqType.MysticElevator:
                        // These effects are not modeled, so any chain that contains one yields no
                        // plans.
                        valid = false;
                        break;

                    // Calvabex Edition
                    case SubseqType.BuildRoom:
                    case SubseqType.Skill:
                    case SubseqType.Burn:
                        valid = false;
                        break;

                    // Road Map Edition
                    case SubseqType.PatienceVein:
                        // PatienceVein adds no draws or plans here, and the chain moves on to its
                        // next link.
                        break;

                    // Hyper Edition
                    case SubseqType.Portal:
                        // Create a list of all discovered, non-tunnel rooms.
                        IEnumerable<KeyValuePair<Loc, IRoom>> candidateRooms = gs.map.Where((pair) =>
                               pair.Value != null && pair.Value.Tile.tunnel == Tunnel.None
                            && (basePlan.clearedLoc == null || pair.Key != basePlan.clearedLoc) // No relocate to its old position
                        );

                        // Random selection (not a hypothetical prediciton that we could improve)
                        KeyValuePair<Loc, IRoom> goTo = candidateRooms.SelectRandom(rand, 1).FirstOrDefault();
                        // The portal target is picked at random. If there is no candidate room,
                        // FirstOrDefault gives a pair with a null Value and an exception is
                        // thrown.
                        if (goTo.Value != null)
                        {
                            PlanType move = new PlanType();
                            move.orders.Add(Order.ToLoc(goTo.Key));
                            move.loc = goTo.Key;
                            // A stage with a single plan leaves the number of combinations
                            // unchanged but still puts the move order into every final plan.
                            planStages.Add((new PlanType[] { move }).ToList()); // Queue up this mandatory move that generates no alternatives.
                        }
                        else
                            throw new ArgumentException("Random room is null");
                        break;

                    default:
                        throw new NotImplementedException("Unrecognized subseq type: " + ability.drawType);
                }
                // End Type-switch

                // Points and other effects
                switch (ability.points)
                {
                    // The default case sits first, but in C# case order does not affect matching.
                    // Any point effect not listed here throws.
                    default: throw new NotImplementedException("Unrecognized point effect: " + ability.points);
                    case PointEffect.None:
                        break;
                    case PointEffect.PerRawHope:
                        valid = false;
                        break;
                    case PointEffect.MinusOne:
                    case PointEffect.One:
                    case PointEffect.Two:
                        // For these three effects, the enum's underlying value is added to
                        // pointsDelta directly as the point change.
                        basePlan.pointsDelta += (int)ability.points;
                        break;
                }

                // Next link, if any
                ability = ability.chain;
            }
            // End ability chain

            if (valid)
            {
                // Plan-combination stage
                // Start at the end of the options, joining adjacent option-lists
                // with every combination of plans where their order to take cards
                // in the choose phase agrees (a card is never used twice).
                // Do this for all options lists, leaving planStages[0] as the
                // final result.
                while (planStages.Count > 1)
                {
                    // Folds the stages from right to left. The last two are joined by LegalCombos,
                    // and the result replaces the second-to-last, until only stage 0 is left.
                    // Example: stages [base], [discard A, discard B] and [name X, name Y] first
                    // become at most four joined plans, which are then joined with base.
                    List<PlanType> laterStage = planStages[planStages.Count - 1];
                    List<PlanType> earlierStage = planStages[planStages.Count - 2];
                    planStages[planStages.Count - 2] = LegalCombos(earlierStage, laterStage).ToList();
                    planStages.RemoveAt(planStages.Count - 1);
                }
                // Final results are the other options, fully combined.
                foreach (PlanType plan in planStages[0])
                    yield return plan;
            }
        }

        /// <summary>
        /// Generates several ways a normal draw
        /// could occur, varying based on hypothetical piles that could be drawn.
        /// </summary>
        /// <param name="amountToDraw">How many cards the effect draws.</param>
        /// <param name="pickCount">How many cards the effect allows you to keep. If 0, just auto these cards.</param>
        protected virtual IEnumerable<SampleDraw> GenerateSampleDraws(GameState gs, int amountToDraw, int pickCount, Subsequence.CardFilter autoCriteria = null)
        {
            // Yields drawTrials independent samples. Because this is an iterator, each new
            // enumeration simulates new draws, so callers take the samples with a single AddRange.
            for(int t = 0; t < drawTrials; ++t)
                yield return GenerateSampleDraw(gs, amountToDraw, pickCount, autoCriteria);
        }

        protected virtual SampleDraw GenerateSampleDraw(GameState gs, int amountToDraw, int pickCount, Subsequence.CardFilter autoCriteria = null)
        {
            // Draws amountToDraw simulated cards and then splits them into auto and pickable
            // cards.
            return KeepAndPick(SimulateDraw(gs, amountToDraw), pickCount, autoCriteria);
        }

        protected virtual SampleDraw KeepAndPick(IEnumerable<Card> drawnCards, int pickCount, Subsequence.CardFilter autoCriteria = null)
        {
            // With criteria, matching cards become auto cards, and non-matching cards are pickable
            // only when pickCount > 0, otherwise they are dropped. Without criteria, every card is
            // pickable whatever pickCount is. Example: with criteria and pickCount 0, only matches
            // survive. The criteria receive a null GameState.
            SampleDraw sample = new SampleDraw();
            sample.pickLimit = pickCount;

            // Don't require picking matched cards.
            if (autoCriteria != null)
                foreach (Card card in drawnCards)
                {
                    if (autoCriteria(card, null))
                        sample.autoCards.Add(card);
                    else if (pickCount > 0)
                        sample.pickableCards.Add(card);
                }
            else
                sample.pickableCards.AddRange(drawnCards);
            return sample;
        }

        protected virtual IEnumerable<SampleDraw> GenerateSampleDigs(GameState gs, int amountToDig, Subsequence.CardFilter digCriteria)
        {
            // Every dug card is kept, so each sample holds only auto cards.
            for (int t = 0; t < drawTrials; ++t)
                yield return SampleDraw.All(SimulateDig(gs, amountToDig, digCriteria));
        }

        protected virtual IEnumerable<SampleDraw> GenerateSampleDigChooses(GameState gs, int amountToDig, int amountToKeep, Subsequence.CardFilter digCriteria)
        {
            // Dug cards form the pick pool, and amountToKeep of them may be chosen.
            for (int t = 0; t < drawTrials; ++t)
                yield return SampleDraw.Pick(SimulateDig(gs, amountToDig, digCriteria), amountToKeep);
        }

        // Does not cache unselected cards. Which makes a big difference on Crystalarium.
        protected virtual IEnumerable<Card> SimulateDig(GameState gs, int amountToDig, Subsequence.CardFilter digCriteria)
        {
            // A count of zero or less yields no cards without simulating a draw.
            if (amountToDig <= 0)
                yield break;

            // Draws 999 simulated cards and yields the first amountToDig that match digCriteria.
            // Since this is an iterator, the draw only runs when the result is enumerated.
            IEnumerable<Card> bigDraw = SimulateDraw(gs, 999);
            foreach (Card card in bigDraw)
            {
                if (digCriteria(card, null))
                {
                    yield return card;
                    --amountToDig;
                    if (amountToDig <= 0)
                        break;
                }
            }
        }
    }
}
