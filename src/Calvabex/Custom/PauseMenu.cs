using UnityEngine;

namespace Calvabex.Custom
{
    /// <summary>
    /// The pause menu: while shown, GameView takes no play input. Its buttons are Hide (resume)
    /// and GameView's QuitToDesktop.
    /// </summary>
    public class PauseMenu : HideActive
    {
        /// <summary>
        /// The menu starts hidden.
        /// </summary>
        public PauseMenu()
        {
            hideOnStart = true;
        }
    }
}
