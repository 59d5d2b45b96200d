namespace JalnoVan.Linux.Models
{
    /// <summary>
    /// Where the Player's stream stands.
    /// </summary>
    public enum State
    {
        Unknown,
        Playing,
        Paused,
        Stopped
    }
}
