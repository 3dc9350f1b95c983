// Stand-in for the game: the map with its pins, the hud's status icons, status effects, the object database, text
// input, input buttons, the inventory grid and the world's marker components that the Cartographer reads.
// UI is plain objects (no drawing); the map's picture is a uvRect over a square world of m_textureSize × m_pixelSize.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Minimap
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Boss, Player, RandomEvent, EventArea, GuardianPower, Hildir1, Hildir3, StartTemple }

    public partial class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_checked;
        public RectTransform m_uiElement;
        public PinNameData m_NamePinData = new PinNameData();
    }
    public partial class PinNameData { public GameObject PinNameGameObject; }
    public partial class LocationSpriteData { public string m_name; public Sprite m_icon; }

    public static Minimap instance;
    public MapMode m_mode = MapMode.None;
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f, m_exploreRadius = 100f, m_minZoom = 0.01f, m_maxZoom = 1f, m_showNamesZoom = 0.5f;
    public float m_pinSizeLarge = 32f, m_pinSizeSmall = 20f;
    public float LargeZoom { get; set; } = 0.1f;
    public float SmallZoom { get; set; } = 0.01f;
    public GameObject m_largeRoot, m_smallRoot, m_pinPrefab, m_pinNameRootPrefab, m_sharedMapHint;
    public RawImage m_mapImageLarge, m_mapImageSmall;
    public RectTransform m_pinRootLarge, m_pinRootSmall, m_pinNameRootLarge, m_pinNameRootSmall;
    public Toggle m_publicPosition;
    public Image m_selectedIcon0, m_selectedIconDeath, m_selectedIconBoss;
    public List<GameObject> m_hints = new List<GameObject>();
    public TMP_Text m_biomeNameLarge;
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();
    private Texture2D m_fogTexture;
    private readonly List<PinData> m_pins = new List<PinData>(), m_playerPins = new List<PinData>();
    private readonly HashSet<PinType> m_hiddenTypes = new HashSet<PinType>();
    private bool m_pinUpdateRequired, m_dragView;
    private Vector3 m_mapOffset, m_dragWorldPos;
    private RectTransform m_nameInput, m_largeMarker, m_smallMarker;
    private PinType m_selectedType;

    /// <summary>A UI object (RectTransform plus the given components) under parent; a free-standing one for null.</summary>
    internal static RectTransform Node(string name, Transform parent, params System.Type[] parts)
    {
        var all = new System.Type[parts.Length + 1];
        all[0] = typeof(RectTransform);
        parts.CopyTo(all, 1);
        var rect = (RectTransform)new GameObject(name, all).transform;
        if (parent != null) rect.SetParent(parent, false);
        return rect;
    }

    internal static TMP_Text Label(string name, Transform parent, string text)
    {
        var label = Node(name, parent, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        label.text = text;
        return label;
    }

    private RawImage Board(Transform root)
    {
        var image = Node("map", root, typeof(RawImage)).GetComponent<RawImage>();
        image.material = new Material(Shader.Find("Hidden/Internal-Colored"));
        image.rectTransform.anchorMin = Vector2.zero;
        image.rectTransform.anchorMax = Vector2.zero;
        image.rectTransform.pivot = Vector2.zero;
        image.rectTransform.sizeDelta = new Vector2(Screen.width, Screen.height);
        return image;
    }

    private void Awake()
    {
        instance = this;
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize, TextureFormat.RGBA32, false);
        RectTransform large = Node("large", transform);
        large.sizeDelta = new Vector2(Screen.width, Screen.height);
        large.pivot = Vector2.zero;
        m_largeRoot = large.gameObject;
        m_mapImageLarge = Board(large);
        m_pinRootLarge = Node("pin_root", large);
        m_pinRootLarge.sizeDelta = large.sizeDelta;
        m_pinNameRootLarge = Node("pin_name_root", large);
        m_largeMarker = Node("player_marker", large);
        Transform icons = Node("IconPanel", large);
        m_selectedIcon0 = Node("Icon0", icons, typeof(Image)).GetComponent<Image>();
        m_selectedIconDeath = Node("IconDeath", icons, typeof(Image)).GetComponent<Image>();
        m_selectedIconBoss = Node("IconBoss", icons, typeof(Image)).GetComponent<Image>();
        RectTransform bottom = Node("PublicPosition", large, typeof(Toggle));
        bottom.anchorMin = bottom.anchorMax = Vector2.zero;
        m_publicPosition = bottom.GetComponent<Toggle>();
        m_publicPosition.graphic = Node("Checkmark", m_publicPosition.transform, typeof(Image)).GetComponent<Image>();
        Label("Label", m_publicPosition.transform, "$map_publicposition");
        Node("gamepad_hint", m_publicPosition.transform);
        m_sharedMapHint = Node("SharedMapHint", large).gameObject;
        m_biomeNameLarge = Label("BiomeName", large, "");
        RectTransform hints = Node("KeyHints", large);
        hints.anchorMin = hints.anchorMax = new Vector2(0.5f, 0f);
        m_hints.Add(hints.gameObject);
        Transform keys = Node("keyboard_hints", hints);
        Label("Label", Node("AddPin", keys), "$hud_addpin");
        Label("Label", Node("RemovePin", keys), "$hud_removepin");
        Label("Label", Node("CrossOffPin", keys), "$hud_crossoffpin");
        m_nameInput = Node("NameInput", large);
        m_nameInput.gameObject.SetActive(false);
        Transform small = Node("small", transform);
        m_smallRoot = small.gameObject;
        m_mapImageSmall = Board(small);
        m_pinRootSmall = Node("pin_root", small);
        m_pinNameRootSmall = Node("pin_name_root", small);
        m_smallMarker = Node("player_marker", small);
        m_pinPrefab = Node("Pin", null, typeof(Image)).gameObject;
        Image check = Node("Checked", m_pinPrefab.transform, typeof(Image)).GetComponent<Image>();
        check.sprite = Sprite.Create(new Texture2D(8, 8, TextureFormat.RGBA32, false), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
        check.gameObject.SetActive(false);
        m_pinNameRootPrefab = Node("PinNameRoot", null).gameObject;
        Label("PinName", m_pinNameRootPrefab.transform, "");
        SetMapMode(MapMode.Small);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { if (instance == this) instance = null; }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_largeRoot.SetActive(mode == MapMode.Large);
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_pinUpdateRequired = true;
    }

    public static bool InTextInput() => instance != null && instance.m_nameInput.gameObject.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (ZInput.GetButtonDown("Map") && !InTextInput()) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        UpdateMap(player, Time.deltaTime, m_mode == MapMode.Large && !InTextInput());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMap(Player player, float dt, bool takeInput)
    {
        if (takeInput)
        {
            float zoom = LargeZoom * (1f - ZInput.GetMouseScrollWheel() * 2f);
            if (ZInput.GetButtonDown("MapZoomIn")) zoom /= 1.5f;
            if (ZInput.GetButtonDown("MapZoomOut")) zoom *= 1.5f;
            LargeZoom = Mathf.Clamp(zoom, m_minZoom, m_maxZoom);
        }
        CenterMap(player.transform.position + m_mapOffset);
        UpdatePlayerMarker(player, Utils.GetMainCamera().transform.rotation);
        int n = 0;
        foreach (Player other in Player.GetAllPlayers())
        {
            if (other == Player.m_localPlayer) continue;
            if (n == m_playerPins.Count) m_playerPins.Add(new PinData { m_type = PinType.Player });
            m_playerPins[n].m_name = other.GetPlayerName();
            m_playerPins[n++].m_pos = other.transform.position;
        }
        m_playerPins.RemoveRange(n, m_playerPins.Count - n);
        if (m_pinUpdateRequired) UpdatePins();
    }

    private void CenterMap(Vector3 centerPoint)
    {
        float size = m_textureSize * m_pixelSize, u = centerPoint.x / size + 0.5f, v = centerPoint.z / size + 0.5f;
        m_mapImageLarge.uvRect = new Rect(u - LargeZoom / 2f, v - LargeZoom / 2f, LargeZoom, LargeZoom);
        m_mapImageSmall.uvRect = new Rect(u - SmallZoom / 2f, v - SmallZoom / 2f, SmallZoom, SmallZoom);
    }

    private void UpdatePlayerMarker(Player player, Quaternion playerRot) => m_largeMarker.localRotation = m_smallMarker.localRotation = playerRot;

    // The large map covers the screen: a screen point is a point of its uvRect.
    private Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        Rect uv = m_mapImageLarge.uvRect;
        float size = m_textureSize * m_pixelSize;
        return new Vector3((uv.x + mousePos.x / Screen.width * uv.width - 0.5f) * size, 0f, (uv.y + mousePos.y / Screen.height * uv.height - 0.5f) * size);
    }

    private float InteractRadius => LargeZoom * m_textureSize * m_pixelSize * 0.02f;

    /// <summary>
    /// The save argument is ignored in this stub, which keeps no map data, while the game uses it
    /// to mark whether the pin is stored with the player's map; m_icon is also left unset here,
    /// where the game picks the sprite from the pin type, so a pin drawn by UpdatePins gets a null
    /// sprite unless a caller sets m_icon.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name ?? "", m_checked = isChecked };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        if (pin.m_NamePinData.PinNameGameObject != null) Destroy(pin.m_NamePinData.PinNameGameObject);
        m_pins.Remove(pin);
        m_pinUpdateRequired = true;
    }

    // Each pin's icon under the shown map's pin root, and its name plate under the name root.
    private void UpdatePins()
    {
        m_pinUpdateRequired = false;
        bool large = m_mode == MapMode.Large;
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
            if (pin.m_NamePinData.PinNameGameObject != null) Destroy(pin.m_NamePinData.PinNameGameObject);
            pin.m_uiElement = null;
            pin.m_NamePinData.PinNameGameObject = null;
            if (m_hiddenTypes.Contains(pin.m_type)) continue;
            pin.m_uiElement = (RectTransform)Instantiate(m_pinPrefab, large ? m_pinRootLarge : m_pinRootSmall, false).transform;
            pin.m_uiElement.GetComponent<Image>().sprite = pin.m_icon;
            pin.m_uiElement.Find("Checked").gameObject.SetActive(pin.m_checked);
            if (pin.m_name.Length == 0) continue;
            pin.m_NamePinData.PinNameGameObject = Instantiate(m_pinNameRootPrefab, large ? m_pinNameRootLarge : m_pinNameRootSmall, false);
            pin.m_NamePinData.PinNameGameObject.GetComponentInChildren<TMP_Text>().text = pin.m_name;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private PinData GetClosestPin(Vector3 pos, float radius, bool mustBeVisible = true)
    {
        PinData best = null;
        foreach (PinData pin in m_pins)
        {
            float d = Utils.DistanceXZ(pos, pin.m_pos);
            if (d < radius && !(mustBeVisible && m_hiddenTypes.Contains(pin.m_type))) { best = pin; radius = d; }
        }
        return best;
    }

    // What the player's clicks on the large map do, at ZInput.pointerPosition.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapLeftClick()
    {
        PinData pin = GetClosestPin(ScreenToWorldPoint(ZInput.pointerPosition), InteractRadius);
        if (pin == null) return;
        pin.m_checked = !pin.m_checked;
        m_pinUpdateRequired = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMapDblClick() => ShowPinNameInput(ScreenToWorldPoint(ZInput.pointerPosition));

    /// <summary>
    /// In the game this adds the pin and opens the name box for it; this stub only adds an unnamed
    /// pin of the selected type, and nothing here ever activates m_nameInput, so InTextInput stays
    /// false.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowPinNameInput(Vector3 pos) => AddPin(pos, m_selectedType, "", true, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePinUnderPointer()
    {
        PinData pin = GetClosestPin(ScreenToWorldPoint(ZInput.pointerPosition), InteractRadius);
        if (pin != null) RemovePin(pin);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectIcon(PinType type) => m_selectedType = type;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleIconFilter(PinType type)
    {
        if (!m_hiddenTypes.Remove(type)) m_hiddenTypes.Add(type);
        m_pinUpdateRequired = true;
    }
}

public partial class Hud
{
    public static Hud instance;
    public RectTransform m_statusEffectTemplate;
    public Transform m_statusEffectListRoot;
    public float m_statusEffectSpacing = 55f;
    public int m_effectsPerRow = 4;
    public GameObject m_eventBar;
    private List<RectTransform> m_statusEffects = new List<RectTransform>();

    private void Awake()
    {
        instance = this;
        m_statusEffectListRoot = Minimap.Node("StatusEffects", transform);
        m_statusEffectTemplate = Minimap.Node("StatusEffect", null);
        Minimap.Node("Icon", m_statusEffectTemplate, typeof(Image));
        Minimap.Label("Name", m_statusEffectTemplate, "");
        Minimap.Label("TimeText", m_statusEffectTemplate, "");
        Minimap.Node("Cooldown", m_statusEffectTemplate, typeof(Image));
        m_eventBar = Minimap.Node("EventBar", transform).gameObject;
        m_eventBar.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        if (Player.m_localPlayer != null) UpdateStatusEffects(Player.m_localPlayer.GetSEMan().m_statusEffects);
    }

    // One icon per effect, in rows of m_effectsPerRow: its sprite, its name and the time it has left.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        while (m_statusEffects.Count > statusEffects.Count)
        {
            Destroy(m_statusEffects[m_statusEffects.Count - 1].gameObject);
            m_statusEffects.RemoveAt(m_statusEffects.Count - 1);
        }
        while (m_statusEffects.Count < statusEffects.Count) m_statusEffects.Add(Instantiate(m_statusEffectTemplate, m_statusEffectListRoot));
        for (int i = 0; i < statusEffects.Count; i++)
        {
            StatusEffect se = statusEffects[i];
            RectTransform icon = m_statusEffects[i];
            icon.anchoredPosition = new Vector2(-(i % m_effectsPerRow) * m_statusEffectSpacing, -(i / m_effectsPerRow) * m_statusEffectSpacing);
            icon.Find("Icon").GetComponent<Image>().sprite = se.m_icon;
            icon.Find("Name").GetComponent<TMP_Text>().text = Localization.instance.Localize(se.m_name);
            icon.Find("TimeText").GetComponent<TMP_Text>().text = se.m_ttl > 0f ? Mathf.CeilToInt(se.m_ttl - se.m_time) + "s" : "";
        }
    }
}

public partial interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

// The game's text box: RequestText opens it for a receiver, OnEnter (the player's Enter) hands the text over.
public partial class TextInput
{
    public static TextInput instance;
    public string m_topic = "", m_text = "";
    private TextReceiver m_queuedSign;
    private int m_charLimit;
    private bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
        m_text = sign.GetText();
        m_visible = true;
    }

    public void OnEnter(string text)
    {
        m_visible = false;
        TextReceiver sign = m_queuedSign;
        m_queuedSign = null;
        sign?.SetText(text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
    }
}

// The game's named buttons, read from Unity's keys (s_buttons); the wheel, pad and touch are set by the host.
public partial class ZInput
{
    public static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        ["Map"] = KeyCode.M, ["MapZoomIn"] = KeyCode.KeypadPlus, ["MapZoomOut"] = KeyCode.KeypadMinus,
        ["JoyDPadUp"] = KeyCode.UpArrow, ["JoyDPadDown"] = KeyCode.DownArrow, ["JoyDPadLeft"] = KeyCode.LeftArrow,
        ["JoyDPadRight"] = KeyCode.RightArrow, ["JoyTabLeft"] = KeyCode.JoystickButton4, ["JoyTabRight"] = KeyCode.JoystickButton5,
        ["JoyButtonA"] = KeyCode.JoystickButton0,
    };
    public static float s_scroll;
    public static bool s_gamepad, s_touch;

    public static Vector3 pointerPosition => Input.mousePosition;
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    // A pressed key is a tap: down and up in the same frame.
    public static bool GetButtonUp(string name) => GetButtonDown(name);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static float GetMouseScrollWheel() => s_scroll;
    public static bool IsGamepadActive() => s_gamepad;
    public static bool IsMouseActive() => !s_gamepad;
    public static bool IsTouchPressedDown() => s_touch;
}

