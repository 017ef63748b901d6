using System;
using System.Collections.Generic;
using System.Linq;

namespace Calvabex.GemRush {

public static class RoomTiles {
	/// <summary>
	/// Every tile of the game, deck[i].id == i. Ids 0-3 are the tunnels.
	/// </summary>
	public static readonly List<RoomTile> deck = new List<RoomTile> ();

	/// <summary>
	/// Doors are listed East, North, West, South in the tile's unrotated frame, "-" where a side has
	/// no door; each door is its cost in gem abbreviations followed by its points. Tunnels are open
	/// on all four sides and cost nothing.
	/// </summary>
	static RoomTiles () {
		Add (0, "Overpass", "0 0 0 0").tunnel = Tunnel.Overpass;
		Add (1, "Overpass", "0 0 0 0").tunnel = Tunnel.Overpass;
		Add (2, "Turn", "0 0 0 0").tunnel = Tunnel.Turn;
		Add (3, "Turn", "0 0 0 0").tunnel = Tunnel.Turn;
		Add (4, "Portal", "OSSS4 ESSTD5 - -", new Subsequence (SubseqType.Portal, 0), ActionCost.Move);
		Add (5, "Mine Cart", "FPS2 - OPPPS5 FDD3", new Subsequence (SubseqType.MineCart, 0), ActionCost.Free);
		Add (6, "Mine Cart", "OHTT3 FF1 OSHHH5 PHD3", new Subsequence (SubseqType.MineCart, 0), ActionCost.Free);
		Add (7, "Mine Cart", "PP1 PSTTT5 SSS3 TTT3", new Subsequence (SubseqType.MineCart, 0), ActionCost.Free);
		Add (8, "Cavern", "H1 E1 - -");
		Add (9, "Mystic Elevator", "OO1 - PHH2 -", new Subsequence (SubseqType.MysticElevator, 0), ActionCost.Move);
		Add (10, "Mystic Mirror", "HD2 OST2 SH1 -", new Subsequence (SubseqType.CopyAbility, 0));
		Add (11, "Patience Vein", "PT1 FHD3 EEEET5 FFO2", new Subsequence (SubseqType.PatienceVein, 0) { chain = new Subsequence (SubseqType.Simple, 1) });
		Add (12, "Gallery", "P1 F1 - E1");
		Add (13, "Chaos Fountain", "FPPPT5 HHTD4 - PPS2", new Subsequence (SubseqType.Rule, 3) { discard = DiscardType.One, criteria = LacksDiscardedGems });
		Add (14, "Dissonance Fountain", "O1 H1 - OO1", new Subsequence (SubseqType.NameRule, 3) { gemsToName = 1, criteria = LacksNamedGems });
		Add (15, "Chaos Vein", "PSTT3 FFFFE5 OPPPH5 FEE2", new Subsequence (SubseqType.Dig, 2) { discard = DiscardType.One, criteria = LacksDiscardedGems });
		Add (16, "Grotto", "S1 O1 T1 E1");
		Add (17, "Crystalarium", "PE1 OOHH3 - -", new Subsequence (SubseqType.Dig, 2) { discard = DiscardType.One, criteria = HasDiscardedGems });
		Add (18, "Diamond Splitter", "HHTTT5 PEHTT4 OPDD4 TD2", new Subsequence (SubseqType.NameDig, 1) { selectAmount = 1, gemsToName = 2, criteria = HasAllNamedGems });
		Add (19, "Onionskin Drum", "FFFHT5 FEE2 - ESS2", new Subsequence (SubseqType.Rule, 3) { selectAmount = 1, criteria = HasGem (Gem.Diamond, Gem.Echoglass, Gem.Warpstone, Gem.Orichalcum).ToFilter () });
		Add (20, "Diamond Seam", "SSS3 FFFPT5 OOOO5 -", new Subsequence (SubseqType.Dig, 1) { criteria = HasGem (Gem.Diamond).ToFilter () });
		Add (21, "Discard Heap", "PPESH4 DDDD5 PTT2 -", new Subsequence (SubseqType.FromDiscard, 2));
		Add (22, "Sorting Room", "PPD3 - OP1 FSD3", new Subsequence (SubseqType.Choose, 2) { selectAmount = 1 });
		Add (23, "Gem Sieve", "FHH2 HH1 - E1", new Subsequence (SubseqType.DigChoose, 2) { selectAmount = 1, criteria = HasGem (Gem.Diamond, Gem.Echoglass, Gem.Warpstone, Gem.Orichalcum).ToFilter () });
		Add (24, "Naming Hall", "SH1 HH1 FESS3 -", new Subsequence (SubseqType.ChooseName, 4) { gemsToName = 1 });
		Add (25, "Resonance Fountain", "OHH2 - SS1 FOOPT4", new Subsequence (SubseqType.NameRule, 3) { selectAmount = 1, gemsToName = 1, criteria = HasNamedGem });
		Add (26, "Dowsing Room", "SS1 ESSD4 - PHH2", new Subsequence (SubseqType.NameDig, 1) { selectAmount = 1, gemsToName = 1, criteria = HasNamedGem });
		Add (27, "Scrying Pool", "SSD3 STT2 FFFHT5 FF1", new Subsequence (SubseqType.ReorderTiles, 3), ActionCost.Move);
		Add (28, "Rest Cavern", "SSST4 - OES2 ST1", new Subsequence (SubseqType.RefillMovement, 3), ActionCost.Move);
		Add (29, "Switchback", "EEEEH5 - FOPS3 OH1", new Subsequence (SubseqType.SwapPlaces, 0), ActionCost.Move);
		Add (30, "Cave-in", "- PPD3 - D1", new Subsequence (SubseqType.DestroyRoom, 0));
		Add (31, "Fire Ruby Shrine", "- OPPS3 PH1 H1", new Subsequence (SubseqType.Simple, 0) { discard = DiscardType.FireRuby, points = PointEffect.One });
		Add (32, "Obsidian Shrine", "EEE3 FD2 - PT1", new Subsequence (SubseqType.Simple, 0) { discard = DiscardType.Obsidian, points = PointEffect.One });
		Add (33, "Permafrost Shrine", "OEED4 FHD3 ED2 T1", new Subsequence (SubseqType.Simple, 0) { discard = DiscardType.Permafrost, points = PointEffect.One });
		Add (34, "Electrum Shrine", "FSD3 FPP2 PPP3 -", new Subsequence (SubseqType.Simple, 0) { discard = DiscardType.Electrum, points = PointEffect.One });
		Add (35, "Soulstone Shrine", "HHH3 TTT3 - -", new Subsequence (SubseqType.Simple, 0) { discard = DiscardType.Soulstone, points = PointEffect.One });
		Add (36, "Chamber", "H1 F1 O1 P1");
		Add (37, "Raw Hope Shrine", "FF1 FFPS3 PTT2 -", new Subsequence (SubseqType.Simple, 0) { discard = DiscardType.RawHope, points = PointEffect.One });
		Add (38, "Star Tear Shrine", "- - FDD3 OO1", new Subsequence (SubseqType.Simple, 0) { discard = DiscardType.StarTear, points = PointEffect.One });
		Add (39, "Diamond Shrine", "- - TT1 OO1", new Subsequence (SubseqType.Simple, 3) { discard = DiscardType.Diamond });
		Add (40, "Echoglass Shrine", "PPP3 - - HHT2", new Subsequence (SubseqType.Simple, 2) { discard = DiscardType.Echoglass });
		Add (41, "Warpstone Shrine", "- PESD4 PHHH4 OTD3", new Subsequence (SubseqType.Simple, 2) { discard = DiscardType.Warpstone });
		Add (42, "Hollow", "S1 P1 H1 -");
		Add (43, "Orichalcum Shrine", "FOOE3 FPD3 PDDD5 PSHT3", new Subsequence (SubseqType.Simple, 2) { discard = DiscardType.Orichalcum });
		Add (44, "Treasury", "- - SSS3 OOD3", new Subsequence (SubseqType.Simple, 0) { discard = DiscardType.OrichalcumOrDiamond, points = PointEffect.Two });
		Add (45, "Cave Sluice", "FFOS3 T1 - EEST3", new Subsequence (SubseqType.Simple, 0) { discard = DiscardType.All, specialDraw = SpecialDrawAmount.AmountDiscarded });
		Add (46, "Sorting Sluice", "- PEED4 PTTT4 FHT2", new Subsequence (SubseqType.Simple, 0) { discard = DiscardType.AnyAmount, specialDraw = SpecialDrawAmount.AmountDiscarded });
		Add (47, "Trading Post", "FETT3 - FS1 FESS3", new Subsequence (SubseqType.Simple, 2) { discard = DiscardType.One });
		Add (48, "Vault", "O1 S1 E1 T1");
		Add (49, "Supply Room", "- E1 D1 S1", new Subsequence (SubseqType.Simple, 4) { specialDraw = SpecialDrawAmount.DrawUpTo });
		Add (50, "Mirror Pool", "FH1 FD2 TTD3 TT1", new Subsequence (SubseqType.Simple, 0) { specialDraw = SpecialDrawAmount.AmountInHand });
		Add (51, "Underdog Den", "OT1 - EESD4 -", new Subsequence (SubseqType.Simple, 0) { specialDraw = SpecialDrawAmount.PlayersAheadInScore });
		Add (52, "Reckless Dig", "OOEE3 - FETD4 EES2", new Subsequence (SubseqType.Simple, 3) { points = PointEffect.MinusOne });
		Add (53, "Hope Spring", "FEE2 P1 OO1 OOHHT4", new Subsequence (SubseqType.Simple, 3) { points = PointEffect.PerRawHope });
		Add (54, "Crawlway", "FT1 FOPEST6 FPTT3 FSHD4");
		Add (55, "Shaft", "PPHHH5 - FTDD4 OOO3");
		Add (56, "Cavern", "F1 P1 E1 -");
		Add (57, "Gallery", "FFFT4 S1 OS1 S1");
		Add (58, "Grotto", "F1 E1 P1 H1");
		Add (59, "Chamber", "- F1 - SH1");
		Add (60, "Hollow", "- PSD3 - FF1");
		Add (61, "Vault", "PE1 P1 OHH2 SS1");
		Add (62, "Crawlway", "E1 T1 S1 F1");
		Add (63, "Shaft", "FOOD4 SDD3 OEES3 PSS2");
		Add (64, "Cavern", "OP1 HDDDD6 SS1 OED3");
		Add (65, "Gallery", "- OHHD4 PPP3 HH1");
		Add (66, "Grotto", "OOESS4 FHHT3 EEE3 -");
		Add (67, "Chamber", "O1 E1 F1 H1");
		Add (68, "Hollow", "P1 H1 FF2 E1");
		Add (69, "Vault", "- S1 - FOOSD5");
		Add (70, "Crawlway", "PT1 FOP1 - SS1");
		Add (71, "Shaft", "OOT2 FOE2 PES2 OPP2");
		Add (72, "Cavern", "E1 H1 S1 O1");
		Add (73, "Gallery", "FSSS4 OPHT3 - PP1");
		Add (74, "Grotto", "FFP2 - EEE3 HHHH4");
		Add (75, "Chamber", "HST1 FPH2 PH1 -");
		Add (76, "Hollow", "OTDD4 ES1 F1 S1");
		Add (77, "Vault", "HDDD5 SST2 - -");
		Add (78, "Crawlway", "FFSS3 - EETT3 -");
		Add (79, "Shaft", "- PTT2 EH1 FFH2");
	}

