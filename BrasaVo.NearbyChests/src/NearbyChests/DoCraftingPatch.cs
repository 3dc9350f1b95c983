/*
 * Lets a craft use materials stored in nearby containers by moving them into the player's
 * inventory just before the game's crafting runs. The prefix asks Decide whether to leave the
 * craft to the game, cancel it with the missing-requirement message, or plan a shortfall per
 * material; Fetch then moves those amounts, nearest container first, recording each move in Taken.
 * The finalizer runs after the game's crafting: fetched material still held means the craft did
 * not use it, and it goes back to its container; otherwise the containers are highlighted. Reset
 * clears the shared state before and after each craft.
 */
using System.Collections.Generic;
using HarmonyLib;
using BrasaVo.Core;
using UnityEngine;

namespace BrasaVo.NearbyChests
{
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    public static class DoCraftingPatch
    {
        /// <summary>
        /// Nothing lets the game craft unaided, Fetch moves materials first, and Short cancels the
        /// craft.
        /// </summary>
        private enum Outcome
        {
            Nothing,
            Fetch,
            Short
        }

        /// <summary>
        /// One planned material: Amount is the shortfall to fetch, Carried the player's count of
        /// the item at any quality just before fetching, and Fetched how much was actually moved.
        /// </summary>
        private struct Withdrawal
        {
            public string Name;
            public int Quality;
            public int Amount;
            public int Carried;
            public int Fetched;
        }

        /// <summary>
        /// One move out of one container; Withdrawal is an index into Plan.
        /// </summary>
        private struct Taking
        {
            public Container Container;
            public int Withdrawal;
            public int Amount;
        }

        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe =
            AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");

        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> CraftUpgradeItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");

        private static readonly AccessTools.FieldRef<InventoryGui, bool> MultiCrafting =
            AccessTools.FieldRefAccess<InventoryGui, bool>("m_multiCrafting");

        private static readonly List<Withdrawal> Plan = new List<Withdrawal>();
        private static readonly List<Taking> Taken = new List<Taking>();
        /// <summary>
        /// Snapshot of the usable containers, since NearbyContainers.Current returns a shared list
        /// that may be refilled.
        /// </summary>
        private static readonly List<Container> From = new List<Container>();
        /// <summary>
        /// Scratch list reused by TakeFrom and PutBack for the stacks of one item name.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Stacks = new List<ItemDrop.ItemData>();

        private static CraftingStation _station;

        private static bool Prefix(InventoryGui __instance, Player player)
        {
            // Clears anything left from an earlier craft before this one is judged.
            Reset();

            Recipe recipe = CraftRecipe(__instance);
            CraftingStation station = NearbyContainers.Station();
            // Building and other uses carry no recipe; leave them, and the cheat checks, to the game.
            if (recipe == null || station == null || player == null || player != Player.m_localPlayer
                || player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))
            {
                return true;
            }

            ItemDrop.ItemData upgrade = CraftUpgradeItem(__instance);
            // An upgrade asks for the amounts of the item's next quality; upgrading a quality 2
            // item uses the level 3 amounts, while a new item uses level 1.
            int qualityLevel = upgrade == null ? 1 : upgrade.m_quality + 1;
            // Every requirement is scaled by the multi-craft amount when multi-crafting is on.
            int multiplier = MultiCrafting(__instance) ? __instance.m_multiCraftAmount : 1;

            switch (Decide(player, recipe, station, qualityLevel, multiplier))
            {
                case Outcome.Nothing:
                    Reset();
                    return true;

                case Outcome.Short:
                    Reset();
                    player.Message(MessageHud.MessageType.Center,
                        "$msg_missingrequirement", 0, null, false);
                    // Returning false skips the game's DoCrafting, so nothing is crafted.
                    return false;

                default:
                    _station = station;
                    // Fetch returns true to let the game craft with the fetched materials, or
                    // false after putting them back.
                    return Fetch(player);
            }
        }

        private static void Finalizer(Player player)
        {
            // Nothing is outstanding when the craft was left to the game or a failed Fetch already
            // rolled back and reset.
            if (Taken.Count == 0 || player == null)
            {
                return;
            }

            // A craft that used the fetched materials leaves none above the pre-fetch count, so
            // RollBack moves nothing; one that did not happen leaves them held, and they are
            // returned.
            int moved = RollBack(player);
            if (moved > 0)
            {
                CorePlugin.Log.LogInfo("NearbyChests: the craft did not go through, so " + moved
                    + " fetched material(s) went back into the containers they came from");
            }
            else
            {
                HighlightConnections();
            }
            Reset();
        }

