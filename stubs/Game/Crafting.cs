// Stand-in for the game's crafting: items and inventories, crafting stations and recipes, the crafting window
// (InventoryGui), containers, pieces and guard stones (the parts Nearby Chests and Forge of Potential act on it).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GlobalKeys { NoCraftCost }

public partial class ZoneSystem
{
    public readonly HashSet<GlobalKeys> m_globalKeysEnums = new HashSet<GlobalKeys>();
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeysEnums.Contains(key);
}

public static partial class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
}

public partial class Game
{
    private readonly PlayerProfile m_playerProfile = new PlayerProfile();
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public partial class PlayerProfile
{
    /// <summary>
    /// Taken from the local player, so it is 0 whenever there is none; the game's profile keeps its
    /// own player ID whether or not a player is spawned.
    /// </summary>
    public long GetPlayerID() => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
}

public partial class ItemDrop
{
    public ItemData m_itemData = new ItemData();

    public partial class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public partial class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_upgradeChance = 1f;
            public float m_breakChance;
        }
    }
}

public partial class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;
    public string m_name;

    public Inventory(string name, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void GetAllItems(string name, List<ItemDrop.ItemData> items)
    {
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_shared.m_name == name) items.Add(item);
    }

    // Quality -1 counts every quality. There are no world levels here, so matchWorldLevel changes nothing.
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack)
    {
        int room = (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData s in m_inventory)
            if (s.m_shared.m_name == item.m_shared.m_name && s.m_quality == item.m_quality) room += s.m_shared.m_maxStackSize - s.m_stack;
        return room >= stack;
    }

    // Tops up stacks of the same item and quality, then takes free slots; what does not fit stays in item.m_stack.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData s in m_inventory)
        {
            if (item.m_stack <= 0) return true;
            if (s.m_shared.m_name != item.m_shared.m_name || s.m_quality != item.m_quality) continue;
            int n = Mathf.Min(item.m_stack, max - s.m_stack);
            if (n > 0) { s.m_stack += n; item.m_stack -= n; }
        }
        while (item.m_stack > 0 && m_inventory.Count < m_width * m_height)
        {
            ItemDrop.ItemData placed = item.m_stack <= max ? item : item.Clone();
            placed.m_stack = Mathf.Min(item.m_stack, max);
            placed.m_gridPos = FreeSlot(item.m_gridPos);
            m_inventory.Add(placed);
            if (placed == item) return true;
            item.m_stack -= placed.m_stack;
        }
        return item.m_stack <= 0;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool pickedUp, bool autoStack, bool craftedHere)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_gridPos = position;
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public void RemoveItem(string name, int amount)
    {
        for (int i = 0; i < m_inventory.Count && amount > 0; i++)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name) continue;
            int n = Mathf.Min(amount, item.m_stack);
            amount -= n;
            if (RemoveItem(item, n) && item.m_stack <= 0) i--;
        }
    }

    private Vector2i FreeSlot(Vector2i wanted)
    {
        if (wanted.x >= 0 && wanted.x < m_width && wanted.y >= 0 && wanted.y < m_height && !Taken(wanted)) return wanted;
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!Taken(new Vector2i(x, y))) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private bool Taken(Vector2i slot)
    {
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_gridPos.x == slot.x && item.m_gridPos.y == slot.y) return true;
        return false;
    }
}

public partial class Humanoid
{
    protected readonly Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public Inventory GetInventory() => m_inventory;
}

public partial class Player
{
    private CraftingStation m_currentStation;
    private bool m_noPlacementCost;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;
    public bool NoCostCheat() => m_noPlacementCost;

    // The requirements this station asks for: those of its upgrader kind.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, int qualityLevel, int amount)
    {
        CraftingStation.Upgrader upgrader = m_currentStation != null ? m_currentStation.m_upgrader : CraftingStation.Upgrader.None;
        bool asked = false;
        foreach (Piece.Requirement resource in piece.m_resources)
        {
            if (resource.m_resItem == null || resource.m_upgraderResource != upgrader) continue;
            int need = resource.GetAmount(qualityLevel) * amount;
            if (need <= 0) continue;
            asked = true;
            bool enough = m_inventory.CountItems(resource.m_resItem.m_itemData.m_shared.m_name, -1, true) >= need;
            if (piece.m_requireOnlyOneIngredient && enough) return true;
            if (!piece.m_requireOnlyOneIngredient && !enough) return false;
        }
        return !(piece.m_requireOnlyOneIngredient && asked);
    }

    public void ConsumeResources(Recipe piece, int qualityLevel, int amount)
    {
        CraftingStation.Upgrader upgrader = m_currentStation != null ? m_currentStation.m_upgrader : CraftingStation.Upgrader.None;
        foreach (Piece.Requirement resource in piece.m_resources)
        {
            if (resource.m_resItem == null || resource.m_upgraderResource != upgrader) continue;
            int need = resource.GetAmount(qualityLevel) * amount;
            string name = resource.m_resItem.m_itemData.m_shared.m_name;
            if (need <= 0 || (piece.m_requireOnlyOneIngredient && m_inventory.CountItems(name) < need)) continue;
            m_inventory.RemoveItem(name, need);
            if (piece.m_requireOnlyOneIngredient) return;
        }
    }
}

