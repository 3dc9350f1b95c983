namespace BrasaVo.Cartographer;

using Common;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A second row of status icons on the player's hud. It shows the sightings that rule,
/// each with how full it stands on the timer line. It shows only while the cartographer's
/// item is active and the large map is closed, and it recounts about once a second.
/// </summary>
internal static class SightHud
{
    // The game's own status icon rects; ours go on the lines below them.
    private static readonly HarmonyLib.AccessTools.FieldRef<Hud, List<RectTransform>> GameIcons = HarmonyLib.AccessTools.FieldRefAccess<Hud, List<RectTransform>>("m_statusEffects");
    /// <summary>
    /// Our icon rects - ours only, so the game can rebuild its array as much as it likes.
    /// </summary>
    private static readonly List<RectTransform> Shown = new List<RectTransform>();
    // The rows last counted. The hud is laid out from them on every update and they are
    // recounted once a second.
    private static List<Detector.SightRow> _rows = new List<Detector.SightRow>();
    private static Hud _builtFor;

    private static float _next;

    // What is on screen: the icon, how full it is, and whether it rules. A test reads this
    // instead of the screen.
    internal static List<(string Icon, string How, bool Rules)> ShownForTest()
    {
        List<(string, string, bool)> result = new List<(string, string, bool)>();
        for (int i = 0; i < Shown.Count; i++)
            if (Shown[i] != null && Shown[i].gameObject.activeInHierarchy && i < _rows.Count)
                result.Add((_rows[i].Icon, Shown[i].Find("TimeText")?.GetComponent<TMPro.TMP_Text>()?.text, _rows[i].Rules));
        return result;
    }

    /// <summary>
    /// Lays the rows under the statuses the game is showing and recounts about once a
    /// second. It never hides a game status.
    /// </summary>
    internal static void Update(Hud hud)
    {
        Player player = Player.m_localPlayer;
        // Only while the item is active and the large map is closed.
        bool holding = (player != null && Minimap.instance != null
            && Minimap.instance.m_mode != Minimap.MapMode.Large) && CartographerItem.Active(player);
        // Each hud gets its own clones. When the hud changes, the list drops the old rects without
        // destroying them, and Entry builds new ones under the new hud.
        if (_builtFor != hud)
        {
            Shown.Clear();
            _builtFor = hud;
        }

        // Hide(0) switches off every clone but leaves it in place, so the icons come back without
        // being cloned again once the item is active and the map is closed.
        if (!holding)
        {
            Hide(0);
            return;
        }

        // This uses unscaled time so the once-a-second recount keeps running while game time is
        // slowed or paused. _next starts at zero, so the first update always counts.
        if (Time.unscaledTime >= _next)
        {
            _next = Time.unscaledTime + 1f;
            // Only sightings that rule are kept. Slot i on screen always matches _rows[i], and
            // ShownForTest depends on that.
            _rows = Detector.Status(player).rows.FindAll(r => r.Rules);
        }

        // Our rows start on the line after the game's own icons. Entry hands back nothing
        // once the hud's template or list root is gone, and the loop stops there.
        int perRow = Mathf.Max(1, hud.m_effectsPerRow);
        // Ceiling division of the game's icon count by perRow gives the lines the game already
        // fills. With 7 game icons and 4 per row that is (7+3)/4 = 2, so our first icon goes on
        // line 2. No game icons reserve no lines.
        int reserved = ((GameIcons(hud)?.Count ?? 0) + perRow - 1) / perRow;
        for (int i = 0; i < _rows.Count; i++)
        {
            RectTransform go = Entry(hud, i);
            // Returning here also skips the final Hide, so clones past this point keep whatever
            // state they had before.
            if (go == null) return;
            // Sights fill each line from the right and wrap every perRow icons. The fifth sight (i
            // = 4) with 4 per row goes on line reserved + 1, column 0.
            int line = reserved + i / perRow;
            int col = i % perRow;
            go.anchoredPosition = new Vector2(-4f - col * hud.m_statusEffectSpacing, -line * hud.m_statusEffectSpacing);

            Detector.SightRow sight = _rows[i];
            Image icon = go.Find("Icon")?.GetComponent<Image>();
            if (icon != null) icon.sprite = Icons.Resolve(sight.Icon);

            // "Seeking stones: 3%" shows as the name, with the percent on the timer
            // line - the game's own mark for how full a status stands.
            int split = sight.Text.LastIndexOf(": ", StringComparison.Ordinal);
            string title = split > 0 ? sight.Text.Substring(0, split) : sight.Text;
            string amount = split > 0 ? Percent(sight.Text.Substring(split + 2)) : "";

            TMPro.TMP_Text label = go.GetComponentInChildren<TMPro.TMP_Text>(true);
            TMPro.TMP_Text time = go.Find("TimeText")?.GetComponent<TMPro.TMP_Text>();
            // GetComponentInChildren can return the timer text itself, and that must not be
            // overwritten with the name. Text is written only when it changes.
            if (label != null && label != time && label.text != title) label.text = title;
            if (time != null)
            {
                if (!time.gameObject.activeSelf) time.gameObject.SetActive(true);
                if (time.text != amount) time.text = amount;
            }
            if (!go.gameObject.activeSelf) go.gameObject.SetActive(true);
        }

        // Slots past the current row count are switched off, so a shorter recount leaves no stale
        // icons behind.
        Hide(_rows.Count);
    }

