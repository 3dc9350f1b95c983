using System;
using HarmonyLib;
using UnityEngine;

namespace BrasaVo.Core
{
    /// <summary>A short, stable id for this computer, from its device id and machine name; see WorldSettings.</summary>
    internal static class Computer
    {
        private static string _id;

        /// <summary>
        /// Pretend, when set, is returned instead; the computed id is worked out once and kept.
        /// </summary>
        public static string Id => Pretend ?? (_id ?? (_id =
            ((uint)(SystemInfo.deviceUniqueIdentifier + "|" + Environment.MachineName).GetStableHashCode()).ToString("x8")));

        /// <summary>Test seam: when set, stands in for this computer's id.</summary>
        internal static string Pretend;
    }

    /// <summary>
    /// Loads the world's settings once the server has loaded the world,
    /// then starts the join check.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "ServerLoadWorld")]
    internal static class LoadWorldSettings
    {
        private static void Postfix()
        {
            // World settings load before the join check starts, so it sees the world's values.
            WorldSettings.Load();
            WorldPlayerSettings.Load();
            // A failure here is logged and does not stop the world from loading.
            try { JoinCheck.ServerStarted(); }
            catch (Exception ex) { CorePlugin.Log.LogError("BrasaVo join check: could not start: " + ex); }
        }
    }

    /// <summary>
    /// Writes the world's settings into their object before the world is
    /// saved, so they are in the data being written.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "SaveWorld")]
    internal static class SaveWorldSettings
    {
        private static void Prefix()
        {
            // Runs as a prefix so the record is updated before the world's data is written out.
            WorldSettings.Save();
            WorldPlayerSettings.Save();
        }
    }
}
