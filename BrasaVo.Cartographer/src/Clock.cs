using UnityEngine;

namespace BrasaVo.Cartographer
{
    /// <summary>Real time since startup; <see cref="TestOffset"/> stays zero outside the tests.</summary>
    internal static class Clock
    {
        /// <summary>
        /// Drives the join window and the proposal wait, both in seconds.
        /// </summary>
        public static double Now => Time.realtimeSinceStartupAsDouble + TestOffset;

        internal static double TestOffset;
    }
}
