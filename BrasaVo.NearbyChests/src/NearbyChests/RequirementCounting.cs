/*
 * Makes the game's requirement checks count items in nearby containers by rewriting two methods
 * with Harmony transpilers and flagging a third. Each transpiler swaps the single
 * Inventory.CountItems call in its method for a static counter: HaveRequirementItems uses
 * CountForCrafting, while SetupRequirement uses CountForRequirementRow. That counter adds the
 * containers only while SetupRequirementList runs, as tracked by the Drawing flag. Since the craft
 * check then passes with materials still in containers, the DoCrafting prefix fetches them before
 * the game's crafting takes them.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using BrasaVo.Core;
using UnityEngine;

namespace BrasaVo.NearbyChests
{
    public static class RequirementCounting
    {
        private static readonly MethodInfo CountItems = AccessTools.Method(
            typeof(Inventory), "CountItems", new System.Type[] { typeof(string), typeof(int), typeof(bool) });

        public static int CountForCrafting(Inventory inventory, string sharedName, int quality, bool matchWorldLevel)
        {
            int total = inventory.CountItems(sharedName, quality, matchWorldLevel);

            Player player = Player.m_localPlayer;
            // Only the local player's inventory gets the container counts added; any other
            // inventory is counted alone.
            if (player == null || inventory != player.GetInventory())
            {
                return total;
            }
            return total + NearbyContainers.CountIn(sharedName, quality, matchWorldLevel);
        }

        public static int CountForRequirementRow(Inventory inventory, string sharedName, int quality,
            bool matchWorldLevel)
        {
            // Only the rows SetupRequirementList draws count the nearby containers too; any other row
            // reads the inventory alone.
            if (!SetupRequirementListPatch.Drawing)
            {
                return inventory.CountItems(sharedName, quality, matchWorldLevel);
            }
            return CountForCrafting(inventory, sharedName, quality, matchWorldLevel);
        }

        public static IEnumerable<CodeInstruction> Redirect(IEnumerable<CodeInstruction> instructions,
            MethodInfo replacement, string where)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int patched = 0;
            for (int i = 0; i < code.Count; i++)
            {
                if (!code[i].Calls(CountItems))
                {
                    continue;
                }
                // The static replacement takes the Inventory as its first parameter, so it
                // consumes the same stack as the instance call; labels and exception blocks carry
                // over so jumps still land on it.
                code[i] = new CodeInstruction(OpCodes.Call, replacement)
                {
                    labels = code[i].labels,
                    blocks = code[i].blocks
                };
                patched++;
            }

            // Exactly one call must be found; any other count leaves the method unpatched.
            if (patched == 1)
            {
                return code;
            }

            CorePlugin.Log.LogError("NearbyChests could not patch " + where + " (found " + patched
                + " item counts, expected 1). Crafting will only see your own inventory.");
            // The original instructions are returned unchanged, so that method counts only the
            // inventory it was given.
            return instructions;
        }
    }

    [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
    public static class HaveRequirementItemsPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return RequirementCounting.Redirect(instructions,
                AccessTools.Method(typeof(RequirementCounting), nameof(RequirementCounting.CountForCrafting)),
                "Player.HaveRequirementItems");
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
    public static class SetupRequirementPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return RequirementCounting.Redirect(instructions,
                AccessTools.Method(typeof(RequirementCounting), nameof(RequirementCounting.CountForRequirementRow)),
                "InventoryGui.SetupRequirement");
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "SetupRequirementList")]
    public static class SetupRequirementListPatch
    {
        public static bool Drawing { get; private set; }

        private static void Prefix()
        {
            Drawing = true;
        }

        private static void Finalizer()
        {
            // A Harmony finalizer runs even when the method throws, so the flag is cleared either
            // way.
            Drawing = false;
        }
    }
}
