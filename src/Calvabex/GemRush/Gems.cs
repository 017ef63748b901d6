/*
 * Classifies gem enum values as standard or special and maps them to one-letter abbreviations,
 * display names, descriptions and rich-text sprite tags. GemGroup is a multiset holding one count
 * per enum value, filled from cards' current gems. Its private helper is the single payment
 * calculator: it nets cost against holdings, lets echoglass and diamonds cover standard
 * shortfalls, then applies Specialization, Improvisation and Transmutation in that order.
 * TryPayFor, MissingGemsWhenPayingFor and ImprovGemFor each expose outputs of that one helper.
 * AllCardsAllowed and AllowedCards run a separate, coarser per-card test.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System;
using Rewired;

namespace Calvabex.GemRush {
  public static class Gems {
    /// <summary>
    /// Computed once from Gems.All. AllCount sizes every GemGroup array, which is indexed by
    /// (int)gem, so enum values must fall in 0 to AllCount - 1.
    /// </summary>
    public static readonly int AllCount;
    public static readonly int StandardCount;
    public static readonly int SpecialCount;
    static Gems() {
      AllCount = All.Count();
      StandardCount = Standard.Count();
      SpecialCount = Special.Count();
    }

    /// <summary>
    /// Seven gems count as standard. Standard filters All with this test, so its order follows All.
    /// </summary>
    public static bool IsStandard(this Gem gem) {
      switch (gem) {
        case Gem.FireRuby:
        case Gem.Obsidian:
        case Gem.Permafrost:
        case Gem.Electrum:
        case Gem.Soulstone:
        case Gem.RawHope:
        case Gem.StarTear:
          return true;
      }
      return false;
    }

    public static bool IsSpecial(this Gem gem) {
      switch (gem) {
        case Gem.Diamond:
        case Gem.Echoglass:
        case Gem.Warpstone:
        case Gem.Orichalcum:
          return true;
      }
      return false;
    }

    /// <summary>
    /// Standard and Special both filter this sequence, so they and anything built by looping over
    /// them follow the order EnumUtil.GetValues gives.
    /// </summary>
    public static IEnumerable<Gem> All {
      get {
        return EnumUtil.GetValues<Gem>();
      }
    }

    public static IEnumerable<Gem> Standard {
      get {
        foreach (var gem in All) {
          if (gem.IsStandard())
            yield return gem;
        }
      }
    }

    public static IEnumerable<Gem> Special {
      get {
        foreach (var gem in All) {
          if (gem.IsSpecial())
            yield return gem;
        }
      }
    }

    /// <summary>
    /// Each listed gem gets a distinct uppercase letter that TryParseAbbrev maps back. Any other
    /// value gives "?", which does not parse.
    /// </summary>
    public static string Abbrev(this Gem gem) {
      switch (gem) {
        case Gem.FireRuby:
          return "F";
        case Gem.Obsidian:
          return "O";
        case Gem.Permafrost:
          return "P";
        case Gem.Electrum:
          return "E";
        case Gem.Soulstone:
          return "S";
        case Gem.RawHope:
          return "H";
        case Gem.StarTear:
          return "T";
        case Gem.Diamond:
          return "D";
        case Gem.Echoglass:
          return "G";
        case Gem.Warpstone:
          return "W";
        case Gem.Orichalcum:
          return "A";
      }
      return "?";
    }

    public static string Abbreviate(IEnumerable<Gem> gems) {
      var builder = new StringBuilder();
      foreach (var gem in gems) {
        builder.Append(gem.Abbrev());
      }
      return builder.ToString();
    }
    /// <summary>
    /// Inverse of Abbrev and case-sensitive; only uppercase letters match, which is why FromAbbrevs
    /// uppercases first.
    /// </summary>
    public static bool TryParseAbbrev(char c, out Gem gem) {
      switch (c) {
        case 'F':
          gem = Gem.FireRuby;
          return true;
        case 'O':
          gem = Gem.Obsidian;
          return true;
        case 'P':
          gem = Gem.Permafrost;
          return true;
        case 'E':
          gem = Gem.Electrum;
          return true;
        case 'S':
          gem = Gem.Soulstone;
          return true;
        case 'H':
          gem = Gem.RawHope;
          return true;
        case 'T':
          gem = Gem.StarTear;
          return true;
        case 'D':
          gem = Gem.Diamond;
          return true;
        case 'G':
          gem = Gem.Echoglass;
          return true;
        case 'W':
          gem = Gem.Warpstone;
          return true;
        case 'A':
          gem = Gem.Orichalcum;
          return true;
      }
      // On failure the out value is Diamond, which means nothing since the method returns false.
      gem = Gem.Diamond; return false;
    }
    /// <summary>
    /// Unrecognised characters are skipped, e.g. "fd x" yields FireRuby then Diamond. The string is
    /// read only when enumeration starts, so a null argument fails then rather than at the call.
    /// </summary>
    public static IEnumerable<Gem> FromAbbrevs(string abbreviatedGemGroup) {
      string abbrevs = abbreviatedGemGroup.ToUpper();
      for (int index = 0; index < abbrevs.Length; ++index) {
        if (TryParseAbbrev(abbrevs[index], out var gem))
          yield return gem;
      }
    }

    /// <summary>
    /// Only four gems need custom text; the rest use the enum name.
    /// </summary>
    public static string Name(this Gem gem) {
      switch (gem) {
        case Gem.FireRuby:
          return "Fire Ruby";
        case Gem.RawHope:
          return "Raw Hope";
        case Gem.StarTear:
          return "Star Tear";
        case Gem.Diamond:
          return "Diamond Dust";
        default:
          return gem.ToString();
      }
    }

    public static string Description(this Gem gem) {
      switch (gem) {
        default:
          return "Unknown";
        case Gem.FireRuby:
          return @"Fire rubies are produced when the earth cracks and bleeds.

These lustrous gemstones possess a singular fire, which can be tapped by illuminating them from just the right angle.

They are the primary source of heat in most arcane machinery.";
        case Gem.Obsidian:
          return @"This dark mineral is the residue left behind when magic is destroyed.

It symbolizes decay, but also the cycle of change and renewal, and serves as an important catalyst in many alchemical reactions.";
        case Gem.Permafrost:
          return @"This smooth, slippery coating is often found covering stalactites in underground caverns.

It resembles ice, but does not melt at any known temperature.

It is used as a lubricant and a heat sink.";
        case Gem.Electrum:
          return @"Veins of this rubbery material are often found running underneath ley lines.

It has powerful conductive properties, and is often used to convey power between various locations.";
        case Gem.Soulstone:
          return @"These spherical crystals draw hungrily at their surroundings, and can trap part of the vital energy of living things that die nearby.

Those found deep underground are often inert, but ones hidden near the surface are potent power sources for sorcerous rituals.";
        case Gem.RawHope:
          return @"Hope’s a funny thing; it has tremendous inertia, yet those who carry it are not weighed down.

It can be found welling up in the most unexpected places, and its unique kinetic properties are exploited to make tools and machine parts that are light but massive.";
        case Gem.StarTear:
          return @"When the earth was born, the stars wept for joy.  Their tears fell into the earth’s cradle and were preserved in its crust for years beyond reckoning, where they can still be found today.

Like the stars they came from, the tears shine brightly in dark places, and an experienced spelunker can use them to find north even while deep underground.";
        case Gem.Diamond:
          return $"<style=\"SpecialRule\">Spend as any standard gem</style>\n\nDiamonds are brilliant and clear, yet in their sparkle can be seen every color of the spectrum.\n\nThey are like crystal goblets, able to contain magical energies without occluding or tainting them, and they are used as a storage mechanism for all sorts of exotic power.";
        case Gem.Echoglass:
          return $"<style=\"SpecialRule\">Copies any standard gem spent at the same time</style>\n\nThese perfectly-straight shards resonate in the presence of magical fields.\n\nBy lining hollow chambers of carefully-measured size, they can be used to capture and amplify specific types of energy, making them useful for reinforcing other materials.";
        case Gem.Warpstone:
          return $"<style=\"SpecialRule\">Ignore movement limit</style>\n\nCertain kinds of trauma can rip small tears into the ether.  Normally, these tears are carried rapidly away as the earth spins on, but occasionally they can become trapped in a dense stone.\n\nSuch stones are constantly trying to fly away at right angles to reality, making them powerful sources of locomotion.";
        case Gem.Orichalcum:
          return $"<style=\"SpecialRule\">+1 point when the attached gem is used in a construction</style>\n\nRarest of metals and highly prized, orichalcum is etherically inert, making it ideal for tools and ornamentation that need to remain in proximity to activated materials.\n\nPlus, it’s all shiny and sparkly.";
      }
    }

    /// <summary>
    /// Turns bracketed names into sprite tags, e.g. "[F]" becomes &lt;sprite name="F"&gt;, the same
    /// tag Sprite builds. Each bracket is replaced on its own, so an unmatched one still produces
    /// half a tag.
    /// </summary>
    public static string SubSprites(this string str) {
      return str.Replace("[", "<sprite name=\"").Replace("]", "\">");
    }

    public static string Sprite(this Gem gem) {
      return "<sprite name=\"" + gem.Abbrev() + "\">";
    }
  }

  /// <summary>
  /// Multiset of gems stored as one count per enum value. Counts can go negative through the
  /// indexer or AddGem, and the payment helper writes negative special balances into its leftovers
  /// to mark shortfalls. Negative counts lower Count but yield nothing when enumerated.
  /// </summary>
  [Serializable]
  public class GemGroup : IEnumerable<Gem> {

    /// <summary>
    /// One shared instance, so mutating it affects every user.
    /// </summary>
    public static readonly GemGroup Zero = new GemGroup();
    private int[] counts;

    public GemGroup() {
      counts = new int[Gems.AllCount];
    }
    public GemGroup(IEnumerable<Gem> gems) {
      counts = new int[Gems.AllCount];
      AddRange(gems);
    }
    public GemGroup(params Gem[] gems) {
      counts = new int[Gems.AllCount];
      AddRange(gems);
    }
    public GemGroup(IEnumerable<Card> cards, GameState gs, Player p) {
      counts = new int[Gems.AllCount];
      foreach (var card in cards)
        AddRange(card.CurrentGems(gs, p));
    }
    /// <summary>
    /// Copies the values, so the two groups change independently.
    /// </summary>
    public GemGroup(GemGroup toCopy) {
      counts = new int[Gems.AllCount];
      for (int i = 0; i < Gems.AllCount; ++i) {
        counts[i] = toCopy.counts[i];
      }
    }

    /// <summary>
    /// No range check, so a negative amount can push a count below zero.
    /// </summary>
    public void AddGem(Gem gem, int amount = 1) {
      this[gem] += amount;
    }
    public void AddRange(IEnumerable<Gem> gems) {
      foreach (Gem g in gems)
        AddGem(g);
    }
    public void AddGroup(GemGroup group) {
      for (int i = 0; i < Gems.AllCount; ++i) {
        counts[i] += group.counts[i];
      }
    }

    public int this[Gem gem] {
      get { return counts[(int)gem]; }
      set { counts[(int)gem] = value; }
    }

    /// <summary>
    /// Sums signed counts, so negative entries reduce the total.
    /// </summary>
    public int Count {
      get {
        return counts.Sum();
      }
    }
    /// <summary>
    /// Counts only types with a positive count.
    /// </summary>
    public int UniqueTypes {
      get {
        int result = 0;
        foreach (int i in counts) {
          if (i > 0)
            ++result;
        }
        return result;
      }
    }

    /// <summary>
    /// A plain per-type comparison with no substitution; diamonds and echoglass standing in for
    /// other gems is handled only by the payment helper.
    /// </summary>
    public bool ContainsAll(GemGroup other) {
      for (int i = 0; i < Gems.AllCount; ++i) {
        if (counts[i] < other.counts[i])
          return false;
      }
      return true;
    }

    /// <summary>
    /// Attempt to pay for the given cost, taking skills, improvisation, etc. into account.
    /// </summary>
    /// <param name="cost">what does it cost</param>
    /// <param name="player">who's paying</param>
    /// <param name="forceSaveWarpstone">take losses rather than use warpstone</param>
    /// <param name="leftoverGems">what's left over after payment</param>
    /// <returns>how many gems are missing</returns>
    public int TryPayFor(GemGroup cost, Player player, bool forceSaveWarpstone, out GemGroup leftoverGems) {
      return MissingGemsWhenPayingForHelper(cost, player, forceSaveWarpstone, out var _, out leftoverGems);
    }

    /// <summary>
    /// How many gems would be missing if I tried to pay for a construction or power boost?
    /// </summary>
    /// <param name="cost">what am I trying to pay for</param>
    /// <param name="player">who's paying</param>
    /// <param name="forceSaveWarpstone">disallow using warpstone?</param>
    /// <returns>how many gems are missing</returns>
    public int MissingGemsWhenPayingFor(GemGroup cost, Player player = null, bool forceSaveWarpstone = false) {
      return MissingGemsWhenPayingForHelper(cost, player, forceSaveWarpstone, out var _, out var _);
    }

    ///<summary>
    ///Can this gem group pay for <paramref name="cost"/>, taking certain skills into account?
    ///Outputs are: 
    ///<para>
    ///<paramref name="leftovers"/> represents the spare gems left over from payment, potentially including diamonds and echoglasses
    ///</para>
    ///<para>
    ///Return value: how many gems this would be missing also paying for the construction.
    /// Zero or negative values mean paying for the construction would succeed.
    ///</para>
    ///
    /// </summary>
    private int MissingGemsWhenPayingForHelper(GemGroup cost, Player player, bool forceSaveWarpstone, out int improvGem, out GemGroup leftovers) {
      // Check whether there is something else that needs payment
      improvGem = -1;
      // Each special balance starts as held minus owed. Later steps spend from or add to these
      // balances, and negative values are shortfalls settled at the end.
      int missingGems = 0;
      leftovers = new GemGroup();
      int echoInHand = this[Gem.Echoglass] - cost[Gem.Echoglass];
      int diamondInHand = this[Gem.Diamond] - cost[Gem.Diamond];
      int warpInHand = this[Gem.Warpstone] - cost[Gem.Warpstone];
      int orInHand = this[Gem.Orichalcum] - cost[Gem.Orichalcum];

      // Orichalcum and warp are always strictly better to pay for
      if (cost[Gem.Orichalcum] > this[Gem.Orichalcum])
        missingGems += cost[Gem.Orichalcum] - this[Gem.Orichalcum];
      // Shortfalls of these two are counted here directly. At the end only the echoglass and
      // diamond balances are added again.
      if (cost[Gem.Warpstone] > this[Gem.Warpstone])
        missingGems += cost[Gem.Warpstone] - this[Gem.Warpstone];

      // Subtract gems exactly, collecting excess and goofy gems 
      foreach (var g in Gems.Standard) {
        // A positive change is a shortfall of this standard gem; a negative change is a surplus.
        int change = cost[g] - this[g];
        // Echoglass covers a shortfall only while at least one of the gem is held. Example: cost 3
        // Fire Ruby, holding 1 plus 1 echoglass gives change 2; echoglass covers 1 and the last 1
        // comes from diamonds. Holding no Fire Ruby, all 3 fall to diamonds.
        if (change > 0 && this[g] > 0) {
          int echoUsed = Math.Min(change, echoInHand);
          change -= echoUsed;
          echoInHand -= echoUsed;
        } 
        // Whatever shortfall remains is charged to diamonds, whose balance may go negative here.
        if (change > 0)
          diamondInHand -= change;
        // With Specialization, surplus of the player's color gem turns into diamonds one for one
        // instead of leftovers; e.g. cost 1 and held 3 adds 2 diamonds.
        if (player != null && player.HasSkill(Skill.Specialization) && player.colorGem == g) {
          if (change < 0)  // We're converting excess of this gem since we have specialization
            diamondInHand -= change;
        } else if (change < 0) {
          leftovers[g] -= change; // collect the excess
        }
      }

      // Use improvisation to help with goofy costs
      if (player != null && player.HasSkill(Skill.Improvisation)) {
        // Improvisation grants at most one extra diamond. It picks the first costed standard gem
        // held in surplus. Failing that, if some costed gem is held at all and echoglass remains,
        // it picks echoglass. improvGem records the chosen gem's integer value and stays -1 when
        // nothing qualifies.
        bool improved = false;
        bool hasOther = false;
        foreach (var gem in Gems.Standard) {
          if (cost[gem] > 0) {
            if (this[gem] > cost[gem]) {
              improvGem = (int)gem;
              improved = true;
              break;
            } else if (this[gem] > 0) {
              hasOther = true;
            }
          }
        }
        // Runs after the loop, so it also replaces a surplus gem picked there when an earlier
        // costed gem was held and echoglass remains.
        if (hasOther && echoInHand > 0) {
          improvGem = (int)Gem.Echoglass;
          improved = true;
        }
        if (improved) {
          ++diamondInHand;
        }
      }

      // Now, deal with transmutation by transforming two of any gem for one diamond
      if (player != null && player.HasSkill(Skill.Transmutation)) {
        // Use leftover to get what you can
        // make any gems you can't use scrap so they're fungible
        foreach (var g in Gems.Standard) {
          // Every two leftover gems of a type become one diamond, and an odd one is paired with an
          // echoglass for another. Example: 5 leftover Obsidian and 1 echoglass give 3 diamonds
          // and use up both.
          diamondInHand += leftovers[g] / 2;
          leftovers[g] %= 2;
          if (leftovers[g] > 0 && echoInHand > 0) {
            ++diamondInHand;
            --echoInHand;
            --leftovers[g];
          }
        }

        // Convert excess into more diamonds. Echoglass comes last.
        diamondInHand += echoInHand / 2;
        // Remaining echoglass converts in pairs; an odd one stays.
        echoInHand %= 2;
        // Find excess warpstone, and use annoyingly conservatively:
        // just save it unless you're otherwise missing a diamond
        int expectedWarpDiamonds = (warpInHand - 1) / 2;
        // (warpInHand - 1) / 2 truncates toward zero, so one warpstone is always kept back: 5
        // gives 2 diamonds and keeps 1, 4 gives 1 and keeps 2, and 1 or 0 gives none.
        warpInHand -= 2 * expectedWarpDiamonds;
        diamondInHand += expectedWarpDiamonds;
        // A further pair is spent only to cover a remaining diamond shortfall and only when
        // forceSaveWarpstone is false; e.g. 4 warpstone with a shortfall ends at 0 warpstone and 2
        // diamonds gained.
        if (diamondInHand < 0
            && warpInHand >= 2
            && !forceSaveWarpstone) {
          ++diamondInHand;
          warpInHand -= 2;
        }

        // Add leftover orichalcum 
        expectedWarpDiamonds = Math.Max(0, Math.Min(orInHand / 2, -diamondInHand));
        // The same variable is reused for orichalcum, whose pairs convert only as far as the
        // diamond shortfall needs; e.g. 5 orichalcum and a diamond balance of -1 spend 2 and keep
        // 3.
        orInHand -= 2 * expectedWarpDiamonds;
        diamondInHand += expectedWarpDiamonds;
      }

      // Negative echoglass or diamond balances add to the count. The count only grows from zero,
      // so zero means payment succeeds.
      if (echoInHand < 0) {
        missingGems -= echoInHand;
      }
      if (diamondInHand < 0)
        missingGems -= diamondInHand;

      // Write final results to the leftover output
      leftovers[Gem.Diamond] = diamondInHand;
      // Special slots are overwritten with the final balances, which may be negative. Standard
      // slots keep surplus that Specialization or Transmutation did not convert.
      leftovers[Gem.Echoglass] = echoInHand;
      leftovers[Gem.Warpstone] = warpInHand;
      leftovers[Gem.Orichalcum] = orInHand;

      return missingGems;
    }

    /// <summary>
    /// Should improvisation be applied when paying for a construction or boost?
    /// </summary>
    /// <param name="cost">what am I trying to pay for</param>
    /// <param name="player">who's paying</param>
    /// <param name="forceSaveWarpstone">disallow using warpstone?</param>
    public int ImprovGemFor(GemGroup cost, Player player, bool forceSaveWarpstone = false) {
      // The result is the integer value of the gem Improvisation would use, or -1 when none
      // applies.
      int result;
      MissingGemsWhenPayingForHelper(cost, player, forceSaveWarpstone, out result, out var _);
      return result;
    }

    /// <summary>
    /// Checks that every card offers at least one current gem usable with this group. p is
    /// dereferenced before any null test, so it must not be null.
    /// </summary>
    public bool AllCardsAllowed(IEnumerable<Card> cards, GameState gs, Player p, bool warpUsable = true) {
      // With Transmutation and a non-empty group, every card passes without further checks.
      if (p.HasSkill(Skill.Transmutation) && Count > 0)
        return true;
      var totalGems = new GemGroup(cards, gs, p);
      bool echoUsable = false, diamondUsable = false;
      int distinctStandard = 0;
      foreach (var gem in Gems.Standard) {
        if (this[gem] > 0) {
          ++distinctStandard;
          diamondUsable = true;
        }
        // Any held standard gem makes diamonds usable. Echoglass becomes usable when this group
        // holds two or more of a standard gem that the cards also supply.
        if (this[gem] >= 2 && totalGems[gem] >= 1) {
          echoUsable = true;
        }
      }
      if (this[Gem.Diamond] > 0)
        diamondUsable = true;

      // Transmutation, or Improvisation with at least two distinct standard gems held, also makes
      // echoglass usable.
      if (p.HasSkill(Skill.Transmutation)) {
        echoUsable = true;
      } else if (distinctStandard >= 2 && p.HasSkill(Skill.Improvisation)) {
        echoUsable = true;
      }

      foreach (var card in cards) {
        bool usable = false;
        // A card passes if any one of its current gems is held, is a usable echoglass or diamond,
        // is warpstone while warpUsable is set, or is the Specialization player's color gem while
        // diamonds are usable.
        foreach (Gem g in card.CurrentGems(gs, p)) {
          if (this[g] > 0 ||
              (g == Gem.Echoglass && echoUsable) ||
              (g == Gem.Diamond && diamondUsable) ||
              (g == Gem.Warpstone && warpUsable) ||
              (p != null && p.HasSkill(Skill.Specialization) && (g == p.colorGem) && diamondUsable)) {
            usable = true;
            break;
          }
        }
        if (!usable)
          return false;
      }
      return true;
    }

    /// <summary>
    /// Repeats the test from AllCardsAllowed but lazily yields each passing card instead of
    /// stopping at the first failure. The two agree only while their conditions stay identical.
    /// </summary>
    public IEnumerable<Card> AllowedCards(IEnumerable<Card> cards, GameState gs, Player p, bool warpUsable = true) {
      if (p.HasSkill(Skill.Transmutation) && Count > 0) {
        foreach (var card in cards)
          yield return card;
        yield break;
      }
      var totalGems = new GemGroup(cards, gs, p);
      bool echoUsable = false, diamondUsable = false;
      int distinctStandard = 0;
      foreach (var gem in Gems.Standard) {
        if (this[gem] > 0) {
          ++distinctStandard;
          diamondUsable = true;
        }
        if (this[gem] >= 2 && totalGems[gem] >= 1) {
          echoUsable = true;
        }
      }
      if (this[Gem.Diamond] > 0)
        diamondUsable = true;

      if (p.HasSkill(Skill.Transmutation)) {
        echoUsable = true;
      } else if (distinctStandard >= 2 && p.HasSkill(Skill.Improvisation)) {
        echoUsable = true;
      }

      foreach (var card in cards) {
        bool usable = false;
        foreach (Gem g in card.CurrentGems(gs, p)) {
          if (this[g] > 0 ||
              (g == Gem.Echoglass && echoUsable) ||
              (g == Gem.Diamond && diamondUsable) ||
              (g == Gem.Warpstone && warpUsable) ||
              (p != null && p.HasSkill(Skill.Specialization) && (g == p.colorGem) && diamondUsable)) {
            usable = true;
            break;
          }
        }
        if (usable)
          yield return card;
      }
    }

    /// <summary>
    /// Yields gems in enum order, each repeated by its count, so counts of 2 and 1 yield three
    /// gems. Zero or negative counts yield nothing.
    /// </summary>
    public IEnumerator<Gem> GetEnumerator() {
      for (int i = 0; i < counts.Length; ++i) {
        for (int k = 0; k < counts[i]; ++k)
          yield return (Gem)i;
      }
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return GetEnumerator();
    }

    /// <summary>
    /// One letter per gem in enum order, e.g. "FFD".
    /// </summary>
    public override string ToString() {
      return Gems.Abbreviate(this);
    }

    /// <summary>
    /// Lists only positive counts with their abbreviations, comma-separated in enum order, e.g.
    /// "(2F, 1D)"; an empty group gives "()".
    /// </summary>
    public string TotalsString() {
      StringBuilder sb = new StringBuilder();
      sb.Append("(");
      int count = 0;
      for (int i = 0; i < counts.Length; ++i) {
        if (counts[i] > 0) {
          ++count;
          if (count > 1)
            sb.Append(", ");
          sb.Append(counts[i]);
          sb.Append(((Gem)i).Abbrev());
        }
      }
      sb.Append(")");
      return sb.ToString();
    }
  }
}