    // The percent in a sight's amount, without spaces ("3%"). Text with no percent stays whole.
    private static string Percent(string text)
    {
        // This accepts an ASCII plus, a hyphen or the Unicode minus sign, then digits and at most
        // one space before the percent. "- 3 %" does not match, because the space comes before the
        // digits.
        System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(text, @"[+\-−]?\d+\s?%");
        return match.Success ? match.Value.Replace(" ", "") : text;
    }

    /// <summary>
    /// Our icon rect in slot i. Missing rects are cloned from the game's template
    /// (Hud.m_statusEffectTemplate) into its list (Hud.m_statusEffectListRoot). It is
    /// null while either of those is missing.
    /// </summary>
    private static RectTransform Entry(Hud hud, int i)
    {
        while (Shown.Count <= i)
        {
            // Nothing is cloned while either template or root is missing. Later calls try again,
            // so slots fill in once both exist.
            if (hud.m_statusEffectTemplate == null || hud.m_statusEffectListRoot == null) return null;
            RectTransform clone = UnityEngine.Object.Instantiate(hud.m_statusEffectTemplate,
                hud.m_statusEffectListRoot);
            // The slot number at cloning time becomes part of the name, so each clone in one hud
            // has its own name.
            clone.name = "BrasaVo_Sight" + Shown.Count;
            // A cooldown we never ask for.
            clone.Find("Cooldown")?.gameObject.SetActive(false);
            Shown.Add(clone);
        }
        return Shown[i];
    }

    private static void Hide(int from)
    {
        for (int i = from; i < Shown.Count; i++)
            if (Shown[i] != null && Shown[i].gameObject.activeSelf) Shown[i].gameObject.SetActive(false);
    }
}

