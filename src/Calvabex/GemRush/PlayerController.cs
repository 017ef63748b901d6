using Calvabex.GemRush.AI;

namespace Calvabex.GemRush
{
    /// <summary>
    /// The controller of one seat. A bot seat keeps its own bot, so it is not shared between
    /// seats that think at the same time.
    /// </summary>
    public class PlayerController
    {
        public PlayerControlType controlType;
        public IBot bot;

        public PlayerController(PlayerControlType controlType)
        {
            this.controlType = controlType;
        }

        public bool IsBot()
        {
            return controlType == PlayerControlType.BotAdept;
        }
    }
}