        private static void Reset()
        {
            Plan.Clear();
            Taken.Clear();
            From.Clear();
            _station = null;
        }

        private static Outcome Decide(Player player, Recipe recipe, CraftingStation station,
            int qualityLevel, int multiplier)
        {
            Inventory carried = player.GetInventory();
            // With one-ingredient recipes, any single requirement that can be met is enough: one
            // already carried settles it, else the first the chests can cover is fetched.
            bool single = recipe.m_requireOnlyOneIngredient;
            bool any = false;

            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                // Skips requirements without an item and those whose upgrader flag differs from
                // the station's, as this station does not ask for them.
                if (requirement.m_resItem == null || station.m_upgrader != requirement.m_upgraderResource)
                {
                    continue;
                }
                // For example, 5 per craft with a multi-craft amount of 3 wants 15.
                int wanted = requirement.GetAmount(qualityLevel) * multiplier;
                if (wanted <= 0)
                {
                    continue;
                }
                any = true;

                ItemDrop.ItemData item = requirement.m_resItem.m_itemData;
                string name = item.m_shared.m_name;

                bool enough = false;
                int bestQuality = -1;
                int bestTotal = -1;
                int bestCarried = 0;
                // One-ingredient recipes also try quality 0, the others start at 1; each quality
                // is scored by carried plus nearby count, and the highest total wins.
                for (int quality = single ? 0 : 1; quality <= item.m_shared.m_maxQuality; quality++)
                {
                    int inHands = carried.CountItems(name, quality, true);
                    // Enough carried at a single quality means nothing has to be fetched for this
                    // requirement.
                    if (inHands >= wanted)
                    {
                        enough = true;
                        break;
                    }
                    int total = inHands + NearbyContainers.CountIn(name, quality, true);
                    if (total > bestTotal)
                    {
                        bestTotal = total;
                        bestQuality = quality;
                        bestCarried = inHands;
                    }
                    // A one-ingredient recipe stops at the first quality the chests can cover.
                    if (single && total >= wanted)
                    {
                        break;
                    }
                }

                if (enough)
                {
                    if (single)
                    {
                        return Outcome.Nothing;
                    }
                    continue;
                }
                if (bestTotal < wanted)
                {
                    if (!single)
                    {
                        return Outcome.Short;
                    }
                    continue;
                }

                // Fetches only the shortfall; carrying 3 of 10 plans a withdrawal of 7. A
                // one-ingredient recipe plans only the first, in case a later one is carried.
                if (!single || Plan.Count == 0)
                {
                    Plan.Add(new Withdrawal { Name = name, Quality = bestQuality, Amount = wanted - bestCarried });
                }
            }

