namespace Calvabex.GemRush
{
    /// <summary>
    /// Who decides a seat's orders: a human at this device, a player on another device (net game),
    /// or a bot of this device.
    /// </summary>
    public enum PlayerControlType
    {
        LocalHuman,
        Remote,
        BotAdept,
    }
}
