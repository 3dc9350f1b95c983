/*
 * Holds the fixed tables that say which world locations, single objects and clusters of pickables
 * become which kind of map pin. It also turns plugin settings into sight ranges, tier and zoom
 * rules, and localized names. The static constructor indexes the Finds table by location name and
 * by prefab hash. Learn later adds scene-derived sets: buried, planted, one-off, mined and
 * broken-into prefabs. Range helpers return factors near 1 that callers multiply and merge with
 * Combined. ShortName builds abbreviations once per language and reuses them until the language
 * changes.
 */
using System;
using HarmonyLib;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using BrasaVo.Core;

namespace BrasaVo.Cartographer
{
	/// <summary>
	/// The kinds of map pin Cartographer marks on the world map, what in the world
	/// each one stands for, and how far off each can be seen.
	/// </summary>
	internal static class Kinds
	{
		/// <summary>How near pieces of one cluster stand to each other.</summary>
		public const float ClusterSpan = 10f;
		/// <summary>
		/// The fog density of clear weather and of the thickest fog; the range
		/// shrinks between them.
		/// </summary>
		public const float ClearFog = 0.01f;
		/// <summary>
		/// Weather maps densities linearly between ClearFog and ThickFog; a density of 0.035 is
		/// halfway, and anything past either end is clamped.
		/// </summary>
		public const float ThickFog = 0.06f;
		/// <summary>
		/// How near a place or plant counts as around, and how many trees nearby
		/// make a sparse or a dense forest.
		/// </summary>
		public const float TreeRadius = 20f;
		public const int SparseTrees = 4;
		/// <summary>
		/// Woods scales the range linearly from 4 trees (no loss) to 14 trees (the full
		/// dense-forest loss). Open only widens the range at 4 trees or fewer.
		/// </summary>
		public const int DenseTrees = 14;

		/// <summary>
		/// The widest exterior radius among the places Cartographer looks for, read
		/// once the world's locations are known.
		/// </summary>
		private static float _largestPlace;

		/// <summary>
		/// The farthest a single thing or cluster is ever looked for.
		/// </summary>
		public const float Gather = 250f;
		/// <summary>
		/// The groups the kinds are sorted into.
		/// </summary>
		public static readonly string[] Groups = {
			"players", "places", "ore", "pick"
		};
		public const float Usual = 0.7071f;
		public const float GreatSooner = 0.8f;
		/// <summary>The towers that keep the major tier; every other tower is a minor one.</summary>
		private static readonly HashSet<string> GreatTowers = new HashSet<string>(StringComparer.Ordinal) {
			"Mistlands_GuardTower1_new",
			"Mistlands_GuardTower1_ruined_new",
			"Mistlands_GuardTower1_ruined_new2",
			"Mistlands_GuardTower2_new",
			"Mistlands_GuardTower3_new",
			"Mistlands_GuardTower3_ruined_new",
			"Mistlands_Lighthouse1_new",
		};

		/// <summary>The kinds, and where each one's picture comes from.</summary>
		public static readonly Kind[] All = {
			new Kind("portal",      "mod:portal_wood|map:mapicon_portal|piece:portal_wood"),
			new Kind("home",        "mod:home|map:mapicon_fire", around: TreeRadius),
			new Kind("grave",       "mod:grave|map:mapicon_death"),

			new Kind("raft",        "mod:raft|piece:Raft|piece:self"),
			new Kind("karve",       "mod:karve|piece:Karve|piece:self"),
			new Kind("longship",    "mod:longship|piece:VikingShip|piece:self"),
			new Kind("drakkar",     "mod:drakkar|piece:VikingShip_Ashlands|piece:self"),
			new Kind("boat",        "mod:boat|piece:self|map:mapicon_pin"),

			new Kind("game",        "mod:game|map:mapicon_trader",                     around: ClusterSpan),
			new Kind("dungeon",     "mod:dungeon|item:TrophySkeleton|map:mapicon_pin", around: ClusterSpan),
			new Kind("boss",        "mod:boss|map:mapicon_boss_colored",               around: ClusterSpan),
			new Kind("village",     "mod:village|map:mapicon_house",                   around: ClusterSpan),
			new Kind("ruin",        "mod:ruin|piece:stone_arch|piece:stone_wall_2x1|map:mapicon_pin", around: ClusterSpan),
			new Kind("barrow",      "mod:barrow|item:TrophySkeleton|map:mapicon_pin",  around: ClusterSpan),
			new Kind("tower",       "mod:tower|piece:stone_pillar|piece:stone_wall_4x2|map:mapicon_pin", around: ClusterSpan),
			new Kind("fortress",    "mod:fortress|item:TrophyCharredMelee|map:mapicon_pin", around: ClusterSpan),
			new Kind("shipwreck",   "mod:shipwreck|piece:TreasureChest_swamp|piece:TreasureChest_meadows|item:Coins", around: ClusterSpan),
			new Kind("stones",      "mod:landmark|map:mapicon_start|map:mapicon_pin",  around: ClusterSpan),
			new Kind("landmark",    "mod:landmark2|map:mapicon_start|map:mapicon_pin", around: ClusterSpan),
			new Kind("runestone",   "mod:runestone|map:mapicon_memorialplace|map:mapicon_pin", around: ClusterSpan),
			new Kind("treasure",    "mod:treasure|item:Coins",                         around: ClusterSpan),
			new Kind("spawn",       "mod:spawn|map:mapicon_randevent|map:mapicon_pin", around: ClusterSpan),
			new Kind("nest",        "mod:nest|item:AncientSeed|map:mapicon_pin",       around: ClusterSpan),
			new Kind("bees",        "mod:bees|item:QueenBee",                          around: ClusterSpan, pickable: true),

			new Kind("copper",      "mod:copper|item:CopperOre|auto",                  around: ClusterSpan),
			new Kind("tin",         "mod:tin|item:TinOre|auto",                        around: ClusterSpan),
			new Kind("iron",        "mod:iron|item:IronScrap|auto",                    around: ClusterSpan),
			new Kind("silver",      "mod:silver|item:SilverOre|auto",                  around: ClusterSpan),
			new Kind("obsidian",    "mod:obsidian|item:Obsidian|auto",                 around: ClusterSpan),
			new Kind("gold",        "mod:gold|item:GoldOre|item:Coins",                around: ClusterSpan),
			new Kind("guck",        "mod:guck|item:Guck",                              around: ClusterSpan),
			new Kind("tar",         "mod:tar|item:Tar",                                around: ClusterSpan),
			new Kind("sap",         "mod:sap|item:Sap",                                around: ClusterSpan),
			new Kind("sulfur",      "mod:sulfur|item:SulfurStone|item:Sulfur|map:mapicon_pin",  around: ClusterSpan),
			new Kind("flametal",    "mod:flametal|item:FlametalOreNew|item:FlametalOre|map:mapicon_pin", around: ClusterSpan),
			new Kind("proustite",   "mod:proustite|auto|map:mapicon_pin",              around: ClusterSpan),
			new Kind("giant",       "mod:giant|item:BlackMarble",                      around: 30f),
			new Kind("leviathan",   "mod:leviathan|item:Chitin",                       around: 30f),

			new Kind("raspberry",   "mod:raspberry|item:Raspberry|auto", around: TreeRadius),
			new Kind("blueberries", "mod:blueberries|item:Blueberries|auto", around: TreeRadius),
			new Kind("cloudberries","mod:cloudberries|item:Cloudberry|auto", around: TreeRadius),
			new Kind("lingonberries","mod:lingonberries|auto|map:mapicon_pin", around: TreeRadius),
			new Kind("mushroom",    "mod:mushroom|item:Mushroom|auto", around: TreeRadius),
			new Kind("thistle",     "mod:thistle|item:Thistle|auto", around: TreeRadius),
			new Kind("jotunpuffs",  "mod:jotunpuffs|item:MushroomJotunPuffs|auto", around: TreeRadius),
			new Kind("magecap",     "mod:magecap|item:MushroomMagecap|auto", around: TreeRadius),
			new Kind("smokepuff",   "mod:smokepuff|auto|map:mapicon_pin", around: TreeRadius),

			new Kind("carrotseeds", "mod:carrotseeds|item:CarrotSeeds|auto", around: ClusterSpan),
			new Kind("turnipseeds", "mod:turnipseeds|item:TurnipSeeds|auto", around: ClusterSpan),
			new Kind("kaleseeds",   "mod:kaleseeds|auto|map:mapicon_pin", around: ClusterSpan),
			new Kind("dragonegg",   "mod:dragonegg|item:DragonEgg", around: ClusterSpan),
		};

