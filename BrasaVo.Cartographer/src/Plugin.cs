/*
 * Sets up the Cartographer as a BepInEx plugin on top of BrasaVo.Core. Awake first checks the Core
 * API. It then loads texts, binds and registers every setting, hooks their change handlers to
 * MapTab, Net and DetailServer, and applies the Harmony patches. Update runs every frame. Once
 * when the game world goes away, it clears all per-world state. While in a world, it drives the
 * server-side work and the player-side work by role, with some steps every frame and others on
 * timed intervals. The legend's hidden kinds and folded groups are kept as comma-separated config
 * strings, cached as sets and rebuilt when the string changes.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using BrasaVo.Core;

namespace BrasaVo.Cartographer
{
    /// <summary>
    /// A hard dependency means BepInEx does not load this plugin at all unless the plugin with this
    /// GUID is loaded.
    /// </summary>
    [BepInDependency("com.brasavo.core", BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so OnDestroy's UnpatchSelf removes only the patches made
        /// under this id.
        /// </summary>
        public const string PluginGuid = "com.brasavo.cartographer";
        public const string PluginName = "BrasaVo Cartographer";
        public const string PluginVersion = ModVersion.Value;

        /// <summary>
        /// Passed to CorePlugin.RequireApi in Awake. If that check fails, Awake returns before any
        /// setting is bound, so every Setting field below stays null, and the getters further down
        /// fall back to defaults for that case.
        /// </summary>
        const int RequiredCoreApi = 3;

        /// <summary>
        /// Set from the plugin's Logger at the very start of Awake; LogOnce writes through it.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Static so that other classes and patches can read the settings. Each is filled in by
        /// Settings.Register in Awake and stays null until then.
        /// </summary>
        public static Setting<int> RedWisps;
        public static Setting<bool> MarkPortals;
        public static Setting<bool> MarkHomes;
        public static Setting<bool> MarkBoats;
        public static Setting<bool> MarkGraves;
        public static Setting<bool> RedWispsNightOnly;
        public static Setting<bool> ShowCartographer;
        public static Setting<bool> ColourIcons;
        public static Setting<int> IconSize;
        public static Setting<int> MinimapZoom;
        public static Setting<int> MinimapZoomOnTab;
        /// <summary>
        /// These bounds are used both as the config's AcceptableValueRange and as the clamp in
        /// IconScale.
        /// </summary>
        public const int IconSizeLeast = 50;
        public const int IconSizeMost = 200;
        public static Setting<bool> ThinMarks;
        public static Setting<int> FadeDistance;
        /// <summary>
        /// These bounds are used both as the config's AcceptableValueRange and as the clamp in
        /// FadeScale.
        /// </summary>
        public const int FadeDistanceLeast = 50;
        public const int FadeDistanceMost = 200;
        public static Setting<bool> ShortPlaceNames;
        public static Setting<bool> ShowNames;
        public static Setting<MapLook> MapStyle;
        public static Setting<bool> DetailedMapAllowed;
        public static Setting<PatchSizes> PatchSize;
        public static Setting<bool> CrossOffMinedOut;
        public static Setting<bool> NoSpawnAreasAllowed;
        public static Setting<bool> NoSpawnAreas;
        public static Setting<bool> AlwaysOn;
        public static Setting<int> PlaceRange;
        public static Setting<int> LowPlaceRangeMost;
        public static Setting<int> TallPlaceRangeMost;
        public static Setting<int> TallPlaceTimes;
        public static Setting<int> ThingRange;
        public static Setting<int> DenseForestRange;
        public static Setting<int> OpenCountryRange;
        public static Setting<int> MistRange;
        public static Setting<int> FogRange;
        public static Setting<int> SnowstormRange;
        public static Setting<int> NightRange;
        public static Setting<int> LitNightRange;
        public static Setting<int> SeenWithin;
        public static Setting<bool> LightSight;
        public static Setting<bool> BiomeSight;
        public static Setting<bool> MistSight;
        public static Setting<bool> WeatherSight;
        public static Setting<bool> SnowstormSight;
        public static Setting<bool> NightSight;

        /// <summary>
        /// A comma-separated list of hidden legend kinds. Read through Hidden and written by
        /// ToggleHidden.
        /// </summary>
        static ConfigEntry<string> _hidden;
        internal static ConfigEntry<bool> LastTab;
        internal static ConfigEntry<bool> ShowHidden;
        internal static ConfigEntry<bool> HideMine;
        /// <summary>
        /// A cache parsed from _hidden. Null means it is rebuilt on the next Hidden read, and
        /// _hidden's SettingChanged resets it to null.
        /// </summary>
        static HashSet<string> _hiddenSet;
        /// <summary>
        /// A cache parsed from _folded, rebuilt the same way when null.
        /// </summary>
        static HashSet<string> _foldedSet;
        static ConfigEntry<string> _folded;
        /// <summary>
        /// Distinct error messages already logged by LogOnce. It is guarded by a lock and never
        /// grows past 50 entries.
        /// </summary>
        static readonly HashSet<string> Logged = new HashSet<string>();

        /// <summary>
        /// Stays null if Awake returned early, hence the null-conditional call in OnDestroy.
        /// </summary>
        Harmony _harmony;
        /// <summary>
        /// Records whether the last Update saw a running game. This lets the clean-up on leaving
        /// run once, not every frame at the menu.
        /// </summary>
        bool _inWorld;
        /// <summary>
        /// Each _next field holds a Clock.Now time at or after which its step may run again. Each
        /// is pushed forward only when its step runs.
        /// </summary>
        double _nextServer;
        double _nextKeep;
        double _nextScan;
        double _nextPlaces;
        /// <summary>
        /// Seconds between place-only scans in PlayerTick. Full scans come every 2 seconds.
        /// </summary>
        const float PlacesEvery = 0.5f;

        /// <summary>
        /// Turns the percentage into a scale factor. For example, 150 gives 1.5, and an
        /// out-of-range 300 is clamped to 200, giving 2.0. With the setting unbound, the scale is
        /// 1.
        /// </summary>
        public static float IconScale => IconSize != null
            ? Mathf.Clamp(IconSize.Value, IconSizeLeast, IconSizeMost) / 100f
            : 1f;

        /// <summary>
        /// Thinning counts as on while the setting is unbound, which matches its default.
        /// </summary>
        public static bool ThinOn => ThinMarks == null || ThinMarks.Value;

        /// <summary>
        /// Same scheme as IconScale. For example, 50 gives 0.5, so marks fade at half the usual
        /// zoom-out.
        /// </summary>
        public static float FadeScale => FadeDistance != null
            ? Mathf.Clamp(FadeDistance.Value, FadeDistanceLeast, FadeDistanceMost) / 100f
            : 1f;

        /// <summary>
        /// Chosen by each player through the DetailedMapStyle setting. Game is the default and the
        /// fallback in Look.
        /// </summary>
        public enum MapLook
        {
            Atlas,
            Game,   // coloured like the game's own map
        }
        /// <summary>
        /// Falls back to Game when the setting is unbound, which matches the bound default.
        /// </summary>
        public static MapLook Look => MapStyle != null ? MapStyle.Value : MapLook.Game;

        public enum PatchSizes { Small, Medium, Large }
        /// <summary>
        /// Falls back to Medium when unbound, which matches the bound default.
        /// </summary>
        public static PatchSizes Patches => PatchSize != null ? PatchSize.Value : PatchSizes.Medium;
        /// <summary>
        /// Both conditions must hold: the runtime DetailWanted flag and the DetailedMapAllowed
        /// setting. An unbound DetailedMapAllowed counts as allowed.
        /// </summary>
        public static bool DetailedMapOn => DetailWanted && (DetailedMapAllowed == null || DetailedMapAllowed.Value);

        /// <summary>
        /// Starts true and is changed only through WantDetailForTest.
        /// </summary>
        internal static bool DetailWanted { get; private set; } = true;

        /// <summary>
        /// Returns at once when nothing changes, so the legend and Net are not told twice. Turning
        /// detail off also drops the tiles held and any pending asks. Net.WantTiles is told in both
        /// directions.
        /// </summary>
        internal static void WantDetailForTest(bool want)
        {
            if (DetailWanted == want) return;
            DetailWanted = want;
            MapTab.LegendChanged();
            if (!want) { DetailTiles.Clear(); DetailAsker.Clear(); }
            Net.WantTiles(want);
        }

        // No-spawn areas: the server agreed to show them (Client.CoverAnswered,
        // Client.CoverAllowed); the player wants to (NoSpawnAreas).
        public static bool NoSpawnAllowedHere => Client.CoverAnswered && Client.CoverAllowed;
        /// <summary>
        /// Needs all three: the server has answered, the server allows it, and the player's own
        /// NoSpawnAreas is bound and on.
        /// </summary>
        public static bool NoSpawnShown => NoSpawnAllowedHere && NoSpawnAreas != null && NoSpawnAreas.Value;

        void Awake()
        {
            // Assigned before the API check so the logger is there even when Awake stops early.
            Log = Logger;
            if (!CorePlugin.RequireApi(PluginName, RequiredCoreApi)) return;   // don't patch against an old BrasaVo.Core

            // Texts load before the settings are bound.
            LoadTexts();
            // Each Config.Bind entry is wrapped by Settings.Register under the plugin name. The
            // entries passed Scope.Own further down are the ones each player sets for themselves.
            RedWisps = Settings.Register(PluginName, Config.Bind("Cartographer", "RedWisps", 1,
                "How many red wisps drift by each lore runestone. One that is caught comes back about 3 minutes later, so there is always one to catch. 0 to 5."));
            MarkPortals = Settings.Register(PluginName, Config.Bind("Cartographer", "MarkPortals", true,
                "Every portal a player builds is marked on the Cartographer tab, with its tag, whether or not anyone has a Cartographer."));
            MarkHomes = Settings.Register(PluginName, Config.Bind("Cartographer", "MarkHomes", true,
                "Every player's building with a fire or other heat in it or by it is marked on the Cartographer tab."));
            MarkBoats = Settings.Register(PluginName, Config.Bind("Cartographer", "MarkBoats", true,
                "Every boat is marked on the Cartographer tab, each kind with its own picture, and its mark follows it as it sails. Whether or not anyone has a Cartographer."));
            RedWispsNightOnly = Settings.Register(PluginName, Config.Bind("Cartographer", "RedWispsNightOnly", true,
                "The red wisps come out at night only, like the game's own wisps. Off: they are there day and night."));
            ShowCartographer = Settings.Register(PluginName, Config.Bind("Cartographer", "ShowCartographer", true,
                "A Cartographer that is out can be seen, circling its player as a dim red light. Off: it is never seen, by its player or anyone else, though it maps just the same."));
            AlwaysOn = Settings.Register(PluginName, Config.Bind("Cartographer", "AlwaysOn", false,
                "Every character maps for everyone, all the time, with no Cartographer: no red wisps to catch, no wisp following anyone, nothing to make or carry. Off: a Cartographer is caught, made and sent out."));
            // Changing AlwaysOn refreshes the tab's legend.
            AlwaysOn.Changed += _ =>
            {
                MapTab.LegendChanged();
            };
            // AcceptableValueRange makes BepInEx clamp values into the range, so this setting
            // always reads between 5 and 100.
            PlaceRange = Settings.Register(PluginName, Config.Bind("Sight", "PlaceRange", 35,
                new ConfigDescription("How close a player must come to a place (a ruin, a cave, a village) for it to be marked, in metres, before half the place's size is added: a small place is marked from about this far. 5 to 100.",
                    new AcceptableValueRange<int>(5, 100))));
            LowPlaceRangeMost = Settings.Register(PluginName, Config.Bind("Sight", "LowPlaceRangeMost", 60,
                new ConfigDescription("The furthest a place low to the ground (a burial chamber, a dolmen, a cave) is ever marked from, in metres, before the biome, the weather and the night. 10 to 200.",
                    new AcceptableValueRange<int>(10, 200))));
            TallPlaceTimes = Settings.Register(PluginName, Config.Bind("Sight", "TallPlaceTimes", 200,
                new ConfigDescription("How much further a tall or huge place (a tower, a plains village, a rock spire, a giant) is seen than a low one of its size, as a percentage: 200 is twice as far, 100 no further. 100 to 400.",
                    new AcceptableValueRange<int>(100, 400))));
            TallPlaceRangeMost = Settings.Register(PluginName, Config.Bind("Sight", "TallPlaceRangeMost", 120,
                new ConfigDescription("The furthest a tall or huge place is ever marked from, in metres, before the biome, the weather and the night. 10 to 300.",
                    new AcceptableValueRange<int>(10, 300))));
            ThingRange = Settings.Register(PluginName, Config.Bind("Sight", "ThingRange", 150,
                new ConfigDescription("How far single things and clusters (ore, berries, mushrooms, seeds, giant bones, hives) are marked from, as a percentage of their usual distances (10 m for ore, berries and seeds: at 150, 15 m). 25 to 400.",
                    new AcceptableValueRange<int>(25, 400))));
            BiomeSight = Settings.Register(PluginName, Config.Bind("Sight", "BiomeSight", true,
                "Trees hide things and open country shows them: marking distances are shortened when the player stands among trees, in any biome (woods in the Meadows as much as the Black Forest), the more trees the more, down to DenseForestRange; and lengthened with no trees round - a meadow, a clearing, a bog, the plains, the sea (OpenCountryRange). The Mountains, the Deep North and the Mistlands hide as much as they show: no lengthening there. Off: the same everywhere."));
            DenseForestRange = Settings.Register(PluginName, Config.Bind("Sight", "DenseForestRange", 60,
                new ConfigDescription("With BiomeSight on: marking distances among the thickest trees, as a percentage of the usual (fewer trees, less of a cut). 10 to 100.",
                    new AcceptableValueRange<int>(10, 100))));
            OpenCountryRange = Settings.Register(PluginName, Config.Bind("Sight", "OpenCountryRange", 140,
                new ConfigDescription("With BiomeSight on: marking distances with no trees round (anywhere but the Mountains, the Deep North and the Mistlands), as a percentage of the usual. 100 to 300.",
                    new AcceptableValueRange<int>(100, 300))));
            MistSight = Settings.Register(PluginName, Config.Bind("Sight", "MistSight", true,
                "The Mistlands' mist: nothing there is marked unless something is pushing the mist back round the player (a Wisplight, a wisp torch, anything that clears it), and even then only to MistRange. Off: the Mistlands are like anywhere else: the trees round the player, the weather and the night cut how far they see there as anywhere."));
            MistRange = Settings.Register(PluginName, Config.Bind("Sight", "MistRange", 40,
                new ConfigDescription("With MistSight on: marking distances in the Mistlands with the mist pushed back round the player, as a percentage of a clear day's. 10 to 100.",
                    new AcceptableValueRange<int>(10, 100))));
            WeatherSight = Settings.Register(PluginName, Config.Bind("Sight", "WeatherSight", true,
                "Fog, rain, snow and storms shorten marking distances, the thicker the fog the more, down to FogRange in the thickest. Off: the weather makes no difference."));
            FogRange = Settings.Register(PluginName, Config.Bind("Sight", "FogRange", 50,
                new ConfigDescription("With WeatherSight on: marking distances in the thickest fog or storm, as a percentage of a clear day's. 10 to 100.",
                    new AcceptableValueRange<int>(10, 100))));
            SnowstormSight = Settings.Register(PluginName, Config.Bind("Sight", "SnowstormSight", true,
                "A snowstorm (in the mountains or the Deep North) shortens marking distances to SnowstormRange while it blows. Off: a snowstorm counts as any other weather (WeatherSight)."));
            SnowstormRange = Settings.Register(PluginName, Config.Bind("Sight", "SnowstormRange", 40,
                new ConfigDescription("With SnowstormSight on: marking distances in a snowstorm, as a percentage of a clear day's. 10 to 100.",
                    new AcceptableValueRange<int>(10, 100))));
            NightSight = Settings.Register(PluginName, Config.Bind("Sight", "NightSight", true,
                "The dark shortens marking distances, to NightRange from late evening to early morning, easing in at dusk and out at dawn. Off: night makes no difference."));
            NightRange = Settings.Register(PluginName, Config.Bind("Sight", "NightRange", 50,
                new ConfigDescription("With NightSight on: marking distances at night, as a percentage of the day's. 10 to 100.",
                    new AcceptableValueRange<int>(10, 100))));
            LightSight = Settings.Register(PluginName, Config.Bind("Sight", "LightSight", true,
                "At night a light the player has on - a torch or a lantern in hand, a circlet's light, a Wisplight beside them - lets them see further: marking distances at night are LitNightRange instead of NightRange. Off: a light makes no difference."));
            LitNightRange = Settings.Register(PluginName, Config.Bind("Sight", "LitNightRange", 80,
                new ConfigDescription("With NightSight and LightSight on: marking distances at night for a player with a light on, as a percentage of the day's. 10 to 100.",
                    new AcceptableValueRange<int>(10, 100))));
            // Zero is allowed and disables this always-marked radius.
            SeenWithin = Settings.Register(PluginName, Config.Bind("Sight", "SeenWithin", 10,
                new ConfigDescription("Anything within this many metres of the player (of a place's edge, for a place) is always marked, whatever the trees, the weather, the night or the mist: they are right on top of it. 0 to 50.",
                    new AcceptableValueRange<int>(0, 50))));
            MarkGraves = Settings.Register(PluginName, Config.Bind("Cartographer", "MarkGraves", true,
                "Mark every player's grave on the Cartographer tab, for everyone, with the player's name under it, until everything in it is taken; whether or not anyone has a Cartographer. The game's own skull for your death is then left to your own map tab."));
            DetailedMapAllowed = Settings.Register(PluginName, Config.Bind("Cartographer", "DetailedMapAllowed", true,
                "The Cartographer tab's map, zoomed in, drawn in detail for every player: buildings in their materials, walls, doors, trees by kind, rocks, fallen trunks, and ground dug, paved or tilled. The server draws it from the world, every part the Cartographers have explored, slowly in the background (round players first), keeps it in a file of its own beside the marks, and sends each player the parts they look at, slowly, so the game's own traffic comes first. Off: nobody has it, the server draws and sends nothing, and the file of what it drew is deleted. On again: it starts drawing over from the start."));
            // The server side hands the new value to DetailServer. The player side clears local
            // tiles and asks, but only when the setting is turned off. The two role checks are
            // separate, so a process that is both does both. The tab is redrawn in every case.
            DetailedMapAllowed.Changed += setting =>
            {
                if (CorePlugin.IsServerSide) DetailServer.AllowedChanged(setting.Value);
                if (CorePlugin.IsPlayerSide && !setting.Value) { DetailTiles.Clear(); DetailAsker.Clear(); }
                MapTab.Redraw();
            };
            NoSpawnAreasAllowed = Settings.Register(PluginName, Config.Bind("Cartographer", "NoSpawnAreasAllowed", true,
                "Players can turn on the no-spawn areas on their Cartographer tab: in yellow, the ground round every fire, torch, workbench and other piece players have built where creatures cannot spawn. Off: nobody can have it, the tick box goes from every player's tab, and the server works out and sends nothing for it. On again: each player's own choice is back as they left it."));
            // When the server permission changes, the player re-sends the current wish. If
            // NoSpawnAreas is not bound yet, the wish sent is false.
            NoSpawnAreasAllowed.Changed += _ =>
            {
                if (CorePlugin.IsPlayerSide) Net.WantCover(NoSpawnAreas != null && NoSpawnAreas.Value);
            };
            NoSpawnAreas = Settings.Register(PluginName, Config.Bind("Cartographer", "NoSpawnAreas", false,
                "On your Cartographer tab, on the map and the minimap, the ground where creatures cannot spawn, in yellow: round every fire, torch, workbench and other piece players have built that keeps them away (a fire lit or not), each as far as the game's own reach for it, overlapping ones as one area, so a gap in a base's cover shows. A nest inside it still spawns, and a raid still comes, from outside it. Also a tick box on the tab, while the server allows it."),
                Scope.Own);
            // A change to the player's own choice is sent to the server straight away.
            NoSpawnAreas.Changed += setting => Net.WantCover(setting.Value);
            ColourIcons = Settings.Register(PluginName, Config.Bind("Cartographer", "IconsInColour", true,
                "Coloured icons on your Cartographer tab. Off: black and white, like most of the game's own map icons."),
                Scope.Own);
            ColourIcons.Changed += _ => MapTab.Redraw();
            IconSize = Settings.Register(PluginName, Config.Bind("Cartographer", "IconSize", 100,
                new ConfigDescription("How big the icons on your Cartographer tab are, on the map and the minimap, as a percentage of their usual size: 100 is the usual size, in the middle of the slider; 50 half as big, 200 twice as big. Also the slider on the tab.",
                    new AcceptableValueRange<int>(IconSizeLeast, IconSizeMost))), Scope.Own);
            IconSize.Changed += _ => MapTab.Redraw();
            // The range runs from 0 to 10000. Per the description, 0 means start at the game's own
            // zoom. ZoomKeptChanged(false) is for the player's own map tab; the MinimapZoomOnTab
            // handler passes true, for the Cartographer tab.
            MinimapZoom = Settings.Register(PluginName, Config.Bind("Cartographer", "MinimapZoom", 0,
                new ConfigDescription("How close in your minimap is on your own map tab, as a percentage of the game's closest zoom: 100 is the closest, more is further out; 0 starts at the game's own. Kept as you zoom, so the minimap stays as you left it after the big map and from one game to the next.",
                    new AcceptableValueRange<int>(0, 10000))), Scope.Own);
            MinimapZoom.Changed += _ => MapTab.ZoomKeptChanged(false);
            MinimapZoomOnTab = Settings.Register(PluginName, Config.Bind("Cartographer", "MinimapZoomOnTab", 0,
                new ConfigDescription("How close in your minimap is on the Cartographer tab, as a percentage of the game's closest zoom: 25 is the tab's closest, 100 the game's closest, more is further out; 0 starts twice as close as your own map tab. Kept as you zoom, so the minimap stays as you left it after the big map and from one game to the next.",
                    new AcceptableValueRange<int>(0, 10000))), Scope.Own);
            MinimapZoomOnTab.Changed += _ => MapTab.ZoomKeptChanged(true);
            // The config key is DetailedMapStyle, not the field's name. No change handler is
            // attached here.
            MapStyle = Settings.Register(PluginName, Config.Bind("Cartographer", "DetailedMapStyle", MapLook.Game,
                    "The colours of your detailed map. Game (the default): the colours of the game's own map - its muted lands, darker woods and grey water - with buildings, trees and rocks in tones that sit with them. Atlas: the same map, just as sharp, in the atlas's brighter colours. Each player's own choice; switch any time. Also the tab's Brighter map colours tick box (ticked: Atlas)."),
                    Scope.Own);
            // Stored under the key FewerMarksZoomedOut, which is the name used in the console
            // command in the description.
            ThinMarks = Settings.Register(PluginName, Config.Bind("Cartographer", "FewerMarksZoomedOut", true,
                "Zoomed out on your Cartographer tab, the lesser kinds of mark make way, a step at a time: what you gather first (things to pick, ore and materials), then the lesser places (ruins, stone and charred towers, barrows, runestones, nests...), then the great ones (dungeons, villages, fortresses, the Mistlands' Dvergr towers); players' things, bosses, the traders and the game's other marks always show. Zoom in and they come back; the legend fades the kinds made way, with a lens. Off: every mark at every zoom. Each player's own, set in the game's console (F5): brasavo set Cartographer.FewerMarksZoomedOut false"),
                Scope.Own);
            ThinMarks.Changed += _ => MapTab.LegendChanged();
            FadeDistance = Settings.Register(PluginName, Config.Bind("Cartographer", "FadeDistance", 100,
                new ConfigDescription("With FewerMarksZoomedOut on, how far out on your Cartographer tab the lesser kinds of mark still show before they fade away, as a percentage: 100 as usual, in the middle of the slider; 50 they fade at half the zoom out (sooner), 200 at twice (later). Every step of kinds moves together. Also the Fade distance slider on the tab. (Since 0.10.2 the usual is where 71 was.)",
                    new AcceptableValueRange<int>(FadeDistanceLeast, FadeDistanceMost))), Scope.Own);
            FadeDistance.Changed += _ => MapTab.FadeChanged();
            PatchSize = Settings.Register(PluginName, Config.Bind("Cartographer", "PatchSize", PatchSizes.Medium,
                "Which patches of berries, mushrooms, thistle and puffs show on your Cartographer tab, on the map and the minimap. Small: every patch, even a single plant. Medium (the default): the patches marked before 0.10.4 - raspberries, blueberries, cloudberries, lingonberries and mushrooms from 4 growing within 10 m of each other, thistle from 3, Jotun puffs, magecaps and smoke puffs from 2. Large: twice those. The server marks and counts every patch a Cartographer passes, whatever anyone chooses here; this only chooses which show for you, and changes them at once. Pointing at a patch shows how many grow there. Each player's own; also the Patch size slider on the tab, or in the game's console (F5): brasavo set Cartographer.PatchSize Small"),
                Scope.Own);
            PatchSize.Changed += _ => MapTab.PatchSizeChanged();
            ShortPlaceNames = Settings.Register(PluginName, Config.Bind("Cartographer", "ShortPlaceNames", false,
                "With ShowNames on, the names under marks on your Cartographer tab whose icon stands for many kinds of place (Troll Cave, Abandoned house...) shown short: the first letter of every word, in capitals (TC, AH), each kind of place its own in your language. Every other name stays in full: bosses', the traders' and the game's own places', what any other mark is (Lore runestone, Shipwreck, Raspberries...) and the names players give marks. Pointing at a mark shows its full name. Each player's own, set in the game's console (F5): brasavo set Cartographer.ShortPlaceNames true"),
                Scope.Own);
            ShowNames = Settings.Register(PluginName, Config.Bind("Cartographer", "ShowNames", false,
                "On your Cartographer tab, the names under every mark: what kind of place it is (Troll Cave, Abandoned house...), each boss's own name, what any other mark is (Raspberries, Copper, Karve...), the traders and places the game marks (Haldor, Hildir...), the names players give marks, a portal's tag (a portal with no tag has no name). Off (the default), no names under the marks: pointing at a mark shows its full name. Also the Show all names tick box on the tab."),
                Scope.Own);
            CrossOffMinedOut = Settings.Register(PluginName, Config.Bind("Cartographer", "CrossOffMinedOut", true,
                "Ore mined out for good - a silver vein, tin, obsidian, iron scrap piles, proustite, a leviathan or copper - with no more of it nearby for its mark to move on to stays on your Cartographer tab crossed off, on the map and the minimap, so you can see where it was, each mark of a group where its own ore was (one within 3 m of another mark of its kind is taken off instead, as that one marks the spot). Off: it is taken off your map instead. Copper, silver or a scrap pile broken open keeps its mark, not crossed off, while any piece of it is left, for a player to cross off when done, whatever this says. The server keeps these marks either way; this only chooses whether they show for you, and changes your map at once, also for ore mined out before you changed it. Each player's own; also the Cross off mined-out ore tick box on the tab, or in the game's console (F5): brasavo set Cartographer.CrossOffMinedOut false"),
                Scope.Own);
            CrossOffMinedOut.Changed += _ => MapTab.MinedOutShownChanged();
            // This entry and the four after it are bound as plain ConfigEntry objects. They react
            // through SettingChanged and are registered with Scope.Own in the loop below.
            HideMine = Config.Bind("Cartographer", "HideMyCartographer", false,
                "Your Cartographer is not drawn, for you or anyone else, though it maps just the same. Set with the button on the Cartographer tab's legend.");
            HideMine.SettingChanged += (s, e) => MapTab.Redraw();
            ShowHidden = Config.Bind("Cartographer", "ShowHiddenMarks", false,
                "Show the marks hidden from the Cartographer tab, faded. Set with the button on the tab's legend.");
            ShowHidden.SettingChanged += (s, e) => MapTab.Redraw();
            LastTab = Config.Bind("Cartographer", "OpenOnCartographerTab", false,
                "The map opens on the tab you last had open; this is where that is kept.");
            _hidden = Config.Bind("Cartographer", "HiddenKinds", "",
                "The kinds of mark hidden on your Cartographer tab. Set by clicking them in the tab's legend.");
            // Dropping the cache makes the next Hidden read parse the new string.
            _hidden.SettingChanged += (s, e) => _hiddenSet = null;
            _folded = Config.Bind("Cartographer", "FoldedGroups", "",
                "The groups of the Cartographer tab's legend you have folded: players, places, ore, pick. Set by clicking a group's heading.");
            // Besides dropping the cache, the legend is refreshed because folding changes its
            // layout.
            _folded.SettingChanged += (s, e) => { _foldedSet = null; MapTab.LegendChanged(); };

            // All five entries are bool or string, the only two types RegisterOwn handles.
            foreach (var own in new ConfigEntryBase[] { HideMine, ShowHidden, LastTab, _hidden, _folded })
                RegisterOwn(own);

            // Patching comes last, after every setting field has been filled in.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }

        // earlier defaults of the sight settings, by version
        internal static (int version, (Setting<int> sight, int old)[])[] OldSightDefaults => new[]
        {
            (2, new (Setting<int>, int)[] {
                (PlaceRange, 20), (LowPlaceRangeMost, 40), (TallPlaceRangeMost, 80),
                (ThingRange, 100), (DenseForestRange, 70), (MistRange, 50),
                (FogRange, 50), (SnowstormRange, 50), (NightRange, 60) }),
            (3, new (Setting<int>, int)[] {
                (DenseForestRange, 80), (MistRange, 70), (FogRange, 75), (SnowstormRange, 70),
                (NightRange, 75), (LitNightRange, 90) }),
        };

        /// <summary>
        /// Dispatches on the entry's runtime type to the matching Settings.Register overload. An
        /// entry of any other type is skipped without notice.
        /// </summary>
        static void RegisterOwn(ConfigEntryBase entry)
        {
            if (entry is ConfigEntry<bool> flag) Settings.Register(PluginName, flag, Scope.Own);
            else if (entry is ConfigEntry<string> text) Settings.Register(PluginName, text, Scope.Own);
        }

        /// <summary>
        /// NoInlining keeps this call out of Awake when the JIT compiles it. The reference to
        /// Core's Texts is then resolved only when LoadTexts actually runs, which is after
        /// RequireApi has passed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void LoadTexts()
        {
            BrasaVo.Core.Texts.Load(typeof(Plugin).Assembly, "Texts.txt");
        }

        /// <summary>
        /// The null-conditional call covers the case where Awake returned early and never created
        /// the Harmony instance.
        /// </summary>
        void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Runs every frame. Without ZNet there is no game, so after leaving one, all per-world
        /// state is cleared once.
        /// </summary>
        void Update()
            {
                if (ZNet.instance == null)
                {
                    if (_inWorld)
                    {
                        // The flag is cleared first, so later frames at the menu skip the whole
                        // clean-up.
                        _inWorld = false;
                        Server.Unload();
                        Ground.Clear();
                        Client.Reset();
                        DetailTiles.Clear();
                        DetailAsker.Clear();
                        SharpMap.Clear();
                        Net.Reset(); // relogging to another game must sync its own state afresh
                        MapTab.Forget(); // its windows are the old game's
                    }

                    return;
                }

                // Set on every frame in a world, including before a role is known, so leaving
                // still triggers the clean-up.
                _inWorld = true;

                // No role yet means neither side does any work this frame.
                if (CorePlugin.Role == Role.None) return;

                // Any exception in a frame's work is passed to LogOnce. A repeating error is
                // logged once, and the next frame tries again.
                try
                {
                    // Read once, so every interval check in this frame and in PlayerTick compares
                    // against the same time.
                    var now = Clock.Now;

                    // Called on every server-side frame. Detail work below waits for
                    // Server.Loaded.
                    if (CorePlugin.IsServerSide) Server.Load();
                    // Net ticks for both roles, before either side's own work.
                    Net.Tick();

                    if (CorePlugin.IsPlayerSide)
                    {
                        SharpMap.Tick();
                        DetailTiles.Tick();
                    }

                    if (CorePlugin.IsServerSide)
                    {
                        ServerWork.Instance.StartupSlice(); // the slow start, resuming across updates
                        BaseCover.Tick();
                        if (Server.Loaded)
                        {
                            DetailServer.Work();
                            DetailServer.Send();
                        }
                    }

                    // Sends new data every frame, apart from the once-a-second Server.Tick below.
                    if (CorePlugin.IsServerSide) Server.SendNew();

                    // The next run is set one second after this one, and missed seconds are not
                    // made up. For example, a run at 10.3 makes the next run due at 11.3.
                    if (CorePlugin.IsServerSide && now >= _nextServer)
                    {
                        _nextServer = now + 1;
                        Server.Tick();
                        // ServerWork takes the time as a float, so the double is narrowed here.
                        ServerWork.Instance.Tick((float)now);
                    }
                    if (CorePlugin.IsPlayerSide) PlayerTick(now);
                }
                catch (Exception e) { LogOnce("update: " + e); }
            }

            /// <summary>
            /// Player-side work for one frame, with the scans spaced by the _next times.
            /// </summary>
            void PlayerTick(double now)
            {
                // Runs before the local-player check, so the cover overlay ticks even while there
                // is no local player.
                CoverOverlay.Tick();

                var player = Player.m_localPlayer;
                if (player == null) return;

                CartographerDart.Tick(player);

                // Runs every half second whether or not the Cartographer is active.
                if (now >= _nextKeep) { _nextKeep = now + 0.5; CartographerItem.Keep(player); }

                // The full scan runs every 2 seconds while the item is active, and the place scan
                // fills the gaps. For example, a full scan at 10.0 makes place scans due at 10.5,
                // 11.0 and 11.5. At 12.0 the full branch is taken first and moves the place scan
                // on to 12.5. While inactive, neither time moves, so both are due at once when the
                // item becomes active again.
                if (now >= _nextScan && CartographerItem.Active(player))
                {
                    _nextScan = now + 2;
                    _nextPlaces = now + PlacesEvery;
                    Detector.Scan(player);
                    // The explore radius comes from the game's own minimap, so exploring is
                    // skipped when there is none.
                    if (Minimap.instance != null)
                        Client.Explore(player.transform.position, Minimap.instance.m_exploreRadius);
                }
                else if (now >= _nextPlaces && CartographerItem.Active(player))
                {
                    _nextPlaces = now + PlacesEvery;
                    Detector.ScanPlaces(player);
                }

                // Client.Tick runs every frame that has a local player, active Cartographer or
                // not.
                Client.Tick();
            }
            /// <summary>
            /// Parsed lazily and cached. For example, " ore, ,pick" gives {"ore","pick"}, because
            /// blanks are trimmed and empty items dropped. An empty or unbound string gives an
            /// empty set.
            /// </summary>
            internal static HashSet<string> Hidden => _hiddenSet ?? (_hiddenSet =
                new HashSet<string>((_hidden?.Value ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0)));

            /// <summary>
            /// Same parsing as Hidden, but over the folded-groups string.
            /// </summary>
            internal static HashSet<string> Folded => _foldedSet ?? (_foldedSet =
                new HashSet<string>((_folded?.Value ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0)));

            /// <summary>
            /// Works on a copy, so the cached set changes only through the config's SettingChanged,
            /// which also refreshes the legend. The list is written sorted, so the same groups
            /// always produce the same string. For example, with "ore,places" folded, toggling
            /// "ore" writes "places".
            /// </summary>
            internal static void ToggleFolded(string group)
            {
                var set = new HashSet<string>(Folded);
                if (!set.Remove(group)) set.Add(group);
                if (_folded != null) _folded.Value = string.Join(",", set.OrderBy(s => s));
            }

            /// <summary>
            /// Unlike ToggleFolded, this changes the cached set in place, then writes the sorted
            /// string. Its SettingChanged then drops the cache for a fresh parse. With no config
            /// entry, the toggle lives only in the cached set.
            /// </summary>
            internal static void ToggleHidden(string kind)
            {
                var set = Hidden;
                if (!set.Remove(kind)) set.Add(kind);
                if (_hidden != null) _hidden.Value = string.Join(",", set.OrderBy(s => s));
            }

            /// <summary>
            /// Logs each distinct message once. The lock guards Logged, while the write to the log
            /// happens outside the lock.
            /// </summary>
            internal static void LogOnce(string message)
            {
                lock (Logged)
                {
                    // After 50 distinct messages, even new ones are dropped. A message already in
                    // the set returns here as well.
                    if (Logged.Count >= 50 || !Logged.Add(message)) return;
                }
                Log.LogError(message);
            }
        }
    }
