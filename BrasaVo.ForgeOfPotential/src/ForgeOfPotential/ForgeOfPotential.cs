/*
 * Reroutes the chance reads, failure message, failure level and failure effects inside
 * InventoryGui.DoCrafting through ForgeHooks, so a failed refinement follows the configured mode.
 * The transpiler rewrites the method's IL once, when the plugin patches it. After that, each
 * hooked value passes through a hook that reads the static settings and returns either the game's
 * value or a substitute. The chance hooks store the game's values in static fields, which
 * FailedLevel puts in its log line. If any required site is missing, the method stays unchanged
 * and Applied stays false.
 */
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using BrasaVo.Core;

namespace BrasaVo.ForgeOfPotential
{
    // Modes for a refinement that does not take:
    //
    //   Vanilla     the game's own chances; a failure destroys the item.
    //   NeverBreak  a failure costs nothing beyond the material used up.
    //   Gamble      as NeverBreak, except a failure also takes the item down one level.
    //
    // In the modified modes the failure chance comes from the configuration and the
    // item is never broken.
    public static class ForgeHooks
    {
        /// <summary>
        /// Assigned from the configuration in the plugin's Awake. Where the last three are null,
        /// the hooks fall back to a 0.35 fail chance, no failure effect in the modified modes, and
        /// no logging.
        /// </summary>
        public static Setting<ForgeMode> Mode;
        public static Setting<float> FailChance;
        public static Setting<bool> FailureEffect;
        public static Setting<bool> LogOutcomes;

        // Empty effect list, used to silence the station's failure effect in the modes
        // where the item survives.
        private static readonly EffectList NoEffects = new EffectList();

        // The chances the game read for the current craft, kept for the outcome log.
        private static float _vanillaUpgradeChance;
        private static float _breakChance;
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe =
            AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");

        /// <summary>
        /// Receives the upgrade chance just loaded from the item's shared data and returns the one
        /// the game uses instead. A FailChance of 0.35 yields 0.65, while an out-of-range 1.4 is
        /// clamped to 1 and yields 0.
        /// </summary>
        public static float UpgradeChance(float vanilla)
        {
            _vanillaUpgradeChance = vanilla;
            if (Mode.Value == ForgeMode.Vanilla) return vanilla;

            // In the modified modes the upgrade roll uses the configured failure chance.
            var failChance = FailChance != null ? Mathf.Clamp01(FailChance.Value) : 0.35f;
            return 1f - failChance;
        }

        /// <summary>
        /// Same pattern for the break chance: the game's value is stored for the log, passed
        /// through only in Vanilla, and replaced by 0 otherwise.
        /// </summary>
        public static float BreakChance(float vanilla)
        {
            _breakChance = vanilla;
            // The modified modes never break the item.
            return Mode.Value == ForgeMode.Vanilla ? vanilla : 0f;
        }

        /// <summary>
        /// Vanilla mode or an enabled FailureEffect keeps the station's list; otherwise the shared
        /// empty list stands in for it.
        /// </summary>
        public static EffectList FailEffects(EffectList vanilla)
        {
            if (Mode.Value == ForgeMode.Vanilla) return vanilla;
            if (FailureEffect != null && FailureEffect.Value) return vanilla;
            return NoEffects;
        }

        /// <summary>
        /// Takes no arguments and returns a string, so it replaces the game's string load one for
        /// one. Vanilla gets back that same string.
        /// </summary>
        public static string FailedMessage()
        {
            switch (Mode.Value)
            {
                case ForgeMode.NeverBreak: return "$brasavo_forge_unharmed";
                case ForgeMode.Gamble: return "$brasavo_forge_weakened";
                default: return "$msg_upgrader_failed";
            }
        }