public partial class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) ? item : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se != null && se.NameHash() == nameHash);
}

public partial class StatusEffect
{
    public string m_name = "", m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl, m_time;
    public Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public virtual void Setup(Character character) { m_character = character; m_time = 0f; }
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void Stop() { }
    public virtual void OnDestroy() { }
    protected virtual void OnApplicationQuit() { }
}

// A character's status effects; Character.LateUpdate updates them each frame and drops those whose time is up.
public partial class SEMan
{
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;

    public SEMan(Character character) { m_character = character; }

    /// <summary>
    /// itemLevel and skillLevel are ignored in this stub, while the game hands them to the effect
    /// to set its level.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect had = GetStatusEffect(statusEffect.NameHash());
        if (had != null)
        {
            if (resetTime) had.m_time = 0f;
            return had;
        }
        statusEffect.Setup(m_character);
        m_statusEffects.Add(statusEffect);
        return statusEffect;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se.NameHash());
        }
    }
}

public partial class Character
{
    private SEMan m_seman;
    public float m_health = 100f;
    public bool IsDead() => m_health <= 0f;
    public SEMan GetSEMan() => m_seman ??= new SEMan(this);
    private void LateUpdate() => m_seman?.Update(Time.deltaTime);
    // The dungeons lie high above the world, as in the game.
    public static bool InInterior(Vector3 position) => position.y > 4000f;
    public bool InInterior() => InInterior(transform.position);
}

