/*
 * Defines a compile-time constant version string, visible only within this assembly.
 */
namespace BrasaVo
{
    internal static class SuiteVersion { public const string Value = "1.0.7"; }
}
