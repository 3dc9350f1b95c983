/*
 * Scans what lies around a player, decides which of it is within sight, and proposes those finds
 * to Client. Scan reads every live network object from the scene into Seen and Spawners, then
 * Places tests world locations and ThingsSeen tests the gathered objects, folding clustered ones
 * into one proposal. Sight comes from InSight, which scales a reach by factors for trees, open
 * ground, mist, weather and night that ReadClearings keeps in static fields, so ReadClearings must
 * run before InSight is asked; Scan and Status call it first. ScanPlaces reuses the locations,
 * spawners and factors left by the last Scan and ReadClearings. Status reports the same factors as
 * rows for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    internal static class Detector
    {
        /// <summary>
        /// Reads ZNetScene's private m_instances table, the live objects keyed by their ZDO; Scan
        /// and TreesRound both walk it.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
        /// <summary>
        /// Anything more than this far above or below the player is ignored here, whatever its flat
        /// distance.
        /// </summary>
        internal const float MaxHeight = 60f;
        private const string NightIcon = "mod:sight_night";
        private const string LitNightIcon = "mod:sight_light";
        private const string WeatherIcon = "mod:sight_weather";
        private const string ForestIcon = "mod:sight_forest";
        private const string OpenIcon = "mod:sight_open";
        private const string SnowstormIcon = "mod:sight_snowstorm";
        private const string MistIcon = "mod:sight_mist";
        private const string NoCartographerIcon = "mod:sight_nocartographer";

        /// <summary>
        /// Objects gathered by the last Scan, per find. Lists are cleared but never removed, so
        /// empty lists stay and ThingsSeen skips them.
        /// </summary>
        private static readonly Dictionary<Find, List<(ZDO zdo, Vector3 pos)>> Seen = new();
        /// <summary>
        /// Taken once by reflection from Location's static s_allLocations; until Scan has set it,
        /// ScanPlaces does nothing.
        /// </summary>
        private static List<Location> _locations;
        /// <summary>
        /// Prefab hashes of every prefab carrying a SpawnArea, built on the first Scan and kept.
        /// </summary>
        private static HashSet<int> _spawners;
        /// <summary>
        /// Each demister's position and force field end range, rebuilt on every ReadClearings.
        /// </summary>
        private static readonly List<(Vector3 pos, float radius)> Clear = new();
        private static bool _snowstorm;
        private static int _trees;
        private static bool _lit;
        /// <summary>
        /// Sight factors start at 1, which changes nothing, until ReadClearings sets them.
        /// </summary>
        private static float _weather = 1f;
        private static float _night = 1f;
        private static HashSet<int> _treePrefabs;

        // Every spawner in range, where it is.
        private static readonly List<(ZDOID uid, Vector3 pos)> Spawners = new();

        public static void Scan(Player player)
        {
            ZNetScene scene = ZNetScene.instance;
            if (player == null || scene == null) return;

            _locations ??= (List<Location>)AccessTools.Field(typeof(Location), "s_allLocations").GetValue(null);
            _spawners ??= new HashSet<int>(scene.m_prefabs.Where(p => p != null && p.GetComponent<SpawnArea>() != null)
                .Select(p => p.name.GetStableHashCode()));
            Vector3 me = player.transform.position;
            // The factors must be fresh before Places and ThingsSeen call InSight.
            ReadClearings(player);
            foreach (List<(ZDO, Vector3)> list in Seen.Values) list.Clear();
            Spawners.Clear();

            foreach (KeyValuePair<ZDO, ZNetView> kv in Instances.Invoke(scene))
            {
                ZDO zdo = kv.Key;
                if (zdo == null || !zdo.IsValid()) continue;
                int prefab = zdo.GetPrefab();
                bool spawn = _spawners.Contains(prefab);
                // Only spawners and prefabs with an object find go further.
                if (!spawn && !Kinds.ObjectFinds.ContainsKey(prefab)) continue;
                Vector3 pos = zdo.GetPosition();
                if (Mathf.Abs(pos.y - me.y) > MaxHeight) continue;
                // Gather is a coarse outer bound; the real sight test comes later.
                if (Flat(pos, me) > Kinds.Gather) continue;

                // Recorded before the burial and planting checks, so a spawner still counts as
                // standing for Places even when its own find is dropped.
                if (spawn) Spawners.Add((zdo.m_uid, pos));
                if (Kinds.IsBuried(prefab) && !Burial.Exposed(zdo)) continue;
                // Planted things on cultivated ground are skipped.
                if (Kinds.Planted.Contains(prefab) && Ground.Cultivated(pos)) continue;
                if (!Kinds.ObjectFinds.TryGetValue(prefab, out Find found)) continue;
                // A list is made the first time a find turns up.
                if (!Seen.TryGetValue(found, out List<(ZDO, Vector3)> list)) Seen[found] = list = new List<(ZDO, Vector3)>();
                list.Add((zdo, pos));
            }

            // Places runs after the loop so Spawners is complete when it looks for one.
            Places(me);
            ThingsSeen(me);
        }

        public static void ScanPlaces(Player player)
        {
            if (player == null || _locations == null) return;
            Places(player.transform.position);
        }

        private static void Places(Vector3 me)
        {
            foreach (Location loc in _locations)
            {
                if (loc == null) continue;
                // The clone suffix is stripped, so "Ruin(Clone)" is looked up as "Ruin".
                string prefab = PrefabName(loc.gameObject.name);
                if (!Kinds.LocationFinds.TryGetValue(prefab, out Find find)) continue;

                Vector3 at = loc.transform.position;
                if (Mathf.Abs(at.y - me.y) > MaxHeight) continue;
                // The exterior radius both shapes the reach and widens the close range in which a
                // place is always seen.
                if (!InSight(me, at, Kinds.Reach(find, loc.m_exteriorRadius), loc.m_exteriorRadius)) continue;

                if (Standing.Applies(find.Kind, prefab) && !Standing.StandsAt(prefab, at)) continue;

                ZDOID gone = ZDOID.None;
                // With radius 10, a spawner 14 away counts and one 16 away does not; with none in
                // range the place is not proposed at all.
                if (find.Gone == "spawner")
                {
                    // The nearest spawner at the place, if one still stands there.
                    gone = Spawners
                        .Where(s => Flat(s.pos, at) <= loc.m_exteriorRadius + 5f)
                        .OrderBy(s => Flat(s.pos, at))
                        .Select(s => s.uid)
                        .DefaultIfEmpty(ZDOID.None)
                        .First();
                    if (gone.IsNone()) continue;
                }
                Client.Propose(find.Kind, prefab, at, gone);
            }
        }

        private static void ThingsSeen(Vector3 me)
        {
            foreach (KeyValuePair<Find, List<(ZDO zdo, Vector3 pos)>> kv in Seen)
            {
                Find find = kv.Key;
                List<(ZDO zdo, Vector3 pos)> instances = kv.Value;
                if (instances.Count == 0) continue;

                // Single finds are proposed one by one; a "self" gone rule ties each to its own
                // object's id.
                if (find.Rule == Rule.Single)
                {
                    foreach ((ZDO zdo, Vector3 at) in instances)
                    {
                        if (!InSight(me, at, Kinds.ThingReach(find))) continue;
                        Client.Propose(find.Kind, NameOf(zdo), at, find.Gone == "self" ? zdo.m_uid : ZDOID.None);
                    }
                    continue;
                }

                // For each instance in sight, its group holds every instance within ClusterSpan of
                // it, itself included and those out of sight too.
                var reaching = instances
                    .Where(z => InSight(me, z.pos, Kinds.ThingReach(find)))
                    .Select(z => (cur: z.zdo, near: instances.Where(o => Flat(o.pos, z.pos) <= Kinds.ClusterSpan).ToList()))
                    .ToList();
                if (reaching.Count == 0) continue;

                Kind kind = Kinds.Get(find.Kind);
                // With no kind, or a Fold that is not above zero, groups closer than 10 are folded
                // together.
                float fold = kind is { Fold: > 0f } ? kind.Fold : 10f;

                var took = new HashSet<ZDO>();
                var kept = new List<Vector3>();
                // Largest groups go first and claim their members, so a smaller group seeded by a
                // claimed object is skipped. Members at (0,0,0) and (4,0,0) give a middle of
                // (2,0,0); a middle within fold of one already kept is dropped, and a middle is
                // kept only when Propose returns true.
                foreach ((ZDO zdo, List<(ZDO zdo, Vector3 pos)> near) in reaching.OrderByDescending(g => g.near.Count))
                {
                    if (took.Contains(zdo)) continue;
                    foreach ((ZDO z, _) in near) took.Add(z);
                    Vector3 middle = near.Aggregate(Vector3.zero, (s, o) => s + o.pos) / near.Count;
                    if (kept.Any(p => Flat(p, middle) <= fold)) continue;
                    if (Client.Propose(find.Kind, NameOf(zdo), middle, ZDOID.None, near.Count)) kept.Add(middle);
                }
            }
        }

        /// <summary>
        /// Within SeenWithin plus size a thing is always seen, even in mist. Beyond that, if either
        /// end is in the Mistlands and MistSight is on, sight fails unless the player stands in a
        /// demister field; otherwise the flat distance is held against reach times the combined
        /// factor, whose open ground factor uses the player's biome.
        /// </summary>
        internal static bool InSight(Vector3 me, Vector3 at, float reach, float size = 0f)
        {
            if (Flat(at, me) <= Kinds.SeenWithin + size) return true;
            Heightmap.Biome here = BiomeAt(me);
            Heightmap.Biome there = BiomeAt(at);
            float mist = 1f;
            if (here == Heightmap.Biome.Mistlands || there == Heightmap.Biome.Mistlands)
            {
                if (Kinds.MistSight)
                {
                    if (!MistClearedAt(me)) return false;
                    mist = Kinds.MistCleared;
                }
            }
            return Flat(at, me) <= reach * Kinds.Combined(Kinds.Woods(_trees), Kinds.Open(here, _trees), mist, _weather, _night);
        }

        private static bool MistClearedAt(Vector3 me)
        {
            // Only flat distance is tested against each field's range.
            foreach ((Vector3 pos, float radius) in Clear)
                if (Flat(pos, me) <= radius) return true;
            return false;
        }

        // Uncached. Indoors there is none.
        internal static Heightmap.Biome BiomeAt(Vector3 p)
        {
            // No world generator, or standing in an interior, gives None.
            if (WorldGenerator.instance == null || Character.InInterior(p)) return Heightmap.Biome.None;
            return WorldGenerator.instance.GetBiome(p);
        }

        internal static void ReadClearings(Player player)
        {
            _trees = player != null ? TreesRound(player.transform.position) : 0;
            _lit = player != null && Lit(player);
            Clear.Clear();
            foreach (Demister demister in Demister.GetDemisters())
                if (demister != null && demister.m_forceField != null)
                    Clear.Add((demister.transform.position, demister.m_forceField.endRange));
            // Weather follows the current fog density.
            _weather = Kinds.Weather(RenderSettings.fogDensity);
            // The storm is told apart by the name of the current environment.
            _snowstorm = (EnvMan.instance?.GetCurrentEnvironment()?.m_name ?? "").IndexOf("SnowStorm", StringComparison.OrdinalIgnoreCase) >= 0
                         && Kinds.Snowstorm < 1f;
            if (_snowstorm) _weather = Mathf.Min(_weather, Kinds.Snowstorm);
            // Without EnvMan the day fraction is taken as 0.5.
            _night = Kinds.Night(EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0.5f, _lit);
            // Factors within 0.005 of 1 are snapped to exactly 1.
            if (_weather >= 0.995f) _weather = 1f;
            if (_night >= 0.995f) _night = 1f;
        }

        /// <summary>
        /// Counts tree objects within TreeRadius on the flat and MaxHeight in height.
        /// </summary>
        internal static int TreesRound(Vector3 me)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return 0;
            _treePrefabs ??= new HashSet<int>(scene.m_prefabs.Where(p => p != null && p.GetComponent<TreeBase>() != null)
                .Select(p => p.name.GetStableHashCode()));
            int n = 0;
            foreach (ZDO zdo in Instances.Invoke(scene).Keys)
            {
                if (zdo == null || !zdo.IsValid() || !_treePrefabs.Contains(zdo.GetPrefab())) continue;
                if (Flat(zdo.GetPosition(), me) > Kinds.TreeRadius) continue;
                if (Mathf.Abs(zdo.GetPosition().y - me.y) > MaxHeight) continue;
                n++;
            }
            return n;
        }

        /// <summary>
        /// True when one of the player's own lights is on with intensity over 0.05 and range over
        /// 1, or when a demister within 4 has an enabled light over 0.05 under its parent, or under
        /// itself when it has no parent; range is not checked for those.
        /// </summary>
        internal static bool Lit(Player player)
        {
            foreach (Light light in player.GetComponentsInChildren<Light>())
                if (light.enabled && light.intensity > 0.05f && light.range > 1f) return true;
            Vector3 at = player.transform.position;
            foreach (Demister demister in Demister.GetDemisters())
            {
                if (demister == null || Flat(demister.transform.position, at) > 4f) continue;
                Transform parent = demister.transform.parent != null ? demister.transform.parent : demister.transform;
                foreach (Light light in parent.GetComponentsInChildren<Light>())
                    if (light.enabled && light.intensity > 0.05f) return true;
            }
            return false;
        }

        /// <summary>
        /// Rules marks the row of the effect that set the total.
        /// </summary>
        internal struct SightRow
        {
            public string Icon;
            public string Text;
            public bool Rules;
        }

        /// <summary>
        /// Without localization the raw key is returned.
        /// </summary>
        internal static string Localize(string key, params string[] words) =>
            Localization.instance != null ? Localization.instance.Localize(key, words) : key;

        // How much can be seen now, and what is acting on it.
        internal static (int percent, List<SightRow> rows) Status(Player player)
        {
            string Change(float l)
            {
                // A factor of 0.8 gives "-20", 1.25 gives "+25", and 0 gives "-100".
                int points = Mathf.RoundToInt((l - 1f) * 100f);
                return Localize("$brasavo_cartographer_sight_change", (points > 0 ? "+" : "") + points);
            }

            var rows = new List<SightRow>();
            // Without an active cartographer item, sight is 0 with one row.
            if (!CartographerItem.Active(player))
            {
                rows.Add(new SightRow { Icon = NoCartographerIcon, Text = Localize("$brasavo_cartographer_sight_nocartographer") + ": " + Change(0f), Rules = true });
                return (0, rows);
            }

            ReadClearings(player);
            Vector3 at = player.transform.position;
            Heightmap.Biome biome = BiomeAt(at);
            // In the Mistlands outside a demister field, nothing is sought at any range.
            if (biome == Heightmap.Biome.Mistlands && Kinds.MistSight && !MistClearedAt(at))
            {
                rows.Add(new SightRow { Icon = MistIcon, Text = Localize("$brasavo_cartographer_sight_mist_dark") + ": " + Change(0f), Rules = true });
                return (0, rows);
            }

            float woods = Kinds.Woods(_trees);
            float open = Kinds.Open(biome, _trees);
            // Reaching here in the Mistlands with MistSight means the player is in a demister
            // field, so the cleared mist factor applies.
            float mist = biome == Heightmap.Biome.Mistlands && Kinds.MistSight ? Kinds.MistCleared : 1f;
            float total = Kinds.Combined(woods, open, mist, _weather, _night);

            var effects = new List<(float, string, string)>();
            if (woods < 0.995f) effects.Add((woods, ForestIcon, "$brasavo_cartographer_sight_forest"));
            if (open > 1.005f) effects.Add((open, OpenIcon, "$brasavo_cartographer_sight_open"));
            if (mist < 0.995f) effects.Add((mist, MistIcon, "$brasavo_cartographer_sight_mist_lit"));
            if (_weather < 0.995f) effects.Add(_snowstorm
                ? (_weather, SnowstormIcon, "$brasavo_cartographer_sight_snowstorm")
                : (_weather, WeatherIcon, "$brasavo_cartographer_sight_weather"));
            // The lit night label is used only when light raised the night factor above its unlit
            // value.
            if (_night < 0.995f) effects.Add(_lit && Kinds.Night(EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0.5f, false) < _night
                ? (_night, LitNightIcon, "$brasavo_cartographer_sight_night_lit")
                : (_night, NightIcon, "$brasavo_cartographer_sight_night"));
            // Marked on the effect that ruled it, one only though two match.
            int ruling = -1;
            // The first effect whose factor matches the total is marked; if none matches, no row
            // is.
            for (int i = 0; i < effects.Count; i++)
                if (Mathf.Approximately(effects[i].Item1, total) && ruling < 0) ruling = i;
            // The ruling row comes first, then the rest from weakest factor to strongest.
            foreach (int i in Enumerable.Range(0, effects.Count).OrderBy(i => i != ruling).ThenBy(i => effects[i].Item1))
                rows.Add(new SightRow { Icon = effects[i].Item2, Text = Localize(effects[i].Item3) + ": " + Change(effects[i].Item1), Rules = i == ruling });
            return (Mathf.RoundToInt(total * 100f), rows);
        }

        /// <summary>
        /// Prefabs without a name give an empty string.
        /// </summary>
        private static string NameOf(ZDO zdo)
            => Kinds.ObjectNames.TryGetValue(zdo.GetPrefab(), out string n) ? n : "";

        /// <summary>
        /// Height is left out here; MaxHeight checks it separately.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // The parenthesis the game adds to a clone's name is no part of the prefab's name.
        public static string PrefabName(string name)
        {
            // Only the first '(' matters, and surrounding spaces are trimmed.
            int open = name.IndexOf('(');
            return (open < 0 ? name : name.Substring(0, open)).Trim();
        }
    }
}
