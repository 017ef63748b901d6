/*
 * Shows a skill as its enum name followed by a fixed one-line description chosen in a switch. The
 * text depends only on the Skill value, not on any game state.
 */
using Calvabex.GemRush;
using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.Custom
{
    /// <summary>
    /// A skill's name and what it does.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class SkillDetail : HideActive
    {

        public void Set(Skill skill)
        {
            // The enum name comes from ToString, so Skill.Caffeination shows as "Caffeination: 6
            // moves a turn instead of 3".
            GetComponent<Text>().text = skill + ": " + Description(skill);
        }

        private static string Description(Skill skill)
        {
            switch (skill)
            {
                case Skill.Decoration:
                    return "+1 point for a door paid with Warpstone or Orichalcum";
                case Skill.Evocation:
                    return "every card also gives a gem of your colour";
                case Skill.Excavation:
                    return "once a turn, a 1-point door is built whatever gems are missing";
                case Skill.Caffeination:
                    return "6 moves a turn instead of 3";
                case Skill.Specialization:
                    return "surplus gems of your colour count as Diamonds";
                case Skill.Concentration:
                    return "+1 point when your whole hand pays for a door";
                case Skill.Ostentation:
                    return "+2 points on doors worth 4 or more";
                case Skill.Conjuration:
                    return "after your action, draw up to 3 cards if you hold fewer";
                case Skill.Improvisation:
                    return "a surplus cost gem or an Echoglass covers one missing gem";
                case Skill.Oblation:
                    return "build with gems missing, losing a point for each";
                case Skill.Contemplation:
                    return "after your action, draw a card if your hand grew this turn";
                case Skill.Harmonization:
                    return "use: one card counts as two Echoglass this turn";
                case Skill.Divination:
                    return "rooms that let you choose among revealed cards reveal more";
                case Skill.Duplication:
                    return "cards showing your colour stay in your hand when you build";
                case Skill.Preparation:
                    return "2 extra moves cover one missing gem";
                case Skill.Preservation:
                    return "hand limit 5 instead of 4";
                case Skill.Prestidigitation:
                    return "at the start of your turn you may draw a card, then discard back to your hand size";
                case Skill.Permeation:
                    return "a card showing your colour also gives an Orichalcum";
                case Skill.Purification:
                    return "use: one card counts as a Diamond this turn";
                case Skill.Transmutation:
                    return "spare gems turn into Diamonds two for one, and any card may pay";
                default:
                    // Any Skill value without a case here, including one cast from an unlisted
                    // number, reads "no skill".
                    return "no skill";
            }
        }
    }
}
