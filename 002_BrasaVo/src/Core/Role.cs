namespace BrasaVo.Core
{
    /// <summary>
    /// What this game instance is to the session.
    /// </summary>
    public enum Role
    {
        /// <summary>
        /// The default value, before the instance's part in the session is known.
        /// </summary>
        Unknown,
        DedicatedServer,
        Host,
        Client
    }
}
