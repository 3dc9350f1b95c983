using HarmonyLib;

namespace BrasaVo.Cartographer
{
    /// <summary>
    /// Keeps the world's marks in the world's own record when the world is saved.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "SaveWorld")]
    static class SaveWorldWithMarks
    {
        /// <summary>
        /// Runs before the save, so the record already holds the marks when the world is written.
        /// </summary>
        static void Prefix()
        {
            Server.SaveIntoWorld();
        }
    }
}