		/// <summary>What to look for: a place by its location name, a single thing by
		/// its prefab, or a cluster of several of a prefab.</summary>
		public static readonly Find[] Finds = {
			Loc("runestone",  "Runestone_Meadows", "Runestone_BlackForest", "Runestone_Swamps", "Runestone_Mountains", "Runestone_Plains", "Runestone_Mistlands", "Runestone_Ashlands", "Runestone_DeepNorth", "DrakeLorestone"),
			Loc("ruin",       Numbered("WoodHouse", 1, 13)),
			Loc("village",    "WoodVillage1", "WoodVillage2", "WoodFarm1"),
			Loc("ruin",       "CombatRuin01"),
			Loc("barrow",     "Dolmen01", "Dolmen02", "Dolmen03", "ShipSetting01"),
			Loc("stones",     "StoneCircle"),
			Loc("boss",       "Eikthyrnir").Pic("mod:boss_eikthyr"),
			Loc("runestone",  "Runestone_Boars"),
			Many("raspberry", 4, "RaspberryBush"),
			Many("mushroom",  4, "Pickable_Mushroom"),
			One("bees",       TreeRadius, "Beehive").GoneWith("self"),
			Loc("dungeon",    "Crypt2", "Crypt3", "Crypt4"),
			Loc("dungeon",    "TrollCave02"),
			Loc("dungeon",    "BearCave"),
			Loc("ruin",       "Ruin1", "Ruin2", "StoneHouse3", "StoneHouse4"),
			Loc("tower",      "StoneTowerRuins03", "StoneTowerRuins07", "StoneTowerRuins07_sunk", "StoneTowerRuins08", "StoneTowerRuins08_sunk", "StoneTowerRuins09", "StoneTowerRuins09_sunk", "StoneTowerRuins10", "StoneTowerRuins10_sunk").Farther(2f),
			Loc("shipwreck",  "ShipWreck01", "ShipWreck02", "ShipWreck03", "ShipWreck04"),
			Loc("boss",       "GDKing").Pic("mod:boss_elder"),
			Loc("landmark",   "BigRockClearing"),
			Loc("nest",       "Greydwarf_camp1").GoneWith("spawner"),
			Loc("runestone",  "Runestone_Greydwarfs"),
			One("copper",     ClusterSpan, "rock4_copper"),
			One("tin",        ClusterSpan, "MineRock_Tin"),
			Many("blueberries",4, "BlueberryBush"),
			Many("thistle",   3, "Pickable_Thistle"),
			One("carrotseeds", ClusterSpan, "Pickable_SeedCarrot"),
			Loc("dungeon",    "SunkenCrypt4"),
			Loc("ruin",       "SwampHut1", "SwampHut1_1", "SwampHut2", "SwampHut2_1", "SwampHut3", "SwampHut3_1", "SwampHut4", "SwampHut5"),
			Loc("ruin",       "SwampRuin1", "SwampRuin2", "SwampWell1"),
			Loc("spawn",      "Grave1").Pic("mod:spawn_draugr"),
			Loc("boss",       "Bonemass").Pic("mod:boss_bonemass"),
			Loc("spawn",      "FireHole").Pic("mod:spawn_surtling"),
			Loc("runestone",  "Runestone_Draugr"),
			Loc("guck",       "InfestedTree01").Farther(2f),
			One("iron",       ClusterSpan, "mudpile_beacon", "mudpile", "mudpile2"),
			One("turnipseeds",ClusterSpan, "Pickable_SeedTurnip"),
			Loc("dungeon",    "MountainCave02"),
			Loc("ruin",       "AbandonedLogCabin02", "AbandonedLogCabin03", "AbandonedLogCabin04", "MountainWell1", "MountainGrave01"),
			Loc("tower",      "StoneTowerRuins04", "StoneTowerRuins05", "StoneTowerRuins05_leet").Farther(2f),
			Loc("boss",       "Dragonqueen").Pic("mod:boss_moder"),
			Loc("dragonegg",  "DrakeNest01"),
			One("silver",     ClusterSpan, "silvervein"),
			One("obsidian",   ClusterSpan, "MineRock_Obsidian"),
			Loc("village",    "GoblinCamp2", "GoblinCamp2_1").Farther(2f),
			Loc("ruin",       "GoblinHut01", "GoblinHut02", "GoblinHut03", "StoneHouse1_heath", "StoneHouse2_heath", "StoneHouse5_heath"),
			Loc("tower",      "StoneTower1", "StoneTower3", "Ruin3").Farther(2f),
			Loc("stones",     Numbered("StoneHenge", 1, 6)).Farther(2f),
			Loc("tar",        "TarPit1", "TarPit1_1", "TarPit2", "TarPit2_1", "TarPit3", "TarPit3_1"),
			Loc("boss",       "GoblinKing").Pic("mod:boss_yagluth"),
			Many("cloudberries",4, "CloudberryBush"),
			Loc("dungeon",    "Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2").Farther(2f),
			Loc("boss",       "Mistlands_DvergrBossEntrance1").Pic("mod:boss_queen"),
			Loc("ruin",       "Mistlands_Excavation1", "Mistlands_Excavation2", "Mistlands_Excavation3"),
			Loc("tower",      "Mistlands_GuardTower1_new", "Mistlands_GuardTower1_ruined_new", "Mistlands_GuardTower1_ruined_new2", "Mistlands_GuardTower2_new", "Mistlands_GuardTower3_new", "Mistlands_GuardTower3_ruined_new", "Mistlands_Lighthouse1_new").Farther(2f),
			Loc("landmark",   "Mistlands_Harbour1", "Mistlands_Viaduct1", "Mistlands_Viaduct2").Farther(2f),
			Loc("treasure",   "Mistlands_RockSpire1").Farther(2f),
			Loc("giant",      "Mistlands_Giant1", "Mistlands_Giant2", "Mistlands_Swords1", "Mistlands_Swords2", "Mistlands_Swords3").Farther(2f),
			One("giant",      40f, "giant_helmet1", "giant_helmet2", "giant_ribs", "giant_skull", "giant_sword1", "giant_sword2"),
			One("sap",        35f, "YggdrasilRoot"),
			Many("jotunpuffs",2, "Pickable_Mushroom_JotunPuffs"),
			Many("magecap",   2, "Pickable_Mushroom_Magecap"),
			Loc("dungeon",    "MorgenHole1", "MorgenHole2", "MorgenHole3"),
			Loc("fortress",  "CharredFortress").Farther(2f),
			Loc("boss",       "FaderLocation").Pic("mod:boss_fader"),
			Loc("landmark",   "PlaceofMystery1", "PlaceofMystery2", "PlaceofMystery3"),
			Loc("ruin",       "CharredRuins1", "CharredRuins2", "CharredRuins3", "CharredRuins4", "AshlandRuins", "FortressRuins"),
			Loc("tower",      "CharredTowerRuins1", "CharredTowerRuins1_dvergr", "CharredTowerRuins2", "CharredTowerRuins3").Farther(2f),
			Loc("nest",       "CharredStone_Spawner").GoneWith("spawner"),
			Loc("spawn",      "VoltureNest").Pic("mod:spawn_volture"),
			Loc("sulfur",     "SulfurArch").Farther(2f),
			Loc("flametal",   "LeviathanLava"),
			Many("smokepuff", 2, "Pickable_SmokePuff"),
			One("proustite",  ClusterSpan, "UnstableLavaRock"),
			Loc("dungeon",    "MorkBorg", "TheHole01"),
			Loc("boss",       "DN_Bossroom").Pic("mod:boss_kall"),
			Loc("village",    "NorthVillage"),
			Loc("ruin",       "DN_hut01", "LumberCamp", "ShipSetting02", "ShipSetting03"),
			Loc("shipwreck",  "FrozenShip01_DN", "FrozenShip02_DN", "FrozenShip03_DN", "ShipWreck01_DN", "ShipWreck02_DN"),
			Loc("landmark",   "NorthMemorialPlace", "IcePond1"),
			Loc("gold",       "DN_gammeltrollFrac01", "DN_gammeltrollFrac02"),
			Many("lingonberries",4, "LingonberryBush"),
			One("kaleseeds",  ClusterSpan, "Pickable_SeedKale"),
			One("leviathan",  50f, "Leviathan"),
		};