        // The level handed back after a failed refinement: one below the target in
        // NeverBreak, two below otherwise, and never below 1.
        public static int FailedLevel(int targetLevel)
        {
            // Example: a target of 4 gives 3 in NeverBreak and 2 in Gamble, while a target of 2 in
            // Gamble gives 0, which is raised to 1 below. Vanilla takes the same minus-2 branch as
            // Gamble.
            var level = targetLevel + (Mode.Value == ForgeMode.NeverBreak ? -1 : -2);
            level = Mathf.Max(1, level);
            // The logged chances are the game's own values as last stored by UpgradeChance and
            // BreakChance, not the substitutes.
            if (LogOutcomes != null && LogOutcomes.Value)
                CorePlugin.Log.LogInfo(
                    $"ForgeOfPotential [{Mode.Value}]: target level {targetLevel}, the game " +
                    $"would have rolled upgrade {_vanillaUpgradeChance:0.###} / break " +
                    $"{_breakChance:0.###}, handing back level {level}"
                );
            return level;
        }

        /// <summary>
        /// Returns the max quality of the item behind InventoryGui's craft recipe field. It returns
        /// 0 when the GUI, recipe or prefab is missing, or when anything throws.
        /// </summary>
        static int MaxQuality()
        {
            try
            {
                if (InventoryGui.instance == null) return 0;
                var recipe = CraftRecipe(InventoryGui.instance);
                var prefab = recipe != null ? recipe.m_item : null;
                return prefab != null ? prefab.m_itemData.m_shared.m_maxQuality : 0;
            }
            catch { return 0; }
        }
    }

