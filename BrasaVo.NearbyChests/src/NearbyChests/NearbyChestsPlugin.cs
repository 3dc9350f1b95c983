/*
 * Starts the mod only after the core plugin accepts its API level, then loads its texts, registers
 * three settings into the static fields read by NearbyContainers and ConnectionEffect, and finally
 * applies the Harmony patches, among them the DoCrafting wrapper. OnDestroy removes those patches
 * again.
 */
using BepInEx;
using HarmonyLib;
using BrasaVo.Core;

namespace BrasaVo.NearbyChests
{
    /// <summary>
    /// The version here has to match PluginVersion and ModVersion.Value.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.brasavo.core", BepInDependency.DependencyFlags.HardDependency)]
    public class NearbyChestsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony id, so UnpatchSelf in OnDestroy removes only the patches made
        /// under this id.
        /// </summary>
        public const string PluginGuid = "com.brasavo.nearbychests";
        public const string PluginName = "BrasaVo Nearby Chests";
        public const string PluginVersion = "1.0.10";

        private const int RequiredCoreApi = 2;

        private Harmony _harmony;

        private void Awake()
        {
            // Without a compatible core API nothing is registered or patched, so the mod stays
            // inert.
            if (!CorePlugin.RequireApi(PluginName, RequiredCoreApi))
            {
                return;
            }

            // Supplies the strings read through Texts.Get, such as the message shown when fetched
            // materials do not fit the player's inventory.
            Texts.Load(typeof(NearbyChestsPlugin).Assembly, "Texts.txt");

            NearbyContainers.Enabled = Settings.Register(PluginName, Config.Bind("NearbyChests", "Enabled", true,
                "Crafting and upgrading at a crafting station also uses materials from containers standing near it."
                + " Building with the hammer is unaffected and always takes materials from your own inventory."));
            NearbyContainers.Range = Settings.Register(PluginName, Config.Bind("NearbyChests", "Range", 10f,
                "How far a container may stand from the crafting station, in metres."
                + " Large values cost a little performance, because every container in range is counted"
                + " while the crafting menu is open."));
            // Only this setting is registered with Scope.Local; Enabled and Range use Register's
            // default scope.
            ConnectionEffect.Show = Settings.Register(PluginName, Config.Bind("NearbyChests", "ShowConnection", true,
                "While the crafting window is open, draw the station's own connection beam to every container"
                + " in range it can draw from, so you can see which chests count."),
                BrasaVo.Core.Scope.Local);

            _harmony = new Harmony(PluginGuid);
            // Patching comes last, so the settings fields are already assigned when the patched
            // methods can first run.
            _harmony.PatchAll(typeof(NearbyChestsPlugin).Assembly);
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }

        private void OnDestroy()
        {
            // Null when Awake left early, so there is nothing to unpatch in that case.
            _harmony?.UnpatchSelf();
        }
    }
}
