namespace BrasaVo
{
    /// <summary>The released version of the mod.</summary>
    internal static class ModVersion
    {
        /// <summary>
        /// Kept as a constant so it can be compared and logged as fixed text.
        /// </summary>
        public const string Value = "1.0.18";
    }
}
