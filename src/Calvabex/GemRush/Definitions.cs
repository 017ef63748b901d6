using System;

namespace Calvabex.GemRush {

// Orders, order reports and saved games carry these values as ints, so a number never changes
// once it is used.

/// <summary>
/// Standard gems take 0..6 (they double as player colours), then the four special gems.
/// </summary>
public enum Gem {
	FireRuby = 0,
	Obsidian = 1,
	Permafrost = 2,
	Electrum = 3,
	Soulstone = 4,
	RawHope = 5,
	StarTear = 6,
	Diamond = 7,
	Echoglass = 8,
	Warpstone = 9,
	Orichalcum = 10,
}

/// <summary>
/// Counter-clockwise from East, so adding 2 gives the opposite side.
/// </summary>
public enum Direction {
	East = 0,
	North = 1,
	West = 2,
	South = 3,
}

public enum Tunnel {
	None = 0,
	Overpass = 1,
	Turn = 2,
}

public enum GameMode {
	Rush = 0,
	Crisis = 1,
}

/// <summary>
/// With no skill-mode bit set (flags 0), each player draws a skill.
/// </summary>
[Flags]
public enum GameSetupFlags {
	None = 0,
	SkillModeNone = 1,
	SkillModeSame = 2,
	SkillModeMask = 3,
}

/// <summary>
/// In the order of a turn: setup and Start come no later than Discard, the action phases lie
/// between Discard and Done, and GameOver comes last (GameState compares phases).
/// </summary>
public enum TurnPhase {
	SetupMap = 0,
	SetupSkills = 1,
	SetupCards = 2,
	Start = 3,
	Discard = 4,
	Move = 5,
	Build = 6,
	Enter = 7,
	AfterAction = 8,
	Burn = 9,
	Done = 10,
	GameOver = 11,
}

/// <summary>
/// 1..20 are the skills of the deck. Unassigned is the same as None, and N (one past the last
/// skill) means "leave this player's skill unassigned" when skills are handed out.
/// </summary>
public enum Skill {
	None = 0,
	Unassigned = None,
	Decoration = 1,
	Evocation = 2,
	Excavation = 3,
	Caffeination = 4,
	Specialization = 5,
	Concentration = 6,
	Ostentation = 7,
	Conjuration = 8,
	Improvisation = 9,
	Oblation = 10,
	Contemplation = 11,
	Harmonization = 12,
	Divination = 13,
	Duplication = 14,
	Preparation = 15,
	Preservation = 16,
	Prestidigitation = 17,
	Permeation = 18,
	Purification = 19,
	Transmutation = 20,
	N = 21,
}

/// <summary>
/// A player's hand is the location with the player's number (see CardLocations.HandOfPlayer).
/// </summary>
public enum CardLocation {
	Hand0 = 0,
	Hand1 = 1,
	Hand2 = 2,
	Hand3 = 3,
	Hand4 = 4,
	Hand5 = 5,
	Hand6 = 6,
	DrawPile = 7,
	DiscardPile = 8,
	BurnPile = 9,
	Revealed = 10,
}

public enum OrderType {
	NewGame = 0,
	ChangePlayerStatus = 1,
	SetPlayerSkill = 2,
	AdvanceTutorial = 3,
	Cancel = 4,
	Confirm = 5,
	ChooseLocation = 6,
	Warp = 7,
	Build = 8,
	UseRoom = 9,
	DefaultAction = 10,
	UseSkill = 11,
	ChooseCard = 12,
	ChooseCards = ChooseCard,
	ConstructWithWarpstone = 13,
	ConsiderCards = 14,
	ChooseRotation = 15,
	ChoosePlayer = 16,
	NameGems = 17,
	ConsiderNames = 18,
	DrawCard = 19,
	DrawTile = 20,
	DrawSkill = 21,
}

public enum OrderLegality {
	Legal = 0,
	ProcessingFailure = 1,
	UnrecognizedOrder = 2,
	WrongPhase = 3,
	WrongMode = 4,
	GameOver = 5,
	InvalidArgCount = 6,
	InvalidTarget = 7,
	Subsequence = 8,
	SubsequenceType = 9,
	SkillPassive = 10,
	SkillAlreadyUsed = 11,
	MovementInsufficient = 12,
	NoPath = 13,
	NoDoor = 14,
	NoRoom = 15,
	Tunnel = 16,
	AlreadyBuilt = 17,
	TileUnspecified = 18,
	NeedReverseDoor = 19,
	MustBeEmpty = 20,
	MustHavePlayer = 21,
	MustHaveAbility = 22,
	TooManyChoices = 23,
	TooFewChoices = 24,
	DuplicateChoice = 25,
	CardMissing = 26,
	WrongCardCount = 27, // deprecated
	WrongNameCount = 28, // deprecated
	GemsInsufficient = 29,
	IrrelevantCard = 30,
}

/// <summary>
/// BuildRoom, Skill and Burn are the engine's own draws; the others are room abilities.
/// </summary>
public enum SubseqType {
	Simple = 0,
	Dig = 1,
	FromDiscard = 2,
	Choose = 3,
	DigChoose = 4,
	Rule = 5,
	ChooseName = 6,
	NameRule = 7,
	NameDig = 8,
	CopyAbility = 9,
	ReorderTiles = 10,
	MineCart = 11,
	RefillMovement = 12,
	SwapPlaces = 13,
	DestroyRoom = 14,
	MysticElevator = 15,
	BuildRoom = 16,
	Skill = 17,
	Burn = 18,
	PatienceVein = 19,
	Portal = 20,
}

/// <summary>
/// Start means the subsequence has not entered its first step yet.
/// </summary>
public enum SubseqPhase {
	Start = 0,
	Discard = 1,
	Name = 2,
	Draw = 3,
	ConfirmDraw = 4,
	Choose = 5,
	Swap = 6,
	Warp = 7,
	MysticElevator = 8,
	Done = 9,
}

public enum SpecialDrawAmount {
	Normal = 0,
	DrawUpTo = 1,
	AmountDiscarded = 2,
	AmountInHand = 3,
	PlayersAheadInScore = 4,
}

/// <summary>
/// The gem-named values equal the Gem of the same name.
/// </summary>
public enum DiscardType {
	FireRuby = Gem.FireRuby,
	Obsidian = Gem.Obsidian,
	Permafrost = Gem.Permafrost,
	Electrum = Gem.Electrum,
	Soulstone = Gem.Soulstone,
	RawHope = Gem.RawHope,
	StarTear = Gem.StarTear,
	Diamond = Gem.Diamond,
	Echoglass = Gem.Echoglass,
	Warpstone = Gem.Warpstone,
	Orichalcum = Gem.Orichalcum,
	None = 11,
	One = 12,
	All = 13,
	AnyAmount = 14,
	OrichalcumOrDiamond = 15,
}

/// <summary>
/// MinusOne, One and Two are the points they give.
/// </summary>
public enum PointEffect {
	MinusOne = -1,
	None = 0,
	One = 1,
	Two = 2,
	PerRawHope = 100,
}

public enum ActionCost {
	Action = 0,
	Move = 1,
	Free = 2,
}

/// <summary>
/// Settings of an online game (NetProtocol); a game without Crisis is a Rush game.
/// </summary>
[Flags]
public enum GameFlags {
	None = 0,
	Crisis = 1,
}

[Flags]
public enum LoginTypes {
	None = 0,
	Password = 1,
	Steam = 2,
}

/// <summary>
/// A room placed in a Map (every one is a Room, see Map.CalculateDistancesFrom).
/// </summary>
public interface IRoom {
	RoomTile Tile { get; }
	string Name { get; }
	/// <summary>Null when that side has no door.</summary>
	Door GetDoor (Direction leadingDirection);
	/// <summary>Throws on a room that is not a tunnel.</summary>
	Direction TunnelExit (Direction entryDirection);
	int distFromPlayer { get; set; }
	Loc? cameFrom { get; set; }
}

}
