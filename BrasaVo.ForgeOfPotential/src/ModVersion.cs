/*
 * Holds the version string the plugin reports in its metadata and load log.
 */
namespace BrasaVo
{
    static class ModVersion
    {
        public const string Value = "1.0.13";
    }
}