public partial class Player
{
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
}

public partial class Humanoid
{
    // The game's own use of an item: one with an equip effect puts that effect on or takes it off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        StatusEffect se = item?.m_shared.m_equipStatusEffect;
        if (se == null) return;
        if (!GetSEMan().RemoveStatusEffect(se.NameHash())) GetSEMan().AddStatusEffect(se);
    }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public enum ItemType { None, Material, Misc }

        public partial class SharedData
        {
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public StatusEffect m_equipStatusEffect;
            public bool m_teleportable = true;
        }
    }
}

// The crafting tab of the inventory window (a button with a label), which the map's tabs are copied from.
public partial class InventoryGui
{
    public Button m_tabCraft;

    private void Start()
    {
        RectTransform tab = Minimap.Node("TabCraft", transform, typeof(Image), typeof(Button));
        Minimap.Label("Text", tab, "$inventory_craftbutton");
        m_tabCraft = tab.GetComponent<Button>();
    }
}

// A grid of m_width × m_height slots showing m_inventory; UpdateGui lays out one element per slot.
public partial class InventoryGrid
{
    public int m_width = 8, m_height = 4;
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();

    private void Update() { if (m_inventory != null) UpdateGui(Player.m_localPlayer, null); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        while (m_elements.Count < m_width * m_height)
            m_elements.Add(new InventoryElement { m_equiped = Minimap.Node("equiped", transform, typeof(Image)).GetComponent<Image>() });
        foreach (InventoryElement element in m_elements) element.m_equiped.enabled = false;
    }
}