    /// <summary>
    /// PatchAll finds this class and runs its Transpiler once on the IL of InventoryGui.DoCrafting.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    public static class DoCraftingPatch
    {
        public static bool Applied { get; private set; }

        static readonly FieldInfo UpgradeChanceField =
            AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_upgradeChance");
        static readonly FieldInfo BreakChanceField =
            AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_breakChance");
        static readonly FieldInfo FailEffectsField =
            AccessTools.Field(typeof(CraftingStation), "m_craftItemDoneFailEffects");
        /// <summary>
        /// Matches the exact ten-parameter overload, so only calls to it anchor the level search.
        /// </summary>
        static readonly MethodInfo AddItem = AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem),
            new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long),
                    typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) });

        /// <summary>
        /// Every hook keeps the stack shape. An inserted call consumes the value a field load
        /// pushed and pushes a replacement, and a zero-argument call replaces a string load.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            int chanceHooks = 0, messageHooks = 0, levelHooks = 0;

            // Hook the two chances where they are read.
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Ldfld) continue;
                if (ReferenceEquals(code[i].operand, UpgradeChanceField) ||
                    Equals(code[i].operand, UpgradeChanceField))
                {
                    // The pre-increment places the call right after the load and moves i onto it,
                    // so the inserted call is not rescanned. The chance sites of both kinds must
                    // total exactly two.
                    code.Insert(++i, new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(ForgeHooks), nameof(ForgeHooks.UpgradeChance))));
                    chanceHooks++;
                }
                else if (ReferenceEquals(code[i].operand, BreakChanceField) ||
                    Equals(code[i].operand, BreakChanceField))
                {
                    code.Insert(++i, new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(ForgeHooks), nameof(ForgeHooks.BreakChance))));
                    chanceHooks++;
                }
            }

            // Name the failure honestly in modes where the item survives.
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].opcode == OpCodes.Ldstr && (string)code[i].operand == "$msg_upgrader_failed")
                {
                    // Labels and exception blocks carry over, so branches to the string load and
                    // try/catch boundaries still hold. Only the first occurrence is replaced.
                    code[i] = new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(ForgeHooks), nameof(ForgeHooks.FailedMessage)))
                    { labels = code[i].labels, blocks = code[i].blocks };
                    messageHooks++;
                    break;
                }
            }

            // The level handed back on failure. Ahead of 'AddItem', the constant 2 in
            // 'quality - 2' and the subtraction are replaced by a call that computes the
            // level from the same local.
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Callvirt || !Equals(code[i].operand, AddItem)) continue;
                // Searches back through at most 19 instructions for the sequence load local, load
                // 2, subtract; the j > 1 bound keeps j - 2 in range.
                for (int j = i - 1; j > i - 20 && j > 1; j--)
                {
                    if (code[j].opcode != OpCodes.Sub) continue;
                    if (!code[j - 1].LoadsConstant(2L)) continue;
                    if (!code[j - 2].IsLdloc()) continue;
                    // An ldloc followed by this call leaves one int on the stack, just as ldloc,
                    // ldc 2, sub did, so the sub is removed.
                    code[j - 1] = new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(ForgeHooks), nameof(ForgeHooks.FailedLevel)));
                    code.RemoveAt(j);
                    levelHooks++;
                    break;
                }
                // Only the first AddItem call with the pattern nearby is rewritten.
                if (levelHooks > 0) break;
            }

            // The station's failure effects, silenced in the modified modes.
            int failEffectSites = 0;
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Ldfld) continue;
                if (!Equals(code[i].operand, FailEffectsField)) continue;
                code.Insert(++i, new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(ForgeHooks), nameof(ForgeHooks.FailEffects))));
                failEffectSites++;
            }
            // A wrong count here only warns and does not block the other hooks.
            if (failEffectSites != 1)
                CorePlugin.Log.LogWarning(
                    $"ForgeOfPotential hooked {failEffectSites} failure effect sites, expected 1; " +
                    "a failed refinement may still set off the forge blast.");

            if (chanceHooks != 2 || messageHooks != 1 || levelHooks != 1)
            {
                CorePlugin.Log.LogError(
                    $"ForgeOfPotential could not patch DoCrafting (chance hooks {chanceHooks}/2, " +
                    $"message {messageHooks}/1, level {levelHooks}/1). The game may have changed; " +
                    "the Forge of Potential will behave normally.");
                // The received instructions come back instead of the edited copy, so the effect
                // hooks are dropped too and Applied stays false.
                return instructions;
            }

            Applied = true;
            return code;
        }
    }

    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.brasavo.core", BepInDependency.DependencyFlags.HardDependency)]
    public class ForgeOfPotentialPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.brasavo.forgeofpotential";
        public const string PluginName = "BrasaVo Forge of Potential";
        public const string PluginVersion = ModVersion.Value;
        private const int RequiredCoreApi = 2;

        private Harmony _harmony;

        /// <summary>
        /// If the core API check fails, nothing is bound or patched, and the settings in ForgeHooks
        /// stay null.
        /// </summary>
        private void Awake()
        {
            if (!CorePlugin.RequireApi(PluginName, RequiredCoreApi)) return;

            Texts.Load(typeof(ForgeOfPotentialPlugin).Assembly, "Texts.txt");

            // The hooks read Mode without a null check, so it is bound before PatchAll.
            ForgeHooks.Mode = Settings.Register(PluginName, Config.Bind("ForgeOfPotential", "Mode", ForgeMode.NeverBreak,
                "Vanilla: unchanged, so a failed refinement destroys the item. NeverBreak: the " +
                "idol is used up, but a failure costs nothing else. Gamble: as NeverBreak, except a " +
                "failure also takes the item down one level. Neither modified mode ever destroys the item."));
            ForgeHooks.FailChance = Settings.Register(PluginName, Config.Bind("ForgeOfPotential", "FailChance", 0.35f,
                "Chance a refinement does not take, in NeverBreak and Gamble. 0.35 matches the odds " +
                "the game itself uses, so a success is still the usual one level of upgrade 65% of " +
                "the time."));
            ForgeHooks.FailureEffect = Settings.Register(PluginName, Config.Bind("ForgeOfPotential", "FailureEffect", false,
                "Play the station's own failure effect when a refinement does not take. It is only " +
                "for show and harms nothing, but it looks like a disaster, so it is off by default in " +
                "modes where the gear survives."));
            ForgeHooks.LogOutcomes = Settings.Register(PluginName, Config.Bind("ForgeOfPotential", "LogOutcomes", false,
                "Log every upgrade outcome, for checking the odds behave as expected."), Scope.Local);
            _harmony = new Harmony(PluginGuid);
            // PatchAll runs the transpiler right away, so Applied is final by the time the log
            // line below reads it.
            _harmony.PatchAll(typeof(ForgeOfPotentialPlugin).Assembly);

            Logger.LogInfo($"{PluginName} {PluginVersion} loaded; mode {ForgeHooks.Mode.Value}, " +
                $"patch {(DoCraftingPatch.Applied ? "applied" : "NOT applied")}");
        }

        private void OnDestroy()
        {
            // The null check covers an Awake that returned early. UnpatchSelf removes only the
            // patches made under this plugin's ID.
            _harmony?.UnpatchSelf();
        }
    }
}
