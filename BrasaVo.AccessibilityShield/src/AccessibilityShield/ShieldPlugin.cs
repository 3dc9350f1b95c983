/*
 * Starts the accessibility shield: after the core API check it loads texts, registers its four
 * settings and applies every Harmony patch in its assembly. Each frame on the player side, Update
 * drives Shield polling, calls Shield.Keep once a second, and clears shield state when there is no
 * local player. Errors in that loop are logged once per distinct message.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using BrasaVo.Core;
using UnityEngine;

namespace BrasaVo.AccessibilityShield;

[BepInPlugin(PluginGuid, PluginName, "0.1.1")]
[BepInDependency("com.brasavo.core", BepInDependency.DependencyFlags.HardDependency)]
public class ShieldPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.brasavo.accessibilityshield";
    public const string PluginName = "BrasaVo Accessibility Shield";
    internal const string SettingsName = "Accessibility Shield";
    public const string PluginVersion = "0.1.1";
    private const int RequiredCoreApi = 2;
    private const string Section = "AccessibilityShield";

    /// <summary>
    /// Set only at the end of Awake, so Update does nothing when the core API check failed.
    /// </summary>
    internal static bool Loaded { get; private set; }
    internal static BepInEx.Logging.ManualLogSource Log;

    // Who may raise the shield: character names and/or Steam IDs, commas
    // between. On a server, name the Steam ID: character names repeat.
    public static Setting<string> AllowedPlayers;

    public static Setting<int> LightningPercent;
    public static Setting<KeyCode> Key;

    // Lightning crackling over the shield. Off: a calm, steady bubble, for
    // anyone the flashing bothers.
    public static Setting<bool> Crackle;

    private Harmony _harmony;
    /// <summary>
    /// Starts at 0, so the first Update calls Keep at once; if that happens at Time.time 5.2, the
    /// next call comes at 6.2 or later.
    /// </summary>
    private float _nextKeep;
    /// <summary>
    /// Messages already logged; an exception's text includes its stack trace, so the same failure
    /// repeated every frame is logged only once.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Logged = new();

    private void Awake()
    {
        Log = Logger;
        // Returning here leaves nothing registered or patched and _harmony null.
        if (!CorePlugin.RequireApi(PluginName, RequiredCoreApi)) return;
        LoadTexts();

        AllowedPlayers = Settings.Register(SettingsName, Config.Bind(Section, "AllowedPlayers", "",
            "Who may raise the shield: character names and/or Steam IDs "
            + "(Steam_7656... or just the number), separated by commas. Empty or none: nobody, which is "
            + "how it starts. The shield is off for everyone until an admin names a player here. On a server "
            + "other people can join, name the Steam ID: anyone can give a character the same name."), Scope.World);

        LightningPercent = Settings.Register(SettingsName, Config.Bind(Section, "LightningPercent", 10,
            new BepInEx.Configuration.ConfigDescription(
                "How hard the lightning strikes a creature that attacks a raised shield, in percent of that "
                + "creature's maximum health, before its own resistance to lightning. 0: no harm, only the "
                + "stagger, for a creature the game can stagger.",
                new BepInEx.Configuration.AcceptableValueRange<int>(0, 100))),
            Scope.World);

        Key = Settings.Register(SettingsName, Config.Bind(Section, "Key", KeyCode.Z,
            "The key that raises the shield and lowers it again. Z does nothing else in normal play; with "
            + "cheats and debug mode on, Z is the game's debug fly, and the shield leaves it to that."),
            Scope.Client);
        Crackle = Settings.Register(SettingsName, Config.Bind(Section, "Crackle", true,
            "Lightning crackles over the shield in small arcs, with soft blue flashes never more than three "
            + "a second. Off: a calm, steady blue bubble, for anyone sensitive to flashing light. The game's "
            + "own option to reduce flashing lights (Settings, Accessibility) also makes it calm, on that "
            + "computer."), Scope.Client);
        // Reapplies the shield to the local player with resend, so an edited allow list takes
        // effect at once; skipped where CorePlugin reports no player side.
        AllowedPlayers.Changed += _ =>
        {
            if (CorePlugin.IsPlayerSide) Shield.Apply(Player.m_localPlayer, resend: true);
        };

        // The plugin GUID doubles as the Harmony ID, which UnpatchSelf uses to remove only these
        // patches.
        _harmony = new Harmony(PluginGuid);
        _harmony.PatchAll(typeof(ShieldPlugin).Assembly);
        Loaded = true;
        Logger.LogInfo(PluginName + " " + PluginVersion + " loaded");
    }

    /// <summary>
    /// As its own non-inlined method, the Texts reference is resolved only when this runs, after
    /// the API check passed.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void LoadTexts() => Texts.Load(typeof(ShieldPlugin).Assembly, "Texts.txt");

    /// <summary>
    /// The null check covers an Awake that stopped at the API check.
    /// </summary>
    private void OnDestroy() => _harmony?.UnpatchSelf();

    private void Update()
    {
        if (!Loaded) return;
        var local = Player.m_localPlayer;
        // With no player side or no local player, shield state is dropped instead of polled.
        if (!CorePlugin.IsPlayerSide || local == null) { Shield.Forget(); return; }
        try
        {
            Bolts.RegisterIfNeeded();
            Shield.Poll(local);
            // Keep runs at most once per second of game time; Poll runs every frame.
            if (Time.time >= _nextKeep) { _nextKeep = Time.time + 1f; Shield.Keep(local); }
        }
        catch (Exception ex) { LogOnce("update: " + ex); }
    }

    /// <summary>
    /// HashSet.Add returns false for a repeat, which suppresses the duplicate.
    /// </summary>
    internal static void LogOnce(string what) { if (Logged.Add(what)) Log?.LogError(what); }
}
