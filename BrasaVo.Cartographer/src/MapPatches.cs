/*
 * Harmony patches on the game's Minimap let a map tab share it. An Update postfix drives the tab
 * each frame. An UpdateMap prefix hands gamepad input to the tab and raises the shared Eating
 * flag, which makes the pin lookup, pin naming, icon and filter patches skip the game's code.
 * While the tab shows, click and remove patches go to the tab instead. FadedTile is a RawImage
 * whose flagged sides fade to clear. A second UpdateMap patch notes the zoom before the update,
 * then applies a stepped zoom-in, recentres the map and places the player marker.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace BrasaVo.Cartographer
{
    // Drives the map tab every frame.
    [HarmonyPatch(typeof(Minimap), "Update")]
    internal static class MapTabUpdate
    {
        private static void Postfix(Minimap __instance)
        {
            // Errors are caught and logged through Plugin.LogOnce, so they do not escape into the
            // game's Update.
            try { MapTab.Update(__instance); }
            catch (Exception e) { Plugin.LogOnce("map tab: " + e); }
        }
    }

    // While the tab shows on the large map and a gamepad is in use, the tab
    // takes the controller input for the length of the map update.
    [HarmonyPatch(typeof(Minimap), "UpdateMap")]
    internal static class TabController
    {
        /// <summary>
        /// Read by the pin patches below; it is true only from this Prefix to the Finalizer of the
        /// same UpdateMap call.
        /// </summary>
        internal static bool Eating;

        private static void Prefix(Minimap __instance, bool takeInput)
        {
            // All four must hold: input is taken, the tab shows, the map is large and a gamepad is
            // active, so mouse and keyboard keep the usual pin handling.
            Eating = takeInput && MapTab.Showing
                && __instance.m_mode == Minimap.MapMode.Large
                && ZInput.IsGamepadActive();
            if (!Eating) return;
            try { MapTab.Controller(__instance); }
            catch (Exception e) { Plugin.LogOnce("map tab controller: " + e); }
        }

        /// <summary>
        /// A finalizer runs even when UpdateMap throws, so the flag cannot stay raised and block
        /// pin actions on later frames.
        /// </summary>
        private static void Finalizer() { Eating = false; }
    }

    // No pin is found under the cursor while the tab has the gamepad.
    [HarmonyPatch(typeof(Minimap), "GetClosestPin")]
    internal static class TabControllerNoPin
    {
        private static bool Prefix(ref Minimap.PinData __result)
        {
            // Returning false skips the game's lookup and hands back a null pin.
            if (!TabController.Eating) return true;
            __result = null;
            return false;
        }
    }

    // No new pin name input while the tab has the gamepad.
    [HarmonyPatch(typeof(Minimap), "ShowPinNameInput")]
    internal static class TabControllerNoNewPin
    {
        private static bool Prefix() { return !TabController.Eating; }
    }

    // No pin icon is selected while the tab has the gamepad.
    [HarmonyPatch(typeof(Minimap), "SelectIcon")]
    internal static class TabControllerNoPinPicker
    {
        private static bool Prefix() { return !TabController.Eating; }
    }

    // No pin filter is toggled while the tab has the gamepad.
    [HarmonyPatch(typeof(Minimap), "ToggleIconFilter")]
    internal static class TabControllerNoPinFilter
    {
        private static bool Prefix() { return !TabController.Eating; }
    }

    // The tab forgets its state when the map goes.
    [HarmonyPatch(typeof(Minimap), "OnDestroy")]
    internal static class MapTabForget
    {
        private static void Prefix() { MapTab.Forget(); }
    }

    // A double click places no pin while the tab shows.
    [HarmonyPatch(typeof(Minimap), "OnMapDblClick")]
    internal static class NoPinsOnTab1
    {
        private static bool Prefix() { return !MapTab.Showing; }
    }

    // A left click goes to the tab while it shows.
    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    internal static class NoPinsOnTab2
    {
        private static bool Prefix(Minimap __instance)
        {
            // Returning false skips the game's own left-click handling.
            if (!MapTab.Showing) return true;
            MapTab.Click(__instance);
            return false;
        }
    }

    // While the tab shows, removing a pin under the pointer hides what the
    // tab has there instead.
    [HarmonyPatch(typeof(Minimap), "RemovePinUnderPointer")]
    internal static class NoPinsOnTab3
    {
        private static bool Prefix(Minimap __instance)
        {
            if (!MapTab.Showing) return true;
            MapTab.HideUnderPointer(__instance);
            return false;
        }
    }

    // An image whose sides flagged open fade out to transparent.
    internal sealed class FadedTile : RawImage
    {
        /// <summary>
        /// Bit flags for Open that can be combined: Left | Top = 9 fades the left and top sides.
        /// </summary>
        public const int
            Left = 1 << 0, Right = 1 << 1, Bottom = 1 << 2, Top = 1 << 3;

        // A four by four grid of vertices: the fade spans the outer quarter
        // of each side.
        private static readonly float[] Stops = { 0f, 0.25f, 0.75f, 1f };
        private const float Fade = 0.25f;

        private int _open;
        public int Open
        {
            get { return _open; }
            set
            {
                // An unchanged value skips the mesh rebuild.
                if (_open == value) return;
                _open = value;
                SetVerticesDirty();
            }
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var inner = GetPixelAdjustedRect();
            var uv = uvRect;
            Color32 core = color;
            // Sixteen vertices are added row by row from the bottom, so vertex ry*4+rx sits at
            // column rx and row ry, and its UV takes the same fractions of uvRect.
            for (var ry = 0; ry < 4; ry++)
            {
                for (var rx = 0; rx < 4; rx++)
                {
                    // The outer ring of the grid is clear on the open sides.
                    var clear =
                        rx == 0 && (_open & Left) != 0
                        || rx == 3 && (_open & Right) != 0
                        || ry == 0 && (_open & Bottom) != 0
                        || ry == 3 && (_open & Top) != 0;
                    // Alpha runs from 0 at a clear vertex to the colour's alpha one stop in, a
                    // quarter of the side. A corner vertex is clear when either of its sides is
                    // open.
                    var c = core;
                    if (clear) c.a = 0;
                    vh.AddVert(
                        new Vector3(
                            inner.x + Stops[rx] * inner.width,
                            inner.y + Stops[ry] * inner.height),
                        c,
                        new Vector2(
                            uv.x + Stops[rx] * uv.width,
                            uv.y + Stops[ry] * uv.height));
                }
            }
            for (var ry = 0; ry < 3; ry++)
            {
                for (var rx = 0; rx < 3; rx++)
                {
                    // Cell rx=1, ry=2 starts at vertex 9, and its triangles (9,13,14) and
                    // (14,10,9) cover its corners 9, 10, 13 and 14.
                    var i = ry * 4 + rx;
                    vh.AddTriangle(i, i + 4, i + 5);
                    vh.AddTriangle(i + 5, i + 1, i);
                }
            }
        }
    }

    // Zooming in on the large map by the wheel or the zoom keys divides the
    // zoom by one step; the map is then centred on the player plus the map
    // offset, a drag stays anchored under the pointer and the player marker
    // is placed at the new zoom. A wheel turn over the tab's legend leaves
    // the zoom as it was.
    [HarmonyPatch(typeof(Minimap), "UpdateMap")]
    internal static class MapZoomSteps
    {
        private static readonly MethodInfo CenterMap =
            AccessTools.Method(typeof(Minimap), "CenterMap");
        private static readonly AccessTools.FieldRef<Minimap, Vector3>
            MapOffset = AccessTools.FieldRefAccess<Minimap, Vector3>("m_mapOffset");

        private static readonly MethodInfo PlayerMarker =
            AccessTools.Method(typeof(Minimap), "UpdatePlayerMarker");
        private static readonly FieldInfo NameInput =
            AccessTools.Field(typeof(Minimap), "m_nameInput");
        private static readonly AccessTools.FieldRef<Minimap, bool> DragView =
            AccessTools.FieldRefAccess<Minimap, bool>("m_dragView");
        private static readonly AccessTools.FieldRef<Minimap, Vector3> DragWorld =
            AccessTools.FieldRefAccess<Minimap, Vector3>("m_dragWorldPos");

        private static void Prefix(
            Minimap __instance, bool takeInput, out (float large, float zoom) __state)
        {
            // A zoom of NaN means there is no target, and Postfix then changes nothing.
            __state = (__instance.LargeZoom, float.NaN);

            // Only mouse and keyboard zoom on the large map gets a target here; with a gamepad or
            // while typing, the zoom stays NaN.
            if (!takeInput || __instance.m_mode != Minimap.MapMode.Large
                || ZInput.IsGamepadActive() || Minimap.InTextInput()) return;
            var axis = ZInput.GetMouseScrollWheel();
            // A wheel turn over the legend targets the old zoom, so Postfix undoes any zoom
            // UpdateMap made from that turn.
            if (MapTab.Showing && !Mathf.Approximately(axis, 0f)
                && MapTab.PointerOverLegend())
            {
                __state.zoom = __state.large;
                return;
            }
            // A wheel value of 0.1 clamps to 0.05 and doubles to 0.1, so one notch divides a zoom
            // of 0.5 by 1.1, to about 0.455. A zoom-in key adds 0.5, which divides by 1.5.
            var turn = Mathf.Clamp(axis, -0.05f, 0.05f) * 2f;
            // The zoom keys count when the name input field is absent or inactive, so typing a pin
            // name does not zoom.
            if (!(NameInput?.GetValue(__instance) is Component name
                && name.gameObject.activeSelf))
            {
                if (ZInput.GetButtonDown("MapZoomIn")) turn += 0.5f;
                if (ZInput.GetButtonDown("MapZoomOut")) turn -= 0.5f;
            }
            // Only zooming in gets a target; zooming out or a net turn of zero leaves zoom as NaN.
            if (turn > 0f)
                __state.zoom = __state.large / (1f + turn);
        }

        private static void Postfix(Minimap __instance, (float large, float zoom) __state)
        {
            // Nothing is done when there is no target or when UpdateMap already landed on it.
            if (float.IsNaN(__state.zoom)
                || Mathf.Approximately(__instance.LargeZoom, __state.zoom)) return;
            __instance.LargeZoom = __state.zoom;
            // Recentring uses the player position plus the map offset, and it is skipped when
            // there is no player or no CenterMap method.
            if (Player.m_localPlayer != null && CenterMap != null)
                CenterMap.Invoke(
                    __instance,
                    new object[] { Player.m_localPlayer.transform.position + MapOffset(__instance) });
            // During a drag, the world point under the pointer is found again at the new zoom, so
            // the drag stays anchored there.
            if (DragView(__instance) && MapTab.ScreenToWorldOf != null)
                DragWorld(__instance) = MapTab.ScreenToWorldOf(__instance, ZInput.pointerPosition);
            // The player marker is placed at the new zoom right away.
            var cam = Utils.GetMainCamera();
            if (Player.m_localPlayer != null && PlayerMarker != null && cam != null)
                PlayerMarker.Invoke(
                    __instance, new object[] { Player.m_localPlayer, cam.transform.rotation });
        }
    }
}