	private static RoomTile Add (int id, string name, string doorList, Subsequence ability = null, ActionCost abilityCost = ActionCost.Action) {
		var doors = new List<Door> ();
		var sides = doorList.Split (' ');
		for (int side = 0; side < sides.Length; side++) {
			if (sides [side] != "-") {
				int last = sides [side].Length - 1;
				var cost = new GemGroup (Gems.FromAbbrevs (sides [side].Substring (0, last)));
				doors.Add (new Door (cost, sides [side] [last] - '0', (Direction)side));
			}
		}
		var tile = new RoomTile (name, doors, id);
		tile.ability = ability;
		tile.abilityCost = abilityCost;
		deck.Add (tile);
		return tile;
	}

	/// <summary>
	/// The card shows at least one of the gems (none given: false).
	/// </summary>
	public static Predicate<Card> HasGem (params Gem[] gems) {
		return card => card.gems.HasOverlap (gems);
	}

	/// <summary>
	/// The card shows none of the gems (none given: true).
	/// </summary>
	public static Predicate<Card> LacksGem (params Gem[] gems) {
		return card => !card.gems.HasOverlap (gems);
	}

	/// <summary>
	/// The card shows all of the gems (none given: true).
	/// </summary>
	public static Predicate<Card> HasAllGems (params Gem[] gems) {
		return card => gems.All (gem => card.gems.Contains (gem));
	}

	// Criteria that depend on the running ability. The bots also call them without a game state,
	// which counts as nothing discarded and nothing named.

	private static Gem[] DiscardedGems (GameState gs) {
		if (gs == null || gs.prevDiscardIDs == null) {
			return new Gem[0];
		}
		return gs.prevDiscardIDs.SelectMany (id => Cards.deck [id].gems).ToArray ();
	}

	private static Gem[] NamedGems (GameState gs) {
		if (gs == null || gs.namedGems == null) {
			return new Gem[0];
		}
		return gs.namedGems;
	}

	private static bool LacksDiscardedGems (Card card, GameState gs) {
		return LacksGem (DiscardedGems (gs)) (card);
	}

	private static bool HasDiscardedGems (Card card, GameState gs) {
		return HasGem (DiscardedGems (gs)) (card);
	}

	private static bool LacksNamedGems (Card card, GameState gs) {
		return LacksGem (NamedGems (gs)) (card);
	}

	private static bool HasNamedGem (Card card, GameState gs) {
		return HasGem (NamedGems (gs)) (card);
	}

	private static bool HasAllNamedGems (Card card, GameState gs) {
		return HasAllGems (NamedGems (gs)) (card);
	}
}

}