		/// <summary>
		/// Every Id in All must be unique, because ToDictionary throws on a repeated key and that
		/// would fail the whole type's initialization.
		/// </summary>
		private static readonly Dictionary<string, Kind> ById = All.ToDictionary(k => k.Id);

		/// <summary>How much bigger or smaller than usual each kind's pin is drawn.</summary>
		private static readonly Dictionary<string, float> Sizes = new Dictionary<string, float> {
			{ "grave",       1.4f },
			{ "boss",        GameBossSize },
			{ "dungeon",     GameDungeonSize }, { "village",   GameDungeonSize },
			{ "fortress",    GameDungeonSize },
			{ "ruin",        1.25f }, { "tower",     1.25f },
			{ "shipwreck",   1.25f }, { "stones",    1.25f },
			{ "landmark",    1.25f }, { "treasure",  1.25f },
			{ "giant",       1.25f },
			{ "game",        GamePlaceSize }, { "barrow",    GamePlaceSize },
			{ "runestone",   1.1f },
			{ "bees",        0.875f },

			{ "portal",      0.9f }, { "home",       0.9f },
			{ "tar",         0.9f }, { "guck",       0.9f }, { "sulfur",  0.9f },
			{ "flametal", 0.9f }, { "gold",      0.9f },
			{ "copper",      0.85f }, { "tin",       0.85f }, { "iron",      0.85f },
			{ "silver",      0.85f }, { "obsidian",  0.85f }, { "proustite", 0.85f },
			{ "sap",         0.85f },
			{ "raspberry",   0.7f },  { "blueberries",0.7f }, { "cloudberries",0.7f },
			{ "lingonberries",0.7f }, { "mushroom",  0.7f }, { "thistle",    0.7f },
			{ "jotunpuffs",  0.7f },  { "magecap",    0.7f }, { "smokepuff",  0.7f },
			{ "carrotseeds",0.65f }, { "turnipseeds",0.65f }, { "kaleseeds", 0.65f },
		};

		/// <summary>
		/// These are constants, so the Sizes table above can use them even though they are declared
		/// after it.
		/// </summary>
		public const float GameBossSize = 1.3f;
		public const float GameDungeonSize = 1.35f;
		public const float GamePlaceSize = 1.15f;

		/// <summary>The translation key of each place's name, by location prefab.</summary>
		private static readonly Dictionary<string, string> PlaceNames = BuildPlaceNames();

		/// <summary>The boss creature fought at each boss location.</summary>
		private static readonly Dictionary<string, string> BossAt = new Dictionary<string, string>(StringComparer.Ordinal) {
			{ "Eikthyrnir", "Eikthyr" }, { "GDKing", "gd_king" }, { "Bonemass", "Bonemass" }, { "Dragonqueen", "Dragon" },
			{ "GoblinKing", "GoblinKing" }, { "Mistlands_DvergrBossEntrance1", "SeekerQueen" }, { "FaderLocation", "Fader" }, { "DN_Bossroom", "FrozenKing" },
		};

		/// <summary>The boss creature each of the game's own boss pin names stands for.</summary>
		private static readonly Dictionary<string, string> BossByPin = new Dictionary<string, string>(StringComparer.Ordinal) {
			{ "$enemy_eikthyr", "Eikthyr" }, { "$enemy_gdking", "gd_king" }, { "$enemy_bonemass", "Bonemass" }, { "$enemy_dragon", "Dragon" },
			{ "$enemy_goblinking", "GoblinKing" }, { "$enemy_seekerqueen", "SeekerQueen" }, { "$enemy_fader", "Fader" }, { "$enemy_fader_codename", "Fader" },
			{ "$hud_pin_dnboss", "FrozenKing" },
		};

		/// <summary>The game's own places and the translation key of each one's name.</summary>
		private static readonly Dictionary<string, string> GamePlaces = new Dictionary<string, string>(StringComparer.Ordinal) {
			{ "StartTemple", "$brasavo_cartographer_game_start" }, { "Vendor_BlackForest", "$npc_haldor" }, { "Hildir_camp", "$npc_hildir" },
			{ "BogWitch_Camp", "$npc_bogwitch" }, { "AncientUpgradeStation", "$piece_upgradestation" }, { "Hildir_crypt", "$hud_pin_hildir1" },
			{ "Hildir_cave", "$hud_pin_hildir2" }, { "Hildir_plainsfortress", "$hud_pin_hildir3" },
		};

		/// <summary>Kinds whose name for a single pin is its own translation key.</summary>
		internal static readonly HashSet<string> OneOf = new HashSet<string> {
			"portal", "home", "grave", "raft", "karve", "longship", "drakkar", "boat", "dungeon", "boss", "village", "ruin", "barrow", "tower",
			"fortress", "shipwreck", "landmark", "runestone", "spawn", "nest", "leviathan", "dragonegg", "stones", "treasure",
		};

		/// <summary>Languages written without spaces between words.</summary>
		private static readonly HashSet<string> NoSpaces = new HashSet<string> { "Chinese", "Chinese_Trad", "Japanese", "Thai" };

		/// <summary>
		/// Cache of abbreviations by translation key, built by Abbreviate for the language in
		/// _shortLanguage and rebuilt when the selected language changes.
		/// </summary>
		private static Dictionary<string, string> _short;
		private static string _shortLanguage;

