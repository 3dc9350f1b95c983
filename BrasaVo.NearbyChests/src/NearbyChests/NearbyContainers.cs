/*
 * Finds the containers a player may draw crafting materials from: those within range of the local
 * player's current crafting station that pass the ward, access and in-use checks. Current rebuilds
 * the list at most every quarter second for the same station and range, sorted nearest first, and
 * always returns the same shared list, so a caller that keeps it across a refresh copies it.
 * CountIn sums an item's count over that list, and Claim takes network ownership before a
 * container's inventory is changed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BrasaVo.Core;
using UnityEngine;

namespace BrasaVo.NearbyChests
{
    internal static class NearbyContainers
    {
        /// <summary>
        /// Unbound or false makes Station return null, which turns off container counting, fetching
        /// and beams.
        /// </summary>
        public static Setting<bool> Enabled;
        public static Setting<float> Range;

        private static readonly List<Container> Usable = new List<Container>();
        private static readonly List<Piece> Nearby = new List<Piece>();
        private static readonly Comparison<Container> ByDistance = CompareByDistance;

        /// <summary>
        /// Calls the container's own CheckAccess for a player id through a delegate with virtual
        /// dispatch.
        /// </summary>
        private static readonly Func<Container, long, bool> CheckAccess =
            AccessTools.MethodDelegate<Func<Container, long, bool>>(
                AccessTools.Method(typeof(Container), "CheckAccess", new Type[] { typeof(long) }), null, virtualCall: true);

        private static readonly AccessTools.FieldRef<Container, ZNetView> NView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

        private const float CacheSeconds = 0.25f;

        private static CraftingStation _station;
        private static float _range;
        /// <summary>
        /// Starts at negative infinity so the first call always refreshes.
        /// </summary>
        private static float _at = float.NegativeInfinity;
        private static Vector3 _centre;

        public static CraftingStation Station()
        {
            if (Enabled == null || !Enabled.Value)
            {
                return null;
            }
            Player player = Player.m_localPlayer;
            return player == null ? null : player.GetCurrentCraftingStation();
        }

        public static List<Container> Current()
        {
            CraftingStation station = Station();
            if (station == null)
            {
                // Cleared so no caller sees containers of a station the player has left; resetting
                // _station forces a refresh at the next station.
                Usable.Clear();
                _station = null;
                return Usable;
            }

            // A missing setting falls back to 10, and negative values become 0.
            float range = Mathf.Max(0f, Range != null ? Range.Value : 10f);
            if (station == _station && range == _range && Time.unscaledTime - _at < CacheSeconds)
            {
                return Usable;
            }
            _station = station;
            _range = range;
            _at = Time.unscaledTime;

            Refresh(station, range);
            return Usable;
        }

        public static int CountIn(string sharedName, int quality, bool matchWorldLevel)
        {
            List<Container> containers = Current();
            int total = 0;
            for (int i = 0; i < containers.Count; i++)
            {
                total += containers[i].GetInventory().CountItems(sharedName, quality, matchWorldLevel);
            }
            return total;
        }

        /// <summary>Takes ownership of a container, as moving its items requires on a shared server.</summary>
        public static bool Claim(Container container)
        {
            ZNetView view = NView(container);
            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }
            // Callers go ahead only when ownership is held once the claim has been made.
            return view.IsOwner();
        }

        private static void Refresh(CraftingStation station, float range)
        {
            Usable.Clear();
            Nearby.Clear();

            // Set before sorting, because CompareByDistance measures from it.
            _centre = station.transform.position;
            Piece.GetAllPiecesInRadius(_centre, range, Nearby);

            long playerId = Game.instance.GetPlayerProfile().GetPlayerID();
            for (int i = 0; i < Nearby.Count; i++)
            {
                Container container = Nearby[i].GetComponent<Container>();
                if (container != null && MayTakeFrom(container, playerId))
                {
                    Usable.Add(container);
                }
            }
            Usable.Sort(ByDistance);
        }

        private static bool MayTakeFrom(Container container, long playerId)
        {
            ZNetView view = NView(container);
            if (view == null || !view.IsValid())
            {
                return false;
            }

            // Containers flagged to respect wards are skipped when the player lacks access to a
            // ward covering their position.
            if (container.m_checkGuardStone && !PrivateArea.CheckAccess(container.transform.position, 0f, false, false))
            {
                return false;
            }
            if (!CheckAccess(container, playerId))
            {
                return false;
            }

            // A container whose in-use flag is set is skipped.
            return view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 0;
        }

        private static int CompareByDistance(Container a, Container b)
        {
            // Measured from the station itself rather than around a traversed path.
            float distance = (a.transform.position - _centre).sqrMagnitude;
            // Squared distances keep the same order without taking square roots.
            return distance.CompareTo((b.transform.position - _centre).sqrMagnitude);
        }
    }
}
