// Stand-in for the game's world as the Cartographer reads it: a small synthetic terrain (biomes, heights,
// forest), the placed locations, time of day and weather, terrain edits, portals, the vegvisir's find, and helpers.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Heightmap
{
    public enum Biome { None, Meadows, Swamp, Mountain, BlackForest, Plains, AshLands, DeepNorth, Ocean, Mistlands }
}

// The same world for every game instance, from pure functions of the point only, so any thread may sample it.
// Rings out from the centre: meadows, black forest with swamps in its lows, plains, mistlands; mountains on the
// heights (the start is dry land), ocean below the shore and past 10 km, the deep north and the ash lands beyond ±8 km. Water is at 30 m.
public partial class WorldGenerator
{
    public static WorldGenerator instance = new WorldGenerator();

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z, 0.02f, false);

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float h = Ground(wx, wy), ring = Mathf.Sqrt(wx * wx + wy * wy) + Noise(wx / 900f + 17f, wy / 900f - 5f) * 900f;
        if (ring > 10000f || h < 26f) return Heightmap.Biome.Ocean;
        if (wy > 8000f) return Heightmap.Biome.DeepNorth;
        if (wy < -8000f) return Heightmap.Biome.AshLands;
        if (h > 80f) return Heightmap.Biome.Mountain;
        if (ring < 1500f) return Heightmap.Biome.Meadows;
        if (ring < 3500f) return h < 36f ? Heightmap.Biome.Swamp : Heightmap.Biome.BlackForest;
        return ring < 5500f ? Heightmap.Biome.Plains : Heightmap.Biome.Mistlands;
    }

    /// <summary>
    /// The mask here is always all zeros, and preGeneration and shoreMask are ignored; the game's
    /// generator fills the mask for some biomes.
    /// </summary>
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false, bool shoreMask = false)
    {
        mask = new Color(0f, 0f, 0f, 0f);
        float h = Ground(wx, wy);
        return biome == Heightmap.Biome.Mountain ? h + 5f : biome == Heightmap.Biome.Swamp ? Mathf.Lerp(h, 30f, 0.5f) : h;
    }

    public BiomeSectorInfo GetBiomeSector(Vector3 point, bool exact) => new BiomeSectorInfo { m_biome = GetBiome(point), m_sector = ZoneSystem.GetZone(point) };

    public static float GetForestFactor(Vector3 pos) => 0.2f + 1.6f * Noise(pos.x / 120f + 3f, pos.z / 120f + 9f);

    private static float Ground(float x, float z)
    {
        float n = Noise(x / 700f + 0.5f, z / 700f + 0.5f) * 0.6f + Noise(x / 180f + 31f, z / 180f - 12f) * 0.3f + Noise(x / 40f - 7f, z / 40f + 3f) * 0.1f;
        float d = Mathf.Sqrt(x * x + z * z) / 10000f;
        return 26f + (n - 0.3f) * 150f + 20f * Mathf.Max(0f, 1f - d * 5f) - 40f * d * d * d;
    }

    // Value noise in 0..1, smooth between the integer points.
    private static float Noise(float x, float z)
    {
        int ix = Mathf.FloorToInt(x), iz = Mathf.FloorToInt(z);
        float fx = x - ix, fz = z - iz;
        fx = fx * fx * (3f - 2f * fx);
        fz = fz * fz * (3f - 2f * fz);
        return Mathf.Lerp(Mathf.Lerp(Hash(ix, iz), Hash(ix + 1, iz), fx), Mathf.Lerp(Hash(ix, iz + 1), Hash(ix + 1, iz + 1), fx), fz);
    }

    private static float Hash(int x, int z)
    {
        uint h = unchecked((uint)(x * 374761393 + z * 668265263));
        h = unchecked((h ^ (h >> 13)) * 1274126177u);
        return ((h ^ (h >> 16)) & 0xFFFFFF) / 16777215f;
    }
}

public partial class BiomeSectorInfo
{
    public Heightmap.Biome m_biome;
    public Vector2s m_sector;

    public string GetName(bool withSector)
    {
        string name = Localization.instance.Localize("$biome_" + m_biome.ToString().ToLowerInvariant());
        return withSector ? name + " " + m_sector.x + "," + m_sector.y : name;
    }
}

// A location prefab, loaded on demand.
public partial struct AssetRef
{
    private readonly GameObject m_asset;
    private int m_loads;

    public AssetRef(GameObject asset) { m_asset = asset; m_loads = 0; }
    public bool IsValid => m_asset != null;
    public GameObject Asset => m_loads > 0 ? m_asset : null;
    public void Load() => m_loads++;
    public void Release() { if (m_loads > 0) m_loads--; }
}

public partial class ZoneLocation
{
    public string m_prefabName = "";
    public AssetRef m_prefab;
    public float m_exteriorRadius = 20f;
    public bool m_iconAlways;
}

// The locations of the world: the kinds (m_locations) and where each is placed, one per zone (m_locationInstances).
public partial class ZoneSystem
{
    public partial struct LocationInstance { public ZoneLocation m_location; public Vector3 m_position; }

    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();