		/// <summary>
		/// Location finds keyed by location prefab name, filled by the static constructor; if a
		/// name appeared in two finds, the later one would win.
		/// </summary>
		public static readonly Dictionary<string, Find> LocationFinds = new Dictionary<string, Find>(StringComparer.Ordinal);
		/// <summary>
		/// Single and cluster finds keyed by prefab stable hash. Learn also adds the prefabs that
		/// marked rocks break into, sharing their source's find.
		/// </summary>
		public static readonly Dictionary<int, Find> ObjectFinds = new Dictionary<int, Find>();
		/// <summary>
		/// Prefab names for the hashes in ObjectFinds, so logs and callers can turn a hash back
		/// into text.
		/// </summary>
		public static readonly Dictionary<int, string> ObjectNames = new Dictionary<int, string>();
		/// <summary>
		/// Prefabs that carry a Beacon somewhere in their hierarchy, filled by Learn.
		/// </summary>
		public static readonly HashSet<int> Buried = new HashSet<int>();
		/// <summary>
		/// Single-find prefabs that Learn judged gone for good once picked or mined.
		/// </summary>
		public static readonly HashSet<int> OneOff = new HashSet<int>();
		/// <summary>
		/// Pickable prefabs that grow out of a Plant, filled by Learn.
		/// </summary>
		public static readonly HashSet<int> Planted = new HashSet<int>();
		/// <summary>
		/// Maps a single-find prefab to the persistent destructible it leaves behind when broken.
		/// </summary>
		public static readonly Dictionary<int, int> Successor = new Dictionary<int, int>();
		/// <summary>
		/// The prefabs that appear in Successor as targets. IsOneOff counts them too, so a
		/// half-broken rock is treated like its source.
		/// </summary>
		private static readonly HashSet<int> OneOffBroken = new HashSet<int>();
		/// <summary>
		/// One-off prefabs removed by mining rather than picking, plus what they break into.
		/// </summary>
		public static readonly HashSet<int> Mined = new HashSet<int>();
		/// <summary>
		/// Set at the start of Learn so the scene is scanned at most once per process.
		/// </summary>
		private static bool _learned;

		public const int MostCounted = 999;

		/// <summary>
		/// Static field initializers run in textual order before this body, so PatchFinds and
		/// PatchPlants, declared further down, already exist here.
		/// </summary>
		static Kinds() {
			foreach (var find in Finds) {
				foreach (var name in find.Names) {
					// Location finds are matched by the location's prefab name, so no hashing is
					// done.
					if (find.Rule == Rule.Location) LocationFinds[name] = find;
					else {
						// Objects are matched by the stable hash of their prefab name, the same
						// value Learn passes to scene.GetPrefab and IsGrave computes from prefab
						// names.
						ObjectFinds[StringExtensionMethods.GetStableHashCode(name)] = find;
						ObjectNames[StringExtensionMethods.GetStableHashCode(name)] = name;
					}
				}
				// A cluster find is indexed by kind; if two clusters shared a kind, the last one
				// in Finds would be the patch for that kind.
				if (find.Rule == Rule.Cluster) {
					PatchFinds[find.Kind] = find;
					foreach (var name in find.Names) PatchPlants.Add(StringExtensionMethods.GetStableHashCode(name));
				}
			}
		}

		/// <summary>
		/// A null setting yields the fallback, so these defaults apply before the plugin has bound
		/// its configuration.
		/// </summary>
		private static int Get(Setting<int> s, int otherwise) { return s == null ? otherwise : s.Value; }
		private static bool Get(Setting<bool> s, bool otherwise) { return s == null ? otherwise : s.Value; }

		/// <summary>
		/// Upper bound on Reach for places marked Farther; LowReach is the bound for the rest.
		/// </summary>
		public static float MaxReach { get { return Get(Plugin.TallPlaceRangeMost, 120); } }
		public static float LowReach { get { return Get(Plugin.LowPlaceRangeMost, 60); } }
		public static float SeenWithin { get { return Get(Plugin.SeenWithin, 10); } }
		public static bool MistSight { get { return Get(Plugin.MistSight, true); } }
		/// <summary>
		/// Settings are stored as whole percentages, so a value of 40 becomes a factor of 0.4.
		/// </summary>
		public static float MistCleared { get { return Get(Plugin.MistRange, 40) / 100f; } }
		/// <summary>
		/// With snowstorm sight turned off the factor is 1, meaning no change; otherwise it is the
		/// configured percentage, 40 by default.
		/// </summary>
		public static float Snowstorm { get { return !Get(Plugin.SnowstormSight, true) ? 1f : Get(Plugin.SnowstormRange, 40) / 100f; } }

		/// <summary>How much of the range is left in fog of the given density.</summary>
		public static float Weather(float fogDensity) {
			// Each sight effect returns 1 when its switch is off, which Combined treats as
			// neutral.
			if (!Get(Plugin.WeatherSight, true)) return 1f;
			// For example, a density of 0.035 gives (0.035 - 0.01) / 0.05 = 0.5. The lerp to the
			// default 0.5 then yields 0.75 of the range.
			var fog = Mathf.Clamp01((fogDensity - ClearFog) / (ThickFog - ClearFog));
			return Mathf.Lerp(1f, Get(Plugin.FogRange, 50) / 100f, fog);
		}

		/// <summary>How much of the range is left at this time of day, more if the player is lit.</summary>
		public static float Night(float dayFraction, bool lit = false) {
			// Smoothstep: 0 before from, 1 after to, with an S-shaped curve between. Ease(0.2,
			// 0.3, 0.25) gives t = 0.5, so 0.5 * 0.5 * 2 = 0.5.
			float Ease(float from, float to, float x) { var t = Mathf.Clamp01((x - from) / (to - from)); return t * t * (3f - 2f * t); }
			if (!Get(Plugin.NightSight, true)) return 1f;
			// Daylight fades in between fractions 0.2 and 0.3 and out between 0.7 and 0.8. It is 1
			// across midday and 0 from 0.8 through to 0.2.
			var day = Ease(0.2f, 0.3f, dayFraction) * (1f - Ease(0.7f, 0.8f, dayFraction));
			// At midnight the result is the night percentage: 0.5 by default, or 0.8 if lit and
			// light sight is on. At fraction 0.25 with no light it is Lerp(0.5, 1, 0.5) = 0.75.
			return Mathf.Lerp((lit && Get(Plugin.LightSight, true) ? Get(Plugin.LitNightRange, 80) : Get(Plugin.NightRange, 50)) / 100f, 1f, day);
		}

		/// <summary>The strongest shrinking among the effects, or else the strongest widening.</summary>
		public static float Combined(params float[] effects) {
			// Both trackers start at 1, so an empty call returns 1 and a factor of exactly 1 never
			// wins.
			float least = 1f, most = 1f;
			foreach (var e in effects) { least = Mathf.Min(least, e); most = Mathf.Max(most, e); }
			// Any shrinking beats any widening. For 0.75 and 1.4 the result is 0.75; for 1.4 and
			// 1.2 it is 1.4.
			return least < 1f ? least : most;
		}

		/// <summary>How much of the range is left among the given number of trees.</summary>
		public static float Woods(int trees) {
			if (!Get(Plugin.BiomeSight, true)) return 1f;
			// The float cast keeps the division from truncating. With 9 trees, (9 - 4) / 10 = 0.5,
			// and with the default 60 the factor is Lerp(1, 0.6, 0.5) = 0.8. Fewer than 4 trees
			// clamps to 0.
			var dense = Mathf.Clamp01((trees - SparseTrees) / (float)(DenseTrees - SparseTrees));
			return Mathf.Lerp(1f, Get(Plugin.DenseForestRange, 60) / 100f, dense);
		}

		/// <summary>How much farther one sees in open country away from trees.</summary>
		public static float Open(Heightmap.Biome biome, int trees) {
			// More than SparseTrees trees means the player is not in open country, so no widening
			// applies.
			if (!Get(Plugin.BiomeSight, true) || trees > SparseTrees) return 1f;
			switch (biome) {
				// These biomes get no open-country bonus; every other biome gets the
				// OpenCountryRange factor, 1.4 by default.
				case Heightmap.Biome.None:
				case Heightmap.Biome.Mountain:
				case Heightmap.Biome.DeepNorth:
				case Heightmap.Biome.Mistlands:
					return 1f;
				default:
					return Get(Plugin.OpenCountryRange, 140) / 100f;
			}
		}

