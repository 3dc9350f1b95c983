/*
 * Holds one compile-time constant version string for use within this assembly.
 */
namespace BrasaVo
{
    internal static class SuiteVersion
    {
        public const string Value = "1.0.6";
    }
}