public partial class Piece
{
    private static readonly List<Piece> s_allPieces = new List<Piece>();
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); s_allPieces.Add(this); }
    private void OnDestroy() => s_allPieces.Remove(this);

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
            if (piece != null && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;

    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public CraftingStation.Upgrader m_upgraderResource;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public partial class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public partial class CraftingStation
{
    public enum Upgrader { None, Upgrade }

    public string m_name = "";
    public Upgrader m_upgrader;
    public Transform m_connectionPoint;
    public EffectList m_craftItemDoneFailEffects = new EffectList();

    public Vector3 GetConnectionEffectPoint() => m_connectionPoint != null ? m_connectionPoint.position : transform.position;
}

public partial class StationExtension
{
    public GameObject m_connectionPrefab;
}

// Effects are for show: a list only counts how often it was played (m_played), for the host to report.
public partial class EffectList
{
    public int m_played;
    /// <summary>
    /// Nothing is spawned and the returned array is always empty, unlike the game, which
    /// instantiates the list's effect prefabs at the given position and rotation and returns them.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot) { m_played++; return new GameObject[0]; }
}

public partial class Container
{
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    public bool m_checkGuardStone = true;
    // A private container opens only for the player who built it.
    public bool m_private;
    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    private bool CheckAccess(long playerID) => !m_private || m_piece == null || m_piece.GetCreator() == playerID;

    public void SetInUse(bool inUse)
    {
        if (!m_nview.IsValid()) return;
        if (!m_nview.IsOwner()) m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }
}

// A guard stone: within its radius only the player who placed it has access.
public partial class PrivateArea
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    private Piece m_piece;

    private void Awake() { m_piece = GetComponent<Piece>(); m_allAreas.Add(this); }
    private void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>
    /// Every stone here counts as switched on, only its builder gets through, and flash and
    /// wardCheck are ignored; the game also lets in players the builder has permitted, skips stones
    /// that are switched off and flashes the stone when access is refused with flash set.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long player = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
            if (area != null && Vector3.Distance(point, area.transform.position) < area.m_radius + radius
                && (area.m_piece == null || area.m_piece.GetCreator() != player))
                return false;
        return true;
    }
}

// The crafting window. The requirement list's rows are kept as text ("name have/need"), the rest of its layout is left out.
public partial class InventoryGui
{
    public static InventoryGui instance;
    public int m_multiCraftAmount = 1;
    public readonly List<string> m_requirementRows = new List<string>();
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private bool m_multiCrafting;
    private bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;

    public void SelectRecipe(Recipe recipe, ItemDrop.ItemData upgradeItem, int amount)
    {
        m_craftRecipe = recipe;
        m_craftUpgradeItem = upgradeItem;
        m_multiCrafting = amount > 1;
        m_multiCraftAmount = Mathf.Max(1, amount);
        if (Player.m_localPlayer != null && recipe != null) SetupRequirementList(upgradeItem != null ? upgradeItem.m_quality + 1 : 1, Player.m_localPlayer);
    }

    public void OnCraftPressed() { if (Player.m_localPlayer != null) DoCrafting(Player.m_localPlayer); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || player == null || m_craftRecipe == null) return;
        SetupRequirementList(m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1, player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupRequirementList(int quality, Player player)
    {
        m_requirementRows.Clear();
        CraftingStation station = player.GetCurrentCraftingStation();
        CraftingStation.Upgrader upgrader = station != null ? station.m_upgrader : CraftingStation.Upgrader.None;
        foreach (Piece.Requirement req in m_craftRecipe.m_resources)
            if (req.m_resItem != null && req.m_upgraderResource == upgrader) SetupRequirement(req, player, quality);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetupRequirement(Piece.Requirement req, Player player, int quality)
    {
        int need = req.GetAmount(quality) * (m_multiCrafting ? m_multiCraftAmount : 1);
        if (need <= 0) return false;
        string name = req.m_resItem.m_itemData.m_shared.m_name;
        int have = player.GetInventory().CountItems(name, -1, true);
        m_requirementRows.Add(name + " " + have + "/" + need);
        return true;
    }

    // Crafts the selected recipe, or upgrades the selected item; at an upgrader station the upgrade may fail
    // (the item's upgrade chance), and a failed one may break the item (its break chance) or hand it back two levels
    // below the target.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) return;
        ItemDrop.ItemData upgrade = m_craftUpgradeItem;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        int amount = m_multiCrafting && upgrade == null ? m_multiCraftAmount : 1;
        Inventory inventory = player.GetInventory();
        CraftingStation station = player.GetCurrentCraftingStation();
        if (upgrade != null && (quality > upgrade.m_shared.m_maxQuality || !inventory.GetAllItems().Contains(upgrade))) return;
        bool free = player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        if (!free && !player.HaveRequirementItems(m_craftRecipe, quality, amount))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        int stack = m_craftRecipe.m_amount * amount;
        if (upgrade == null && !inventory.CanAddItem(m_craftRecipe.m_item.m_itemData, stack))
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        if (!free) player.ConsumeResources(m_craftRecipe, quality, amount);
        string name = m_craftRecipe.m_item.gameObject.name;
        if (upgrade == null)
        {
            inventory.AddItem(name, stack, 1, 0, player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1), false, true, true);
            return;
        }
        inventory.RemoveItem(upgrade);
        ItemDrop.ItemData.SharedData shared = upgrade.m_shared;
        if (station != null && station.m_upgrader != CraftingStation.Upgrader.None && Random.value >= shared.m_upgradeChance)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_upgrader_failed");
            station.m_craftItemDoneFailEffects.Create(station.transform.position, Quaternion.identity);
            if (Random.value >= shared.m_breakChance)
                inventory.AddItem(name, 1, quality - 2, upgrade.m_variant, upgrade.m_crafterID, upgrade.m_crafterName, upgrade.m_gridPos, false, false, false);
            return;
        }
        inventory.AddItem(name, 1, quality, upgrade.m_variant, upgrade.m_crafterID, upgrade.m_crafterName, upgrade.m_gridPos, false, false, false);
    }
}
