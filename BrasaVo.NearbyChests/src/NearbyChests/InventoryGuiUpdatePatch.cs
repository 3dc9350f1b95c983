/*
 * Refreshes and expires the station-to-container beams after every inventory screen update.
 */
using HarmonyLib;

namespace BrasaVo.NearbyChests
{
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    public static class InventoryGuiUpdatePatch
    {
        private static void Postfix()
        {
            ConnectionEffect.Tick();
        }
    }
}
