/*
 * Wraps a card predicate as a Subsequence.CardFilter that ignores the GameState argument.
 */
using System;
using UnityEngine;

namespace Calvabex.GemRush {
public static class CardFilterExt
{
	public static Subsequence.CardFilter ToFilter (this Predicate<Card> predicate)
	{ return delegate (Card card, GameState gs) { return predicate(card); }; }

}

} // end namespace
