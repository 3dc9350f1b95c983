/*
 * Holds the suite's version string as one compile-time constant.
 */
namespace BrasaVo
{
    internal static class SuiteVersion
    {
        public const string Value = "1.0.8";
    }
}