public partial class InventoryElement { public Image m_equiped; }

public partial class Piece
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }
    public string m_name = "";
    public PieceCategory m_category;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }
}

public partial class SE_Demister { public GameObject m_ballPrefab; }

// The world's components that the Cartographer tells things apart by: just their data.
public enum DestructibleType { Default, Tree }
public partial class Destructible { public DestructibleType m_destructibleType; public GameObject m_spawnWhenDestroyed; }
public partial class Plant { public GameObject[] m_grownPrefabs = new GameObject[0]; }
public partial class WearNTear
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient, ClothWall, HardWood_WetDecay, Ice, Silver }
    public MaterialType m_materialType;
}
public partial class EffectArea
{
    [System.Flags] public enum Type { None = 0, Heat = 1, PlayerBase = 2 }
    public Type m_type;
}
public partial class Fireplace
{
    public GameObject m_enabledObject, m_enabledObjectLow, m_enabledObjectHigh, m_playerBaseObject, m_emptyObject, m_halfObject, m_fullObject;
    public float m_halfThreshold = 0.5f;
    public bool m_infiniteFuel;
}

public partial class Pickable
{
    public GameObject m_itemPrefab, m_hideWhenPicked;
    public int m_amount = 1;
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;

    public bool GetPicked()
    {
        ZNetView view = GetComponent<ZNetView>();
        return view != null && view.IsValid() && view.GetZDO().GetBool(ZDOVars.s_picked);
    }
}

// The live demisters, each with the force field that clears the mist around it.
public partial class Demister
{
    private static readonly List<Demister> s_demisters = new List<Demister>();
    public ParticleSystemForceField m_forceField;

    private void Awake() => s_demisters.Add(this);
    private void OnDestroy() => s_demisters.Remove(this);
    public static List<Demister> GetDemisters() => s_demisters;
}

// The live locations (placed location prefabs).
public partial class Location
{
    private static List<Location> s_allLocations = new List<Location>();
    public float m_exteriorRadius = 20f;

    private void Awake() => s_allLocations.Add(this);
    private void OnDestroy() => s_allLocations.Remove(this);
}
