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
        Client,

        /// <summary>A name of other versions for Unknown.</summary>
        None = Unknown,

        /// <summary>Roles this Core never sets.</summary>
        Off = 100, Rumble = 101
    }
}
