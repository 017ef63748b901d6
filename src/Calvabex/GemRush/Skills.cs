using System.Collections.Generic;

namespace Calvabex.GemRush {

public static class Skills {
	private const Skill firstSkill = Skill.Decoration;
	private const Skill lastSkill = Skill.Transmutation;

	/// <summary>
	/// The skill deck: every skill a player can hold, in numeric order.
	/// </summary>
	public static IEnumerable<Skill> Enabled () {
		for (var skill = firstSkill; skill <= lastSkill; skill++) {
			yield return skill;
		}
	}

	/// <summary>
	/// False for None (= Unassigned) and for N.
	/// </summary>
	public static bool IsEnabled (Skill skill) {
		return skill >= firstSkill && skill <= lastSkill;
	}

	/// <summary>
	/// The skills used on a chosen card (UseSkill with a card id).
	/// </summary>
	public static bool TargetsCard (Skill skill) {
		return skill == Skill.Harmonization || skill == Skill.Purification;
	}
}

}
