/*
 * Each sweep walks the scene's live object list, keeps the things Kinds treats as finds or that
 * carry a spawn area, and groups them per find. Known locations are then checked, and single finds
 * or clusters are proposed to Client when they are in sight. Whether something is in sight depends
 * on reach scaled by trees, open land, mist clearance, weather and night, which ReadClearings
 * stores in static fields. Status reuses those same readings to report a sight percentage and
 * labelled rows. ReadClearings must run before InSight within a sweep, and ScanPlaces relies on
 * the locations and spawners gathered by the last Scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    // Framing the unvisited. The ZNetScene instance list is walked for kinds Kinds knows,
    // and finds propose themselves to the client; places are read from the location list.
    internal static class Detector
    {
        /// <summary>
        /// Reads ZNetScene's private instance dictionary, keyed by ZDO, without copying it.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
        /// <summary>
        /// Vertical limit in world units: scans, places and tree counts skip anything more than
        /// this far above or below the player.
        /// </summary>
        private const float MaxHeight = 60f;

        /// <summary>
        /// Taken by reflection from Location's static s_allLocations on the first Scan; until then
        /// it is null and ScanPlaces does nothing.
        /// </summary>
        private static List<Location> _locations;

        // kind → its finds this sweep
        private static readonly Dictionary<Find, List<(ZDO zdo, Vector3 pos)>> Seen = new Dictionary<Find, List<(ZDO zdo, Vector3 pos)>>();

        // cleared ground in the mist: each demister's centre and its field's reach
        private static readonly List<(Vector3 at, float radius)> Clear = new List<(Vector3, float)>();

        // the sky and the night, both fractions, from the walk
        private static float _weather = 1f, _night = 1f;
        /// <summary>
        /// True when the current environment's name contains "SnowStorm" (case ignored) and
        /// Kinds.Snowstorm is below 1; it selects the snowstorm icon and label in Status.
        /// </summary>
        private static bool _snowstorm;
        /// <summary>
        /// Trees counted within 20 flat units of the player at the last ReadClearings.
        /// </summary>
        private static int _trees;
        /// <summary>
        /// Whether the player's light counts against the night this sweep.
        /// </summary>
        private static bool _lit;

        // prefab hashes of everything that carries a spawn area
        private static HashSet<int> _spawners;
        /// <summary>
        /// Built lazily like _spawners, from prefabs that carry a TreeBase.
        /// </summary>
        private static HashSet<int> _treePrefabs;

        // spawners live this sweep
        private static readonly List<(ZDOID zdo, Vector3 pos)> Spawners = new List<(ZDOID, Vector3)>();

        /// <summary>
        /// Icon keys for the rows Status builds.
        /// </summary>
        private const string NightIcon = "mod:sight_night";
        private const string LitNightIcon = "mod:sight_light";
        private const string WeatherIcon = "mod:sight_weather";
        private const string ForestIcon = "mod:sight_forest";
        private const string OpenIcon = "mod:sight_open";
        private const string SnowstormIcon = "mod:sight_snowstorm";
        private const string MistIcon = "mod:sight_mist";
        private const string NoCartographerIcon = "mod:sight_nocartographer";

        /// <summary>
        /// ReadClearings runs before the walk, so every InSight call in this sweep uses fresh
        /// weather, night, tree and clearing values.
        /// </summary>
        public static void Scan(Player player)
        {
            var scene = ZNetScene.instance;
            if (player == null || scene == null) return;

            // Cached after the first read; later sweeps reuse the same list object.
            if (_locations == null)
                _locations = (List<Location>)AccessTools.Field(typeof(Location), "s_allLocations").GetValue(null);

            // Hashed with GetStableHashCode so the names compare directly with ZDO prefab ids.
            if (_spawners == null)
                _spawners = new HashSet<int>(scene.m_prefabs.Where(p => p != null && p.GetComponent<SpawnArea>() != null)
                    .Select(p => p.name.GetStableHashCode()));

            var me = player.transform.position;
            ReadClearings(player);
            // Only the lists are emptied and the keys are kept, so ThingsSeen skips kinds with
            // nothing found this sweep.
            foreach (var list in Seen.Values) list.Clear();
            Spawners.Clear();

            foreach (var entry in Instances(scene))
            {
                var zdo = entry.Key;
                if (zdo == null || zdo.IsValid() == false) continue;

                var id = zdo.GetPrefab();
                var isSpawner = _spawners.Contains(id);
                // A spawner passes this filter even when it is not itself a find, because Places
                // needs it.
                if (isSpawner == false && Kinds.ObjectFinds.ContainsKey(id) == false) continue;

                var at = zdo.GetPosition();
                if (Mathf.Abs(at.y - me.y) > MaxHeight || Flat(at, me) > 250f) continue;
                // Spawners are recorded before the burial and planting filters, so a hidden or
                // cultivated spawner can still anchor a place.
                if (isSpawner) Spawners.Add((zdo.m_uid, at));
                // a buried thing still hidden, a cultivated plant: not findings
                if (Kinds.IsBuried(id) && Burial.Exposed(zdo) == false) continue;
                if (Kinds.Planted.Contains(id) && Ground.Cultivated(at)) continue;
                // A spawner that is not also an object find stops here.
                if (Kinds.ObjectFinds.TryGetValue(id, out var find) == false) continue;
                if (Seen.TryGetValue(find, out var found) == false) Seen[find] = found = new List<(ZDO, Vector3)>();
                found.Add((zdo, at));
            }

            Places(me);
            ThingsSeen(me);
        }

        /// <summary>
        /// Reruns only the location pass, using the Spawners list and the sight readings from the
        /// last Scan.
        /// </summary>
        public static void ScanPlaces(Player player)
        {
            if (player == null || _locations == null) return;
            Places(player.transform.position);
        }

        // a place: its kind by prefab name, and where the find is removed by its spawner,
        // the nearest spawner live this sweep
        private static void Places(Vector3 me)
        {
            foreach (var loc in _locations)
            {
                if (loc == null) continue;

                // Everything from the first '(' is cut and the rest trimmed, e.g. "Crypt (Clone)"
                // becomes "Crypt", to match the LocationFinds keys.
                var prefab = PrefabName((loc.gameObject).name);
                if (Kinds.LocationFinds.TryGetValue(prefab, out var find) == false) continue;

                var at = loc.transform.position;
                if (Mathf.Abs(at.y - me.y) > MaxHeight) continue;
                // The exterior radius both scales the reach through Kinds.Reach and widens the
                // ring in which the place is always seen.
                if (InSight(me, at, Kinds.Reach(find, loc.m_exteriorRadius), loc.m_exteriorRadius) == false) continue;
                if (Standing.Applies(find.Kind, prefab) && Standing.StandsAt(prefab, at) == false) continue;

                var spawner = ZDOID.None;
                if (find.Gone == "spawner")
                {
                    // Picks the nearest live spawner within the exterior radius plus 5 units; a
                    // spawner-bound place with none in range is not proposed.
                    spawner = Spawners.Where(s => Flat(s.pos, at) <= loc.m_exteriorRadius + 5f)
                        .OrderBy(s => Flat(s.pos, at)).Select(s => s.zdo).DefaultIfEmpty(ZDOID.None).First();
                    if (spawner.IsNone()) continue;
                }
                Client.Propose(find.Kind, prefab, at, spawner);
            }
        }

        // a single find proposes itself; the rest gather into one reading by their centroid
        private static void ThingsSeen(Vector3 me)
        {
            foreach (var pair in Seen)
            {
                var find = pair.Key;
                var list = pair.Value;
                if (list.Count == 0) continue;
                // Single finds are proposed one by one, each with its own sight test.
                if (find.Rule == Rule.Single)
                {
                    foreach (var (zdo, pos) in list)
                        if (InSight(me, pos, Kinds.ThingReach(find), 0f))
                            Client.Propose(find.Kind, NameOf(zdo), pos, find.Gone == "self" ? zdo.m_uid : ZDOID.None);
                    continue;
                }

                // Each in-sight seed gathers every find of its kind within 10 flat units, itself
                // included. Members are marked used so they do not seed again, but they can still
                // join a later seed's cluster. Example: finds at x 0, 4 and 8 with Count 3 all
                // fall within 10 of x 0 and are proposed once at x 4.
                var used = new HashSet<ZDO>();
                foreach (var (zdo, pos) in list)
                {
                    if (used.Contains(zdo) || InSight(me, pos, Kinds.ThingReach(find), 0f) == false) continue;
                    var cluster = list.Where(s => Flat(s.pos, pos) <= 10f).ToList();
                    // A seed with too few neighbours is not marked, so its neighbours still get
                    // their own try.
                    if (cluster.Count < find.Count) continue;
                    foreach (var (member, _) in cluster) used.Add(member);
                    var at = cluster.Aggregate(Vector3.zero, (s, o) => s + o.pos) / cluster.Count;
                    Client.Propose(find.Kind, NameOf(zdo), at, ZDOID.None);
                }
            }
        }

        /// <summary>
        /// Anything within SeenWithin plus size is seen whatever the conditions. Beyond that, if
        /// either end lies in the Mistlands with MistSight on, the player must stand inside a
        /// demister field. The distance must then be no more than reach times the combined factor,
        /// e.g. reach 100 and factor 0.5 give 50.
        /// </summary>
        internal static bool InSight(Vector3 me, Vector3 at, float reach, float size)
        {
            if (Flat(at, me) <= Kinds.SeenWithin + size) return true;

            var mine = BiomeAt(me);
            var theirs = BiomeAt(at);
            var cleared = 1f;
            if ((mine == Heightmap.Biome.Mistlands || theirs == Heightmap.Biome.Mistlands) && Kinds.MistSight)
            {
                if (MistClearedAt(me) == false) return false;
                cleared = Kinds.MistCleared;
            }
            return Flat(at, me) <= reach * Kinds.Combined(Kinds.Woods(_trees), Kinds.Open(mine, _trees), cleared, _weather, _night);
        }

        private static bool MistClearedAt(Vector3 me)
        {
            foreach (var (at, radius) in Clear)
                if (Flat(at, me) <= radius) return true;
            return false;
        }

        /// <summary>
        /// Returns None inside interiors or before the world generator exists, so the mist rule
        /// cannot apply there.
        /// </summary>
        internal static Heightmap.Biome BiomeAt(Vector3 p)
        {
            if (WorldGenerator.instance != null && Character.InInterior(p) == false)
                return WorldGenerator.instance.GetBiome(p);
            return Heightmap.Biome.None;
        }

        // weather, night, trees around and the mist clearings, read fresh each sweep
        internal static void ReadClearings(Player player)
        {
            _trees = player != null ? TreesRound(player.transform.position) : 0;
            _lit = player != null && Lit(player);
            // Each demister's field end range becomes the radius of a cleared circle around it.
            Clear.Clear();
            foreach (var demister in Demister.GetDemisters())
                if (demister != null && demister.m_forceField != null)
                    Clear.Add((demister.transform.position, demister.m_forceField.endRange));

            // Weather starts from fog density; a snowstorm can only lower it further, down to
            // Kinds.Snowstorm.
            _weather = Kinds.Weather(RenderSettings.fogDensity);
            _snowstorm = (EnvMan.instance?.GetCurrentEnvironment()?.m_name ?? "").IndexOf("SnowStorm", StringComparison.OrdinalIgnoreCase) >= 0
                && Kinds.Snowstorm < 1f;
            if (_snowstorm) _weather = Mathf.Min(_weather, Kinds.Snowstorm);
            _night = Kinds.Night(EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0.5f, _lit);
            // Values within 0.005 of 1 are snapped to exactly 1, which matches the thresholds
            // Status uses to hide rows.
            if (_weather >= 0.995f) _weather = 1f;
            if (_night >= 0.995f) _night = 1f;
        }

        /// <summary>
        /// Counts tree instances within 20 flat units and within the height limit.
        /// </summary>
        internal static int TreesRound(Vector3 me)
        {
            var scene = ZNetScene.instance;
            if (scene == null) return 0;

            if (_treePrefabs == null)
                _treePrefabs = new HashSet<int>(scene.m_prefabs.Where(p => p != null && p.GetComponent<TreeBase>() != null)
                    .Select(p => p.name.GetStableHashCode()));

            var count = 0;
            foreach (var zdo in Instances(scene).Keys)
                if (zdo != null && zdo.IsValid() && _treePrefabs.Contains(zdo.GetPrefab())
                    && Flat(zdo.GetPosition(), me) <= 20f && Mathf.Abs(zdo.GetPosition().y - me.y) <= MaxHeight)
                    count++;
            return count;
        }

        // a light the player carries, or one standing by a demister within reach
        internal static bool Lit(Player player)
        {
            // A carried light counts only if enabled, brighter than 0.05 and reaching past 1 unit.
            foreach (var light in player.GetComponentsInChildren<Light>())
                if (light.enabled && light.intensity > 0.05f && light.range > 1f) return true;

            var me = player.transform.position;
            foreach (var demister in Demister.GetDemisters())
            {
                if (demister == null || Flat(demister.transform.position, me) > 4f) continue;
                // For a demister within 4 units, lights are searched from its parent, so a light
                // on the same object beside it counts, with no range test.
                var root = demister.transform.parent != null ? demister.transform.parent : demister.transform;
                foreach (var light in root.GetComponentsInChildren<Light>())
                    if (light.enabled && light.intensity > 0.05f) return true;
            }
            return false;
        }

        // weather, night, the biome, and the clearings as composition rows
        internal static (int sight, List<SightRow> rows) Status(Player player)
        {
            string change(float m)
            {
                // Turns a factor into a signed percent change, e.g. 0.8 gives -20, 1.25 gives +25
                // and 0 gives -100.
                var p = Mathf.RoundToInt((m - 1) * 100);
                return cw("$brasavo_cartographer_sight_change", (p > 0 ? "+" : "") + p);
            }

            var rows = new List<SightRow>();
            // without a Cartographer nothing is looked for at all
            if (CartographerItem.Active(player) == false)
            {
                rows.Add(new SightRow { Icon = NoCartographerIcon, Text = cw("$brasavo_cartographer_sight_nocartographer") + ": " + change(0), Rules = true });
                return (0, rows);
            }

            ReadClearings(player);
            var me = player.transform.position;
            var biome = BiomeAt(me);
            if (biome == Heightmap.Biome.Mistlands && Kinds.MistSight && MistClearedAt(me) == false)
            {
                rows.Add(new SightRow { Icon = MistIcon, Text = cw("$brasavo_cartographer_sight_mist_dark") + ": " + change(0), Rules = true });
                return (0, rows);
            }

            var woods = Kinds.Woods(_trees);
            var openland = Kinds.Open(biome, _trees);
            // Unlike InSight, only the player's own biome is checked here.
            var cleared = biome == Heightmap.Biome.Mistlands && Kinds.MistSight ? Kinds.MistCleared : 1f;
            var effective = Kinds.Combined(woods, openland, cleared, _weather, _night);
            // composition rows only for multipliers other than 1.00
            var effects = new List<(float value, string icon, string label)>();
            if (woods < 0.995f) effects.Add((woods, ForestIcon, "$brasavo_cartographer_sight_forest"));
            if (openland > 1.005f) effects.Add((openland, OpenIcon, "$brasavo_cartographer_sight_open"));
            if (cleared < 0.995f) effects.Add((cleared, MistIcon, "$brasavo_cartographer_sight_mist_lit"));
            if (_weather < 0.995f) effects.Add((_weather, _snowstorm ? SnowstormIcon : WeatherIcon,
                _snowstorm ? "$brasavo_cartographer_sight_snowstorm" : "$brasavo_cartographer_sight_weather"));
            if (_night < 0.995f)
                effects.Add(_lit && Kinds.Night(EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0.5f, false) < _night
                    ? (_night, LitNightIcon, "$brasavo_cartographer_sight_night_lit")
                    : (_night, NightIcon, "$brasavo_cartographer_sight_night"));
            // the row whose own factor is the ruling one decides, never a later equal
            var rulingIndex = -1;
            for (var k = 0; k < effects.Count; k++)
                if (Mathf.Approximately(effects[k].value, effective) && rulingIndex < 0) rulingIndex = k;
            // The ruling row comes first, then the rest ordered from lowest factor to highest.
            foreach (var k in Enumerable.Range(0, effects.Count).OrderBy(i => i == rulingIndex ? 0 : 1).ThenBy(i => effects[i].value))
                rows.Add(new SightRow
                {
                    Icon = effects[k].icon,
                    Text = cw(effects[k].label) + ": " + change(effects[k].value),
                    Rules = k == rulingIndex
                });
            // For example, an effective factor of 0.63 reports 63.
            return (Mathf.RoundToInt(effective * 100), rows);
        }

        private static string NameOf(ZDO zdo)
        {
            // Yields an empty string for prefabs without an ObjectNames entry.
            return Kinds.ObjectNames.TryGetValue(zdo.GetPrefab(), out var name) ? name : "";
        }

        /// <summary>
        /// Horizontal distance on the x and z axes only; height is handled separately through
        /// MaxHeight.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b)
        {
            var dx = a.x - b.x;
            var dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        public static string PrefabName(string name)
        {
            var paren = name.IndexOf('(');
            return (paren >= 0 ? name.Substring(0, paren) : name).Trim();
        }

        /// <summary>
        /// Returns the key unchanged when no Localization instance exists yet.
        /// </summary>
        internal static string cw(string key, params string[] words)
        {
            if (Localization.instance == null) return key;
            return Localization.instance.Localize(key, words);
        }

        // One labelled composition row: icon + text, and whether it rules the sight.
        internal struct SightRow
        {
            public string Icon;
            public string Text;
            public bool Rules;
        }
    }
}
