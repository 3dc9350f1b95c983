/*
 * Stops mouse-wheel scrolls over the legend from zooming the large map: Prefix saves the zoom, and
 * Postfix restores it after UpdateMap. It then re-centres the map and refreshes the player marker.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace BrasaVo.Cartographer;

[HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateMap))]
static class LegendWheel
{
    static void Prefix(Minimap __instance, out float __state)
    {
        // NaN means there is no scroll to undo, and Postfix checks for it.
        __state = float.NaN;
        if (__instance.m_mode == Minimap.MapMode.Large
         && MapTab.Showing
         && !ZInput.IsGamepadActive()
         && !Mathf.Approximately(ZInput.GetMouseScrollWheel(), 0f)
         && MapTab.PointerOverLegend())
        {
            __state = __instance.LargeZoom;
        }
    }

    static void Postfix(Minimap __instance, float __state)
    {
        if (float.IsNaN(__state)
         || Mathf.Approximately(__instance.LargeZoom, __state))
        {
            return;
        }

        // Puts back the zoom saved before UpdateMap applied the scroll.
        __instance.LargeZoom = __state;

        if (Player.m_localPlayer != null && CenterMap != null)
        {
            // Re-centres on the player at the restored zoom.
            CenterMap.Invoke(__instance, [Player.m_localPlayer.transform.position + MapOffset(__instance)]);
        }

        var cam = Utils.GetMainCamera();
        if (Player.m_localPlayer != null && PlayerMarker != null && cam != null)
        {
            PlayerMarker.Invoke(__instance, [Player.m_localPlayer, cam.transform.rotation]);
        }
    }

    /// <summary>
    /// Looked up once by name; if a lookup returns null, Postfix skips that step.
    /// </summary>
    static readonly MethodInfo CenterMap = AccessTools.Method(typeof(Minimap), "CenterMap");

    static readonly AccessTools.FieldRef<Minimap, Vector3> MapOffset = AccessTools.FieldRefAccess<Minimap, Vector3>("m_mapOffset");
    static readonly MethodInfo PlayerMarker = AccessTools.Method(typeof(Minimap), "UpdatePlayerMarker");
}
