/*
 * Defines cards as fixed gem arrays plus skill-dependent extra gems. Cards builds one shared deck
 * in a static constructor, and each card's id equals its index in the deck. CardPile wraps a list
 * of cards so they can be looked up, filtered and removed by id.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Calvabex.GemRush {
  // Card objects track their own gems, so their instance IDs
  // must be saved, either individually or in CardPiles
  public class Card {
    public readonly int id;
    public readonly Gem[] gems;

    public Card(Gem[] gems, int id) {
      this.gems = gems;
      this.id = id;
    }

    /// <summary>
    /// The card marked as the game's transmogrified card, compared by reference, reports the
    /// state's gems instead of its own.
    /// </summary>
    public IEnumerable<Gem> CurrentGems(GameState gs, Player p) {
      if (gs.transmogrifiedCard == this)
        return gs.TransmogrifiedGems;
      return GemsForPlayer(p);
    }

    /// <summary>
    /// Printed gems come first. A player with both Evocation and Permeation gets both extras; a
    /// null player gets none.
    /// </summary>
    public IEnumerable<Gem> GemsForPlayer(Player p) {
      foreach (var gem in gems)
        yield return gem;
      if (p != null) {
        if (p.HasSkill(Skill.Evocation))
          yield return p.colorGem;
        if (p.HasSkill(Skill.Permeation) && gems.Contains(p.colorGem))
          yield return Gem.Orichalcum;
      }
    }

    /// <summary>
    /// Returns at most one extra gem, checking Evocation first, so a player with both skills gets
    /// no Orichalcum here although GemsForPlayer yields it.
    /// </summary>
    public Gem? ExtraGemForPlayer(Player p) {
      if (p != null) {
        if (p.HasSkill(Skill.Evocation))
          return p.colorGem;
        if (p.HasSkill(Skill.Permeation) && gems.Contains(p.colorGem))
          return Gem.Orichalcum;
      }
      return null;
    }

    /// <summary>
    /// Uses enum names, e.g. "(Diamond+Warpstone)".
    /// </summary>
    public override string ToString() {
      if (gems == null) return "(null)";
      switch (gems.Length) {
        case 0:
          return "()";
        case 1:
          return $"({gems[0]})";
        case 2:
          return $"({gems[0]}+{gems[1]})";
        default:
          StringBuilder builder = new StringBuilder();
          builder.Append("(");
          builder.Append(gems[0]);
          for (int i = 1; i < gems.Length; ++i) {
            builder.Append("+");
            builder.Append(gems[i]);
          }
          builder.Append(")");
          return builder.ToString();
      }
    }
  }

  public static class Cards {

    /// <summary>
    /// AddCard takes each id from deck.Count, so deck[i].id equals i.
    /// </summary>
    public static readonly List<Card> deck;
    static Cards() {
      deck = new List<Card>(75);
      // -- Add 8 Diamonds ---
      for (int i = 0; i < 8; ++i) {
        AddCard(Gem.Diamond);
      }
      // --- Add one of every 2-gem card of standard gems ---
      foreach (var gem1 in Gems.Standard) {
        // Each standard gem with every other standard gem
        foreach (var gem2 in Gems.Standard) {
          // Pairs are ordered, so (a,b) and (b,a) are separate cards. If Gems.All lists each gem
          // once, this gives 8 + 42 + 21 + 4 = 75 cards, matching the initial capacity.
          if (gem1 != gem2)
            AddCard(gem1, gem2);
        }
        // And each with the three other special gems
        AddCard(gem1, Gem.Echoglass);
        AddCard(gem1, Gem.Warpstone);
        AddCard(gem1, Gem.Orichalcum);
      }
      AddCard(Gem.Echoglass, Gem.Warpstone);
      AddCard(Gem.Echoglass, Gem.Orichalcum);
      AddCard(Gem.Diamond, Gem.Warpstone);
      AddCard(Gem.Diamond, Gem.Orichalcum);
    }

    private static void AddCard(Gem g) {
      deck.Add(new Card(new[] { g }, deck.Count));
    }

    private static void AddCard(Gem g, Gem h) {
      deck.Add(new Card(new[] { g, h }, deck.Count));
    }
  }

  public static class CardLocations {
    public static CardLocation HandOfPlayer(int playerNum) {
      return (CardLocation)playerNum;
    }
  }

  public class CardPile : List<Card> {

    public CardPile() { }

    public CardPile(Card item) {
      Add(item);
    }

    public CardPile(IEnumerable<Card> items) : base(items) {
    }

    /// <summary>
    /// True for null or empty ids; a repeated id passes with a single matching card.
    /// </summary>
    public bool ContainsIDs(IEnumerable<int> ids) {
      if (ids != null) foreach (int id in ids) {
          if (FindIndex(card => card.id == id) < 0)
            return false;
        }
      return true;
    }

    /// <summary>
    /// Yields in the order of ids, skips absent ids, and yields the same card again for a repeated
    /// id.
    /// </summary>
    public IEnumerable<Card> CardsOfIDs(IEnumerable<int> ids) {
      if (ids != null) foreach (int id in ids) {
          var c = Find(card => card.id == id);
          if (c != null) yield return c;
        } 
    }

    /// <summary>
    /// Walks the pile rather than ids, so a repeated id counts once, and only printed gems are
    /// added, with no transmogrification or skill extras.
    /// </summary>
    public GemGroup GemsOfIDs(IEnumerable<int> ids) {
      var result = new GemGroup();
      if (ids != null) foreach (var card in this) {
          if (ids.Contains(card.id))
            result.AddRange(card.gems);
        }
      return result;
    }

    /// <summary>
    /// Lazy: a card is removed only when enumeration reaches it, after it is yielded, so a result
    /// that is never enumerated removes nothing.
    /// </summary>
    public IEnumerable<Card> RemoveIDs(IEnumerable<int> ids) {
      if (ids == null) yield break;
      foreach (int id in ids) {
        int index = FindIndex(card => card.id == id);
        if (index >= 0) {
          yield return this[index];
          RemoveAt(index);
        }
      }
    }

    public IEnumerable<int> CardIDs() {
      foreach (var c in this) {
        yield return c.id;
      }
    }
  }
}
