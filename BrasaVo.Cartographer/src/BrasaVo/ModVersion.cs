namespace BrasaVo
{
    /// <summary>
    /// The mod's version text.
    /// </summary>
    static class ModVersion
    {
        /// <summary>
        /// A const is copied into referencing assemblies when they are compiled.
        /// </summary>
        public const string Value = "0.10.9";
    }
}
