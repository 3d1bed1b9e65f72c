namespace GameModeCore
{
    /// <summary>
    /// Describes how a game mode starts once host and client have agreed on it.
    /// </summary>
    public enum GameModeStartupPolicy : byte
    {
        /// <summary>
        /// The mode uses the game's normal startup.
        /// </summary>
        Native = 0,

        /// <summary>
        /// Player spawns and the opening are held back until the host starts
        /// managed gameplay.
        /// </summary>
        Managed = 1
    }
}
