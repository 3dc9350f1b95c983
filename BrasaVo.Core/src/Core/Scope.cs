namespace BrasaVo.Core
{
    /// <summary>Who a setting's value belongs to in a multiplayer session.</summary>
    public enum Scope
    {
        /// <summary>One value for the whole world; the host's copy wins.</summary>
        Server,

        /// <summary>Each player's own.</summary>
        Player,

        /// <summary>Names of other versions: Own, Local and Client mean Player, World means Server.</summary>
        Own = Player, Local = Player, Client = Player, World = Server
    }
}
