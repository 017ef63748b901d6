using System;
using System.Collections.Generic;


namespace Calvabex.GemRush.AI {

	/// <summary>
	/// A computer player: asked to think about a game state, it then offers the orders it prefers.
	/// </summary>
	public interface IBot {
		bool Thinking { get; }
		IEnumerable<Order> PreferredMoves { get; }
		void BeginThink (GameState gs, int thinkID, Action<IBot> whenFinished = null);
	}


}