		/// <summary>How far off a place of the given radius is seen.</summary>
		public static float Reach(Find find, float radius) {
			// Far is only tested against 1. The multiplier itself comes from the TallPlaceTimes
			// setting, not from the value passed to Farther.
			var far = find.Far > 1f;
			// Half the place's exterior radius is added to the base. With the default 35 and
			// radius 32, the result is 35 + 16 = 51, under the LowReach cap of 60.
			var reach = Get(Plugin.PlaceRange, 35) + radius * 0.5f;
			if (far) reach *= Get(Plugin.TallPlaceTimes, 200) / 100f;
			// A Farther place of radius 32 gives 51 * 2 = 102, under the cap of 120. With radius
			// 60 it gives (35 + 30) * 2 = 130, which is capped to 120.
			return Mathf.Min(far ? MaxReach : LowReach, reach);
		}

		/// <summary>How far off a single thing or cluster is seen.</summary>
		public static float ThingReach(Find find) { return find.Near * Get(Plugin.ThingRange, 150) / 100f; }

		/// <summary>The farthest anything can be seen from at all.</summary>
		public static float SystemMaxRange {
			get {
				// Only a widening open-country factor is counted here, because this is an upper
				// bound; a setting below 100 is raised to 1.
				var open = Get(Plugin.BiomeSight, true) ? Mathf.Max(1f, Get(Plugin.OpenCountryRange, 140) / 100f) : 1f;
				var largest = LargestPlaceRadius;
				// The starting bound covers standing inside the largest place: with the defaults,
				// 10 + 32 = 42.
				var most = SeenWithin + largest;
				foreach (var f in Finds)
					most = Mathf.Max(most, f.Rule == Rule.Location ? Reach(f, largest) * open : Mathf.Min(Gather, ThingReach(f) * open) + (f.Rule == Rule.Cluster ? ClusterSpan : 0f));
				return most;
			}
		}

		public static float LargestPlaceRadius {
			get {
				// The scan runs only while nothing has been found. Once a positive radius is
				// stored it is reused; if no known location matches, the scan repeats on each
				// call.
				if (_largestPlace <= 0f && ZoneSystem.instance != null)
					foreach (var location in ZoneSystem.instance.m_locations)
						if (location != null && LocationFinds.ContainsKey(location.m_prefabName ?? ""))
							_largestPlace = Mathf.Max(_largestPlace, location.m_exteriorRadius);
				// The fallback of 32 stands in until the zone system exists and lists a matching
				// location.
				return _largestPlace > 0f ? _largestPlace : 32f;
			}
		}

		/// <summary>
		/// Any kind not listed, including unknown or null ones, falls into "places".
		/// </summary>
		public static string GroupOf(string kind) {
			switch (kind) {
				case "portal": case "home": case "raft": case "boat": case "grave": case "karve": case "longship": case "drakkar":
					return "players";
				case "copper": case "silver": case "sulfur": case "iron": case "gold": case "guck": case "giant": case "obsidian":
				case "flametal": case "tin": case "tar": case "sap": case "proustite": case "leviathan":
					return "ore";
				case "bees": case "mushroom": case "thistle": case "magecap": case "raspberry": case "smokepuff": case "kaleseeds":
				case "dragonegg": case "blueberries": case "carrotseeds": case "turnipseeds": case "cloudberries": case "lingonberries": case "jotunpuffs":
					return "pick";
				default:
					return "places";
			}
		}

		/// <summary>
		/// The explicit place tiers are checked first. Everything else is tiered by its group, and
		/// the player group ends up as Always.
		/// </summary>
		public static Tier TierOf(string kind) {
			switch (kind) {
				case "dungeon": case "village": case "tower": case "fortress":
					return Tier.Major;
				case "spawn": case "landmark": case "treasure": case "runestone": case "shipwreck": case "nest": case "ruin": case "stones": case "barrow":
					return Tier.Minor;
			}
			switch (GroupOf(kind)) {
				case "ore": return Tier.Material;
				case "pick": return Tier.Pick;
				default: return Tier.Always;
			}
		}

		/// <summary>The widest zoom at which pins of a tier still show.</summary>
		public static float ShownUpTo(Tier tier) {
			// Pick and Material share one threshold, so both hide at the same zoom. Always returns
			// infinity, so those pins show at every zoom.
			switch (tier) {
				case Tier.Pick: return 0.0339408f;
				case Tier.Material: return 0.0339408f;
				case Tier.Minor: return 0.124449596f;
				case Tier.Major: return 0.2036448f;
				default: return float.PositiveInfinity;
			}
		}
		/// <summary>
		/// This uses the kind's default tier; for towers, pass the source to the two-argument
		/// overload to get the minor tier for towers not in GreatTowers.
		/// </summary>
		public static float ShownUpTo(string kind) { return ShownUpTo(TierOf(kind)); }

		public static Tier TierOf(string kind, string source) {
			// Only towers depend on the source: a tower prefab outside GreatTowers, or a null
			// source, is Minor, and every other kind keeps its usual tier.
			return kind != "tower" || GreatTowers.Contains(source ?? "") ? TierOf(kind) : Tier.Minor;
		}
		/// <summary>
		/// Exposes the great-tower set read-only for other parts of the plugin.
		/// </summary>
		internal static IEnumerable<string> AllGreatTowers { get { return GreatTowers; } }

		/// <summary>
		/// The tier threshold is scaled by the plugin's fade scale. A pin is thinned once the zoom
		/// exceeds the result.
		/// </summary>
		public static float FadesPast(string kind) { return ShownUpTo(kind) * Plugin.FadeScale; }
		public static float FadesPast(string kind, string source) { return ShownUpTo(TierOf(kind, source)) * Plugin.FadeScale; }
		public static bool Thinned(string kind, float zoom) { return zoom > FadesPast(kind); }
		/// <summary>
		/// Thinning uses a strict comparison, so a zoom exactly at the threshold still shows the
		/// pin.
		/// </summary>
		public static bool Thinned(string kind, string source, float zoom) { return zoom > FadesPast(kind, source); }

		/// <summary>How many tiers are hidden at this zoom.</summary>
		public static int TiersPast(float zoom) {
			var n = 0;
			// The count runs from 0 to 4. Because Pick and Material share a threshold, it jumps
			// from 0 to 2 at that zoom.
			foreach (var tier in new[] { Tier.Pick, Tier.Material, Tier.Minor, Tier.Major }) if (zoom > ShownUpTo(tier) * Plugin.FadeScale) n++;
			return n;
		}

		/// <summary>
		/// Kinds missing from Sizes, and null, are drawn at the usual size 1.
		/// </summary>
		public static float SizeOf(string kind) { return kind != null && Sizes.TryGetValue(kind, out var size) ? size : 1f; }

		/// <summary>
		/// Any prefab other than the four named ships maps to the generic "boat" kind.
		/// </summary>
		public static string BoatKind(string prefab) {
			switch (prefab) {
				case "Raft": return "raft";
				case "Karve": return "karve";
				case "VikingShip": return "longship";
				case "VikingShip_Ashlands": return "drakkar";
				default: return "boat";
			}
		}

