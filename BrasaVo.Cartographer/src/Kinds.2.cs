/*
 * Holds a static catalogue of map marker kinds and the world prefabs that count as each, plus the
 * maths that scales sight range and decides which icons show at a given zoom. The static
 * constructor indexes the Finds table by location name and by prefab hash. Learn later adds to
 * that object index from the live ZNetScene, filling the buried, planted and one-off sets and
 * Successor, which stay empty until it runs. The sight helpers each turn a config percentage into
 * a multiplier around 1, and Combined merges such multipliers. Zoom tiers and icon sizes are
 * looked up by kind id, and localized place names and their per-language abbreviations come from a
 * table that maps prefabs to localization keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using BrasaVo.Core;
using UnityEngine;
using UnityEngine.UI;

namespace BrasaVo.Cartographer;
/// <summary>
/// Every member is static. All field initializers run in declaration order before the static
/// constructor body, so Finds and the dictionaries the constructor fills already exist when it
/// indexes them.
/// </summary>
internal static class Kinds
{
  public const float ClusterSpan = 10; // metres: berries, copper, a dungeon with its siblings. Past this they're different things
  /// <summary>
  /// These fog densities bound the ramp in Weather: at or below ClearFog sight is unchanged, and at
  /// or above ThickFog the full FogRange factor applies.
  /// </summary>
  public const float ClearFog = 0.01f;
  public const float ThickFog = 0.06f;
  /// <summary>
  /// This is the Near value for every Loc find, and it is also passed to several Kind entries.
  /// </summary>
  public const float TreeRadius = 20;
  /// <summary>
  /// Tree counts. Up to SparseTrees, Woods has no effect and Open can apply. Woods reaches its full
  /// effect at SparseTrees + ClusterSpan trees, which equals DenseTrees.
  /// </summary>
  public const int SparseTrees = 4;
  public const int DenseTrees = 14;
  public const float Gather = 250;
  /// <summary>
  /// These are the four group names that GroupOf can return.
  /// </summary>
  public static readonly string[] Groups = {"players", "places", "ore", "pick"};
  /// <summary>
  /// Every Id here must be distinct, because ById is built from this array with ToDictionary, which
  /// throws on a repeated key while the class initializes. The finds below refer to these ids by
  /// their kind string.
  /// </summary>
  public static readonly Kind[] All = [
    new("portal", "mod:portal_wood|map:mapicon_portal|piece:portal_wood"),
    new("home", "mod:home|map:mapicon_fire", TreeRadius),
    new("grave", "mod:grave|map:mapicon_death"),
    new("raft", "mod:raft|piece:Raft|piece:self"), new("karve", "mod:karve|piece:Karve|piece:self"),
    new("longship", "mod:longship|piece:VikingShip|piece:self"),
    new("drakkar", "mod:drakkar|piece:VikingShip_Ashlands|piece:self"),
    new("boat", "mod:boat|piece:self|map:mapicon_pin"),

    new("game", "mod:game|map:mapicon_trader", ClusterSpan),
    new("dungeon", "mod:dungeon|item:TrophySkeleton|map:mapicon_pin", ClusterSpan),
    new("boss", "mod:boss|map:mapicon_boss_colored", ClusterSpan),
    new("village", "mod:village|map:mapicon_house", ClusterSpan),
    new("ruin", "mod:ruin|piece:stone_arch|piece:stone_wall_2x1|map:mapicon_pin", ClusterSpan),
    new("barrow", "mod:barrow|item:TrophySkeleton|map:mapicon_pin", ClusterSpan),
    new("tower", "mod:tower|piece:stone_pillar|piece:stone_wall_4x2|map:mapicon_pin", ClusterSpan),
    new("fortress", "mod:fortress|item:TrophyCharredMelee|map:mapicon_pin", ClusterSpan),
    new("shipwreck", "mod:shipwreck|piece:TreasureChest_swamp|piece:TreasureChest_meadows|item:Coins", ClusterSpan),
    new("stones", "mod:landmark|map:mapicon_start|map:mapicon_pin", ClusterSpan),
    new("landmark", "mod:landmark2|map:mapicon_start|map:mapicon_pin", ClusterSpan),
    new("runestone", "mod:runestone|map:mapicon_memorialplace|map:mapicon_pin", ClusterSpan),
    new("treasure", "mod:treasure|item:Coins", ClusterSpan),
    new("spawn", "mod:spawn|map:mapicon_randevent|map:mapicon_pin", ClusterSpan),
    new("nest", "mod:nest|item:AncientSeed|map:mapicon_pin", ClusterSpan),
    new("bees", "mod:bees|item:QueenBee", ClusterSpan, priority: true),
    new("dragonegg", "mod:dragonegg|item:DragonEgg", ClusterSpan),
    new("giant", "mod:giant|item:BlackMarble", 30),
    new("leviathan", "mod:leviathan|item:Chitin", 30),

    new("copper", "mod:copper|item:CopperOre|auto", ClusterSpan),
    new("tin", "mod:tin|item:TinOre|auto", ClusterSpan),
    new("iron", "mod:iron|item:IronScrap|auto", ClusterSpan),
    new("silver", "mod:silver|item:SilverOre|auto", ClusterSpan),
    new("obsidian", "mod:obsidian|item:Obsidian|auto", ClusterSpan),
    new("gold", "mod:gold|item:GoldOre|item:Coins", ClusterSpan),
    new("guck", "mod:guck|item:Guck", ClusterSpan),
    new("tar", "mod:tar|item:Tar", ClusterSpan),
    new("sap", "mod:sap|item:Sap", ClusterSpan),
    new("sulfur", "mod:sulfur|item:SulfurStone|item:Sulfur|map:mapicon_pin", ClusterSpan),
    new("flametal", "mod:flametal|item:FlametalOreNew|item:FlametalOre|map:mapicon_pin", ClusterSpan),
    new("proustite", "mod:proustite|auto|map:mapicon_pin", ClusterSpan),

    new("raspberry", "mod:raspberry|item:Raspberry|auto", TreeRadius),
    new("blueberries", "mod:blueberries|item:Blueberries|auto", TreeRadius),
    new("cloudberries", "mod:cloudberries|item:Cloudberry|auto", TreeRadius),
    new("lingonberries", "mod:lingonberries|auto|map:mapicon_pin", TreeRadius),
    new("mushroom", "mod:mushroom|item:Mushroom|auto", TreeRadius),
    new("thistle", "mod:thistle|item:Thistle|auto", TreeRadius),
    new("jotunpuffs", "mod:jotunpuffs|item:MushroomJotunPuffs|auto", TreeRadius),
    new("magecap", "mod:magecap|item:MushroomMagecap|auto", TreeRadius),
    new("smokepuff", "mod:smokepuff|auto|map:mapicon_pin", TreeRadius),
    new("carrotseeds", "mod:carrotseeds|item:CarrotSeeds|auto", ClusterSpan),
    new("turnipseeds", "mod:turnipseeds|item:TurnipSeeds|auto", ClusterSpan),
    new("kaleseeds", "mod:kaleseeds|auto|map:mapicon_pin", ClusterSpan)
  ];
  // Every place worth looking for, named by prefab
  public static readonly Find[] Finds = [
    Loc("runestone", "Runestone_Meadows", "Runestone_BlackForest", "Runestone_Swamps", "Runestone_Mountains",
      "Runestone_Plains", "Runestone_Mistlands", "Runestone_Ashlands", "Runestone_DeepNorth", "DrakeLorestone"),
    Loc("ruin", Numbered("WoodHouse", 1, 13)),
    Loc("village", "WoodVillage1", "WoodVillage2", "WoodFarm1"),
    Loc("ruin", "CombatRuin01"),
    Loc("barrow", "Dolmen01", "Dolmen02", "Dolmen03", "ShipSetting01"),
    Loc("stones", "StoneCircle"),
    Pic(Loc("boss", "Eikthyrnir"), "mod:boss_eikthyr"),
    Pic(Loc("spawn", "Runestone_Boars"), "mod:spawn_boar"),
    Many("raspberry", 4, "RaspberryBush"),
    Many("mushroom", 4, "Pickable_Mushroom"),
    One("bees", TreeRadius, "Beehive").GoneWith("self"),
    Loc("dungeon", "Crypt2", "Crypt3", "Crypt4"),
    Loc("dungeon", "TrollCave02"),
    Loc("dungeon", "BearCave"),
    Loc("ruin", "Ruin1", "Ruin2", "StoneHouse3", "StoneHouse4"),
    Loc("tower", "StoneTowerRuins03", "StoneTowerRuins07", "StoneTowerRuins07_sunk", "StoneTowerRuins08", "StoneTowerRuins08_sunk",
      "StoneTowerRuins09", "StoneTowerRuins09_sunk", "StoneTowerRuins10", "StoneTowerRuins10_sunk").Farther(2),
    Loc("shipwreck", "ShipWreck01", "ShipWreck02", "ShipWreck03", "ShipWreck04"),
    Pic(Loc("boss", "GDKing"), "mod:boss_elder"),
    Loc("landmark", "BigRockClearing"),
    Loc("nest", "Greydwarf_camp1").GoneWith("spawner"),
    Pic(Loc("spawn", "Runestone_Greydwarfs"), "mod:spawn_greydwarf"),
    One("copper", ClusterSpan, "rock4_copper"),
    One("tin", ClusterSpan, "MineRock_Tin"),
    Many("blueberries", 4, "BlueberryBush"),
    Many("thistle", 3, "Pickable_Thistle"),
    One("carrotseeds", ClusterSpan, "Pickable_SeedCarrot"),
    Loc("dungeon", "SunkenCrypt4"),
    Loc("ruin", "SwampHut1", "SwampHut1_1", "SwampHut2", "SwampHut2_1", "SwampHut3", "SwampHut3_1", "SwampHut4", "SwampHut5"),
    Loc("ruin", "SwampRuin1", "SwampRuin2", "Grave1", "SwampWell1"),
    Pic(Loc("boss", "Bonemass"), "mod:boss_bonemass"),
    Pic(Loc("spawn", "FireHole"), "mod:spawn_surtling"),
    Pic(Loc("spawn", "Runestone_Draugr"), "mod:spawn_draugr"),
    Loc("guck", "InfestedTree01").Farther(2),
    One("iron", ClusterSpan, "mudpile_beacon", "mudpile", "mudpile2"),
    One("turnipseeds", ClusterSpan, "Pickable_SeedTurnip"),
    Loc("dungeon", "MountainCave02"),
    Loc("ruin", "AbandonedLogCabin02", "AbandonedLogCabin03", "AbandonedLogCabin04", "MountainWell1", "MountainGrave01"),
    Loc("tower", "StoneTowerRuins04", "StoneTowerRuins05", "StoneTowerRuins05_leet").Farther(2),
    Pic(Loc("boss", "Dragonqueen"), "mod:boss_moder"),
    Loc("dragonegg", "DrakeNest01"),
    One("silver", ClusterSpan, "silvervein"),
    One("obsidian", ClusterSpan, "MineRock_Obsidian"),
    Loc("village", "GoblinCamp2", "GoblinCamp2_1").Farther(2),
    Loc("ruin", "GoblinHut01", "GoblinHut02", "GoblinHut03", "StoneHouse1_heath", "StoneHouse2_heath", "StoneHouse5_heath"),
    Loc("tower", "StoneTower1", "StoneTower3", "Ruin3").Farther(2),
    Loc("stones", Numbered("StoneHenge", 1, 6)).Farther(2),
    Loc("tar", "TarPit1", "TarPit1_1", "TarPit2", "TarPit2_1", "TarPit3", "TarPit3_1"),
    Pic(Loc("boss", "GoblinKing"), "mod:boss_yagluth"),
    Many("cloudberries", 4, "CloudberryBush"),
    Loc("dungeon", "Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2").Farther(2),
    Pic(Loc("boss", "Mistlands_DvergrBossEntrance1"), "mod:boss_queen"),
    Loc("ruin", "Mistlands_Excavation1", "Mistlands_Excavation2", "Mistlands_Excavation3"),
    Loc("tower", "Mistlands_GuardTower1_new", "Mistlands_GuardTower1_ruined_new", "Mistlands_GuardTower1_ruined_new2",
      "Mistlands_GuardTower2_new", "Mistlands_GuardTower3_new", "Mistlands_GuardTower3_ruined_new",
      "Mistlands_Lighthouse1_new").Farther(2),
    Loc("landmark", "Mistlands_Harbour1", "Mistlands_Viaduct1", "Mistlands_Viaduct2").Farther(2),
    Loc("treasure", "Mistlands_RockSpire1").Farther(2),
    Loc("giant", "Mistlands_Giant1", "Mistlands_Giant2", "Mistlands_Swords1", "Mistlands_Swords2", "Mistlands_Swords3")
      .Farther(2),
    One("giant", 40, "giant_helmet1", "giant_helmet2", "giant_ribs", "giant_skull", "giant_sword1", "giant_sword2"),
    One("sap", 35, "YggdrasilRoot"),
    Many("jotunpuffs", 2, "Pickable_Mushroom_JotunPuffs"),
    Many("magecap", 2, "Pickable_Mushroom_Magecap"),
    Loc("dungeon", "MorgenHole1", "MorgenHole2", "MorgenHole3"),
    Loc("fortress", "CharredFortress").Farther(2),
    Pic(Loc("boss", "FaderLocation"), "mod:boss_fader"),
    Loc("landmark", "PlaceofMystery1", "PlaceofMystery2", "PlaceofMystery3"),
    Loc("ruin", "CharredRuins1", "CharredRuins2", "CharredRuins3", "CharredRuins4", "AshlandRuins", "FortressRuins"),
    Loc("tower", "CharredTowerRuins1", "CharredTowerRuins1_dvergr", "CharredTowerRuins2", "CharredTowerRuins3")
      .Farther(2),
    Loc("nest", "CharredStone_Spawner").GoneWith("spawner"),
    Pic(Loc("spawn", "VoltureNest"), "mod:spawn_volture"),
    Loc("sulfur", "SulfurArch").Farther(2),
    Loc("flametal", "LeviathanLava"),
    Many("smokepuff", 2, "Pickable_SmokePuff"),
    One("proustite", ClusterSpan, "UnstableLavaRock"),
    Loc("dungeon", "MorkBorg", "TheHole01"),
    Pic(Loc("boss", "DN_Bossroom"), "mod:boss_kall"),
    Loc("village", "NorthVillage"),
    Loc("ruin", "DN_hut01", "LumberCamp", "ShipSetting02", "ShipSetting03"),
    Loc("shipwreck", "FrozenShip01_DN", "FrozenShip02_DN", "FrozenShip03_DN", "ShipWreck01_DN", "ShipWreck02_DN"),
    Loc("landmark", "NorthMemorialPlace", "IcePond1"),
    Loc("gold", "DN_gammeltrollFrac01", "DN_gammeltrollFrac02"),
    Many("lingonberries", 4, "LingonberryBush"),
    One("kaleseeds", ClusterSpan, "Pickable_SeedKale"),
    One("leviathan", 50, "Leviathan")
  ];

  /// <summary>
  /// This is the lookup behind Get(string). It is built after All because static fields initialize
  /// in declaration order.
  /// </summary>
  private static readonly Dictionary<string, Kind> ById = All.ToDictionary(k => k.Id);
  /// <summary>
  /// Each overload falls back to the given default when the setting object itself is null.
  /// </summary>
  private static int Get(Setting<int>? s, int otherwise) => s?.Value ?? otherwise;
  private static bool Get(Setting<bool>? s, bool otherwise) => s?.Value ?? otherwise;
  /// <summary>
  /// These are the upper bounds for Reach: tall finds are capped at MaxReach and all others at
  /// LowReach.
  /// </summary>
  public static float MaxReach => Get(Plugin.TallPlaceRangeMost, 120);
  public static float LowReach => Get(Plugin.LowPlaceRangeMost, 60);
  public static float SeenWithin => Get(Plugin.SeenWithin, 10);
  public static bool MistSight => Get(Plugin.MistSight, true);
  /// <summary>
  /// Percentage settings are divided by 100 to become multipliers. Snowstorm gives 1, meaning no
  /// change, when SnowstormSight is off.
  /// </summary>
  public static float MistCleared => Get(Plugin.MistRange, 40) / 100f;
  public static float Snowstorm => Get(Plugin.SnowstormSight, true) ? Get(Plugin.SnowstormRange, 40) / 100f : 1f;
  /// <summary>
  /// The fog density's position between ClearFog and ThickFog is clamped to 0–1 and used to blend
  /// from 1 toward FogRange percent. Example with FogRange 50: density 0.035 gives t = 0.5 and a
  /// factor of 0.75, and 0.06 or more gives 0.5. With WeatherSight off the result is 1.
  /// </summary>
  public static float Weather(float fogDensity) => !Get(Plugin.WeatherSight, true) ? 1 :
    Mathf.Lerp(1, Get(Plugin.FogRange, 50) / 100f, Mathf.Clamp01((fogDensity - ClearFog) / (ThickFog - ClearFog)));
  /// <summary>
  /// dayFraction passes through a smoothstep window: moon is 0 below 0.2 and above 0.8, 1 from 0.3
  /// to 0.7, and eases in between. The result then blends from the night factor up to 1 by moon.
  /// Example with NightRange 50: at 0.25 the ease is 0.5, so the factor is 0.75. When lit is true
  /// and LightSight is on, LitNightRange (80) is used instead of NightRange.
  /// </summary>
  public static float Night(float dayFraction, bool lit = false)
  {
    // This is a smoothstep, 3t² − 2t³, of x's clamped position between from and to.
    static float Ease(float from, float to, float x) { float t = Mathf.Clamp01((x - from) / (to - from)); return t * t * (3 - 2 * t); }
    if (!Get(Plugin.NightSight, true)) return 1;
    float moon = Ease(0.2f, 0.3f, dayFraction) * (1 - Ease(0.7f, 0.8f, dayFraction));
    return Mathf.Lerp((lit && Get(Plugin.LightSight, true) ? Get(Plugin.LitNightRange, 80) : Get(Plugin.NightRange, 50)) / 100f, 1, moon);
  }
  public static float Combined(params float[] effects) // the harshest effect wins; without one, the friendliest
  {
    // Both values start at 1. An empty list therefore returns 1, a list with any value below 1
    // returns its smallest value, and otherwise the largest value (at least 1) is returned.
    // Example: (0.75, 1.4) gives 0.75, while (1, 1.4) gives 1.4.
    float harsh = 1, friendly = 1;
    foreach (var e in effects) { harsh = Mathf.Min(harsh, e); friendly = Mathf.Max(friendly, e); }
    return harsh < 1 ? harsh : friendly;
  }
  /// <summary>
  /// The number of trees above SparseTrees is divided by ClusterSpan (10), so the effect ramps from
  /// nothing at 4 trees to full at 14. Example with DenseForestRange 60: 9 trees gives t = 0.5 and
  /// a factor of 0.8.
  /// </summary>
  public static float Woods(int trees) => !Get(Plugin.BiomeSight, true) ? 1 :
    Mathf.Lerp(1, Get(Plugin.DenseForestRange, 60) / 100f, Mathf.Clamp01((trees - SparseTrees) / ClusterSpan));
  /// <summary>
  /// This only widens sight on sparse ground. More than SparseTrees trees, or the None, Mountain,
  /// DeepNorth and Mistlands biomes, give 1; anywhere else OpenCountryRange applies, 1.4 by
  /// default.
  /// </summary>
  public static float Open(Heightmap.Biome biome, int trees) => !Get(Plugin.BiomeSight, true) || trees > SparseTrees ? 1 :
    (biome is Heightmap.Biome.None or Heightmap.Biome.Mountain or Heightmap.Biome.DeepNorth or Heightmap.Biome.Mistlands) ? 1 :
      Get(Plugin.OpenCountryRange, 140) / 100f;
  /// <summary>
  /// The base distance is PlaceRange plus half the radius. Finds with Far above 1 are multiplied by
  /// TallPlaceTimes percent and capped at MaxReach; all others are capped at LowReach. Example with
  /// defaults and radius 40: a tall find gives (35 + 20) × 2 = 110 and a low one gives 55. With
  /// radius 60 a low find gives 65, which is cut to 60.
  /// </summary>
  public static float Reach(Find find, float radius)
  {
    bool tall = find.Far > 1;
    float reach = Get(Plugin.PlaceRange, 35) + radius * 0.5f;
    if (tall) reach *= Get(Plugin.TallPlaceTimes, 200) / 100f;
    return Mathf.Min(tall ? MaxReach : LowReach, reach);
  }
  /// <summary>
  /// Scales the find's Near by ThingRange percent. By default a Many find (Near 10) gives 15, and
  /// the giant remains find with Near 40 gives 60.
  /// </summary>
  public static float ThingReach(Find find) => find.Near * Get(Plugin.ThingRange, 150) / 100f;

  /// <summary>
  /// Any kind not listed falls to places, including boss and game; TierOf relies on this for its
  /// fallback.
  /// </summary>
  public static string GroupOf(string kind) => kind switch
  {
    "portal" or "home" or "grave" or "raft" or "boat" or "karve" or "longship" or "drakkar" => "players",
    "copper" or "silver" or "sulfur" or "iron" or "gold" or "guck" or "obsidian" or "flametal" or "tin" or "tar" or "sap" or "proustite" => "ore",
    "bees" or "mushroom" or "thistle" or "magecap" or "raspberry" or "smokepuff" or "kaleseeds" or "blueberries" or "carrotseeds" or "turnipseeds" or "cloudberries" or "lingonberries" or "jotunpuffs" => "pick",
    _ => "places"
  };

  // How a kind is shown at a given zoom
  public enum Tier { Always, Major, Minor, Material, Pick }

  /// <summary>
  /// Explicitly named kinds are matched first. The rest follow their group: ores become Material,
  /// pickables become Pick, and the players kinds plus boss and game stay Always.
  /// </summary>
  public static Tier TierOf(string kind) => kind switch
  {
    "dungeon" or "village" or "tower" or "fortress" => Tier.Major,
    "spawn" or "landmark" or "treasure" or "runestone" or "shipwreck" or "nest" or "ruin" or "stones" or "barrow" => Tier.Minor,
    "giant" or "dragonegg" or "leviathan" => Tier.Material,
    _ => GroupOf(kind) switch { "ore" => Tier.Material, "pick" => Tier.Pick, _ => Tier.Always }
  };

  // How big a kind's icon reads against the others
  public const float GameBossSize = 1.3f, GameDungeonSize = 1.35f, GamePlaceSize = 1.15f;
  /// <summary>
  /// SizeOf reads this table, and any kind missing from it is scaled at 1.
  /// </summary>
  static readonly Dictionary<string, float> Sizes = new()
  {
    ["grave"] = 1.4f,
    ["boss"] = GameBossSize,
    ["dungeon"] = GameDungeonSize, ["village"] = GameDungeonSize, ["fortress"] = GameDungeonSize,
    ["ruin"] = 1.25f, ["tower"] = 1.25f, ["shipwreck"] = 1.25f, ["stones"] = 1.25f, ["landmark"] = 1.25f,
    ["treasure"] = 1.25f,
    ["giant"] = 1.25f,
    ["game"] = GamePlaceSize, ["barrow"] = GamePlaceSize,
    ["runestone"] = 1.1f,
    ["bees"] = 0.875f,
    ["portal"] = 0.9f, ["home"] = 0.9f, ["tar"] = 0.9f, ["guck"] = 0.9f, ["sulfur"] = 0.9f, ["flametal"] = 0.9f, ["gold"] = 0.9f,
    ["copper"] = 0.85f, ["tin"] = 0.85f, ["iron"] = 0.85f, ["silver"] = 0.85f, ["obsidian"] = 0.85f, ["proustite"] = 0.85f,
    ["sap"] = 0.85f,
    ["raspberry"] = 0.7f, ["blueberries"] = 0.7f, ["cloudberries"] = 0.7f, ["lingonberries"] = 0.7f, ["mushroom"] = 0.7f,
    ["thistle"] = 0.7f, ["jotunpuffs"] = 0.7f, ["magecap"] = 0.7f, ["smokepuff"] = 0.7f,
    ["carrotseeds"] = 0.65f, ["turnipseeds"] = 0.65f, ["kaleseeds"] = 0.65f
  };
  /// <summary>
  /// These are zoom thresholds per tier before FadeScale is applied. Always has no limit, so it
  /// never thins and is never counted by TiersPast.
  /// </summary>
  public static float ShownUpTo(Tier tier) => tier switch
  {
    Tier.Pick => 0.048f, Tier.Material => 0.096f, Tier.Minor => 0.176f, Tier.Major => 0.36f,
    _ => float.PositiveInfinity
  };
  public static float ShownUpTo(string kind) => ShownUpTo(TierOf(kind));
  public static float FadesPast(string kind) => ShownUpTo(kind) * Plugin.FadeScale;
  /// <summary>
  /// A kind is thinned once the zoom passes its tier's threshold multiplied by Plugin.FadeScale.
  /// </summary>
  public static bool Thinned(string kind, float zoom) => zoom > FadesPast(kind);
  /// <summary>
  /// Counts how many of the four limited tiers the zoom has passed, from 0 to 4. Example with
  /// FadeScale 1: zoom 0.1 passes Pick (0.048) and Material (0.096), giving 2.
  /// </summary>
  public static int TiersPast(float zoom) => new[] { Tier.Pick, Tier.Material, Tier.Minor, Tier.Major }
    .Count(t => zoom > ShownUpTo(t) * Plugin.FadeScale);

  /// <summary>
  /// A null kind is looked up as the empty string, which has no entry, so it gets size 1.
  /// </summary>
  public static float SizeOf(string kind) => Sizes.TryGetValue(kind ?? "", out var size) ? size : 1;

  /// <summary>
  /// Maps a ship prefab name to its kind; any other prefab becomes the generic boat kind.
  /// </summary>
  public static string BoatKind(string prefab) => prefab switch
  {
    "Raft" => "raft", "Karve" => "karve", "VikingShip" => "longship", "VikingShip_Ashlands" => "drakkar", _ => "boat"
  };
  // Names for the prefabs worth saying a place by
  private static Dictionary<string, string> BuildPlaceNames()
  {
    // Keys are compared ordinally, so prefab names must match exactly. A later call for the same
    // prefab would overwrite the earlier key.
    var names = new Dictionary<string, string>(StringComparer.Ordinal);
    // Registers each prefab under a localization key built from the short key, so several prefabs
    // can share one name.
    void dc(string key, params string[] prefabs) { foreach (var p in prefabs) names[p] = "$brasavo_cartographer_place_" + key; }
    dc("crypt", "Crypt2", "Crypt3", "Crypt4");
    dc("trollcave", "TrollCave02");
    dc("bearcave", "BearCave");
    dc("sunkencrypt", "SunkenCrypt4");
    dc("frostcave", "MountainCave02");
    dc("infestedmine", "Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2");
    dc("putridhole", "MorgenHole1", "MorgenHole2", "MorgenHole3");
    dc("morkhalla", "MorkBorg");
    dc("windingtunnels", "TheHole01");
    dc("greydwarfnest", "Greydwarf_camp1");
    dc("monument", "CharredStone_Spawner");
    dc("mystery", "PlaceofMystery1", "PlaceofMystery2");
    dc("tomb", "PlaceofMystery3");
    dc("memorial", "NorthMemorialPlace");
    dc("boulders", "BigRockClearing");
    dc("harbour", "Mistlands_Harbour1");
    dc("viaduct", "Mistlands_Viaduct1", "Mistlands_Viaduct2");
    dc("icepond", "IcePond1");
    dc("stonetower", "StoneTowerRuins03", "StoneTowerRuins04", "StoneTowerRuins05", "StoneTowerRuins05_leet",
      "StoneTowerRuins07", "StoneTowerRuins07_sunk", "StoneTowerRuins08", "StoneTowerRuins08_sunk",
      "StoneTowerRuins09", "StoneTowerRuins09_sunk", "StoneTowerRuins10", "StoneTowerRuins10_sunk",
      "StoneTower1", "StoneTower3", "Ruin3");
    dc("watchtower", "Mistlands_GuardTower1_new", "Mistlands_GuardTower1_ruined_new", "Mistlands_GuardTower1_ruined_new2",
      "Mistlands_GuardTower2_new", "Mistlands_GuardTower3_new", "Mistlands_GuardTower3_ruined_new");
    dc("lighthouse", "Mistlands_Lighthouse1_new");
    dc("charredtower", "CharredTowerRuins1", "CharredTowerRuins1_dvergr", "CharredTowerRuins2", "CharredTowerRuins3");
    dc("village", "WoodVillage1", "WoodVillage2");
    dc("farm", "WoodFarm1");
    dc("fulingvillage", "GoblinCamp2", "GoblinCamp2_1");
    dc("northvillage", "NorthVillage");
    dc("dolmen", "Dolmen01", "Dolmen02", "Dolmen03");
    dc("stoneship", "ShipSetting01", "ShipSetting02", "ShipSetting03");
    dc("giantbones", "Mistlands_Giant1", "Mistlands_Giant2");
    dc("giantarmour", "Mistlands_Swords1", "Mistlands_Swords2", "Mistlands_Swords3");
    // Numbered expands this to WoodHouse1 through WoodHouse13.
    dc("abandonedhouse", Numbered("WoodHouse", 1, 13));
    dc("battleruin", "CombatRuin01");
    dc("stoneruin", "Ruin1", "Ruin2");
    dc("stonehouse", "StoneHouse3", "StoneHouse4", "StoneHouse1_heath", "StoneHouse2_heath", "StoneHouse5_heath");
    dc("swamphut", "SwampHut1", "SwampHut1_1", "SwampHut2", "SwampHut2_1", "SwampHut3", "SwampHut3_1", "SwampHut4", "SwampHut5");
    dc("swampruin", "SwampRuin1", "SwampRuin2");
    dc("grave", "Grave1", "MountainGrave01");
    dc("well", "SwampWell1", "MountainWell1");
    dc("logcabin", "AbandonedLogCabin02", "AbandonedLogCabin03", "AbandonedLogCabin04");
    dc("fulinghut", "GoblinHut01", "GoblinHut02", "GoblinHut03");
    dc("excavation", "Mistlands_Excavation1", "Mistlands_Excavation2", "Mistlands_Excavation3");
    dc("charredruin", "CharredRuins1", "CharredRuins2", "CharredRuins3", "CharredRuins4", "AshlandRuins");
    dc("fortressruin", "FortressRuins");
    dc("hut", "DN_hut01");
    dc("lumbercamp", "LumberCamp");
    return names;
  }
  /// <summary>
  /// Built once when the class initializes; both PlaceName and ShortName read it.
  /// </summary>
  private static readonly Dictionary<string, string> PlaceNames = BuildPlaceNames();
  public static string? PlaceName(string? source)
  {
    // Returns null when there is no source, no entry for it, or no localization instance yet.
    // Prefabs without an entry, such as the boss locations, have no place name.
    if (source == null || !PlaceNames.TryGetValue(source, out var key) || Localization.instance == null) return null;
    return Localization.instance.Localize(key);
  }
  internal static IReadOnlyDictionary<string, string> AllPlaceNames => PlaceNames;

  // Languages whose words aren't separated by spaces
  static readonly HashSet<string> NoSpaces = new() { "Chinese", "Chinese_Trad", "Japanese", "Thai" };
  static Dictionary<string, string>? _short; // the abbreviations, worked out once per language
  static string? _shortLanguage;

  public static string? ShortName(string? source)
  {
    if (source == null || !PlaceNames.TryGetValue(source, out var key) || Localization.instance == null) return null;
    var language = Localization.instance.GetSelectedLanguage();
    // The abbreviations are rebuilt whenever the selected language changes, because they depend on
    // the localized words. Results are keyed by localization key, not by prefab.
    if (_short == null || _shortLanguage != language) { _short = Abbreviate(language); _shortLanguage = language; }
    return _short.TryGetValue(key, out var s) ? s : null;
  }
  private static Dictionary<string, string> Abbreviate(string language)
  {
    // Keys are made distinct because many prefabs share one key, and each name only needs
    // abbreviating once.
    var keys = PlaceNames.Values.Distinct().ToList();
    var words = new Dictionary<string, List<string>[]>();
    foreach (var key in keys)
    {
      var name = Localization.instance.Localize(key);
      // Languages in NoSpaces treat the whole name, with spaces removed, as one word; all others
      // split on spaces, hyphens and no-break spaces. Words with no letters are dropped, so every
      // word kept has a first letter.
      var parts = NoSpaces.Contains(language) ? new[] { name.Replace(" ", "") } :
        name.Split(new[] { ' ', '-', '\u00A0' }, StringSplitOptions.RemoveEmptyEntries);
      words[key] = parts.Select(Letters).Where(l => l.Count > 0).ToArray();
    }
    // extra holds, for each key and each word, the indices of letters added beyond the first. All
    // the lists start empty, so each abbreviation begins as the words' initials.
    var extra = keys.ToDictionary(k => k, k => words[k].Select(_ => new List<int>()).ToArray());
    // Turkish uses its own culture so that upper-casing follows Turkish rules for the dotted and
    // dotless i.
    var culture = language == "Turkish" ? new CultureInfo("tr-TR") : CultureInfo.InvariantCulture;
    for (var i = 0; i < 100; i++) // a letter is gained only while it helps tell two apart
    {
      // Names whose styled abbreviations collide form a crowd. The loop stops once no two collide,
      // or after 100 rounds if some can never be told apart.
      var crowded = keys.GroupBy(k => style(shorten(k))).Where(g => g.Count() > 1).Select(g => g.ToList()).ToList();
      if (crowded.Count == 0) break;
      foreach (var crowd in crowded)
      {
        // the earliest letter in any word that tells the crowd apart
        int place = -1, word = int.MaxValue;
        // Scans every word position and every letter from the second onward. For each word the
        // scan stops at its first differing letter, and the lowest letter index across all words
        // is kept, with ties going to the earlier word; place ends as the word index and word as
        // the letter index. Example: Stone House and Stone Hut both abbreviate to SH. Word 0 never
        // differs and word 1 differs at letter 1, so both gain that letter, giving SHO and SHU.
        for (var i2 = 0; i2 < crowd.Max(k => words[k].Length); i2++)
          for (var i3 = 1; i3 < crowd.Max(k => i2 < words[k].Length ? words[k][i2].Count : 0); i3++)
            if (crowd.Select(k => LetterAt(words[k], i2, i3)).Distinct().Count() > 1) { if (i3 < word) { place = i2; word = i3; } break; }
        // If no letter distinguishes this crowd, as with identical names, it keeps its shared
        // abbreviation.
        if (place < 0) continue;
        // Members too short to have that letter get nothing added, and an index is never added
        // twice.
        foreach (var k in crowd) if (LetterAt(words[k], place, word) != "" && !extra[k][place].Contains(word)) extra[k][place].Add(word);
      }
    }
    // Each word contributes its first letter, followed by its added letters in index order.
    string shorten(string key) { var s = new StringBuilder(); for (var i = 0; i < words[key].Length; i++) { s.Append(words[key][i][0]); foreach (var j in extra[key][i].OrderBy(j => j)) s.Append(words[key][i][j]); } return s.ToString(); }
    // Comparison and output both use this style. Greek is upper-cased with the combining acute
    // accent U+0301 stripped, Georgian is left as it is, and all other languages are upper-cased
    // with the chosen culture.
    string style(string s) => language == "Georgian" ? s : language == "Greek" ?
      new string(s.ToUpper(culture).Normalize(NormalizationForm.FormD).Where(ch => ch != 0x301).ToArray()).Normalize(NormalizationForm.FormC) : s.ToUpper(culture);
    return keys.ToDictionary(k => k, k => style(shorten(k)));
  }
  /// <summary>
  /// Returns an empty string for a word or letter past the end. Letters are compared lowercased, so
  /// a difference in case alone does not tell names apart.
  /// </summary>
  static string LetterAt(List<string>[] words, int word, int letter) => word >= words.Length || letter >= words[word].Count ? "" : words[word][letter].ToLowerInvariant();
  // a Thai leading vowel or a virama joins the letter after it
  static List<string> Letters(string word)
  {
    // Splits a word into text elements, joining each element onto the one before it when that one
    // was a sign.
    var letters = new List<string>(); var sign = false;
    var e = StringInfo.GetTextElementEnumerator(word);
    while (e.MoveNext())
    {
      var t = (string)e.GetTextElement();
      if (sign && letters.Count > 0) letters[letters.Count - 1] += t; else letters.Add(t);
      var one = t[t.Length - 1];
      // A sign is a single character from U+0E40 to U+0E44, or an element ending in U+094D. Only
      // the element immediately after a sign is joined to it.
      sign = t.Length == 1 && one >= 0xE40 && one <= 0xE44 || one == 0x94D;
    }
    return letters;
  }
  private static HashSet<int>? _graves; // every grave prefab, resolved once the prefabs are
  public static bool IsGrave(int prefab)
  {
    // Built on the first call once ZNetScene exists, holding the hashes of every prefab that
    // carries a TombStone. Before then the method returns false and retries on the next call; once
    // built, the set is never rebuilt.
    if (_graves == null && ZNetScene.instance != null)
      _graves = new HashSet<int>(ZNetScene.instance.m_prefabs.Where(p => p != null && p.GetComponent<TombStone>() != null).Select(p => p.name.GetStableHashCode()));
    return _graves != null && _graves.Contains(prefab);
  }
  public static bool IsBoat(string kind) => kind is "raft" or "karve" or "longship" or "drakkar" or "boat";
  /// <summary>
  /// Returns null for a null or unknown id.
  /// </summary>
  public static Kind? Get(string? id) => id != null && ById.TryGetValue(id, out var kind) ? kind : null;

  /// <summary>
  /// The static constructor fills these from Finds: location finds by prefab name, and everything
  /// else by the name's stable hash, with ObjectNames keeping the name. Learn adds rubble prefabs
  /// to ObjectFinds and ObjectNames.
  /// </summary>
  public static readonly Dictionary<string, Find> LocationFinds = new(StringComparer.Ordinal);
  public static readonly Dictionary<int, Find> ObjectFinds = new();
  public static readonly Dictionary<int, string> ObjectNames = new();
  /// <summary>
  /// These sets and Successor stay empty until Learn has run.
  /// </summary>
  public static readonly HashSet<int> Buried = new();
  public static readonly HashSet<int> OneOff = new(), Planted = new();
  public static readonly Dictionary<int, int> Successor = new();
  /// <summary>
  /// Holds the rubble prefabs that a one-off object breaks into; IsOneOff counts these as well.
  /// </summary>
  private static readonly HashSet<int> OneOffBroken = new();
  private static bool _learned;
  public static bool IsOneOff(int prefab) => OneOff.Contains(prefab) || OneOffBroken.Contains(prefab);
  public static bool IsBuried(int prefab) => Buried.Contains(prefab);
  /// <summary>
  /// True for the same prefab, or for two prefabs that share one Single find. Examples are mudpile
  /// and mudpile2 under iron, or a one-off object and the rubble Learn registered for it.
  /// </summary>
  public static bool SameFamily(int a, int b)
  {
    if (a == b) return true;
    return ObjectFinds.TryGetValue(a, out var x) && ObjectFinds.TryGetValue(b, out var y) && ReferenceEquals(x, y) && x.Rule == Rule.Single;
  }
  /// <summary>
  /// True when the prefab is in any of the sets that Learn fills.
  /// </summary>
  public static bool Tracked(int prefab) => IsOneOff(prefab) || IsBuried(prefab) || Planted.Contains(prefab);
  // Each prefab is looked at once, when the scene's prefabs are there
  public static void Learn(ZNetScene scene)
  {
    // The flag is set before the work, so Learn runs at most once even if it fails partway. A null
    // scene leaves the flag unset, so a later call can still learn.
    if (_learned || scene == null) return; _learned = true;
    foreach (var p in scene.m_prefabs) // a prefab that carries a Beacon is buried
      if (p != null && p.GetComponentInChildren<Beacon>(true) != null) Buried.Add(p.name.GetStableHashCode());
    foreach (var p in scene.m_prefabs) // what a plant grows into
      if (p != null && p.GetComponent<Plant>() is { m_grownPrefabs: { } grown })
        foreach (var g in grown) if (g != null && g.GetComponent<Pickable>() != null) Planted.Add(g.name.GetStableHashCode());
    // Only Single finds are judged. ToList takes a copy because rubble entries are added to
    // ObjectFinds inside the loop, and changing a dictionary while enumerating it throws. Rubble
    // added here is therefore not examined in turn.
    foreach (var kv in ObjectFinds.ToList()) if (kv.Value.Rule == Rule.Single)
    {
      var p = scene.GetPrefab(kv.Key);
      // Beehives and ResourceRoots are never treated as one-off.
      if (p == null || p.GetComponent<Beehive>() != null || p.GetComponent<ResourceRoot>() != null) continue;
      var pick = p.GetComponent<Pickable>();
      // Gone for good means either a pickable that never respawns and has nothing to hide when
      // picked, or a non-pickable that is a Destructible, MineRock or MineRock5.
      var taken = (pick != null && pick.m_respawnTimeMinutes <= 0 && pick.m_hideWhenPicked == null) ||
        (p.GetComponent<Pickable>() == null && (p.GetComponent<Destructible>() != null || p.GetComponent<MineRock>() != null || p.GetComponent<MineRock5>() != null));
      if (!taken) continue;
      OneOff.Add(kv.Key);
      var rubble = p.GetComponent<Destructible>()?.m_spawnWhenDestroyed; // what it breaks into, if that is something to break down in turn
      var more = rubble != null ? rubble.GetComponent<ZNetView>() : null;
      // The rubble counts only if it is persistent on the network, has no timed destruction and is
      // itself breakable. It is then recorded as the source's successor and, if not already known,
      // shares the source's Find.
      if (more != null && more.m_persistent && rubble.GetComponent<TimedDestruction>() == null &&
        (rubble.GetComponent<MineRock5>() != null || rubble.GetComponent<MineRock>() != null || rubble.GetComponent<Destructible>() != null))
      { var b = rubble.name.GetStableHashCode(); Successor[kv.Key] = b; OneOffBroken.Add(b); if (!ObjectFinds.ContainsKey(b)) { ObjectFinds[b] = kv.Value; ObjectNames[b] = rubble.name; } }
    }
    Plugin.Log.LogInfo($"Cartographer: {Buried.Count} kinds of thing found only by digging, {OneOff.Count} marked things gone for good when taken " +
      $"({Successor.Count} of them broken open first), {Planted.Count} crops left off farms");
  }

  /// <summary>
  /// When the same name appears in more than one find, the later find wins, since each entry
  /// overwrites the one before.
  /// </summary>
  static Kinds()
  {
    foreach (var find in Finds)
      foreach (var name in find.Names)
        if (find.Rule == Rule.Location) LocationFinds[name] = find;
        else { ObjectFinds[name.GetStableHashCode()] = find; ObjectNames[name.GetStableHashCode()] = name; }
  }

  /// <summary>
  /// The range is inclusive, giving to − from + 1 names, so ("WoodHouse", 1, 13) yields WoodHouse1
  /// to WoodHouse13.
  /// </summary>
  private static string[] Numbered(string stem, int from, int to) => Enumerable.Range(from, to - from + 1).Select(i => stem + i).ToArray();
  /// <summary>
  /// Location finds use TreeRadius as Near, One takes Near as given, and Many sets Count and uses
  /// ClusterSpan as Near.
  /// </summary>
  private static Find Loc(string kind, params string[] names) => new() { Kind = kind, Rule = Rule.Location, Names = names, Near = TreeRadius };
  private static Find One(string kind, float near, params string[] names) => new() { Kind = kind, Rule = Rule.Single, Names = names, Near = near };
  private static Find Many(string kind, int count, params string[] names) =>
    new() { Kind = kind, Rule = Rule.Cluster, Names = names, Count = count, Near = ClusterSpan };
  /// <summary>
  /// These change the find in place and return it, so they chain after Loc, One or Many inside the
  /// Finds initializer.
  /// </summary>
  private static Find Pic(this Find f, string icon) { f.Icon = icon; return f; }
  /// <summary>
  /// A Far value above 1 makes Reach treat the find as tall.
  /// </summary>
  private static Find Farther(this Find f, float times) { f.Far = times; return f; }
  private static Find GoneWith(this Find f, string what) { f.Gone = what; return f; }
}