    public void FindLocations(string name, ref List<LocationInstance> locations)
    {
        foreach (LocationInstance placed in m_locationInstances.Values)
            if (placed.m_location.m_prefabName == name) locations.Add(placed);
    }

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default;
        float best = float.MaxValue;
        foreach (LocationInstance placed in m_locationInstances.Values)
        {
            float d = Vector3.Distance(placed.m_position, point);
            if (placed.m_location.m_prefabName == name && d < best) { best = d; closest = placed; }
        }
        return best < float.MaxValue;
    }

    // The locations that show their icon on the map, by where they are.
    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        foreach (LocationInstance placed in m_locationInstances.Values)
            if (placed.m_location.m_iconAlways) icons[placed.m_position] = placed.m_location.m_prefabName;
    }

    /// <summary>
    /// This always succeeds, with the generator's height; the game's version casts a ray against
    /// the loaded ground and returns false where it hits nothing.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        WorldGenerator world = WorldGenerator.instance;
        height = world.GetBiomeHeight(world.GetBiome(p), p.x, p.z, out _);
        return true;
    }
}

public partial class Game
{
    // A vegvisir read on the server: the closest location of that name (or every one) is pinned on the map.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_DiscoverClosestLocation(long sender, string name, Vector3 point, string pinName, int pinType, bool discoverAll)
    {
        var found = new List<ZoneSystem.LocationInstance>();
        if (discoverAll) ZoneSystem.instance.FindLocations(name, ref found);
        else if (ZoneSystem.instance.FindClosestLocation(name, point, out ZoneSystem.LocationInstance closest)) found.Add(closest);
        foreach (ZoneSystem.LocationInstance placed in found)
            if (Minimap.instance != null) Minimap.instance.AddPin(placed.m_position, (Minimap.PinType)pinType, pinName, true, false);
    }
}

// Time of day over a day of m_dayLengthSec of world time, starting in the morning; the weather is m_currentEnv.
public partial class EnvMan
{
    public static EnvMan instance;
    public float m_dayLengthSec = 1200f, m_startFraction = 0.35f;
    public EnvSetup m_currentEnv = new EnvSetup { m_name = "Clear" };

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    public float GetDayFraction()
    {
        double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        return (float)((t / m_dayLengthSec + m_startFraction) % 1.0);
    }

    public static bool IsNight()
    {
        float day = instance != null ? instance.GetDayFraction() : 0.5f;
        return day < 0.25f || day > 0.75f;
    }
}

public partial class EnvSetup { public string m_name = ""; }

// A zone's ground edits over its (64 + 1)² vertices; Save writes them compressed to the ZDO (ZDOVars.s_TCData).
public partial class TerrainComp
{
    public int m_width = 64, m_operations;
    public Vector3 m_lastOpPoint;
    public float m_lastOpRadius;
    public bool[] m_modifiedHeight, m_modifiedPaint;
    public float[] m_levelDelta, m_smoothDelta;
    public Color[] m_paintMask;

    private void Awake()
    {
        int n = (m_width + 1) * (m_width + 1);
        m_modifiedHeight = new bool[n];
        m_modifiedPaint = new bool[n];
        m_levelDelta = new float[n];
        m_smoothDelta = new float[n];
        m_paintMask = new Color[n];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsOwner()) return;
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(m_operations);
        pkg.Write(m_lastOpPoint);
        pkg.Write(m_lastOpRadius);
        pkg.Write(m_modifiedHeight.Length);
        for (int i = 0; i < m_modifiedHeight.Length; i++)
        {
            pkg.Write(m_modifiedHeight[i]);
            if (m_modifiedHeight[i]) { pkg.Write(m_levelDelta[i]); pkg.Write(m_smoothDelta[i]); }
        }
        pkg.Write(m_modifiedPaint.Length);
        for (int i = 0; i < m_modifiedPaint.Length; i++)
        {
            pkg.Write(m_modifiedPaint[i]);
            if (!m_modifiedPaint[i]) continue;
            Color c = m_paintMask[i];
            pkg.Write(c.r); pkg.Write(c.g); pkg.Write(c.b); pkg.Write(c.a);
        }
        var packed = new MemoryStream();
        using (var zip = new GZipStream(packed, CompressionLevel.Fastest)) zip.Write(pkg.GetArray());
        view.GetZDO().Set(ZDOVars.s_TCData, packed.ToArray());
    }
}

public partial class ZDOMan
{
    // The portals among the objects: those whose prefab has a TeleportWorld.
    public List<ZDO> GetPortalList()
    {
        var portals = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            if (prefab != null && prefab.GetComponent<TeleportWorld>() != null) portals.Add(zdo);
        }
        return portals;
    }
}

public partial class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }
    public ObjectType Type;
}

public static partial class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_scaleScalarHash = "scaleScalar".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_TCData = "TCData".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
}

public static partial class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1) => Mathf.Sqrt((v1.x - v0.x) * (v1.x - v0.x) + (v1.z - v0.z) * (v1.z - v0.z));

    private static Camera s_mainCamera;
    public static Camera GetMainCamera() => s_mainCamera != null ? s_mainCamera : s_mainCamera = new GameObject("Main Camera").AddComponent<Camera>();

    public static byte[] Decompress(byte[] data)
    {
        using var zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
        var plain = new MemoryStream();
        zip.CopyTo(plain);
        return plain.ToArray();
    }
}

public static partial class DUtils
{
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;

    public static float SmoothStep(float min, float max, float x)
    {
        float t = Mathf.Clamp01((x - min) / (max - min));
        return t * t * (3f - 2f * t);
    }
}