            // One-ingredient recipes reach this point with no requirement carried: the planned
            // one is fetched, and without one none could be met.
            if (single && any && Plan.Count == 0)
            {
                return Outcome.Short;
            }
            return Plan.Count > 0 ? Outcome.Fetch : Outcome.Nothing;
        }

        private static bool Fetch(Player player)
        {
            Inventory carried = player.GetInventory();
            From.AddRange(NearbyContainers.Current());

            for (int i = 0; i < Plan.Count; i++)
            {
                Withdrawal withdrawal = Plan[i];
                // Baseline taken before anything moves; RollBack returns only what is held above
                // it.
                withdrawal.Carried = carried.CountItems(withdrawal.Name, -1, true);
                Plan[i] = withdrawal;
            }

            bool filled = true;
            for (int i = 0; i < Plan.Count; i++)
            {
                Withdrawal withdrawal = Plan[i];
                int missing = withdrawal.Amount;
                for (int c = 0; c < From.Count && missing > 0; c++)
                {
                    // Containers are drained in order, nearest first, until the shortfall is met.
                    missing -= TakeFrom(From[c], carried, i, withdrawal.Name, withdrawal.Quality, missing);
                }
                withdrawal.Fetched = withdrawal.Amount - missing;
                Plan[i] = withdrawal;
                // A shortfall means some amount could not be moved, for example because the
                // player's inventory had no room.
                if (missing > 0)
                {
                    filled = false;
                }
            }

            if (filled)
            {
                return true;
            }

            // Everything fetched so far goes back and the state is cleared, so the finalizer finds
            // nothing to do.
            RollBack(player);
            Reset();
            player.Message(MessageHud.MessageType.Center, Texts.Get("brasavo_chests_noroom"), 0, null, false);
            CorePlugin.Log.LogInfo(
                "NearbyChests: the materials would not fit in the player's inventory, so they went back"
                + " into the containers and the craft was cancelled");
            return false;
        }

        private static int TakeFrom(Container container, Inventory inventory, int withdrawal,
            string name, int quality, int wanted)
        {
            Inventory from = container.GetInventory();
            Stacks.Clear();
            from.GetAllItems(name, Stacks);

            int moved = 0;
            for (int i = 0; i < Stacks.Count && moved < wanted; i++)
            {
                if (quality >= 0 && Stacks[i].m_quality != quality)
                {
                    continue;
                }
                // Changing the container's inventory needs ownership; a container that cannot be
                // claimed is left, and the caller moves on to the next one.
                if (!NearbyContainers.Claim(container))
                {
                    break;
                }
                moved += Move(from, inventory, Stacks[i], wanted - moved);
            }

            if (moved > 0)
            {
                // Recorded only when something moved, so RollBack knows which container each
                // amount came from.
                Taken.Add(new Taking { Container = container, Withdrawal = withdrawal, Amount = moved });
            }
            return moved;
        }

        /// <summary>
        /// Puts back only what this mod took and the player still has: a material the player lost or
        /// spent meanwhile never appears, and one gained meanwhile stays where it was gained.
        ///
        /// What came from a container is normally what goes into it; whatever no longer fits there
        /// stays in the player's inventory.
        /// </summary>
        private static int RollBack(Player player)
        {
            Inventory carried = player.GetInventory();
            int moved = 0;
            for (int w = 0; w < Plan.Count; w++)
            {
                Withdrawal withdrawal = Plan[w];
                // Returns the increase over the pre-fetch count, capped at what was fetched:
                // carrying 3 and fetching 7, a failed craft leaves 10 held and 7 go back; a craft
                // that used 10 leaves none, so left is negative and nothing moves.
                int left = Mathf.Min(withdrawal.Fetched, carried.CountItems(withdrawal.Name, -1, true) - withdrawal.Carried);
                // Walks the containers that served this withdrawal in the order they were drained.
                for (int t = 0; t < Taken.Count && left > 0; t++)
                {
                    if (Taken[t].Withdrawal != w)
                    {
                        continue;
                    }
                    int back = PutBack(carried, Taken[t].Container, withdrawal.Name, withdrawal.Quality,
                        Mathf.Min(left, Taken[t].Amount));
                    left -= back;
                    moved += back;
                }
            }
            return moved;
        }

        private static int PutBack(Inventory inventory, Container container, string name, int quality, int amount)
        {
            // A container destroyed meanwhile, or one that cannot be claimed, takes nothing back,
            // and that amount stays with the player.
            if (container == null || !NearbyContainers.Claim(container))
            {
                return 0;
            }
            Inventory to = container.GetInventory();

            Stacks.Clear();
            inventory.GetAllItems(name, Stacks);

            int moved = 0;
            for (int i = 0; i < Stacks.Count && moved < amount; i++)
            {
                if (quality >= 0 && Stacks[i].m_quality != quality)
                {
                    continue;
                }
                moved += Move(inventory, to, Stacks[i], amount - moved);
            }
            return moved;
        }

        private static void HighlightConnections()
        {
            for (int i = 0; i < Taken.Count; i++)
            {
                ConnectionEffect.Highlight(_station, Taken[i].Container);
            }
        }

        /// <summary>Moves up to <paramref name="wanted"/> of a stack; returns how many were moved.</summary>
        private static int Move(Inventory from, Inventory to, ItemDrop.ItemData stack, int wanted)
        {
            // Asking for 7 from a stack of 5 moves at most 5.
            int amount = Mathf.Min(wanted, stack.m_stack);
            if (amount <= 0)
            {
                return 0;
            }

            // A clone is offered to the target, so the source stack shrinks only by what was
            // actually placed.
            ItemDrop.ItemData moving = stack.Clone();
            moving.m_stack = amount;

            // A full add counts the whole amount; a partial one counts whatever AddItem took from
            // the clone's stack.
            int movedAmount = to.AddItem(moving) ? amount : amount - moving.m_stack;
            if (movedAmount > 0)
            {
                from.RemoveItem(stack, movedAmount);
            }
            return movedAmount;
        }
    }
}