		/// <summary>
		/// Each Name call writes the key "$brasavo_cartographer_place_" plus the short key for each
		/// prefab. A prefab named twice keeps the later key.
		/// </summary>
		private static Dictionary<string, string> BuildPlaceNames() {
			var names = new Dictionary<string, string>(StringComparer.Ordinal);
			// This local helper writes straight into the names dictionary above, so each call adds
			// to the same map.
			void Name(string key, string[] prefabs) { foreach (var p in prefabs) names[p] = "$brasavo_cartographer_place_" + key; }
			Name("crypt",      new[] { "Crypt2", "Crypt3", "Crypt4" });
			Name("trollcave",  new[] { "TrollCave02" });
			Name("bearcave",   new[] { "BearCave" });
			Name("sunkencrypt",new[] { "SunkenCrypt4" });
			Name("frostcave",  new[] { "MountainCave02" });
			Name("infestedmine",new[] { "Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2" });
			Name("putridhole", new[] { "MorgenHole1", "MorgenHole2", "MorgenHole3" });
			Name("morkhalla",  new[] { "MorkBorg" });
			Name("windingtunnels", new[] { "TheHole01" });
			Name("greydwarfnest", new[] { "Greydwarf_camp1" });
			Name("monument",   new[] { "CharredStone_Spawner" });
			Name("mystery",    new[] { "PlaceofMystery1", "PlaceofMystery2" });
			Name("tomb",       new[] { "PlaceofMystery3" });
			Name("memorial",   new[] { "NorthMemorialPlace" });
			Name("boulders",   new[] { "BigRockClearing" });
			Name("harbour",    new[] { "Mistlands_Harbour1" });
			Name("viaduct",    new[] { "Mistlands_Viaduct1", "Mistlands_Viaduct2" });
			Name("icepond",    new[] { "IcePond1" });
			Name("stonetower", new[] { "StoneTowerRuins03", "StoneTowerRuins04", "StoneTowerRuins05", "StoneTowerRuins05_leet", "StoneTowerRuins07", "StoneTowerRuins07_sunk",
				"StoneTowerRuins08", "StoneTowerRuins08_sunk", "StoneTowerRuins09", "StoneTowerRuins09_sunk", "StoneTowerRuins10", "StoneTowerRuins10_sunk", "StoneTower1", "StoneTower3", "Ruin3" });
			Name("watchtower", new[] { "Mistlands_GuardTower1_new", "Mistlands_GuardTower1_ruined_new", "Mistlands_GuardTower1_ruined_new2", "Mistlands_GuardTower2_new", "Mistlands_GuardTower3_new", "Mistlands_GuardTower3_ruined_new" });
			Name("lighthouse", new[] { "Mistlands_Lighthouse1_new" });
			Name("charredtower",new[] { "CharredTowerRuins1", "CharredTowerRuins1_dvergr", "CharredTowerRuins2", "CharredTowerRuins3" });
			Name("village",    new[] { "WoodVillage1", "WoodVillage2" });
			Name("farm",       new[] { "WoodFarm1" });
			Name("fulingvillage",new[] { "GoblinCamp2", "GoblinCamp2_1" });
			Name("northvillage",new[] { "NorthVillage" });
			Name("dolmen",     new[] { "Dolmen01", "Dolmen02", "Dolmen03" });
			Name("stoneship",  new[] { "ShipSetting01", "ShipSetting02", "ShipSetting03" });
			Name("giantbones", new[] { "Mistlands_Giant1", "Mistlands_Giant2" });
			Name("giantarmour",new[] { "Mistlands_Swords1", "Mistlands_Swords2", "Mistlands_Swords3" });
			// Numbered yields WoodHouse1 through WoodHouse13, matching the ruin find in Finds.
			Name("abandonedhouse",Numbered("WoodHouse", 1, 13));
			Name("battleruin", new[] { "CombatRuin01" });
			Name("stoneruin",  new[] { "Ruin1", "Ruin2" });
			Name("stonehouse", new[] { "StoneHouse3", "StoneHouse4", "StoneHouse1_heath", "StoneHouse2_heath", "StoneHouse5_heath" });
			Name("swamphut",   new[] { "SwampHut1", "SwampHut1_1", "SwampHut2", "SwampHut2_1", "SwampHut3", "SwampHut3_1", "SwampHut4", "SwampHut5" });
			Name("swampruin",  new[] { "SwampRuin1", "SwampRuin2" });
			// Grave1 is a spawn find and MountainGrave01 a ruin, yet both share one name key.
			Name("grave",      new[] { "Grave1", "MountainGrave01" });
			Name("well",       new[] { "SwampWell1", "MountainWell1" });
			Name("logcabin",   new[] { "AbandonedLogCabin02", "AbandonedLogCabin03", "AbandonedLogCabin04" });
			Name("fulinghut",  new[] { "GoblinHut01", "GoblinHut02", "GoblinHut03" });
			Name("excavation", new[] { "Mistlands_Excavation1", "Mistlands_Excavation2", "Mistlands_Excavation3" });
			Name("charredruin",new[] { "CharredRuins1", "CharredRuins2", "CharredRuins3", "CharredRuins4", "AshlandRuins" });
			Name("fortressruin",new[] { "FortressRuins" });
			Name("hut",        new[] { "DN_hut01" });
			Name("lumbercamp", new[] { "LumberCamp" });
			return names;
		}

		/// <summary>The name of a place, or of the boss fought there.</summary>
		public static string PlaceName(string source) {
			// The boss check runs first, so a boss location is named after its creature rather
			// than any place key.
			if (source != null && BossAt.TryGetValue(source, out var creature)) return BossName(creature);
			// Null comes back for unknown prefabs and before localization exists.
			return source != null && PlaceNames.TryGetValue(source, out var name) && Localization.instance != null ? Localization.instance.Localize(name) : null;
		}
		/// <summary>Every location prefab with a name of Cartographer's, and its translation key.</summary>
		internal static IReadOnlyDictionary<string, string> AllPlaceNames { get { return PlaceNames; } }
		/// <summary>The boss creature at each boss location.</summary>
		internal static IReadOnlyDictionary<string, string> AllBossPlaces { get { return BossAt; } }
		/// <summary>The boss creature each of the game's boss pin names stands for.</summary>
		internal static IReadOnlyDictionary<string, string> AllBossPins { get { return BossByPin; } }

		/// <summary>The game's name for a boss creature.</summary>
		public static string BossName(string creature) {
			// The Unity boolean test also treats a destroyed scene object as absent.
			if (Localization.instance == null || !ZNetScene.instance) return null;
			// A missing prefab or a prefab without a Character component both lead to null.
			var c = ZNetScene.instance.GetPrefab(creature)?.GetComponent<Character>();
			return c && !string.IsNullOrEmpty(c.m_name) ? Localization.instance.Localize(c.m_name) : null;
		}
		/// <summary>The boss a pin of the game's stands for, by the pin's name or its translation.</summary>
		public static string BossNameForPin(string pinName) {
			// Null and whitespace-only names become empty and return null without any lookup.
			pinName = (pinName ?? "").Trim();
			if (pinName.Length == 0) return null;
			// A match is accepted on either the raw key or its translation. Both Fader keys lead
			// to the same creature, and the first matching entry wins.
			foreach (var kv in BossByPin) if (pinName == kv.Key || (Localization.instance != null && pinName == Localization.instance.Localize(kv.Key))) return BossName(kv.Value);
			return null;
		}

		/// <summary>The name of a kind, in the singular for kinds that have one.</summary>
		public static string KindName(string kind) {
			// Unknown kinds return null here, before any key is built.
			if (string.IsNullOrEmpty(kind) || Localization.instance == null || !ById.TryGetValue(kind, out var k)) return null;
			// Kinds in OneOf read a singular key built from their id. Other kinds use the key the
			// Kind object holds, and both get the "$" prefix Localize expects.
			return Localization.instance.Localize("$" + (OneOf.Contains(kind) ? "brasavo_cartographer_one_" + kind : k.TextKey));
		}

		/// <summary>The name of any location: the game's own places, Cartographer's names, or
		/// else the prefab name with spaces.</summary>
		public static string GamePlaceName(string location) {
			if (string.IsNullOrEmpty(location) || Localization.instance == null) return null;
			// The lookup order is the game's own places, then Cartographer's place or boss names,
			// then the raw prefab name, so "Foo_Bar" would become "Foo Bar".
			return GamePlaces.TryGetValue(location, out var loc) ? Localization.instance.Localize(loc) : (PlaceName(location) ?? location.Replace('_', ' '));
		}
		/// <summary>Every location prefab among the game's own places.</summary>
		internal static IEnumerable<string> AllGamePlaces { get { return GamePlaces.Keys; } }

