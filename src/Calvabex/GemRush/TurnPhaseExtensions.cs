/*
 * Tells whether a turn phase works with the hand: true only for Discard and Build.
 */
using UnityEngine;

namespace Calvabex.GemRush {
public static class TurnPhaseExtensions
{
	
	public static bool UsesHand (this TurnPhase phase)
	{
		switch (phase) {
		case TurnPhase.Discard: case TurnPhase.Build: return true;
		default: return false;
		}
	}

}

} // end namespace
