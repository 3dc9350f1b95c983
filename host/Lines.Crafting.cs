/*
 * Registers the crafting content and gives commands to place pieces, use stations and chests,
 * craft, upgrade and inspect inventories. The items, stations, recipes, chests, ward and workbench
 * extension go in through Item, Station, Recipe and the shared Piece and Thing helpers. It also
 * holds the helpers both files use: Number, At, Point, Nearest and Contents. The crafting commands
 * expect an order: use sets the player's crafting station and shows the InventoryGui before
 * recipe, craft or upgrade select a recipe and press craft, and close undoes both. _open holds the
 * one chest marked in use between use and close.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace BrasaVo.Host
{
    // What a player does at crafting stations and chests (Nearby Chests, Forge of Potential).
    internal static partial class Lines
    {
        [Content]
        private static void CraftingContent(ObjectDB db, ZNetScene scene)
        {
            // The InventoryGui is attached to the ObjectDB's object only when absent, so the
            // crafting commands have a window to drive.
            if (db.GetComponent<InventoryGui>() == null) db.gameObject.AddComponent<InventoryGui>();
            GameObject wood = Item(db, scene, "Wood", "$item_wood", 50, 1);
            GameObject stone = Item(db, scene, "Stone", "$item_stone", 50, 1);
            GameObject idol = Item(db, scene, "Idol", "$item_idol", 10, 1);
            GameObject club = Item(db, scene, "Club", "$item_club", 1, 3);
            GameObject sword = Item(db, scene, "SwordIron", "$item_sword_iron", 1, 4);
            // The iron sword gets a 0.65 upgrade chance and a break chance of 1; the seed command
            // fixes the random numbers these rolls draw on.
            sword.GetComponent<ItemDrop>().m_itemData.m_shared.m_upgradeChance = 0.65f;
            sword.GetComponent<ItemDrop>().m_itemData.m_shared.m_breakChance = 1f;

            CraftingStation workbench = Station(scene, "piece_workbench", "$piece_workbench", CraftingStation.Upgrader.None);
            CraftingStation forge = Station(scene, "forge", "$piece_forge", CraftingStation.Upgrader.Upgrade);
            Recipe(db, "Recipe_Club", club, workbench, Need(wood, 10, 5), Need(stone, 2, 0));
            Piece.Requirement byIdol = Need(idol, 1, 1);
            // Only this requirement is marked with the Upgrade upgrader resource, matching the
            // forge, which is the only station built with Upgrader.Upgrade.
            byIdol.m_upgraderResource = CraftingStation.Upgrader.Upgrade;
            Recipe(db, "Recipe_SwordIron", sword, forge, byIdol);
            // The idol recipe is flagged to need only one of its ingredients, wood or stone.
            Recipe(db, "Recipe_Idol", idol, workbench, Need(wood, 5, 0), Need(stone, 5, 0)).m_requireOnlyOneIngredient = true;

            Piece(scene, "piece_chest_wood", typeof(Container));
            Piece(scene, "piece_chest_private", typeof(Container)).GetComponent<Container>().m_private = true;
            Piece(scene, "guard_stone", typeof(PrivateArea));
            // The beam prefab is made but not added to the scene's prefab list; beams finds its
            // copies by the name "vfx_station_connection(Clone)".
            GameObject beam = ZNetScene.NewPrefab("vfx_station_connection");
            Piece(scene, "piece_workbench_ext", typeof(StationExtension)).GetComponent<StationExtension>().m_connectionPrefab = beam;
        }

        /// <summary>
        /// Piece is placed ahead of the other components, and the display name becomes "$" plus the
        /// prefab name, as in "$wood_wall", on every call.
        /// </summary>
        private static GameObject Piece(ZNetScene scene, string name, params System.Type[] components)
        {
            GameObject prefab = Thing(scene, name, new[] { typeof(Piece) }.Concat(components).ToArray());
            prefab.GetComponent<Piece>().m_name = "$" + name;
            return prefab;
        }

        private static CraftingStation Station(ZNetScene scene, string name, string title, CraftingStation.Upgrader upgrader)
        {
            CraftingStation station = Piece(scene, name, typeof(CraftingStation)).GetComponent<CraftingStation>();
            station.m_name = title;
            station.m_upgrader = upgrader;
            return station;
        }

        /// <summary>
        /// The prefab is added to the item list only once. Its drop prefab points at itself, so
        /// Name reports the prefab name instead of the display title.
        /// </summary>
        private static GameObject Item(ObjectDB db, ZNetScene scene, string name, string title, int stack, int maxQuality)
        {
            GameObject prefab = Thing(scene, name);
            if (!db.m_items.Contains(prefab)) db.m_items.Add(prefab);
            ItemDrop drop = prefab.GetComponent<ItemDrop>() ?? prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = prefab;
            drop.m_itemData.m_shared.m_name = title;
            drop.m_itemData.m_shared.m_maxStackSize = stack;
            drop.m_itemData.m_shared.m_maxQuality = maxQuality;
            return prefab;
        }

        /// <summary>
        /// The total needed is amount plus perLevel for each quality level; the club needs 10 wood
        /// and 5 more per level.
        /// </summary>
        private static Piece.Requirement Need(GameObject item, int amount, int perLevel)
            => new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = perLevel };

        private static Recipe Recipe(ObjectDB db, string name, GameObject item, CraftingStation station, params Piece.Requirement[] needs)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = name;
            recipe.m_item = item.GetComponent<ItemDrop>();
            recipe.m_craftingStation = station;
            recipe.m_resources = needs;
            db.m_recipes.Add(recipe);
            return recipe;
        }

        /// <summary>
        /// Parses with the invariant culture, so "1.5" reads the same whatever the machine's
        /// locale.
        /// </summary>
        private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

        /// <summary>
        /// Quality 1 adds nothing; an iron sword at quality 2 reads "SwordIron q2".
        /// </summary>
        private static string Name(ItemDrop.ItemData item)
            => (item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name) + (item.m_quality != 1 ? " q" + item.m_quality : "");

        /// <summary>
        /// An empty inventory gives "empty"; otherwise each stack is listed, as in "Wood x10, Stone
        /// x3".
        /// </summary>
        private static string Contents(Inventory inventory)
            => inventory.GetAllItems().Count == 0 ? "empty" : string.Join(", ", inventory.GetAllItems().Select(i => Name(i) + " x" + i.m_stack));

        /// <summary>
        /// Removes Unity's "(Clone)" suffix so an instance can be matched by its prefab's name.
        /// </summary>
        private static string Prefab(Component c) => c.gameObject.name.Replace("(Clone)", "").Trim();

        /// <summary>
        /// Prints only x and z with at most two decimals, so (10.5, 0, -3) becomes "(10.5, -3)".
        /// </summary>
        private static string At(Vector3 p) => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##})", p.x, p.z);

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects, so only those active in the scene
        /// hierarchy count; the nearest is chosen by full 3D distance.
        /// </summary>
        private static T Nearest<T>(string prefab, Vector3 from) where T : Component
            => Resources.FindObjectsOfTypeAll<T>().Where(c => c.gameObject.activeInHierarchy && Prefab(c) == prefab)
                .OrderBy(c => Vector3.Distance(c.transform.position, from)).FirstOrDefault();

        /// <summary>
        /// Both X and Z must be present; otherwise the local player's position is used, with its
        /// own height. "spawn Raft 3 4" with at = 2 gives (3, 0, 4).
        /// </summary>
        private static Vector3 Point(string[] words, int at)
            => words.Length > at + 1 ? new Vector3(Number(words[at]), 0f, Number(words[at + 1])) : Player.m_localPlayer.transform.position;

        private static Container _open;

        /// <summary>
        /// Item pairs run from index 4 up to "by" or the end. In "place piece_chest_wood 1 2 Wood 5
        /// by 42", end is 6, so Wood x5 is added and the creator is 42. Unlike Point, X and Z are
        /// required here and y is always 0.
        /// </summary>
        [Line("place", "place PREFAB X Z [ITEM COUNT]... [by PLAYERID]: builds a piece (a chest with those items, a station, guard_stone ...)")]
        private static void Place(string[] words)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(words[1]);
            if (prefab == null) { Host.Say("no prefab " + words[1]); return; }
            int by = System.Array.IndexOf(words, "by");
            long creator = by > 0 ? long.Parse(words[by + 1]) : Player.m_localPlayer.GetPlayerID();
            int end = by > 0 ? by : words.Length;
            GameObject built = Object.Instantiate(prefab, new Vector3(Number(words[2]), 0f, Number(words[3])), Quaternion.identity);
            built.GetComponent<Piece>().SetCreator(creator);
            Container container = built.GetComponent<Container>();
            for (int i = 4; container != null && i + 1 < end; i += 2)
                container.GetInventory().AddItem(words[i], int.Parse(words[i + 1]), 1, 0, 0L, "", new Vector2i(-1, -1), false, true, false);
            Host.Say("placed " + words[1] + " at " + At(built.transform.position) + " by " + creator
                + (container != null ? ": " + Contents(container.GetInventory()) : ""));
        }

        [Line("use", "use PREFAB [X Z]: goes to the nearest PREFAB (to X Z) and uses it: a station opens its crafting window, a chest opens")]
        private static void Use(string[] words)
        {
            Player player = Player.m_localPlayer;
            Piece piece = Nearest<Piece>(words[1], Point(words, 2));
            if (piece == null) { Host.Say("no " + words[1] + " here"); return; }
            // Moves the player 1.5 units along -z from the piece. A station takes precedence over
            // a container, so a piece with both opens its crafting window.
            player.transform.position = piece.transform.position + new Vector3(0f, 0f, -1.5f);
            CraftingStation station = piece.GetComponent<CraftingStation>();
            Container container = piece.GetComponent<Container>();
            if (station != null)
            {
                player.SetCraftingStation(station);
                InventoryGui.instance.Show();
                Host.Say("at " + words[1] + " " + At(piece.transform.position) + ", crafting window open");
            }
            else if (container != null)
            {
                container.SetInUse(true);
                _open = container;
                Host.Say("opened " + words[1] + " " + At(piece.transform.position) + ": " + Contents(container.GetInventory()));
            }
            else Host.Say(words[1] + " cannot be used");
        }

        [Line("close", "close: closes the crafting window or the open chest, and steps away")]
        private static void Close(string[] words)
        {
            // The station is cleared and the window hidden even when nothing was open, so close
            // always leaves the player free of stations.
            if (_open != null) { _open.SetInUse(false); _open = null; }
            Player.m_localPlayer.SetCraftingStation(null);
            InventoryGui.instance.Hide();
            Host.Say("closed");
        }

        // The crafting window lists only the recipes in use.
        private static Recipe Find(string item)
            => ObjectDB.instance.m_recipes.Find(r => r.m_enabled && r.m_item != null && r.m_item.gameObject.name == item);

        [Line("recipe", "recipe ITEM [N]: picks ITEM's recipe in the crafting window and shows its requirement list")]
        private static void ShowRecipe(string[] words)
        {
            Recipe recipe = Find(words[1]);
            if (recipe == null) { Host.Say("no recipe for " + words[1]); return; }
            int amount = words.Length > 2 ? int.Parse(words[2]) : 1;
            // A null item selects a new craft rather than an upgrade; the requirement rows are
            // then localized, and the craft check is made at quality 1 for the same amount.
            InventoryGui.instance.SelectRecipe(recipe, null, amount);
            Host.Say("requirements: " + string.Join(", ", InventoryGui.instance.m_requirementRows.Select(r => Localization.instance.Localize(r))));
            Host.Say("can craft: " + (Player.m_localPlayer.HaveRequirementItems(recipe, 1, amount) ? "yes" : "no"));
        }

        [Line("craft", "craft ITEM [N]: crafts ITEM (N times) at the station the player stands at")]
        private static void Craft(string[] words)
        {
            Recipe recipe = Find(words[1]);
            if (recipe == null) { Host.Say("no recipe for " + words[1]); return; }
            // Relies on the crafting station that use set; without it, craft runs with no station.
            InventoryGui.instance.SelectRecipe(recipe, null, words.Length > 2 ? int.Parse(words[2]) : 1);
            InventoryGui.instance.OnCraftPressed();
            Host.Say("inventory: " + Contents(Player.m_localPlayer.GetInventory()));
        }

        [Line("upgrade", "upgrade ITEM: upgrades the player's ITEM (the lowest quality) at the station the player stands at")]
        private static void Upgrade(string[] words)
        {
            Player player = Player.m_localPlayer;
            Recipe recipe = Find(words[1]);
            // Of several copies, the lowest quality one is upgraded.
            ItemDrop.ItemData item = player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == words[1])
                .OrderBy(i => i.m_quality).FirstOrDefault();
            if (recipe == null || item == null) { Host.Say("no " + words[1] + " to upgrade"); return; }
            CraftingStation station = player.GetCurrentCraftingStation();
            // The failure effect's play count is recorded first, so a rise after crafting shows
            // the upgrade failed.
            int played = station != null ? station.m_craftItemDoneFailEffects.m_played : 0;
            int from = item.m_quality;
            InventoryGui.instance.SelectRecipe(recipe, item, 1);
            InventoryGui.instance.OnCraftPressed();
            // The item is found again by prefab and grid position, and reported as "gone" when
            // nothing is there.
            ItemDrop.ItemData now = player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab == item.m_dropPrefab && i.m_gridPos.x == item.m_gridPos.x && i.m_gridPos.y == item.m_gridPos.y);
            Host.Say(words[1] + " quality " + from + " -> " + (now != null ? now.m_quality.ToString() : "gone")
                + (station != null && station.m_craftItemDoneFailEffects.m_played > played ? ", failure effect played" : ""));
        }

        [Line("give", "give ITEM [COUNT] [QUALITY]: puts items into the player's inventory")]
        private static void Give(string[] words)
        {
            Inventory inventory = Player.m_localPlayer.GetInventory();
            // COUNT and QUALITY default to 1; a null result is reported as "not all fit".
            ItemDrop.ItemData added = inventory.AddItem(words[1], words.Length > 2 ? int.Parse(words[2]) : 1, words.Length > 3 ? int.Parse(words[3]) : 1,
                0, 0L, "", new Vector2i(-1, -1), false, true, false);
            Host.Say((added == null ? "not all fit; " : "") + "inventory: " + Contents(inventory));
        }

        [Line("inventory", "inventory [PREFAB X Z]: shows the player's inventory, or the nearest such chest's")]
        private static void ShowInventory(string[] words)
        {
            // With only the command word, the player's inventory is shown; otherwise the nearest
            // container of that prefab to X Z, or to the player.
            if (words.Length < 2) { Host.Say("inventory: " + Contents(Player.m_localPlayer.GetInventory())); return; }
            Container container = Nearest<Container>(words[1], Point(words, 2));
            Host.Say(container == null ? "no " + words[1] + " here" : words[1] + " " + At(container.transform.position) + ": " + Contents(container.GetInventory()));
        }

        [Line("beams", "beams: lists the station connection beams drawn now")]
        private static void Beams(string[] words)
        {
            List<GameObject> beams = Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.activeInHierarchy && g.name == "vfx_station_connection(Clone)").ToList();
            // A beam's reported length is its local z scale.
            Host.Say(beams.Count + " beam(s)" + string.Concat(beams.Select(b => "; from " + At(b.transform.position) + " length "
                + b.transform.localScale.z.ToString("0.##", CultureInfo.InvariantCulture))));
        }

        [Line("seed", "seed N: seeds the game's random numbers (the upgrade rolls)")]
        private static void Seed(string[] words)
        {
            // Seeds UnityEngine.Random, so the same seed repeats the same upgrade rolls.
            Random.InitState(int.Parse(words[1]));
            Host.Say("seeded " + words[1]);
        }
    }
}