// Lays our sights out after the game has laid out its own status icons.
[HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
internal static class SightHudUpdate
{
    private static void Postfix(Hud __instance)
    {
        // Any exception from our layout is caught and logged once. This keeps the game's own
        // status update from failing.
        try { SightHud.Update(__instance); }
        catch (Exception e) { Plugin.LogOnce("sight hud: " + e); }
    }
}

/// <summary>
/// Whether a zone's building still stands. This is told from the game's own build pieces
/// near the point, measured against how many pieces the zone's prefab was built with.
/// A dolmen is made of nothing but its own rocks.
/// </summary>
internal static class Standing
{
    public const float Remains = 0.1f;
    // Clutter - plants, organic litter, ice - that may carry a piece component but is
    // no building's piece.
    private static readonly string[] Natural = { "Beehive", "vines", "VineAsh", "VineGreen", "asksvin_carrion", "lox_ribs", "IceShelf_" };

    /// <summary>
    /// The build pieces the game has made. These are all prefabs that carry Piece or
    /// WearNTear, are not a pickup (ItemDrop) and are not natural clutter. They are taken
    /// from the game's own prefab list (ZNetScene.m_prefabs).
    /// </summary>
    public static HashSet<int> Pieces
    {
        get
        {
            // The set is built on the first call after ZNetScene exists and then cached for good.
            // Before that the getter returns null, and callers test for null.
            if (_pieces == null && ZNetScene.instance != null)
                _pieces = new HashSet<int>(ZNetScene.instance.m_prefabs
                    .Where(p => p != null && (p.GetComponent<Piece>() != null || p.GetComponent<WearNTear>() != null)
                        && p.GetComponent<ItemDrop>() == null
                        && !Natural.Any(n => p.name.StartsWith(n, StringComparison.Ordinal)))
                    .Select(p => p.name.GetStableHashCode()));
            return _pieces;
        }
    }
    private static HashSet<int> _pieces;

    /// <summary>
    /// Whether a zone record is a build piece in the world. It must be one of the game's
    /// own pieces (Pieces) and have no creator (s_creator is nonzero for a build a player
    /// made). It must also still be the live record the ZDO manager holds.
    /// </summary>
    public static bool IsWorldPiece(ZDO zdo)
    {
        // The last check compares against the manager's live record, so a stale or replaced ZDO
        // reference does not count as a piece.
        return zdo != null && zdo.IsValid() && Pieces != null
            && Pieces.Contains(zdo.GetPrefab())
            && zdo.GetLong(ZDOVars.s_creator) == 0 && ZDOMan.instance != null && ZDOMan.instance.GetZDO(zdo.m_uid) == zdo;
    }

    public static readonly HashSet<string> Kinds = new HashSet<string> { "ruin", "tower", "village", "fortress" };
    // A dolmen's whole building is its rock pieces.
    private static bool Dolmen(string location) => location != null && location.StartsWith("Dolmen", StringComparison.Ordinal);

    /// <summary>
    /// The prefabs of the rocks a dolmen is built of ("RockDolmen..."), taken from the
    /// game's prefab list. A dolmen's standing is told from the ZDO's prefab.
    /// </summary>
    private static HashSet<int> DolmenStones
    {
        get
        {
            if (_dolmenStones == null && ZNetScene.instance != null)
                _dolmenStones = new HashSet<int>(ZNetScene.instance.m_prefabs
                    .Where(p => p != null && p.name.StartsWith("RockDolmen", StringComparison.Ordinal))
                    .Select(p => p.name.GetStableHashCode()));
            return _dolmenStones;
        }
    }
    private static HashSet<int> _dolmenStones;

    // How far the building reaches from its middle: the zone's exterior radius, or 20 when
    // the zone has none.
    public static float RadiusOf(string location)
    {
        // This call only fills the Radius cache. A zone with no valid prefab never gets a radius,
        // so it falls back to 20.
        IsBuilt(location);
        return Radius.TryGetValue(location, out var r) && r > 0 ? r : 20f;
    }

    /// <summary>
    /// How many of a building's pieces must still stand: a tenth of the pieces it was
    /// built with, and at least one.
    /// </summary>
    public static int Needed(string location)
    {
        IsBuilt(location);
        // CeilToInt rounds up: 25 pieces times 0.1 gives 2.5, which becomes 3. A prefab with no
        // pieces, or an unknown one, still needs 1.
        return Mathf.Max(1, Mathf.CeilToInt((Made.TryGetValue(location, out int n) ? n : 0) * Remains));
    }

    /// <summary>
    /// Whether the prefab the zone spawns has any WearNTear in it. On the way, it notes how
    /// many build pieces that prefab holds and the zone's exterior radius. The answer is
    /// cached for each location. A zone with no valid prefab is not built.
    /// </summary>
    public static bool IsBuilt(string location)
    {
        // Every location is looked up once. That includes unknown ones, which are cached as false.
        if (Built.TryGetValue(location, out var known)) return known;
        var def = ZoneSystem.instance?.m_locations.FirstOrDefault(l => l.m_prefabName == location);
        if (def != null && def.m_prefab.IsValid)
        {
            try
            {
                // Load and Release are paired through finally, so the prefab asset is released
                // even when counting throws.
                def.m_prefab.Load();
                known = def.m_prefab.Asset != null && def.m_prefab.Asset.GetComponentsInChildren<WearNTear>(true).Length > 0;
                // This count keeps pickups, unlike Pieces. It is the base Needed works from.
                Made[location] = def.m_prefab.Asset == null ? 0
                    : def.m_prefab.Asset.GetComponentsInChildren<Transform>(true).Count(t =>
                        (t.GetComponent<Piece>() != null || t.GetComponent<WearNTear>() != null)
                        && !Natural.Any(n => t.name.StartsWith(n, StringComparison.Ordinal)));
            }
            finally { def.m_prefab.Release(); }
            // How far the building reaches from its own middle, taken from the zone's own setting.
            Radius[location] = def.m_exteriorRadius;
        }
        return Built[location] = known;
    }
    private static readonly Dictionary<string, bool> Built = new Dictionary<string, bool>();
    private static readonly Dictionary<string, float> Radius = new Dictionary<string, float>();
    private static readonly Dictionary<string, int> Made = new Dictionary<string, int>();

    // Whether a standing check applies: one of the building kinds, or a barrow that is a dolmen.
    public static bool Applies(string kind, string location)
        => Kinds.Contains(kind) || kind == "barrow" && Dolmen(location);

    private static readonly List<ZDO> Found = new List<ZDO>();

    /// <summary>
    /// Whether a zone's building still stands around a point. A dolmen stands while any of
    /// its rocks lies within its radius. Any other kind stands while at least Needed of the
    /// world's build pieces lie within its radius.
    /// </summary>
    public static bool StandsAt(string location, Vector3 at)
    {
        float r = RadiusOf(location);
        Found.Clear();
        // Only the sector around the point and its neighbours within range 1 are searched. A
        // radius wider than that can miss pieces, which counts against standing.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at),
            new SimulationDistance(1, 0, false), Found, null);
        // Judged from the record's own prefab (ZDO.GetPrefab).
        if (Dolmen(location))
            return DolmenStones != null && Found.Any(z => z.IsValid() && DolmenStones.Contains(z.GetPrefab()) && Near(z));
        int left = Needed(location);
        foreach (ZDO z in Found)
            if (Standing.IsWorldPiece(z) && Near(z))
                if (--left == 0)
                    return true;
        return false;
        bool Near(ZDO z)
            => new Vector2(z.GetPosition().x - at.x, z.GetPosition().z - at.z).magnitude <= r;
    }
}
