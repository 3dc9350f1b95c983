using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BrasaVo.Core
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class CorePlugin : BaseUnityPlugin
    {
        public const string PluginGuid    = "com.brasavo.core";
        public const string PluginName    = "BrasaVo Core";
        public const string PluginVersion = "1.0.18";

        /// <summary>Version of the API contract feature plugins compile against. Bump on any breaking change.</summary>
        public const int ApiVersion = 3;

        /// <summary>
        /// Set in Awake before anything else runs, so handlers and static helpers that read
        /// Instance or Log afterwards see this plugin.
        /// </summary>
        public static CorePlugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }

        /// <summary>
        /// Raised once per session, on the first Update where the game is running, with the role
        /// already decided; a handler that throws is logged and does not stop the rest of Update.
        /// </summary>
        public static event Action<Role> Ready;
        private static bool _readyRaised;
        public static Role Role { get; private set; } = Role.Unknown;

        /// <summary>
        /// A host is both server side and player side; only a dedicated server is server side
        /// alone, and only Client is a remote client.
        /// </summary>
        public static bool IsServerSide => Role == Role.DedicatedServer || Role == Role.Host;
        public static bool IsPlayerSide => Role == Role.Host || Role == Role.Client;
        public static bool IsRemoteClient => Role == Role.Client;

        public WorldScanner Scanner { get; } = new WorldScanner();

        private readonly Restart _restart = new Restart();
        private ConfigEntry<float> _cycleSeconds;
        private ConfigEntry<int>   _maxObjectsPerFrame;
        private ConfigEntry<bool>   _requireMods;
        private ConfigEntry<string> _notRequired;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // How long one full pass over the world takes. Large worlds: raise it. Small, busy worlds: lower it.
            // Requests are spread evenly across the whole pass, so nothing waits for someone else to reach it,
            // and no single frame stalls to catch up.
            _cycleSeconds = Config.Bind("Scanner", "CycleSeconds", 600f,
                "How long one full pass over the world takes on the server. Work is spread evenly across it.");
            _maxObjectsPerFrame = Config.Bind("Scanner", "MaxObjectsPerFrame", 2000,
                "Safety cap on objects inspected in a single frame (only matters if a pass falls behind).");

            Settings.Register(PluginName, _cycleSeconds, Scope.Server,
                "Seconds for one full world pass on the server.");
            Settings.Register(PluginName, _maxObjectsPerFrame, Scope.Server,
                "Maximum objects inspected per frame.");

            _requireMods = Config.Bind("JoinCheck", "RequireMods", false,
                "On a dedicated server: turn away players who lack a mod the server needs, or have an older version of one. " +
                "Off: nobody is turned away; the server only logs whom it would turn away. " +
                "Can also be switched with a file named joincheck.txt in BepInEx\\config\\BrasaVo.Core whose first line is on or off.");
            _notRequired = Config.Bind("JoinCheck", "NotRequired", "",
                "Mods never asked of players, separated by commas: their GUIDs, or their names as the join check's log lines show them " +
                "(or as the mod or its package calls itself).");

            // The registered handles replace the raw config entries for the join check, so admin
            // changes and synced values reach it through the same setting objects.
            JoinCheck.RequireMods = Settings.Register(PluginName, _requireMods, Scope.Server,
                "Turn away players who lack a mod this dedicated server needs, or have an older one (off: only logged).");
            JoinCheck.NotRequired = Settings.Register(PluginName, _notRequired, Scope.Server,
                "Mods never asked of players: GUIDs, or names as the join check's log shows them, separated by commas.");

            // These two are listed as host only, so the console warns that a local set only
            // changes this computer's file.
            WorldSettings.HostOnly.Add(JoinCheck.RequireMods.FullName);
            WorldSettings.HostOnly.Add(JoinCheck.NotRequired.FullName);

            JoinCheck.RequireMods.Changed  += _ => JoinCheck.SettingChanged();
            JoinCheck.NotRequired.Changed  += _ => JoinCheck.SettingChanged();

            var harmony = new Harmony("com.brasavo.core.world");
            harmony.PatchAll(typeof(LoadWorldSettings));
            harmony.PatchAll(typeof(SaveWorldSettings));

            Texts.Load(typeof(CorePlugin).Assembly, "Texts.txt");

            var joinCheckHarmony = new Harmony("com.brasavo.core.joincheck");
            // Each installer is wrapped on its own so one failed hook leaves the other and the
            // rest of Awake running.
            try { JoinCheck.Install(joinCheckHarmony); }
            catch (Exception e) { Logger.LogError("The join check could not be set up: " + e); }

            try { ConfigSync.Install(joinCheckHarmony); }
            catch (Exception e) { Logger.LogError("The check on who changes a setting could not be set up: " + e); }

            Logger.LogInfo($"{PluginName} {PluginVersion} loaded (API {ApiVersion})");
        }

        internal static readonly HashSet<string> RefusedFeatures = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Call once per feature plugin in Awake: is the BrasaVo Core it was built against at least as new?
        /// A missing BrasaVo Core never reaches this, so that is not what this refuses.
        /// </summary>
        public static bool RequireApi(string featureName, int requiredApiVersion)
        {
            // Older or equal requested versions pass; only a newer request than ApiVersion is
            // refused. Example: with ApiVersion 3, a plugin asking for 2 or 3 gets true, one
            // asking for 4 gets false.
            if (requiredApiVersion <= ApiVersion) return true;
            Log?.LogError($"{featureName} needs BrasaVo Core API {requiredApiVersion}, but this is Core {PluginVersion} (API {ApiVersion}). " +
                          $"Update BrasaVo.Core.dll; {featureName} is disabled.");
            // A null name is logged but not recorded, since the set cannot hold null.
            if (featureName != null) RefusedFeatures.Add(featureName);
            return false;
        }

        private void Update()
        {
            var net = ZNet.instance;
            if (net == null)
            {
                // Leaving a session drops the role and all per-session state once, so the next
                // session registers, requests settings and raises Ready again.
                if (Role != Role.Unknown)
                {
                    Role = Role.Unknown;
                    _readyRaised = false;
                    ConfigSync.Reset();
                    WorldSettings.Unload();
                    WorldPlayerSettings.Unload(); WorldPlayerSettings.Reset();
                }
                return;
            }

            // Role depends on IsServer()/IsDedicated(), which are not settled on the first Update of a session,
            // so it's assigned here rather than in Awake and re-checked until the game is actually running:
            // on a dedicated server, or once the local player is in the world.
            bool running = net.IsDedicated() || Player.m_localPlayer != null;
            if (Role == Role.Unknown || !running)
                Role = net.IsDedicated() ? Role.DedicatedServer : net.IsServer() ? Role.Host : Role.Client;

            // Both registration calls return at once after their first success, so calling them
            // every frame costs a flag check.
            ConfigSync.Register();
            ConsoleCommands.RegisterIfNeeded();

            if (!_readyRaised && running)
            {
                _readyRaised = true;
                try { Ready?.Invoke(Role); }
                catch (Exception e) { Logger.LogError("Ready handler failed: " + e); }
            }

            if (IsRemoteClient) ConfigSync.RequestIfNeeded();

            try { WorldPlayerSettings.Tick(); }
            catch (Exception e) { Logger.LogError("Player settings failed: " + e); }

            if (Role == Role.DedicatedServer)
            {
                // Restart and join check run only on a dedicated server, never while hosting.
                try { _restart.Tick(Time.realtimeSinceStartup); }
                catch (Exception e) { Logger.LogError("Restart failed: " + e); }

                try { JoinCheck.Tick(Time.realtimeSinceStartup); }
                catch (Exception e) { Logger.LogError("Join check failed: " + e); }
            }

            // The scanner runs only where there is a server side and some feature has asked for
            // scan work; each failure is logged and the next frame tries again.
            if (IsServerSide && Scanner.HasConsumers)
            {
                try { Scanner.Tick(Time.realtimeSinceStartup, _cycleSeconds.Value, _maxObjectsPerFrame.Value); }
                catch (Exception e) { Logger.LogError("World scan failed: " + e); }
            }
        }

        /// <summary>
        /// Server: tell everyone the server's values now, instead of waiting for the next person to connect.
        /// The host's own player hears nothing, since what they set is what they have.
        /// </summary>
        public static void PushSettingsToPlayers() => ConfigSync.BroadcastValues();

        internal static bool TakeOwnership(ZDO zdo)
        {
            // Returns whether the ZDO ended up owned here; a null ZDO is not checked and reaches
            // SetOwner.
            zdo.SetOwner(ZDOMan.GetSessionID());
            return zdo.IsOwner();
        }
    }
}