		/// <summary>A short form of a place's name in the current language, from the first
		/// letters of its words, with more letters added where two names would tie.</summary>
		public static string ShortName(string source) {
			// Only prefabs with a Cartographer place name have a short form. Abbreviations are
			// stored by translation key, so prefabs sharing a key share one short name.
			if (source == null || !PlaceNames.TryGetValue(source, out var key) || Localization.instance == null) return null;
			var language = Localization.instance.GetSelectedLanguage();
			// All abbreviations are built together because tie breaking compares every name; a
			// language change rebuilds the whole set.
			if (_short == null || _shortLanguage != language) { _short = Abbreviate(language); _shortLanguage = language; }
			return _short.TryGetValue(key, out var short_) ? short_ : null;
		}

		private static Dictionary<string, string> Abbreviate(string language) {
			// For each distinct translation key, this builds a list of words, each word a list of
			// letters. Spaceless languages treat the whole name, with spaces removed, as one word.
			// Others split on spaces, hyphens and no-break spaces. Words with no letters are
			// dropped.
			var words = PlaceNames.Values.Distinct().ToDictionary(k => k, k => (NoSpaces.Contains(language) ? new[] { Localization.instance.Localize(k).Replace(" ", "") } : Localization.instance.Localize(k)
				.Split(new[] { ' ', '-', '\u00A0' }, StringSplitOptions.RemoveEmptyEntries)).Select(Letters).Where(l => l.Count > 0).ToArray());
			// Every key starts with one empty list per word. Each list holds the extra letter
			// positions shown for that word, beyond its first letter.
			var extra = words.ToDictionary(k => k.Key, k => new List<int>[k.Value.Length].Select(_ => new List<int>()).ToArray());
			// Turkish casing keeps the dotted and dotless i apart; all other languages use the
			// invariant culture.
			var culture = language == "Turkish" ? CultureInfo.GetCultureInfo("tr-TR") : CultureInfo.InvariantCulture;
			Func<string, string> short_ = key =>
			{
				var w = words[key]; var b = new StringBuilder();
				// The short form is the first letter of each word followed by any extra letters,
				// which are taken in word order and in letter order within each word.
				for (var i = 0; i < w.Length; i++) { b.Append(w[i][0]); foreach (var j in extra[key][i].OrderBy(j => j)) b.Append(w[i][j]); }
				// Georgian text is returned without the case change.
				if (language == "Georgian") return b.ToString();
				var s = b.ToString().ToUpper(culture);
				// Greek capitals drop their acute accent.
				return language == "Greek" ? new string(s.Normalize(System.Text.NormalizationForm.FormD).Where(c => c != 769).ToArray()).Normalize(System.Text.NormalizationForm.FormC) : s;
			};
			// Each round finds the names whose short forms collide and adds one distinguishing
			// letter position to each colliding group. The cap of 100 rounds ends the loop for
			// names that can never differ, such as two keys with the same translation.
			for (var round = 0; round < 100; round++)
			{
				var tied = words.Keys.GroupBy(short_).Where(g => g.Count() > 1).Select(g => g.ToList()).ToList();
				if (tied.Count == 0) break;
				foreach (var group in tied)
				{
					// The search below picks the lowest letter index at which any word of the
					// group differs. When two words tie, the earlier word wins because the
					// comparison is strict.
					var word = -1; var letter = int.MaxValue;
					for (var i = 0; i < group.Max(k => words[k].Length); i++)
					{
						// Index 0 is skipped because every first letter is already in the short
						// form.
						for (var j = 1; j < group.Max(k => i < words[k].Length ? words[k][i].Count : 0); j++)
						{
							// For example, "Stone Ruin" and "Swamp Ruin" both give "SR". At word
							// 0, letter 1, "t" and "w" differ, so each gets that letter, giving
							// "STR" and "SWR".
							if (group.Select(k => LetterAt(words[k], i, j)).Distinct().Count() > 1)
							{
								if (j < letter) { word = i; letter = j; }
								break;
							}
						}
					}
					// Members whose word is too short to have that letter get nothing added. For
					// example, "Hut" and "Huts" become "H" and "HS".
					if (word >= 0) foreach (var k in group) if (LetterAt(words[k], word, letter) != "" && !extra[k][word].Contains(letter)) extra[k][word].Add(letter);
				}
			}
			// Names still tied after the rounds keep identical short forms.
			return words.ToDictionary(k => k.Key, k => short_(k.Key));
		}

		/// <summary>
		/// Letters compare case-insensitively, and a position past the end reads as empty, which
		/// counts as different from any real letter.
		/// </summary>
		private static string LetterAt(IReadOnlyList<List<string>> words, int word, int letter)
			=> word < words.Count && letter < words[word].Count ? words[word][letter].ToLowerInvariant() : "";

		/// <summary>
		/// The letters of a word, as text elements, so a letter and its marks count as one.
		/// </summary>
		private static List<string> Letters(string word) {
			var letters = new List<string>();
			// Each text element is one base character with its combining marks, so an accented
			// letter is counted as a single letter.
			var e = StringInfo.GetTextElementEnumerator(word); var joins = false;
			while (e.MoveNext()) {
				var l = (string)e.Current;
				// When the previous element was flagged as joining, this element is appended to it
				// instead of starting a new letter.
				if (joins && letters.Count > 0) letters[letters.Count - 1] += l; else letters.Add(l);
				// A Thai vowel written before its consonant, or a Devanagari virama, joins the next element.
				var c = (int)l[l.Length - 1];
				// && binds tighter than ||, so the test reads: a lone Thai leading vowel, or any
				// element ending in a virama. A Thai leading vowel and its consonant therefore
				// count as one letter.
				joins = l.Length == 1 && c >= 0x0E40 && c <= 0x0E44 || c == 0x094D;
			}
			return letters;
		}

		/// <summary>The prefabs that are graves, learnt from the scene the first time they are asked for.</summary>
		private static HashSet<int> _graves;
		/// <summary>
		/// Before the scene exists this returns false and builds nothing, so the set is built on a
		/// later call.
		/// </summary>
		public static bool IsGrave(int prefab) {
			if (_graves == null && ZNetScene.instance != null)
				_graves = new HashSet<int>(ZNetScene.instance.m_prefabs.Where(p => p != null && p.GetComponent<TombStone>() != null).Select(p => StringExtensionMethods.GetStableHashCode(p.name)));
			return _graves != null && _graves.Contains(prefab);
		}

		public static bool IsBoat(string kind) { return kind == "raft" || kind == "karve" || kind == "longship" || kind == "drakkar" || kind == "boat"; }

		public static Kind Get(string id) { return id != null && ById.TryGetValue(id, out var k) ? k : null; }

		/// <summary>
		/// Prefabs that marked rocks break into count as one-off too, so the remains are tracked
		/// like their source.
		/// </summary>
		public static bool IsOneOff(int prefab) { return OneOff.Contains(prefab) || OneOffBroken.Contains(prefab); }
		public static bool IsMined(int prefab) { return Mined.Contains(prefab); }
		public static bool IsBuried(int prefab) { return Buried.Contains(prefab); }

