namespace BrasaVo.Core
{
    /// <summary>Who a setting's value belongs to in a multiplayer session.</summary>
    public enum Scope
    {
        /// <summary>One value for the whole world; the host's copy wins.</summary>
        Server,

        /// <summary>Each player's own.</summary>
        Player
    }
}
