/*
 * Draws beams from the local player's current crafting station to the containers it draws
 * materials from, reusing a connection effect prefab found on the game's station extensions. Tick
 * runs after each inventory screen update: while the screen is visible and a station is in use, it
 * renews a short-lived beam for each usable container. It then has Expire destroy beams whose time
 * ran out or whose container or beam is gone. Highlight, called after a successful craft, keeps a
 * container's beam alive for four seconds. Beams are kept per container in Links, so a container
 * has at most one, and it is re-aimed on every renewal.
 */
using System.Collections.Generic;
using BrasaVo.Core;
using UnityEngine;

namespace BrasaVo.NearbyChests
{
    internal static class ConnectionEffect
    {
        /// <summary>
        /// Unbound (null) stops Tick from drawing anything, but Poke still draws beams for
        /// Highlight; false suppresses both.
        /// </summary>
        public static Setting<bool> Show;

        /// <summary>
        /// Tick renews beams on every update, so a beam lasts about this many seconds past its last
        /// renewal.
        /// </summary>
        private const float Timeout = 1.0f;
        private const float AfterCraft = 4f;

        private static readonly Dictionary<Container, Link> Links = new Dictionary<Container, Link>();
        /// <summary>
        /// Scratch list for Expire, since entries cannot be removed from Links while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<Container> Stale = new List<Container>();

        private static GameObject _prefab;
        /// <summary>
        /// The ZNetScene instance _prefab was looked up for; a different instance triggers a new
        /// lookup, and a null result is cached as well.
        /// </summary>
        private static ZNetScene _scanned;

        private sealed class Link
        {
            public GameObject Beam;
            /// <summary>
            /// Its bounds centre gives the container end of the beam; when null, a point above the
            /// container's position is used instead.
            /// </summary>
            public Renderer Anchor;
            /// <summary>
            /// Unscaled time after which Expire destroys the beam.
            /// </summary>
            public float Until;
        }

        public static void Tick()
        {
            CraftingStation station = Show != null && Show.Value && InventoryGui.IsVisible()
                ? NearbyContainers.Station()
                : null;

            if (station != null)
            {
                List<Container> containers = NearbyContainers.Current();
                for (int i = 0; i < containers.Count; i++)
                {
                    Poke(station, containers[i], Timeout);
                }
            }
            // Runs even when no station is active, so beams lapse once the screen closes or the
            // player leaves the station.
            Expire();
        }

        public static void Highlight(CraftingStation station, Container container)
        {
            Poke(station, container, AfterCraft);
        }

        private static void Poke(CraftingStation station, Container container, float seconds)
        {
            if (Show != null && !Show.Value)
            {
                return;
            }
            if (station == null || container == null)
            {
                return;
            }

            Link link;
            if (!Links.TryGetValue(container, out link))
            {
                GameObject prefab = Prefab();
                if (prefab == null)
                {
                    return;
                }
                // The first renderer among the container's children is kept as the anchor for
                // later re-aiming.
                Renderer anchor = container.GetComponentInChildren<Renderer>();
                Vector3 from = NearEnd(anchor, container);

                link = new Link
                {
                    Beam = Object.Instantiate(prefab, from, Quaternion.identity),
                    Anchor = anchor
                };
                Links[container] = link;
                CorePlugin.Log.LogInfo("NearbyChests: linked " + container.name.Replace("(Clone)", "")
                    + " at " + from + " to " + station.name.Replace("(Clone)", "")
                    + " at " + station.GetConnectionEffectPoint() + " with '" + prefab.name + "'");
            }
            // Max keeps the longer deadline, so a one-second renewal from Tick does not cut short
            // the four seconds set by Highlight.
            link.Until = Mathf.Max(link.Until, Time.unscaledTime + seconds);
            // Re-aimed on every renewal, not only at creation, from the anchor's current bounds to
            // the station's effect point.
            Aim(link.Beam, NearEnd(link.Anchor, container), station.GetConnectionEffectPoint());
        }

        private static void Aim(GameObject beam, Vector3 from, Vector3 to)
        {
            if (beam == null)
            {
                return;
            }
            Vector3 delta = to - from;
            // Coincident ends give no direction for LookRotation, so the beam is left as it was.
            if (delta.sqrMagnitude <= 0f)
            {
                return;
            }

            beam.transform.position = from;
            beam.transform.rotation = Quaternion.LookRotation(delta.normalized);
            // Stretches the beam along its local forward axis by the distance; ends 6 units apart
            // give a z scale of 6.
            beam.transform.localScale = new Vector3(1f, 1f, delta.magnitude);
        }

        private static Vector3 NearEnd(Renderer anchor, Container container)
        {
            return anchor != null ? anchor.bounds.center : container.transform.position + Vector3.up * 0.5f;
        }

        private static void Expire()
        {
            if (Links.Count == 0)
            {
                return;
            }
            Stale.Clear();
            float now = Time.unscaledTime;
            foreach (KeyValuePair<Container, Link> pair in Links)
            {
                // A destroyed Unity object compares equal to null, which catches containers and
                // beams removed from the world.
                if (pair.Key == null || pair.Value.Beam == null || now > pair.Value.Until)
                {
                    Stale.Add(pair.Key);
                }
            }
            for (int i = 0; i < Stale.Count; i++)
            {
                Link link = Links[Stale[i]];
                if (link.Beam != null)
                {
                    Object.Destroy(link.Beam);
                }
                Links.Remove(Stale[i]);
            }
        }

        private static GameObject Prefab()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return null;
            }
            if (scene == _scanned)
            {
                return _prefab;
            }
            _scanned = scene;

            // The scene's registered prefab list is tried first; the fallback searches loaded
            // objects, including inactive ones and assets.
            _prefab = FromPrefabList(scene) ?? FromLoadedObjects();
            if (_prefab != null)
            {
                CorePlugin.Log.LogInfo("NearbyChests borrowed the station connection effect '" + _prefab.name + "'");
            }
            else
            {
                CorePlugin.Log.LogWarning(
                    "NearbyChests found no station connection effect to borrow, so no links are drawn;"
                    + " materials are still taken from nearby containers.");
            }
            return _prefab;
        }

        private static GameObject FromPrefabList(ZNetScene scene)
        {
            foreach (GameObject prefab in scene.m_prefabs)
            {
                StationExtension extension = prefab == null ? null : prefab.GetComponent<StationExtension>();
                if (extension != null && extension.m_connectionPrefab != null)
                {
                    return extension.m_connectionPrefab;
                }
            }
            return null;
        }

        private static GameObject FromLoadedObjects()
        {
            StationExtension[] loaded = Resources.FindObjectsOfTypeAll<StationExtension>();
            for (int i = 0; i < loaded.Length; i++)
            {
                StationExtension extension = loaded[i];
                if (extension != null && extension.m_connectionPrefab != null)
                {
                    return extension.m_connectionPrefab;
                }
            }
            return null;
        }
    }
}