		/// <summary>Whether two prefabs are one thing: the same prefab, or both found by the
		/// same single-thing find.</summary>
		public static bool SameFamily(int a, int b) {
			if (a == b) return true;
			// Finds are compared by reference, and only Single finds join prefabs. Because Learn
			// gives a break-into prefab its source's find, a rock and what it breaks into count as
			// one thing.
			return ObjectFinds.TryGetValue(a, out var fa) && ObjectFinds.TryGetValue(b, out var fb) && fa == fb && fa.Rule == Rule.Single;
		}
		/// <summary>
		/// Tracked covers the three sets Learn fills: one-off, buried and planted prefabs.
		/// </summary>
		public static bool Tracked(int prefab) { return IsOneOff(prefab) || IsBuried(prefab) || Planted.Contains(prefab); }

		public static void Learn(ZNetScene scene) {
			// The flag is set before scanning, so a scan that throws partway is not retried.
			if (_learned || scene == null) return;
			_learned = true;
			// Buried treasure: whatever carries a beacon.
			foreach (var p in scene.m_prefabs) if (p != null && p.GetComponentInChildren<Beacon>(true) != null) Buried.Add(StringExtensionMethods.GetStableHashCode(p.name));
			// What grows from planted crops.
			foreach (var p in scene.m_prefabs) if (p != null && p.GetComponent<Plant>() is var plant && plant != null && plant.m_grownPrefabs != null)
					foreach (var g in plant.m_grownPrefabs) if (g != null && g.GetComponent<Pickable>() != null) Planted.Add(StringExtensionMethods.GetStableHashCode(g.name));
			// Single things that are gone once picked or mined, and what a mined one breaks into.
			foreach (var kv in ObjectFinds.ToList()) {
				if (kv.Value.Rule != Rule.Single) continue;
				var p = scene.GetPrefab(kv.Key);
				// Beehives and resource roots are left out even when they would pass the tests
				// below.
				if (p == null || p.GetComponent<Beehive>() != null || p.GetComponent<ResourceRoot>() != null) continue;
				var pick = p.GetComponent<Pickable>();
				// A pickable counts as gone for good when it never respawns and has no object to
				// hide when picked.
				bool picking = pick != null && pick.m_respawnTimeMinutes <= 0f && pick.m_hideWhenPicked == null;
				// The mined case applies only to prefabs with no Pickable that can be destroyed or
				// mined.
				bool once = p.GetComponent<Pickable>() == null && (p.GetComponent<Destructible>() != null || p.GetComponent<MineRock>() != null || p.GetComponent<MineRock5>() != null);
				if (!picking && !once) continue;
				OneOff.Add(kv.Key);
				if (once) Mined.Add(kv.Key);
				// A destroyed prefab can leave a spawned object behind, which is only followed
				// when it persists, is not timed, and can itself be destroyed or mined.
				var made = p.GetComponent<Destructible>()?.m_spawnWhenDestroyed;
				var z = made != null ? made.GetComponent<ZNetView>() : null;
				if (z != null && z.m_persistent && made.GetComponent<TimedDestruction>() == null
					&& (made.GetComponent<MineRock5>() != null || made.GetComponent<MineRock>() != null || made.GetComponent<Destructible>() != null)) {
					var to = StringExtensionMethods.GetStableHashCode(made.name);
					// The remains inherit the mined flag, and they join ObjectFinds under the
					// source's find unless a find already claims them.
					Successor[kv.Key] = to; OneOffBroken.Add(to); if (once) Mined.Add(to);
					if (!ObjectFinds.ContainsKey(to)) { ObjectFinds[to] = kv.Value; ObjectNames[to] = made.name; }
				}
			}
			// The log reports the sizes of the sets, and the mined prefabs sorted by name, with
			// the hash shown where no name is known.
			Plugin.Log.LogInfo($"Cartographer: {Buried.Count} kinds of thing found only by digging, {OneOff.Count} marked things gone for good when taken " +
				$"({Successor.Count} of them broken open first), {Mined.Count} of them and what they break into mined (crossed off once mined out: " +
				$"{string.Join(", ", Mined.Select(h => ObjectNames.TryGetValue(h, out var n) ? n : h.ToString()).OrderBy(n => n))}), " +
				$"{Planted.Count} crops left off farms");
		}

		/// <summary>The cluster find of each kind that is a patch of several pieces.</summary>
		private static readonly Dictionary<string, Find> PatchFinds = new Dictionary<string, Find>(StringComparer.Ordinal);
		/// <summary>The prefabs that make up patches.</summary>
		public static readonly HashSet<int> PatchPlants = new HashSet<int>();
		/// <summary>
		/// Only kinds that have a cluster find in Finds are patches.
		/// </summary>
		public static bool IsPatch(string kind) { return kind != null && PatchFinds.ContainsKey(kind); }
		public static Find PatchOf(string kind) { return kind != null && PatchFinds.TryGetValue(kind, out var f) ? f : null; }
		/// <summary>The patch find of a kind, if <paramref name="source"/> is one of its prefabs.</summary>
		public static Find PatchOf(string kind, string source) { var f = PatchOf(kind); return f != null && f.Names.Contains(source ?? "") ? f : null; }
		/// <summary>How many pieces a patch needs to be shown at the given patch size setting.</summary>
		public static int Need(string kind, Plugin.PatchSizes size) {
			// Non-patch kinds always need 1.
			var find = PatchOf(kind);
			// Small needs 1 piece, Large needs twice the find's count, and any other size needs
			// the count itself. Raspberry, with count 4, needs 8 at Large.
			return find == null ? 1 : size == Plugin.PatchSizes.Small ? 1 : size == Plugin.PatchSizes.Large ? 2 * find.Count : find.Count;
		}

		/// <summary>How many pieces a pin's patch holds: its own count, or the find's when it has none.</summary>
		public static int Held(Pin pin) { var f = PatchOf(pin?.Kind); return pin != null && f != null ? (pin.Count > 0 ? pin.Count : f.Count) : 1; }
		/// <summary>
		/// A null pin fails. A mined-out pin fails only when the cross-off setting exists and is
		/// turned off. Patches must also hold at least the pieces the current patch size needs.
		/// </summary>
		public static bool BigEnough(Pin pin) { return pin != null && !(pin.MinedOut && Plugin.CrossOffMinedOut != null && !Plugin.CrossOffMinedOut.Value) && (!IsPatch(pin.Kind) || Held(pin) >= Need(pin.Kind, Plugin.Patches)); }

		private static string[] Numbered(string stem, int from, int to) {
			// The range is inclusive at both ends, so from 1 to 13 yields 13 names.
			return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(from, to - from + 1), i => stem + i));
		}

		/// <summary>
		/// Location finds use TreeRadius as Near, but Reach scales by the place radius rather than
		/// Near.
		/// </summary>
		private static Find Loc(string kind, params string[] names) { return new Find { Kind = kind, Rule = Rule.Location, Names = names, Near = TreeRadius }; }
		private static Find One(string kind, float near, params string[] names) { return new Find { Kind = kind, Rule = Rule.Single, Names = names, Near = near }; }
		/// <summary>
		/// Clusters use ClusterSpan as Near and keep Count, the piece count that Need and Held
		/// read.
		/// </summary>
		private static Find Many(string kind, int count, params string[] names) { return new Find { Kind = kind, Rule = Rule.Cluster, Names = names, Count = count, Near = ClusterSpan }; }
		/// <summary>
		/// These helpers change the Find in place and return it, so they can be chained inside the
		/// Finds initializer.
		/// </summary>
		private static Find Pic(this Find f, string icon) { f.Icon = icon; return f; }
		private static Find Farther(this Find f, float times) { f.Far = times; return f; }
		private static Find GoneWith(this Find f, string what) { f.Gone = what; return f; }

		/// <summary>
		/// Always pins never hide. The other tiers hide at rising zoom thresholds, from Pick and
		/// Material up to Major.
		/// </summary>
		public enum Tier
		{
			Always,
			Major,
			Minor,
			Material,
			Pick,
		}
	}
}
