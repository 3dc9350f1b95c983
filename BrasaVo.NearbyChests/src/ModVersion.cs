/*
 * Holds the mod's version string as a compile-time constant.
 */
namespace BrasaVo {
    internal static class ModVersion { public const string Value = "1.0.10"; }
}
