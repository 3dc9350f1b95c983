using System.Collections.Generic;
using System.Linq;
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using BrasaVo.Core;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.brasavo.core")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.brasavo.cartographer";
        public const string PluginName = "BrasaVo Cartographer";
        public const string PluginVersion = "0.9.2";

        /// <summary>
        /// The lowest core API version this plugin will run with.
        /// </summary>
        private const int RequiredCoreApi = 3;

        internal static ManualLogSource Log = null!;

        public static Setting<int> RedWisps = null!;
        public static Setting<bool> MarkPortals = null!;
        public static Setting<bool> MarkHomes = null!;
        public static Setting<bool> MarkBoats = null!;
        public static Setting<bool> MarkGraves = null!;
        public static Setting<bool> RedWispsNightOnly = null!;
        public static Setting<bool> ShowCartographer = null!;
        public static Setting<bool> ColourIcons = null!;
        public static Setting<int> IconSize = null!;
        public static Setting<int> MinimapZoom = null!;
        public static Setting<int> MinimapZoomOnTab = null!;
        /// <summary>
        /// Bounds for the IconSize slider and for the clamp in IconScale.
        /// </summary>
        public const int IconSizeLeast = 50, IconSizeMost = 200;
        public static Setting<bool> ThinMarks = null!;
        public static Setting<int> FadeDistance = null!;
        /// <summary>
        /// Bounds for the FadeDistance slider and for the clamp in FadeScale.
        /// </summary>
        public const int FadeDistanceLeast = 50, FadeDistanceMost = 200;
        /// <summary>
        /// Unlike IconScale, this clamps too. A value out of range in the file gives 0.5 to 2,
        /// never 0 or less: 250 gives 2, 30 gives 0.5. With no setting yet it gives 1.
        /// </summary>
        public static float FadeScale => FadeDistance is { } f ? Mathf.Clamp(f.Value, FadeDistanceLeast, FadeDistanceMost) / 100f : 1f;
        public static Setting<bool> ShortPlaceNames = null!;
        public static Setting<bool> HideNames = null!;

        /// <summary>The icon size on the tab, as a scale; 100 is the usual size.</summary>
        public static float IconScale => IconSize != null
            ? Mathf.Clamp(IconSize.Value, IconSizeLeast, IconSizeMost) / 100f : 1f;

        /// <summary>Yes where there is no setting (the server before it has adopted one).</summary>
        public static bool ThinOn => ThinMarks == null || ThinMarks.Value;

        /// <summary>Where the map is drawn in detail, the game's own background under it.</summary>
        public static Setting<bool> LiveMap = null!;
        public static Setting<MapLook> MapStyle = null!;

        public enum MapLook { Atlas, Game }

        /// <summary>
        /// Game is the look until MapStyle is registered.
        /// </summary>
        public static MapLook Look => MapStyle?.Value ?? MapLook.Game;

        /// <summary>Not offered by the server, it draws nothing.</summary>
        public static Setting<bool> DetailedMapAllowed = null!;

        /// <summary>
        /// With DetailedMapAllowed not yet registered, the player's own choice decides alone. Once
        /// it is registered, the server's off always wins.
        /// </summary>
        public static bool DetailedMapOn => LiveMap != null && LiveMap.Value
            && (DetailedMapAllowed == null || DetailedMapAllowed.Value);

        public static Setting<bool> AlwaysOn = null!;

        // Sight reads as what a character knows, in these groups: how close a place (or a thing)
        // must come to be marked, and every factor that shortens marking distance from there -
        // what is in the way round the player before all, then fog, storm and night.

        /// <summary>A place (a ruin, a cave, a village) is marked when a player comes within this
        /// many metres of it, plus half the place's own size: a small place is found from about
        /// this far; 5 to 100, usual 35.</summary>
        public static Setting<int> PlaceRange = null!;

        /// <summary>The furthest a low, flat place (a burial chamber, a dolmen, a cave) is ever
        /// marked from, whatever the place's size: past this, the biome, the weather and night take
        /// what they take; 10 to 200, usual 60.</summary>
        public static Setting<int> LowPlaceRangeMost = null!;

        /// <summary>A tall or huge place (a tower, a plains village, a rock spire, a giant) is seen
        /// further, this percentage of its usual distance: 100 is none, 200 (the usual) twice as
        /// far; 100 to 400.</summary>
        public static Setting<int> TallPlaceTimes = null!;

        /// <summary>The furthest a tall or huge place is ever marked from; 10 to 300, usual 120.</summary>
        public static Setting<int> TallPlaceRangeMost = null!;

        /// <summary>A thing marked as its own mark (ore, berries, mushrooms, seeds, giant bones,
        /// hives), as a percentage of its usual distance (10 m for ore, berries and seeds: at 150,
        /// 15 m); 25 to 400, usual 150.</summary>
        public static Setting<int> ThingRange = null!;

        /// <summary>With BiomeSight on, marking distances in the thickest woods, as a percentage
        /// of the usual: the fewer trees, the less of a cut; 10 to 100.</summary>
        public static Setting<int> DenseForestRange = null!;

        /// <summary>With BiomeSight on, distances where there are no trees round (a meadow, a
        /// clearing, a bog, the plains, the sea), as a percentage of the usual; 100 to 300.</summary>
        public static Setting<int> OpenCountryRange = null!;

        /// <summary>Distances shorten in trees wherever the player stands, the more trees the
        /// more, down to DenseForestRange in the thickest, and lengthen to OpenCountryRange with
        /// no trees round.</summary>
        public static Setting<bool> BiomeSight = null!;

        /// <summary>In the Mistlands the mist hides everything unless something round the player
        /// pushes it back (a Wisplight, a wisp torch...), and then only to MistRange.</summary>
        public static Setting<bool> MistSight = null!;

        /// <summary>With MistSight on, distances in the Mistlands with the mist pushed back round
        /// the player, as a percentage of a clear day's; 10 to 100.</summary>
        public static Setting<int> MistRange = null!;

        /// <summary>Fog, rain, snow and storms shorten distances, towards FogRange in the
        /// thickest; the snowstorm has its own setting.</summary>
        public static Setting<bool> WeatherSight = null!;
        public static Setting<int> FogRange = null!;
        /// <summary>A snowstorm (in the mountains or the Deep North) has its own setting on top
        /// of the weather's own: distances shorten to SnowstormRange while it blows.</summary>
        public static Setting<bool> SnowstormSight = null!;
        public static Setting<int> SnowstormRange = null!;

        /// <summary>The night shortens distances, to NightRange from late evening to early
        /// morning.</summary>
        public static Setting<bool> NightSight = null!;
        public static Setting<int> NightRange = null!;

        /// <summary>At night a light the player has on (a torch or a lantern in hand, a circlet's
        /// light, a Wisplight beside them) lets a player see further, to LitNightRange instead of
        /// NightRange.</summary>
        public static Setting<bool> LightSight = null!;
        public static Setting<int> LitNightRange = null!;

        /// <summary>Anything closer than this (a place's own edge, for a place) is always
        /// marked, whatever the trees, the weather, the night or the mist: a player right on
        /// top of a thing sees it.</summary>
        public static Setting<int> SeenWithin = null!;

        internal static ConfigEntry<bool> LastTab = null!;
        internal static ConfigEntry<bool> ShowHidden = null!;
        internal static ConfigEntry<bool> HideMine = null!;
        /// <summary>
        /// Caches built lazily from the string entries; null means the string has to be read again.
        /// </summary>
        private static HashSet<string> _hiddenSet = null!;
        private static HashSet<string> _foldedSet = null!;
        private static ConfigEntry<string> _hidden = null!;
        private static ConfigEntry<string> _folded = null!;

        /// <summary>The kinds of mark players have turned off in the legend; client side work
        /// in MapTab, persisted in the config so a turn off stays.</summary>
        internal static HashSet<string> Hidden =>
            _hiddenSet ??= new HashSet<string>((_hidden?.Value ?? "")
                .Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));

        /// <summary>The legend's groups that are folded away; client side work in MapTab.</summary>
        internal static HashSet<string> Folded =>
            _foldedSet ??= new HashSet<string>((_folded?.Value ?? "")
                .Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));

        internal static void ToggleFolded(string group)
        {
            // A copy is toggled, not the cached set: writing the value fires SettingChanged, which
            // drops the cache, and the next read of Folded rebuilds it from the stored string. If
            // the value is unchanged, say when _folded is null, the cached set stays as it was.
            var set = new HashSet<string>(Folded);
            if (!set.Remove(group)) set.Add(group);
            if (_folded != null) _folded.Value = string.Join(",", set.OrderBy(s => s));
        }

        internal static void ToggleHidden(string kind)
        {
            // Unlike ToggleFolded, this toggles the cached set itself. When _hidden is null the
            // change still shows in Hidden but is never persisted.
            var set = Hidden;
            if (!set.Remove(kind)) set.Add(kind);
            // Sorted so the same set always writes the same string, whatever order it was toggled
            // in: "b,a" and "a,b" both become "a,b".
            if (_hidden != null) _hidden.Value = string.Join(",", set.OrderBy(s => s));
        }

        private Harmony? _harmony;
        private bool _inWorld;
        private float _nextServer;
        private float _nextKeep;
        private float _nextScan;
        private float _nextPlaces;

        /// <summary>How often, while a Cartographer is out, places are marked: much faster than
        /// the full scan, so an entrance reveals as the player steps past it.</summary>
        private const float PlacesEvery = 0.5f;

        /// <summary>The defaults earlier versions of this mod gave the sight settings, by
        /// version.</summary>
        internal static (int Version, (Setting<int> Setting, int LastDefault)[] Settings)[] OldSightDefaults => new[]
        {
            (2, new[]
            {
                (PlaceRange, 20), (LowPlaceRangeMost, 40), (TallPlaceRangeMost, 80), (ThingRange, 100),
                (DenseForestRange, 70), (MistRange, 50), (FogRange, 50), (SnowstormRange, 50), (NightRange, 60),
            }),
            (3, new[]
            {
                (DenseForestRange, 80), (MistRange, 70), (FogRange, 75), (SnowstormRange, 70), (NightRange, 75), (LitNightRange, 90),
            }),
        };

        /// <summary>Registers one of this mod's own entries as a player's setting, by its type.</summary>
        private static void RegisterOwn(ConfigEntryBase entry)
        {
            // Only bool and string entries are registered; any other type is passed over without a
            // word.
            if (entry is ConfigEntry<bool> b) Settings.Register(PluginName, b, Scope.Player);
            else if (entry is ConfigEntry<string> s) Settings.Register(PluginName, s, Scope.Player);
        }

        private void Awake()
        {
            Log = Logger;

            // An older core API stops all setup here: no settings, no patches. Update then still
            // runs and reads the statics, so its calls must cope with them being null.
            if (!CorePlugin.RequireApi(PluginName, RequiredCoreApi))
                return;

            // The texts are read first, as everything else here may show some.
            LoadTexts();

            // The order of registration is the order the settings are offered in; the sight group
            // sits between AlwaysOn and MarkGraves.
            RedWisps = Settings.Register(PluginName, Config.Bind("Cartographer", "RedWisps", 1,
                "How many red wisps drift by each lore runestone. One that is caught comes back about " +
                "3 minutes later, so there is always one to catch. 0 to 5."));
                MarkPortals = Settings.Register(PluginName, Config.Bind("Cartographer", "MarkPortals", true,
                "Every portal a player builds is marked on the Cartographer tab, with its" +
                " tag, whether or not anyone has a Cartographer."));
                MarkHomes = Settings.Register(PluginName, Config.Bind("Cartographer", "MarkHomes", true,
                "Every player's building with a fire or other heat in it or by it is " +
                "marked on the Cartographer tab."));
                MarkBoats = Settings.Register(PluginName, Config.Bind("Cartographer", "MarkBoats", true,
                "Every boat is marked on the Cartographer tab, each kind with its own " +
                "picture, and its mark follows it as it sails. Whether or not anyone has a " +
                "Cartographer."));
                RedWispsNightOnly = Settings.Register(PluginName, Config.Bind("Cartographer", "RedWispsNightOnly", true,
                "The red wisps come out at night only, like the game's own wisps. Off: " +
                "they are there day and night."));
                ShowCartographer = Settings.Register(PluginName, Config.Bind("Cartographer", "ShowCartographer", true,
                "A Cartographer that is out can be seen, circling its player as a dim red light. " +
                "Off: it is never seen, by its player or anyone else, though it maps just the same."));
                AlwaysOn = Settings.Register(PluginName, Config.Bind("Cartographer", "AlwaysOn", false,
                "Every character maps for everyone, all the time, with " +
                "no Cartographer: no red wisps to catch, no wisp following anyone, nothing to make or " +
                "carry. Off: a Cartographer is caught, made and sent out."));
            // The legend is rebuilt when AlwaysOn changes.
            AlwaysOn.Changed += _ => MapTab.LegendChanged();
            PlaceRange = Settings.Register(PluginName, Config.Bind("Sight", "PlaceRange", 35,
                new ConfigDescription(
                    "How close a player must come to a place (a ruin, a cave, a village) for it to be " +
                    "marked, in metres, before half the place's size is added: a small place is marked " +
                    "from about this far. 5 to 100.",
                    new AcceptableValueRange<int>(5, 100))));
            LowPlaceRangeMost = Settings.Register(PluginName, Config.Bind("Sight", "LowPlaceRangeMost", 60,
                new ConfigDescription(
                    "The furthest a place low to the ground (a burial chamber, a dolmen, a cave) is " +
                    "ever marked from, in metres, before the biome, the weather and the night. 10 to 200.",
                    new AcceptableValueRange<int>(10, 200))));
            TallPlaceTimes = Settings.Register(PluginName, Config.Bind("Sight", "TallPlaceTimes", 200,
                new ConfigDescription(
                    "How much further a tall or huge place (a tower, a plains village, a rock spire, a giant) " +
                    "is seen than a low one of its size, as a percentage: 200 is twice as far, 100 no further. " +
                    "100 to 400.",
                    new AcceptableValueRange<int>(100, 400))));
            TallPlaceRangeMost = Settings.Register(PluginName, Config.Bind("Sight", "TallPlaceRangeMost", 120,
                new ConfigDescription(
                    "The furthest a tall or huge place is ever marked from, in metres, before the biome, " +
                    "the weather and the night. 10 to 300.",
                    new AcceptableValueRange<int>(10, 300))));
            ThingRange = Settings.Register(PluginName, Config.Bind("Sight", "ThingRange", 150,
                new ConfigDescription(
                    "How far single things and clusters (ore, berries, mushrooms, seeds, giant bones, hives) " +
                    "are marked from, as a percentage of their usual distances (10 m for ore, berries and seeds: " +
                    "at 150, 15 m). 25 to 400.",
                    new AcceptableValueRange<int>(25, 400))));
            BiomeSight = Settings.Register(PluginName, Config.Bind("Sight", "BiomeSight", true,
                "Trees hide things and open country shows them: marking distances" +
                " are shortened when the player stands among trees, in any biome (woods in the Meadows" +
                " as much as the Black Forest), the more trees the more, down to DenseForestRange; and" +
                " lengthened with no trees round - a meadow, a clearing, a bog, the plains, the sea" +
                " (OpenCountryRange). The Mountains, the Deep North and the Mistlands hide as much as they" +
                " show: no lengthening there. Off: the same everywhere."));
            DenseForestRange = Settings.Register(PluginName, Config.Bind("Sight", "DenseForestRange", 60,
                new ConfigDescription(
                    "With BiomeSight on: marking distances among the thickest trees, as a percentage of the " +
                    "usual (fewer trees, less of a cut). 10 to 100.",
                    new AcceptableValueRange<int>(10, 100))));
            OpenCountryRange = Settings.Register(PluginName, Config.Bind("Sight", "OpenCountryRange", 140,
                new ConfigDescription(
                    "With BiomeSight on: marking distances with no trees round (anywhere but the Mountains, " +
                    "the Deep North and the Mistlands), as a percentage of the usual. 100 to 300.",
                    new AcceptableValueRange<int>(100, 300))));
            MistSight = Settings.Register(PluginName, Config.Bind("Sight", "MistSight", true,
                "The Mistlands' mist: nothing there is marked unless something is pushing the mist back " +
                "round the player (a Wisplight, a wisp torch, anything that clears it), and even then only to " +
                "MistRange. Off: the Mistlands are like anywhere else: the trees round the player, the weather " +
                "and the night cut how far they see there as anywhere."));
            MistRange = Settings.Register(PluginName, Config.Bind("Sight", "MistRange", 40,
                new ConfigDescription(
                    "With MistSight on: marking distances in the Mistlands with the mist pushed back round " +
                    "the player, as a percentage of a clear day's. 10 to 100.",
                    new AcceptableValueRange<int>(10, 100))));
            WeatherSight = Settings.Register(PluginName, Config.Bind("Sight", "WeatherSight", true,
                "Fog, rain, snow and storms shorten marking distances, the thicker the fog the more, " +
                "down to FogRange in the thickest. Off: the weather makes no difference."));
            FogRange = Settings.Register(PluginName, Config.Bind("Sight", "FogRange", 50,
                new ConfigDescription(
                    "With WeatherSight on: marking distances in the thickest fog or storm, as a percentage of " +
                    "a clear day's. 10 to 100.",
                    new AcceptableValueRange<int>(10, 100))));
            SnowstormSight = Settings.Register(PluginName, Config.Bind("Sight", "SnowstormSight", true,
                "A snowstorm (in the mountains or the Deep North) shortens marking distances to " +
                "SnowstormRange while it blows. Off: a snowstorm counts as any other weather (WeatherSight)."));
            SnowstormRange = Settings.Register(PluginName, Config.Bind("Sight", "SnowstormRange", 40,
                new ConfigDescription(
                    "With SnowstormSight on: marking distances in a snowstorm, as a percentage of a clear day's. " +
                    "10 to 100.",
                    new AcceptableValueRange<int>(10, 100))));
            NightSight = Settings.Register(PluginName, Config.Bind("Sight", "NightSight", true,
                "The dark shortens marking distances, to NightRange from late evening to early morning, " +
                "easing in at dusk and out at dawn. Off: night makes no difference."));
            NightRange = Settings.Register(PluginName, Config.Bind("Sight", "NightRange", 50,
                new ConfigDescription(
                    "With NightSight on: marking distances at night, as a percentage of the day's. " +
                    "10 to 100.",
                    new AcceptableValueRange<int>(10, 100))));
            LightSight = Settings.Register(PluginName, Config.Bind("Sight", "LightSight", true,
                "At night a light the player has on - a torch or a lantern in hand, a circlet's light, a " +
                "Wisplight beside them - lets them see further: marking distances at night are LitNightRange " +
                "instead of NightRange. Off: a light makes no difference."));
            LitNightRange = Settings.Register(PluginName, Config.Bind("Sight", "LitNightRange", 80,
                new ConfigDescription(
                    "With NightSight and LightSight on: marking distances at night for a player with a light on, " +
                    "as a percentage of the day's. 10 to 100.",
                    new AcceptableValueRange<int>(10, 100))));
            SeenWithin = Settings.Register(PluginName, Config.Bind("Sight", "SeenWithin", 10,
                new ConfigDescription(
                    "Anything within this many metres of the player (of a place's edge, for a place) is always " +
                    "marked, whatever the trees, the weather, the night or the mist: they are right on top of it. " +
                    "0 to 50.",
                    new AcceptableValueRange<int>(0, 50))));
            MarkGraves = Settings.Register(PluginName, Config.Bind("Cartographer", "MarkGraves", true,
                "Mark every player's grave on the Cartographer tab, for everyone, with the player's " +
                "name under it, until everything in it is taken; whether or not anyone has a Cartographer. " +
                "The game's own skull for your death is then left to your own map tab."));
            DetailedMapAllowed = Settings.Register(PluginName, Config.Bind("Cartographer", "DetailedMapAllowed", true,
                "The detailed map can be turned on by players. The server draws it from the world, " +
                "every part the Cartographers have explored, slowly in the background (round players " +
                "first), and keeps it in a file of its own beside the marks. Off: nobody can have it, " +
                "the server draws and sends nothing, and the file of what it drew is deleted. On again: " +
                "it starts drawing over from the start."));
            DetailedMapAllowed.Changed += setting =>
            {
                // The server is told whether it may go on drawing.
                if (CorePlugin.IsServerSide) DetailServer.AllowedChanged(setting.Value);
                // A player refused it drops what it had of it; they need it back if allowed again.
                if (CorePlugin.IsPlayerSide && !setting.Value)
                {
                    // Both are cleared, so the tiles and the outstanding requests start empty if
                    // the map is allowed again.
                    DetailTiles.Clear();
                    DetailAsker.Clear();
                }
                MapTab.Redraw();
            };
            ColourIcons = Settings.Register(PluginName, Config.Bind("Cartographer", "IconsInColour", true,
                "Coloured icons on your Cartographer tab. Off: black and white, like most of " +
                "the game's own map icons."), Scope.Player);
            ColourIcons.Changed += _ => MapTab.Redraw();
            IconSize = Settings.Register(PluginName, Config.Bind("Cartographer", "IconSize", 100,
                new ConfigDescription(
                    "How big the icons on your Cartographer tab are, on the map and the minimap, " +
                    "as a percentage of their usual size: 100 is the usual size, in the middle of the " +
                    "slider; 50 half as big, 200 twice as big. Also the slider on the tab.",
                    new AcceptableValueRange<int>(IconSizeLeast, IconSizeMost))), Scope.Player);
            IconSize.Changed += _ => MapTab.Redraw();
            MinimapZoom = Settings.Register(PluginName, Config.Bind("Cartographer", "MinimapZoom", 0,
                new ConfigDescription(
                    "How close in your minimap is on your own map tab, as a percentage of the game's " +
                    "closest zoom: 100 is the closest, more is further out; 0 starts at the game's own. Kept " +
                    "as you zoom, so the minimap stays as you left it after the big map and from one game to the next.",
                    new AcceptableValueRange<int>(0, 10000))), Scope.Player);
            MinimapZoom.Changed += _ => MapTab.ZoomKeptChanged(false);
            MinimapZoomOnTab = Settings.Register(PluginName, Config.Bind("Cartographer", "MinimapZoomOnTab", 0,
                new ConfigDescription(
                    "How close in your minimap is on the Cartographer tab, as a percentage of the game's " +
                    "closest zoom: 25 is the tab's closest, 100 the game's closest, more is further out; 0 starts " +
                    "twice as close as your own map tab. Kept as you zoom, so the minimap stays as you left it " +
                    "after the big map and from one game to the next.",
                    new AcceptableValueRange<int>(0, 10000))), Scope.Player);
            MinimapZoomOnTab.Changed += _ => MapTab.ZoomKeptChanged(true);
            LiveMap = Settings.Register(PluginName, Config.Bind("Cartographer", "DetailedMap", false,
                "The Cartographer tab's map, zoomed in, drawn in detail: buildings in their materials, " +
                "walls, doors, trees by kind, rocks, fallen trunks, and ground dug, paved or tilled. " +
                "The server draws these from the world itself, wherever the Cartographers have explored, and " +
                "sends the parts you look at, slowly, so the game's own traffic comes first; it draws a part " +
                "again only when something there is built, cut down, mined, moved or dug. Underneath, your " +
                "own game draws a sharp map of the land from the world's seed. " +
                "Off by default: each player's own choice. Also a tick box on the tab"),
                Scope.Player);
            LiveMap.Changed += setting =>
            {
                MapTab.LegendChanged();
                // Tiles are dropped when turned off and asked for again when turned on; WantTiles
                // tells the server either way.
                if (!setting.Value) { DetailTiles.Clear(); DetailAsker.Clear(); }
                // Called on every change, on and off, so the server always knows what this player
                // wants.
                Net.WantTiles(setting.Value);
            };
            MapStyle = Settings.Register(PluginName, Config.Bind("Cartographer", "DetailedMapStyle", MapLook.Game,
                "The colours of your detailed map. Game (the default): the colours of the game's own " +
                "map - its muted lands, darker woods and grey water - with buildings, trees and rocks in " +
                "tones that sit with them. Atlas: the same map, just as sharp, in the atlas's brighter " +
                "colours. Each player's own choice; switch any time. Also the tab's Brighter map colours " +
                "tick box (ticked: Atlas)."), Scope.Player);
            ThinMarks = Settings.Register(PluginName, Config.Bind("Cartographer", "FewerMarksZoomedOut", true,
                "Zoomed out on your Cartographer tab, the lesser kinds of mark make way, a step at a time: " +
                "things to pick first, then ore and materials, then the lesser places (ruins, barrows, runestones, " +
                "nests...), then the great ones (dungeons, villages, towers, fortresses); players' things, bosses and " +
                "the game's own marks always show. Zoom in and they come back; the legend fades the kinds made way, " +
                "with a lens. Off: every mark at every zoom. Also a tick box on the tab."), Scope.Player);
            ThinMarks.Changed += _ => MapTab.LegendChanged();
            FadeDistance = Settings.Register(PluginName, Config.Bind("Cartographer", "FadeDistance", 100,
                new ConfigDescription(
                    "With FewerMarksZoomedOut on, how far out on your Cartographer tab the lesser kinds of " +
                    "mark still show before they fade away, as a percentage: 100 as usual, in the middle of " +
                    "the slider; 50 they fade at half the zoom out (sooner), 200 at twice (later). Every step " +
                    "of kinds moves together. Also the Fade distance slider on the tab.",
                    new AcceptableValueRange<int>(FadeDistanceLeast, FadeDistanceMost))), Scope.Player);
            FadeDistance.Changed += _ => MapTab.FadeChanged();
            ShortPlaceNames = Settings.Register(PluginName, Config.Bind("Cartographer", "ShortPlaceNames", false,
                "On your Cartographer tab, the names under marks that say what kind of place it is (Troll " +
                "Cave, Abandoned house...) shown short: the first letter of every word, in capitals (TC, AH), " +
                "each kind of place its own in your language. Names players give marks are never shortened. " +
                "Pointing at a mark shows its full name. Also a tick box on the tab."), Scope.Player);
            HideNames = Settings.Register(PluginName, Config.Bind("Cartographer", "HideNames", false,
                "On your Cartographer tab, no names under the marks at all, the names players give them " +
                "included; other players keep theirs. Pointing at a mark shows its full name. Also a tick box " +
                "on the tab."), Scope.Player);
                // These are kept in the local config file only and are never server settings; they
                // are registered as the player's own below.
                HideMine = Config.Bind("Cartographer", "HideMyCartographer", false, "Your Cartographer is not drawn, for you or anyone else, though it maps just the same. Set with the button on the Cartographer tab's legend.");
                HideMine.SettingChanged += (_, _) => MapTab.Redraw();
                ShowHidden = Config.Bind("Cartographer", "ShowHiddenMarks", false, "Show the marks hidden from the Cartographer tab, faded. Set with the button on the tab's legend.");
                ShowHidden.SettingChanged += (_, _) => MapTab.Redraw();
                LastTab = Config.Bind("Cartographer", "OpenOnCartographerTab", false, "The map opens on the tab you last had open; this is where that is kept.");
                _hidden = Config.Bind("Cartographer", "HiddenKinds", "", "The kinds of mark hidden on your Cartographer tab. Set by clicking them in the tab's legend.");
                // Dropping the cache makes the next read of Hidden split the new string again.
                // This covers both a toggle here and an edit from outside.
                _hidden.SettingChanged += (_, _) => _hiddenSet = null!;
                _folded = Config.Bind("Cartographer", "FoldedGroups", "", "The groups of the Cartographer tab's legend you have folded: players, places, ore, pick. Set by clicking a group's heading.");
                _folded.SettingChanged += (_, _) =>
                {
                    _foldedSet = null!;
                    MapTab.LegendChanged();
                };

                // The entries kept in this config file only, registered as each player's own.
                foreach (var entry in new ConfigEntryBase[]
                    { HideMine, ShowHidden, LastTab, _hidden, _folded })
                    RegisterOwn(entry);

            // Patches are applied last, once every setting they may read exists.
            _harmony = new Harmony(PluginGuid);
            // The Harmony ID is the plugin GUID, so UnpatchSelf removes only this plugin's
            // patches.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }

        /// <summary>
        /// Kept out of line, so Texts is resolved only when this runs, after the core API check has
        /// passed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void LoadTexts() => Texts.Load(typeof(Plugin).Assembly, "Texts.txt");

        private void OnDestroy() => _harmony?.UnpatchSelf();

        /// <summary>Throttles a rare recurring failure once: 50 distinct ones, then quiet.</summary>
        private static readonly HashSet<string> Logged = new();

        internal static void LogOnce(string message)
        {
            lock (Logged)
            {
                // At most 50 distinct messages are ever logged; a repeat of one already logged
                // returns here too, so a fault that recurs every frame is written once. The lock
                // is held only for the set; the write to the log happens outside it.
                if (Logged.Count >= 50 || !Logged.Add(message)) return;
            }
            Log.LogError(message);
        }

        private void Update()
        {
            // The absence of ZNet is taken as being out of any world.
            if (ZNet.instance == null)
            {
                if (_inWorld)
                {
                    // Cleared before the calls below, so a throw from any of them cannot make the
                    // cleanup run again on every frame after.
                    _inWorld = false;
                    // Everything held for one world is dropped here, so nothing from it carries
                    // into the next world loaded in the same session.
                    Server.Unload();
                    Ground.Clear();
                    Client.Reset();
                    DetailTiles.Clear();
                    DetailAsker.Clear();
                    SharpMap.Clear();
                    Net.Reset();
                    MapTab.Forget();
                }
                return;
            }
            // Set every frame in a world, so the cleanup above runs exactly once on leaving it, on
            // the first frame ZNet.instance is gone.
            _inWorld = true;
            // With no role, nothing below runs; the world flag is still set so the cleanup runs
            // when the world is left.
            if (CorePlugin.Role == Role.Absent) return;

            try
            {
                // Real time, so the throttles keep running while the game's time is paused or
                // scaled.
                float now = Time.realtimeSinceStartup;

                // Server.Load is called every frame; DetailServer.Work waits on Server.Loaded, so
                // detail drawing starts only once the load has finished.
                if (CorePlugin.IsServerSide) Server.Load();
                Net.Tick();
                if (CorePlugin.IsPlayerSide) SharpMap.Tick();
                if (CorePlugin.IsPlayerSide) DetailTiles.Tick();
                // The startup slice runs every frame so startup work is spread thinly; the heavier
                // Tick below runs at most once a second.
                if (CorePlugin.IsServerSide) ServerWork.Instance.StartupSlice();
                if (CorePlugin.IsServerSide && Server.Loaded) DetailServer.Work();
                if (CorePlugin.IsServerSide) Server.SendNew();
                if (CorePlugin.IsServerSide && now >= _nextServer)
                {
                    // The next time is counted from now, not from the last one, so a long stall
                    // brings one tick, not a burst to catch up.
                    _nextServer = now + 1f;
                    Server.Tick();
                    ServerWork.Instance.Tick(now);
                }
                // On a host that is both server and player, both halves run in the same frame.
                if (CorePlugin.IsPlayerSide) PlayerTick(now);
            }
            catch (Exception e)
            {
                // A fault anywhere in the Cartographer must not stop the game's own update.
                LogOnce("update: " + e);
            }
        }

        private void PlayerTick(float now)
        {
            var me = Player.m_localPlayer;
            // No local player yet, as while loading in: every player timer waits.
            if (me == null) return;

            if (now >= _nextKeep)
            {
                // Keep runs every half second whether or not the Cartographer is active.
                _nextKeep = now + 0.5f;
                CartographerItem.Keep(me);
            }

            // A full scan every 2 s. It also pushes the places-only scan back a half step, so the
            // two never run on the same frame.
            if (now >= _nextScan && CartographerItem.Active(me))
            {
                _nextScan = now + 2f;
                // Without this, a places scan could follow within a frame of the full scan that
                // has just covered the places.
                _nextPlaces = now + PlacesEvery;
                Detector.Scan(me);
                // Only with the game's minimap there, for its explore radius.
                if (Minimap.instance != null)
                    Client.Explore(me.transform.position, Minimap.instance.m_exploreRadius);
            }
            else if (now >= _nextPlaces && CartographerItem.Active(me))
            {
                // Between the heavier scans: places only, which is cheap; a fast step
                // while one is out, as the place a player has just stepped past must show.
                _nextPlaces = now + PlacesEvery;
                // Places are checked four times between full scans: every 0.5 s against every 2 s.
                Detector.ScanPlaces(me);
            }
            // Client.Tick runs every frame while a player exists, whether or not a Cartographer is
            // active.
            Client.Tick();
        }
    }
}
