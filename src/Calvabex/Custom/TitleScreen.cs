using UnityEngine;

namespace Calvabex.Custom
{
    /// <summary>
    /// The title screen; quitting from the game goes through it.
    /// </summary>
    public class TitleScreen : MonoBehaviour
    {
        public static TitleScreen one;

        /// <summary>
        /// one is set on construction; the latest instance wins.
        /// </summary>
        public TitleScreen()
        {
            one = this;
        }

        public void Quit()
        {
            Application.Quit();
        }
    }
}
