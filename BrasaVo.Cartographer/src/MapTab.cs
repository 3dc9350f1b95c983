using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using BrasaVo.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrasaVo.Cartographer
{
    /// <summary>The big map's Map/Auto tabs, our own pins, and the little map</summary>
    internal static class MapTab
    {
        /// <summary>The game's own fog texture</summary>
        private static readonly AccessTools.FieldRef<Minimap, Texture2D> GameFog = AccessTools.FieldRefAccess<Minimap, Texture2D>("m_fogTexture");

        /// <summary>The game's own pin data, to hide its pins while ours are up</summary>
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> GamePins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        /// <summary>The game's own name-label prefab, to borrow its look</summary>
        private static readonly AccessTools.FieldRef<Minimap, GameObject> PinNamePrefab = AccessTools.FieldRefAccess<Minimap, GameObject>("m_pinNameRootPrefab");

        /// <summary>The game's player pins (us and whoever shares a position)</summary>
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> PlayerPins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_playerPins");

        /// <summary>The flag the game raises when its pin data changes</summary>
        private static readonly AccessTools.FieldRef<Minimap, bool> PinUpdateRequired = AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");

        /// <summary>Where a screen point lies in the world, to see which pin is under the pointer</summary>
        private static readonly MethodInfo ScreenToWorld = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");

        /// <summary>The game's own radius to pick pins with</summary>
        private static readonly PropertyInfo InteractRadius = AccessTools.Property(typeof(Minimap), "InteractRadius");

        /// <summary>Pointer point -> world point, the game's own way</summary>
        internal static readonly Func<Minimap, Vector3, Vector3> ScreenToWorldOf =
            ScreenToWorld == null ? null : (Func<Minimap, Vector3, Vector3>)Delegate.CreateDelegate(typeof(Func<Minimap, Vector3, Vector3>), ScreenToWorld);

        /// <summary>The game's own radius to pick pins from that far out, in world metres</summary>
        private static readonly Func<Minimap, float> InteractRadiusOf =
            InteractRadius == null ? null : (Func<Minimap, float>)Delegate.CreateDelegate(typeof(Func<Minimap, float>), InteractRadius.GetGetMethod(true));

        /// <summary>How much further out our tab's big map may zoom than the game's</summary>
        private const float ExtraZoom = 4f;

        /// <summary>How much closer our tab's minimap starts than the game's own</summary>
        private const float SmallCloser = 2f;

        /// <summary>The game's own furthest zoom</summary>
        private static float _gameMinZoom;

        /// <summary>The game's pin types that stay shown on our tab</summary>
        private static readonly Minimap.PinType[] GameMarked = { Minimap.PinType.Death, Minimap.PinType.Icon0, Minimap.PinType.Icon1, Minimap.PinType.Icon2, Minimap.PinType.Icon3, Minimap.PinType.RandomEvent, Minimap.PinType.EventArea, Minimap.PinType.Boss, Minimap.PinType.GuardianPower, Minimap.PinType.Hildir1, Minimap.PinType.Hildir3, Minimap.PinType.StartTemple };

        /// <summary>The same, to look up</summary>
        private static readonly HashSet<Minimap.PinType> GameShown = new HashSet<Minimap.PinType>(GameMarked);

        /// <summary>What to put back when leaving the Map tab</summary>
        private static bool _sharedHintWasOn;

        /// <summary>The panel, its toggles, and the sliders</summary>
        private static RectTransform _options;
        private static Slider _iconSize;
        private static Slider _fadeDistance;
        private static Slider _patchSize;
        private static TMP_Text _patchSizeLabel;
        private static readonly List<(Toggle toggle, Func<bool> get)> Options = new List<(Toggle toggle, Func<bool> get)>();

        /// <summary>The game's key hints for ours (and their words, to put back)</summary>
        private static GameObject _hintAdd;
        private static GameObject _hintName;
        private static TMP_Text _hintCross;
        private static TMP_Text _hintRemove;
        private static string _hintCrossText;
        private static string _hintRemoveText;

        /// <summary>Where the event bar sat before we moved it</summary>
        private static Vector2? _eventBarHome;

        /// <summary>The built-for board and everything on it</summary>
        private static Minimap _builtFor;
        private static Button _mapTab;
        private static Button _autoTab;
        private static RectTransform _legend;
        private static RectTransform _sightPanel;
        private static TMP_Text _sight;
        private static readonly List<(Image icon, TMP_Text text)> SightRows = new List<(Image, TMP_Text)>();

        /// <summary>The game's own panels, hidden while our tab is up</summary>
        private static readonly List<GameObject> GamePanels = new List<GameObject>();

        /// <summary>The game's font, to build the words in</summary>
        private static TMP_FontAsset _font;
        private static Material _fontMaterial;

        /// <summary>The game's own checkmark</summary>
        private static Sprite _crossSprite;

        /// <summary>The legend's lines</summary>
        private static readonly List<LegendRow> Rows = new List<LegendRow>();

        /// <summary>Bumped whenever the game's places change; when they and the legend are read next</summary>
        private static int _gameMarksCount;
        private static float _nextGameMarks;
        private static float _nextLegend;

        /// <summary>The game's places: icon, size and name by position</summary>
        private static Dictionary<UnityEngine.Vector3, Sprite> _gamePlaces = new Dictionary<UnityEngine.Vector3, Sprite>();
        private static Dictionary<UnityEngine.Vector3, float> _gameSizes = new Dictionary<UnityEngine.Vector3, float>();
        private static Dictionary<UnityEngine.Vector3, string> _gameNames = new Dictionary<UnityEngine.Vector3, string>();

        /// <summary>The two boards</summary>
        private static View _big;
        private static View _small;

        /// <summary>Which tab the zoom belongs to now (null: not yet counted)</summary>
        private static bool? _zoomTab;

        /// <summary>Each tab's own small zoom</summary>
        private static float _ownSmall;
        private static float _tabSmall;

        /// <summary>A zoom change waiting to be kept (the game's slider fires for every step)</summary>
        private static bool _zoomDirty;
        private static float _zoomKeepAt;

        /// <summary>The panel entry the controller is on, and its highlight</summary>
        private static int _chosen;
        private static GameObject _chosenMark;

        /// <summary>Icon scale on the big and the small board</summary>
        private const float LargeIcons = 1.25f;
        private const float SmallIcons = 1.6f;

        /// <summary>Marks a game location's name (as opposed to a pin's)</summary>
        private const string PlacePrefix = "place:";

        /// <summary>Name choices</summary>
        private const int FullNames = 0;
        private const int ShortNames = 1;
        private const int HiddenNames = 2;

        /// <summary>The caption next to what the pointer is over</summary>
        private static GameObject _hover;
        private static TMP_Text _hoverText;
        private static CanvasGroup _hoverGroup;
        private static Marker _hoverMark;
        private static float _hoverAlpha;
        private const float HoverFade = 0.15f;

        /// <summary>A pointer position a test may set</summary>
        internal static Vector2? PointerForTest;

        /// <summary>How long a mark takes to fade in or out</summary>
        private const float FadeTime = 0.3f;

        /// <summary>Opacity of greyed-out legend entries and of the panels' backgrounds</summary>
        private const float ThinnedAlpha = 0.6f;

        /// <summary>The thinning tier the legend was last written for</summary>
        private static int _legendTiers;

        /// <summary>The magnifying-glass badge (built once)</summary>
        private static Sprite _lens;

        /// <summary>The legend's rows</summary>
        private const float RowHeight = 30f;
        private const float LegendWidth = 250f;

        /// <summary>The sight panel's rows</summary>
        private const float SightRow = 26f;

        /// <summary>The options panel's rows and width</summary>
        private const float OptionRow = 40f;
        private const float OptionsWidth = 320f;

        /// <summary>The smallest a panel word gets down to (roomy panels keep 18)</summary>
        internal const float OptionFontLeast = 12f;

        /// <summary>Its slider's steps (ten to a doubling, 50% to 200%)</summary>
        private const int SliderSteps = 10;

        /// <summary>Room kept below the legend for the sight panel</summary>
        private const float SightRoom = 170f;

        /// <summary>Whether one of our pins is up (our tab, its marker shown)</summary>
        internal static bool MarkShown(int pinId, bool large)
        {
            View view = large ? _big : _small;
            return view != null && view.Shown && view.Marks.TryGetValue(pinId, out Marker mark) &&
                mark.Rect != null && mark.Rect.gameObject.activeSelf;
        }

        /// <summary>How big one is drawn (0 if not)</summary>
        internal static float DrawnSize(int pinId, bool large)
        {
            View view = large ? _big : _small;
            return view != null && view.Marks.TryGetValue(pinId, out Marker mark) && mark.Rect != null ? mark.Rect.sizeDelta.x : 0f;
        }

        /// <summary>The size a pin is drawn at (0 if the map is not mounted yet)</summary>
        internal static float UsualSize(bool large)
        {
            View view = large ? _big : _small;
            return view == null ? 0f : view.PinSize;
        }

        /// <summary>Which tab the maps are showing (the one the owner chose before, if any)</summary>
        public static bool Selected
        {
            // Without the setting, this is always the game's tab.
            get { return Plugin.LastTab != null && Plugin.LastTab.Value; }
            private set
            {
                if (Plugin.LastTab != null && Plugin.LastTab.Value != value)
                {
                    Plugin.LastTab.Value = value;
                }
            }
        }

        /// <summary>Our own map is up right now</summary>
        public static bool Showing
        {
            get { return _big != null && _big.Shown; }
        }

        /// <summary>Every frame the map is open (called from the game's own update)</summary>
        public static void Update(Minimap map)
        {
            if (_builtFor != map)
            {
                Build(map);
            }
            // Build leaves _builtFor unset while there is no crafting tab to copy, and tries again
            // next frame.
            if (_builtFor != map)
            {
                return; // Still nothing to show it on (then there is nothing to do either)
            }

            // Runs before the boards are checked and even with neither shown, so a tab switch
            // moves the zooms at once.
            KeepZoom(map);

            // The tab in use is the one that cannot be pressed.
            if (_mapTab != null && _mapTab.interactable != Selected)
            {
                _mapTab.interactable = Selected;
                _autoTab.interactable = !Selected;
            }

            // Our boards show only on our tab; on the game's tab both are left to the game.
            bool wantBig = map.m_mode == Minimap.MapMode.Large && Selected;
            bool wantSmall = map.m_mode == Minimap.MapMode.Small && Selected;
            if (wantBig != _big.Shown)
            {
                Show(map, _big, wantBig);
            }
            if (wantSmall != _small.Shown)
            {
                Show(map, _small, wantSmall);
            }

            KeepEventBarClear(map, wantBig);
            KeepSharedHint(map, wantBig);
            TellPadHints(map, wantBig);
            if (!wantBig && !wantSmall)
            {
                HideHover();
                return;
            }

            // Runs every frame, so game pins added or shown again since are put away too.
            PutAwayGamePins(map, wantBig ? _big : _small);
            if (Time.unscaledTime >= _nextGameMarks)
            {
                // Re-read every 2 s of real time. A change bumps _gameMarksCount, which each shown
                // board picks up below.
                _nextGameMarks = Time.unscaledTime + 2.0f;
                CollectGamePlaces(map);
            }

            foreach (View view in new[] { _big, _small })
            {
                if (view.Shown)
                {
                    // Our fog is set again if the client has made a new texture.
                    Texture2D fog = Client.FogTexture;
                    if (fog != null && view.Image.material.GetTexture("_FogTex") != fog)
                    {
                        view.Image.material.SetTexture("_FogTex", fog);
                    }
                    string language = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "";
                    // Redrawn when the pins, the language or the names setting change
                    if (view.DrawnVersion != Client.Version || view.DrawnLanguage != language || view.DrawnNames != NamesMode)
                    {
                        view.DrawnVersion = Client.Version;
                        view.DrawnLanguage = language;
                        view.DrawnNames = NamesMode;
                        RefreshMarks(view);
                        NameGameMarks(view);
                        _nextLegend = 0f; // The legend follows too
                    }
                    if (view.DrawnGameMarks != _gameMarksCount)
                    {
                        view.DrawnGameMarks = _gameMarksCount;
                        RefreshGameMarks(view);
                        NameGameMarks(view);
                    }
                    RefreshPlayers(map, view);
                    // This runs while detail is on, or while the board still holds tiles. With
                    // detail off, PlaceSharp and PlaceDetails switch those tiles off.
                    if (Plugin.DetailedMapOn || view.Details.Count > 0 || view.Sharp.Count > 0) // While on, or while still holding any
                    {
                        PlaceSharp(map, view);
                        PlaceDetails(map, view);
                    }
                    PlaceCover(map, view);
                    Place(map, view);
                }
            }

            if (wantBig)
            {
                TellBiome(map);
                ShowHints(true);
                Hover(map);
            }
            else
            {
                HideHover();
            }
            // The controller highlight only while the pad drives the big map
            if (!wantBig || !ZInput.IsGamepadActive())
            {
                HideChosen();
            }
            // -1 when thinning does not apply, so turning thinning on or off also rewrites the
            // legend.
            int tier = wantBig && Plugin.ThinOn ? Kinds.TiersPast(map.LargeZoom) : -1;
            if (wantBig && tier != _legendTiers)
            {
                _legendTiers = tier;
                _nextLegend = 0f; // The legend's thinning marks change with the zoom
            }
            if (wantBig && Time.unscaledTime >= _nextLegend) // Legend, sight panel and options once a second
            {
                _nextLegend = Time.unscaledTime + 1.0f;
                RefreshLegend();
                RefreshSight();
                // The ticks and sliders follow the settings (they may change elsewhere)
                foreach ((Toggle toggle, Func<bool> get) in Options)
                {
                    // Set without notifying, so following a change made elsewhere does not write
                    // it back through the tick's listener.
                    if (toggle != null && toggle.isOn != get())
                    {
                        toggle.SetIsOnWithoutNotify(get());
                    }
                }
                if (_iconSize != null && Plugin.IconSize != null && !Mathf.Approximately(_iconSize.value, SliderOf(Plugin.IconSize.Value)))
                {
                    _iconSize.SetValueWithoutNotify(SliderOf(Plugin.IconSize.Value));
                }
                if (_fadeDistance != null && Plugin.FadeDistance != null && !Mathf.Approximately(_fadeDistance.value, SliderOf(Plugin.FadeDistance.Value)))
                {
                    _fadeDistance.SetValueWithoutNotify(SliderOf(Plugin.FadeDistance.Value));
                }
                if (_patchSize != null && !Mathf.Approximately(_patchSize.value, (int)Plugin.Patches))
                {
                    _patchSize.SetValueWithoutNotify((int)Plugin.Patches);
                }
                WritePatchSizeLabel();
                // Ticks that only apply in some cases come and go
                bool changed = false;
                Transform style = _options != null ? _options.Find("style") : null;
                bool wanted = Plugin.DetailedMapOn;
                if (style != null && style.gameObject.activeSelf != wanted)
                {
                    style.gameObject.SetActive(wanted);
                    changed = true;
                }
                Transform noSpawn = _options != null ? _options.Find("nospawn") : null;
                if (noSpawn != null && noSpawn.gameObject.activeSelf != Plugin.NoSpawnAllowedHere)
                {
                    noSpawn.gameObject.SetActive(Plugin.NoSpawnAllowedHere);
                    changed = true;
                }
                Transform thin = _options != null ? _options.Find("fadedistance") : null;
                if (thin != null && thin.gameObject.activeSelf != Plugin.ThinOn)
                {
                    thin.gameObject.SetActive(Plugin.ThinOn);
                    changed = true;
                }
                Transform wisp = _options != null ? _options.Find("wisp") : null;
                // The wisp tick is offered only when AlwaysOn is missing or off.
                bool offered = Plugin.AlwaysOn == null || !Plugin.AlwaysOn.Value;
                if (wisp != null && wisp.gameObject.activeSelf != offered)
                {
                    wisp.gameObject.SetActive(offered);
                    changed = true;
                }
                // The rows are packed again only when one came or went.
                if (changed)
                {
                    ReflowOptions();
                }
            }
        }

        /// <summary>The biome under the pointer, only where it is explored</summary>
        private static void TellBiome(Minimap map)
        {
            TMP_Text label = map.m_biomeNameLarge;
            if (label == null || ScreenToWorld == null || WorldGenerator.instance == null)
            {
                return;
            }
            // The mouse or touch point when there is one, otherwise the middle of the screen,
            // where the pad's view is.
            Vector3 pointer = ZInput.IsMouseActive() || ZInput.IsTouchPressedDown() ? ZInput.pointerPosition
                : new Vector3(Screen.width / 2f, Screen.height / 2f);
            Vector3 world = (Vector3)ScreenToWorld.Invoke(map, new object[] { pointer });
            // Unexplored ground shows no biome name.
            string now = Client.IsExplored(world, map) ? WorldGenerator.instance.GetBiomeSector(world, false).GetName(false) : "";
            if (label.text != now)
            {
                label.text = now;
            }
        }

        /// <summary>Whether our own grave marks stand in for the game's death pins</summary>
        private static bool GravesMarked
        {
            // Only on the server, or when the setting's value came from the server.
            get { return Plugin.MarkGraves != null && Plugin.MarkGraves.Value && (ZNet.instance != null && ZNet.instance.IsServer() || Plugin.MarkGraves.IsRemote); }
        }

        /// <summary>Hides the game's own pins on our board, but for the kinds we keep</summary>
        private static void PutAwayGamePins(Minimap map, View view)
        {
            foreach (Minimap.PinData pin in GamePins.Invoke(map))
            {
                // Only pins drawn on this board are touched.
                if (pin.m_uiElement == null || pin.m_uiElement.parent != view.PinRoot)
                {
                    continue;
                }
                // Kept types stay shown, except death pins while our grave marks replace them, and
                // pins our marks copy.
                bool want = GameShown.Contains(pin.m_type) && !(pin.m_type == Minimap.PinType.Death && GravesMarked) && !_gamePlaces.ContainsKey(pin.m_pos);
                if (pin.m_uiElement.gameObject.activeSelf != want)
                {
                    pin.m_uiElement.gameObject.SetActive(want);
                }
                // Their name plates sit under a separate root, so they are switched off as well.
                if (!want && pin.m_NamePinData != null && pin.m_NamePinData.PinNameGameObject != null && pin.m_NamePinData.PinNameGameObject.activeSelf)
                {
                    pin.m_NamePinData.PinNameGameObject.SetActive(false);
                }
            }
        }

        /// <summary>Hides the game's shared-map hint while our tab is up, and puts it back after</summary>
        private static void KeepSharedHint(Minimap map, bool tab)
        {
            GameObject hint = map.m_sharedMapHint;
            if (hint == null)
            {
                return;
            }
            if (tab && hint.activeSelf)
            {
                // Remembered only when we hid it, so a hint the game had off stays off afterwards.
                _sharedHintWasOn = true;
                hint.SetActive(false);
            }
            else if (!tab && _sharedHintWasOn)
            {
                _sharedHintWasOn = false;
                hint.SetActive(true);
            }
        }

        /// <summary>Moves the event bar down out from under our tabs on the big map</summary>
        private static void KeepEventBarClear(Minimap map, bool unused)
        {
            GameObject bar = Hud.instance != null ? Hud.instance.m_eventBar : null;
            if (bar == null || _autoTab == null)
            {
                return;
            }
            RectTransform rect = (RectTransform)bar.transform;
            // The home spot is taken once, the first time the bar is seen.
            if (!_eventBarHome.HasValue)
            {
                _eventBarHome = rect.anchoredPosition;
                // It must not swallow clicks meant for the map
                foreach (Graphic g in bar.GetComponentsInChildren<Graphic>(true))
                {
                    g.raycastTarget = false;
                }
            }
            if (map.m_mode != Minimap.MapMode.Large || !bar.activeInHierarchy)
            {
                if (rect.anchoredPosition != _eventBarHome.Value)
                {
                    // The bar goes back home whenever the big map is closed or the bar is hidden.
                    rect.anchoredPosition = _eventBarHome.Value;
                }
                return;
            }
            RectTransform tab = (RectTransform)_autoTab.transform;
            Vector3[] tc = new Vector3[4];
            tab.GetWorldCorners(tc);
            float line = tc[0].y;
            float top = float.MinValue;
            RectTransform[] bits = bar.GetComponentsInChildren<RectTransform>();
            foreach (RectTransform bit in bits)
            {
                bit.GetWorldCorners(tc);
                top = Mathf.Max(top, tc[1].y);
            }
            // The bar moves when its top comes within 6 of the tabs' bottom edge, and then goes to
            // 12 below it. With a top at 500 and the tab's bottom at 490 it moves down 22, to a
            // top of 478. On the next frame 478 is under 484, so it stays put.
            if (top > line - 6f)
            {
                Vector3 aside = new Vector3(0, top - line + 12f, 0);
                rect.position -= aside;
            }
        }

        /// <summary>Picks a tab</summary>
        public static void Select(bool cartographer)
        {
            // The setter writes the kept setting only when the value changes.
            Selected = cartographer;
            if (_mapTab != null)
            {
                _mapTab.interactable = cartographer;
                _autoTab.interactable = !cartographer;
            }
        }

        /// <summary>Turns a board of ours on or off (and tidies up what each leaves behind)</summary>
        private static void Show(Minimap map, View v, bool on)
        {
            v.Shown = on;
            // The game redraws its own pins when we step aside
            if (!on)
            {
                // Raising the flag makes the game redraw its own pins once we step aside.
                PinUpdateRequired.Invoke(map) = true;
            }
            // Our fog on our tab, the game's on its own
            Texture2D fog = on ? Client.FogTexture : null;
            v.Image.material.SetTexture("_FogTex", on && fog != null ? fog : GameFog.Invoke(map));
            v.Layer.gameObject.SetActive(on);
            v.Ground.gameObject.SetActive(on);
            // The game's name root is hidden while our board is up; our plates sit under our
            // marks.
            v.NameRoot.gameObject.SetActive(!on);
            if (!on)
            {
                // The game's pins we hid come back
                foreach (Minimap.PinData p in GamePins.Invoke(map))
                {
                    if (p.m_uiElement != null && p.m_uiElement.parent == v.PinRoot && !p.m_uiElement.gameObject.activeSelf)
                    {
                        p.m_uiElement.gameObject.SetActive(true);
                    }
                }
            }
            // -1 matches no version, so the next shown frame draws everything again.
            v.DrawnVersion = -1; // Drawn again next time round
            v.DrawnGameMarks = -1;
            _nextGameMarks = 0f;
            // The legend, the options, the hints and the game's panels belong to the big board
            // only.
            if (!v.Large)
            {
                return;
            }
            _legend.gameObject.SetActive(on);
            if (_options != null)
            {
                _options.gameObject.SetActive(on);
            }
            ShowHints(on);
            foreach (GameObject panel in GamePanels)
            {
                if (panel != null)
                {
                    panel.SetActive(!on); // The game's selection panels only on its own tab
                }
            }
        }

        /// <summary>Keeps each tab at its own minimap zoom (the game gives them the same one)</summary>
        private static void KeepZoom(Minimap map)
        {
            // This is read only while unset. On our tab m_minZoom is lowered by ExtraZoom, and
            // reading it then would take the lowered value as the game's and divide it again at
            // the next switch. Forget clears it for the next map.
            if (_gameMinZoom <= 0f)
            {
                _gameMinZoom = map.m_minZoom; // The game's own furthest zoom
            }
            // Switching tabs: each keeps its own zoom
            if (_zoomTab != Selected)
            {
                if (!_zoomTab.HasValue)
                {
                    _ownSmall = ZoomOf(Plugin.MinimapZoom) ?? map.SmallZoom; // The kept setting, else the game's current one
                    _tabSmall = ZoomOf(Plugin.MinimapZoomOnTab) ?? 0f;
                }
                else if (_zoomTab.Value)
                {
                    _tabSmall = map.SmallZoom;
                }
                else
                {
                    _ownSmall = map.SmallZoom;
                }
                // Our tab may zoom further out than the game's
                map.m_minZoom = Selected ? _gameMinZoom / ExtraZoom : _gameMinZoom;
                // On a first visit with nothing kept for our tab, it gets half the game tab's zoom
                // (SmallCloser), so 0.6 becomes 0.3.
                map.SmallZoom = Selected ? (_tabSmall > 0 ? _tabSmall : _ownSmall / SmallCloser) : _ownSmall;
                // The value is read back from the map, so the next frame compares against what the
                // map actually holds and does not count the switch itself as a move.
                if (Selected)
                {
                    _tabSmall = map.SmallZoom;
                }
                else
                {
                    _ownSmall = map.SmallZoom;
                    // The big map may have zoomed past the game's limit on our tab. It is pulled
                    // back here so the game's tab stays within its own range.
                    map.LargeZoom = Mathf.Max(map.LargeZoom, _gameMinZoom); // Back within the game's own range
                }
                _zoomTab = Selected;
                // A zoom change still waiting to be saved is saved now, not a second later.
                if (_zoomDirty)
                {
                    KeepZoomNow();
                }
                return;
            }
            // The zoom moved on the current tab
            float now = map.SmallZoom;
            // Approximately keeps float noise from counting as a move.
            if (!Mathf.Approximately(now, Selected ? _tabSmall : _ownSmall))
            {
                if (Selected)
                {
                    _tabSmall = now;
                }
                else
                {
                    _ownSmall = now;
                }
                _zoomDirty = true;
                // Each further step pushes the save back. A run of slider steps therefore writes
                // the setting once, a second after the last one.
                _zoomKeepAt = Time.unscaledTime + 1.0f; // Saved once it settles (one save, not several)
            }
            if (_zoomDirty && Time.unscaledTime >= _zoomKeepAt)
            {
                KeepZoomNow();
            }
        }

        /// <summary>Saves both minimap zooms as percents of the game's furthest zoom</summary>
        private static void KeepZoomNow()
        {
            // The flag is cleared first, so a missing game zoom still ends the waiting save rather
            // than retrying it every frame.
            _zoomDirty = false;
            if (_gameMinZoom <= 0f)
            {
                return;
            }
            string err;
            // Only zooms above zero are written, so a tab not yet visited keeps its kept value. A
            // percent that is already stored is not written again.
            if (Plugin.MinimapZoom != null && _ownSmall > 0 && Plugin.MinimapZoom.Value != ZoomPercent(_ownSmall))
            {
                Plugin.MinimapZoom.TrySetFromText(ZoomPercent(_ownSmall).ToString(CultureInfo.InvariantCulture), out err);
            }
            if (Plugin.MinimapZoomOnTab != null && _tabSmall > 0 && Plugin.MinimapZoomOnTab.Value != ZoomPercent(_tabSmall))
            {
                Plugin.MinimapZoomOnTab.TrySetFromText(ZoomPercent(_tabSmall).ToString(CultureInfo.InvariantCulture), out err);
            }
        }

        /// <summary>A zoom as a percent of the game's furthest zoom</summary>
        private static int ZoomPercent(float zoom)
        {
            // Say the game's furthest zoom is 1 and the small zoom is 0.5: it is kept as 50. The
            // result is only meaningful once _gameMinZoom has been read, and the callers check
            // that.
            return Mathf.RoundToInt(zoom / _gameMinZoom * 100f);
        }

        /// <summary>The kept percent as a zoom (null when nothing usable is kept)</summary>
        private static float? ZoomOf(Setting<int> kept)
        {
            // This undoes ZoomPercent, so 50 becomes half the game's furthest zoom. It is null for
            // a missing setting, for a value of zero or below, or before the game's zoom is known,
            // and callers then fall back.
            return kept != null && kept.Value > 0 && _gameMinZoom > 0 ? (float?)(kept.Value / 100f * _gameMinZoom) : null;
        }

        /// <summary>Forgets the tab zooms, as for a new game</summary>
        internal static void ZoomAsNewGame()
        {
            _zoomTab = null;
            _zoomDirty = false;
            _ownSmall = _tabSmall = 0f;
        }

        /// <summary>A kept zoom setting changed</summary>
        internal static void ZoomKeptChanged(bool onTab)
        {
            Minimap map = _builtFor;
            if (map == null || !_zoomTab.HasValue || _gameMinZoom <= 0)
            {
                return; // Applied when the map is next set up
            }
            float? kept = ZoomOf(onTab ? Plugin.MinimapZoomOnTab : Plugin.MinimapZoom);
            // Saving rounds to whole percents. Taking our own save back would move the zoom to the
            // rounded value, so the same percent counts as nothing new.
            if (!kept.HasValue || ZoomPercent(onTab ? _tabSmall : _ownSmall) == ZoomPercent(kept.Value))
            {
                return; // Our own save coming back
            }
            if (onTab)
            {
                _tabSmall = kept.Value;
            }
            else
            {
                _ownSmall = kept.Value;
            }
            // The kept value reaches the map only while that tab is the current one. The other tab
            // picks it up at its next switch.
            if (_zoomTab.Value == onTab)
            {
                map.SmallZoom = kept.Value;
            }
        }

        /// <summary>The pin under the pointer: nearest shown pin within the game's pick radius</summary>
        private static Pin Under(Minimap map)
        {
            return Under(map, (Vector2)ZInput.pointerPosition);
        }

        /// <summary>The nearest shown pin around any screen point</summary>
        private static Pin Under(Minimap map, Vector2 screen)
        {
            if (ScreenToWorldOf == null || InteractRadiusOf == null)
            {
                return null;
            }
            Vector3 point = ScreenToWorldOf(map, screen);
            float radius = InteractRadiusOf(map);
            HashSet<string> hidden = Plugin.Hidden;
            bool showHidden = Plugin.ShowHidden != null && Plugin.ShowHidden.Value;
            Pin best = null;
            // The search starts at the pick radius, so nothing further out counts. With <=, a
            // later pin at the same distance wins.
            float bestDistance = radius;
            foreach (Pin pin in Client.Pins.Near(point, radius))
            {
                // Pins are filtered as the board draws them: hidden kinds, hidden pins unless
                // those are shown, pins thinned at this zoom, and pins too small.
                if (hidden.Contains(pin.Kind) || Client.Hidden.Contains(pin.Id) && !showHidden)
                {
                    continue;
                }
                if (Plugin.ThinOn && Kinds.Thinned(pin.Kind, pin.Source, map.LargeZoom))
                {
                    continue;
                }
                if (!Kinds.BigEnough(pin))
                {
                    continue;
                }
                // Distance is measured on the ground plane only; height is ignored.
                float distance = new Vector2(pin.Pos.x - point.x, pin.Pos.z - point.z).magnitude;
                if (distance <= bestDistance)
                {
                    best = pin;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>Takes the pin away (or puts it back) for everyone</summary>
        public static void HideUnderPointer(Minimap map)
        {
            Pin pin = Under(map);
            if (pin != null)
            {
                // Toggles, so a hidden pin is shown again.
                Net.Hide(pin.Id, !Client.Hidden.Contains(pin.Id));
            }
        }

        /// <summary>The controller on our tab: the d-pad walks the panel, the bumpers cross off and hide, A names</summary>
        public static void Controller(Minimap map)
        {
            // Acts only on our big map with the pad in use, and never while text is being typed.
            if (!Showing || map.m_mode != Minimap.MapMode.Large || !ZInput.IsGamepadActive() || TextInput.IsVisible())
            {
                return;
            }
            int step = ZInput.GetButtonDown("JoyDPadDown") ? 1 : ZInput.GetButtonDown("JoyDPadUp") ? -1 : 0;
            Navigate(step, ZInput.GetButtonDown("JoyDPadRight"), ZInput.GetButtonDown("JoyDPadLeft"));
            Vector2 centre = new Vector2(Screen.width / 2f, Screen.height / 2f);
            if (ZInput.GetButtonDown("JoyTabLeft"))
            {
                Pin crossed = Under(map, centre);
                if (crossed != null)
                {
                    Net.Cross(crossed.Id, !crossed.Crossed);
                }
            }
            if (ZInput.GetButtonDown("JoyTabRight"))
            {
                Pin hidden = Under(map, centre);
                if (hidden != null)
                {
                    Net.Hide(hidden.Id, !Client.Hidden.Contains(hidden.Id));
                }
            }
            if (ZInput.GetButtonUp("JoyButtonA") && !ZInput.IsMouseActive())
            {
                Pin named = Under(map, centre);
                if (named != null)
                {
                    Name(named);
                }
            }
        }

        /// <summary>Walks the panel with the controller; flip ticks, presses or steps a slider up, back steps it down</summary>
        internal static Selectable Navigate(int step, bool flip, bool back = false)
        {
            List<Selectable> choices = Choices();
            if (choices.Count == 0)
            {
                return null;
            }
            // The list can shrink between presses as ticks come and go, so the old position is
            // pulled back into range before stepping.
            _chosen = Mathf.Clamp(_chosen, 0, choices.Count - 1);
            // This wraps both ways. With five choices, a step of -1 from 0 gives (0 - 1 + 5) % 5 =
            // 4, and a step of 1 from 4 gives 0. Taking the step modulo the count first keeps the
            // sum from going negative.
            _chosen = (_chosen + step % choices.Count + choices.Count) % choices.Count;
            Selectable chosen = choices[_chosen];
            if (flip)
            {
                Toggle toggle = chosen as Toggle;
                if (toggle != null)
                {
                    // Setting isOn fires the toggle's listener, so the setting is written.
                    toggle.isOn = !toggle.isOn;
                }
                else if (chosen as Button is Button button)
                {
                    button.onClick.Invoke();
                }
                else if (chosen as Slider is Slider slider)
                {
                    // A pad moves it a step at a time
                    slider.value = Mathf.Min(slider.value + 1f, slider.maxValue);
                }
            }
            else if (back && chosen as Slider is Slider lower)
            {
                lower.value = Mathf.Max(lower.value - 1f, lower.minValue);
            }
            // The chosen entry is highlighted whether or not it changed.
            Highlight(chosen);
            return chosen;
        }

        /// <summary>The panel's ticks, sliders and legend rows, in the panel's own order</summary>
        private static List<Selectable> Choices()
        {
            List<Selectable> choices = new List<Selectable>();
            foreach ((Toggle toggle, Func<bool> get) in Options)
            {
                if (toggle != null && toggle.gameObject.activeSelf)
                {
                    choices.Add(toggle);
                }
            }
            if (_iconSize != null)
            {
                choices.Add(_iconSize);
            }
            if (_patchSize != null)
            {
                choices.Add(_patchSize);
            }
            // The fade slider is offered only while its row is shown. The other sliders are
            // offered whenever they were built.
            if (_fadeDistance != null && _fadeDistance.transform.parent.gameObject.activeSelf)
            {
                choices.Add(_fadeDistance);
            }
            foreach (LegendRow row in Rows.Skip(1)) // Every legend row but the heading
            {
                Button button = row.Root != null ? row.Root.GetComponent<Button>() : null;
                if (button != null)
                {
                    choices.Add(button);
                }
            }
            return choices;
        }

        /// <summary>Marks the chosen one (its legend line, or its own strip on the panel)</summary>
        private static void Highlight(Selectable chosen)
        {
            if (_chosenMark == null)
            {
                _chosenMark = new GameObject("BrasaVo_Cartographer_Chosen", typeof(RectTransform), typeof(Image));
                Image image = _chosenMark.GetComponent<Image>();
                image.color = new Color(1f, 0.75f, 0.3f, 0.35f);
                image.raycastTarget = false;
            }
            RectTransform mark = (RectTransform)_chosenMark.transform;
            Transform line = chosen.transform;
            // A tick is a direct child of the panel and gets a strip. A slider or a legend row is
            // covered whole.
            Transform shade = line.parent == _options ? _options : line;
            // The legend scrolls first if the row is above or below its window.
            ShowInLegend(line);
            if (mark.parent != line)
            {
                // Parented to the chosen line, so it moves and hides with it.
                mark.SetParent(line, false);
                mark.SetAsFirstSibling(); // Behind the line's words and box
            }
            if (shade == _options)
            {
                // A strip across the panel row, from beside the box across the words
                mark.anchorMin = mark.anchorMax = new Vector2(0.5f, 0.5f);
                mark.pivot = new Vector2(1f, 0.5f);
                mark.sizeDelta = new Vector2(OptionsWidth - 10f, OptionRow - 6f);
                // Right-pivoted 24 right of the tick's centre, 310 wide and 34 high. It reaches
                // from past the box, across the words, toward the panel's left.
                mark.anchoredPosition = new Vector2(24f, 0f);
            }
            else
            {
                mark.anchorMin = Vector2.zero;
                mark.anchorMax = Vector2.one;
                mark.offsetMax = mark.offsetMin = Vector2.zero;
            }
            if (!_chosenMark.activeSelf)
            {
                _chosenMark.SetActive(true);
            }
        }

        /// <summary>Puts the controller's mark away</summary>
        private static void HideChosen()
        {
            if (_chosenMark != null && _chosenMark.activeSelf)
            {
                _chosenMark.SetActive(false);
            }
        }

        /// <summary>Asks for a new label for a pin (not for portals)</summary>
        private static void Name(Pin pin)
        {
            // Portals cannot be renamed here, and a name is at most 40 characters.
            if (pin.Kind != "portal" && TextInput.instance != null)
            {
                TextInput.instance.RequestText(new Naming(pin.Id), "$brasavo_cartographer_name_mark", Server.LabelLength);
            }
        }

        /// <summary>Receives the typed label</summary>
        private sealed class Naming : TextReceiver
        {
            private readonly int _id;
            public Naming(int id) { _id = id; }

            public string GetText()
            {
                // Empty when the pin has no label or no longer exists.
                return Client.Pins.ById.TryGetValue(_id, out Pin p) ? p.Label ?? "" : "";
            }

            public void SetText(string text)
            {
                Net.Label(_id, text);
            }
        }

        /// <summary>The rename modifier as the hint shows it</summary>
        public static string NameKey
        {
            get { return Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor ? "Option +" : "Alt +"; }
        }

        /// <summary>Crosses the pin off or back on (with Alt held: renames it)</summary>
        public static void Click(Minimap map)
        {
            Pin pin = Under(map);
            if (pin == null)
            {
                return;
            }
            // Either Alt key counts.
            bool rename = ZInput.GetKey(KeyCode.LeftAlt, true) || ZInput.GetKey(KeyCode.RightAlt, true);
            if (rename)
            {
                Name(pin);
            }
            else
            {
                Net.Cross(pin.Id, !pin.Crossed);
            }
        }

        /// <summary>Wipes the boards and the legend</summary>
        public static void Redraw()
        {
            Icons.Clear();
            _big?.Clear();
            _small?.Clear();
            foreach (LegendRow row in Rows)
            {
                UnityEngine.Object.Destroy(row.Root);
            }
            Rows.Clear();
            // Clearing _legendShape makes the next look rebuild the legend.
            _legendShape = null;
            _nextGameMarks = 0f;
            _nextLegend = 0f;
        }

        /// <summary>Drops everything built for the current map</summary>
        public static void Forget()
        {
            // A zoom change still waiting is saved first
            if (_zoomDirty)
            {
                // This must run before _gameMinZoom is cleared below, because KeepZoomNow does
                // nothing without it.
                KeepZoomNow();
            }
            _builtFor = null;
            _small = null;
            _big = null;
            _patchSize = null;
            _patchSizeLabel = null;
            _zoomTab = null; // Fresh zooms for the next map
            _gameMinZoom = 0f;
            _ownSmall = _tabSmall = 0f;
            GamePanels.Clear();
            Rows.Clear();
            _eventBarHome = null;
            _sharedHintWasOn = false;
            _legendShape = null;
            _legendScroll = null;
            _legendContent = null;
            // Fresh dictionaries rather than cleared ones, so nothing still holding the old ones
            // sees them change.
            _gamePlaces = new Dictionary<Vector3, Sprite>();
            _gameSizes = new Dictionary<Vector3, float>();
            _gameNames = new Dictionary<Vector3, string>();
            Icons.Clear();
        }

        /// <summary>Makes the two boards and the tab buttons, once per map</summary>
        private static void Build(Minimap map)
        {
            // The crafting tab is the template for our tabs. Without it nothing is built, and
            // Update tries again.
            Button template = InventoryGui.instance != null ? InventoryGui.instance.m_tabCraft : null;
            if (template == null)
            {
                return;
            }
            // Forget runs first, so nothing from the previous map carries over.
            Forget();
            _builtFor = map;
            Transform root = map.m_largeRoot.transform;

            _mapTab = Tab(template, root, "$brasavo_cartographer_tab_map", -1);
            _autoTab = Tab(template, root, "$brasavo_cartographer_tab_auto", 1);
            SizeTabs(_mapTab, _autoTab);
            // The left tab returns to the game's map; the right one opens ours.
            _mapTab.onClick.AddListener(delegate { Select(false); });
            _autoTab.onClick.AddListener(delegate { Select(true); });
            TMP_Text anyWord = _autoTab.GetComponentInChildren<TMP_Text>(true); // The tabs' font
            _font = anyWord != null ? anyWord.font : null;
            _fontMaterial = anyWord != null ? anyWord.fontSharedMaterial : null;
            // Applies the kept tab to the new buttons.
            Select(Selected); // Last time's tab

            _big = NewView(map.m_mapImageLarge, map.m_pinRootLarge, map.m_pinNameRootLarge, map.m_pinSizeLarge * LargeIcons, true, "BrasaVo_Cartographer_Marks");
            _small = NewView(map.m_mapImageSmall, map.m_pinRootSmall, map.m_pinNameRootSmall, map.m_pinSizeSmall * SmallIcons, false, "BrasaVo_Cartographer_SmallMarks");

            _legend = new GameObject("BrasaVo_Cartographer_Legend", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            _legend.SetParent(root, false);
            _legend.anchorMin = _legend.anchorMax = new Vector2(1, 1);
            _legend.pivot = new Vector2(1, 1);
            _legend.anchoredPosition = new Vector2(-24f, -90f);
            _legend.GetComponent<Image>().color = new Color(0, 0, 0, ThinnedAlpha);
            _legend.gameObject.SetActive(false);

            // The sight panel, below the legend
            _sightPanel = new GameObject("BrasaVo_Cartographer_Sight", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            _sightPanel.SetParent(_legend, false);
            _sightPanel.anchorMin = new Vector2(0, 0);
            _sightPanel.anchorMax = new Vector2(1, 0); // The legend's whole width
            _sightPanel.pivot = new Vector2(0.5f, 1f);
            _sightPanel.anchoredPosition = new Vector2(0f, -6f);
            _sightPanel.sizeDelta = new Vector2(0f, 60f);
            _sightPanel.GetComponent<Image>().color = new Color(0, 0, 0, ThinnedAlpha);
            _sight = null; // Built by the first RefreshSight (it needs the local player)
            SightRows.Clear();

            BuildOptions(map, root);
            FindHints(map);

            // The game's own selection panels, hidden on our tab
            foreach (Graphic g in new[] { map.m_selectedIcon0, map.m_selectedIconDeath, map.m_selectedIconBoss })
            {
                if (g == null)
                {
                    continue;
                }
                Transform panel = g.transform;
                // Climbs from each selection icon to the highest ancestor below the map root that
                // does not hold the large map image. Hiding that ancestor then leaves the map
                // showing.
                while (panel.parent != null && panel.parent != root && !panel.parent.GetComponentsInChildren<RawImage>(true).Contains(map.m_mapImageLarge))
                {
                    panel = panel.parent;
                }
                // A panel that holds the map itself is never taken, and each panel is added only
                // once.
                if (!panel.GetComponentsInChildren<RawImage>(true).Contains(map.m_mapImageLarge) && !GamePanels.Contains(panel.gameObject))
                {
                    GamePanels.Add(panel.gameObject);
                }
            }
        }

        /// <summary>One board: the game's image and pin areas, with our ground and mark layers beside them</summary>
        private static View NewView(RawImage image, RectTransform pins, RectTransform names, float pinSize, bool large, string name)
        {
            RectTransform beside(string called, int after)
            {
                RectTransform made = new GameObject(called, typeof(RectTransform)).GetComponent<RectTransform>();
                made.SetParent(pins.parent, false);
                made.anchorMin = pins.anchorMin;
                made.anchorMax = pins.anchorMax;
                made.pivot = pins.pivot;
                made.sizeDelta = pins.sizeDelta; // Our layers match the game's pin layer exactly
                made.anchoredPosition = pins.anchoredPosition;
                made.SetSiblingIndex(pins.GetSiblingIndex() + after);
                made.gameObject.SetActive(false);
                return made;
            }
            // The ground goes in at the pin root's own index, which pushes the pin root up one.
            RectTransform ground = beside(name + "_Ground", 0);
            // The mark layer goes at the pin root's new index + 1. That gives the order ground,
            // game pins, our marks, and later siblings draw on top.
            return new View { Large = large, Image = image, PinRoot = pins, NameRoot = names, Ground = ground, Layer = beside(name, 1), BasePinSize = pinSize };
        }

        /// <summary>A copy of the game's crafting tab as one of ours, beside its twin</summary>
        private static Button Tab(Button source, Transform root, string text, int side)
        {
            GameObject made = UnityEngine.Object.Instantiate(source.gameObject, root, false);
            made.name = "BrasaVo_Cartographer_Tab" + (side < 0 ? "Map" : "Auto");
            // Left alone, a copy would answer to the original's pad key
            foreach (UIGamePad gamePad in made.GetComponentsInChildren<UIGamePad>(true))
            {
                UnityEngine.Object.DestroyImmediate(gamePad);
            }
            made.SetActive(true);
            Button button = made.GetComponent<Button>();
            // A fresh event, so the copy does not do what the crafting tab does.
            button.onClick = new Button.ButtonClickedEvent();
            RectTransform tab = (RectTransform)made.transform;
            tab.anchorMin = tab.anchorMax = new Vector2(0.5f, 1);
            tab.pivot = new Vector2(0.5f, 1); // At the top, one on each side of the middle
            float width = Mathf.Max(tab.rect.width, 160f);
            // At least 160 wide, 4 either side of the middle. At 160 the centres sit at -84 and
            // 84, an 8 gap, and SizeTabs places them again.
            tab.anchoredPosition = new Vector2(side * (width / 2f + 4f), -16f);
            foreach (TMP_Text word in made.GetComponentsInChildren<TMP_Text>(true))
            {
                word.text = Localization.instance.Localize(text);
            }
            return button;
        }

        /// <summary>Gives the tabs one width that fits the longer word</summary>
        private static void SizeTabs(params Button[] tabs)
        {
            float width = 160f;
            foreach (Button tab in tabs)
            {
                foreach (TMP_Text word in tab.GetComponentsInChildren<TMP_Text>(true))
                {
                    // 48 is the room around the word, and a tab is never narrower than 160.
                    width = Mathf.Max(width, word.GetPreferredValues(word.text).x + 48f); // Room around a tab's word
                }
            }
            for (int i = 0; i < tabs.Length; i++)
            {
                RectTransform tab = (RectTransform)tabs[i].transform;
                tab.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
                tab.anchoredPosition = new Vector2((i == 0 ? -1 : 1) * (width / 2f + 4f), tab.anchoredPosition.y);
                foreach (TMP_Text word in tabs[i].GetComponentsInChildren<TMP_Text>(true))
                {
                    word.textWrappingMode = TextWrappingModes.NoWrap;
                    word.overflowMode = TextOverflowModes.Overflow;
                }
            }
        }

        /// <summary>A plain text in the game's font</summary>
        private static TMP_Text Words(Transform parent, string text, float size)
        {
            GameObject made = new GameObject("text", typeof(RectTransform));
            made.transform.SetParent(parent, false);
            TextMeshProUGUI label = made.AddComponent<TextMeshProUGUI>();
            if (_font != null)
            {
                label.font = _font;
            }
            if (_fontMaterial != null)
            {
                label.fontSharedMaterial = _fontMaterial;
            }
            label.fontSize = size;
            label.color = new Color(1f, 0.92f, 0.78f);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            // Not a raycast target, so words never block clicks meant for the map or the rows.
            label.raycastTarget = false;
            label.text = text;
            return label;
        }

        /// <summary>Our pins' marks: gone ones removed, the rest drawn the way their kind is set</summary>
        private static void RefreshMarks(View v)
        {
            // A pin that is gone, or no longer big enough, loses its mark. It gets one again once
            // it is big enough.
            foreach (int removed in v.Marks.Keys.Where(id => !Client.Pins.ById.TryGetValue(id, out Pin p) || !Kinds.BigEnough(p)).ToList())
            {
                UnityEngine.Object.Destroy(v.Marks[removed].Rect.gameObject);
                v.Marks.Remove(removed);
            }

            float baseSize = v.PinSize;
            foreach (Pin pin in Client.Pins.All)
            {
                Kind kind = Kinds.Get(pin.Kind);
                if (kind == null || !Kinds.BigEnough(pin))
                {
                    continue;
                }
                if (!v.Marks.TryGetValue(pin.Id, out Marker marker))
                {
                    marker = NewMarker(v, Icons.For(pin), baseSize * Kinds.SizeOf(pin.Kind));
                    if (marker.Image.sprite != null)
                    {
                        // A mark without a sprite keeps the red NewMarker gave it.
                        marker.Image.color = kind.Tint;
                    }
                    marker.Badge = kind.Badge;
                    v.Marks[pin.Id] = marker;
                }
                marker.Pos = pin.Pos;
                marker.Kind = pin.Kind;
                marker.UpTo = Kinds.FadesPast(pin.Kind, pin.Source);
                marker.Hidden = Client.Hidden.Contains(pin.Id);
                if (marker.Image.sprite != null)
                {
                    // Hidden pins show only with "show hidden" on, and then at 0.35.
                    marker.Image.color = new Color(kind.Tint.r, kind.Tint.g, kind.Tint.b, marker.Hidden ? 0.35f : 1f); // Hidden ones (seen only with "show hidden" on) stay distinguishable at a glance
                }
                if (v.Large)
                {
                    // A label of the player's own wins
                    bool labelled = !string.IsNullOrWhiteSpace(pin.Label);
                    // The order is the player's own label, then nothing for portals, then the
                    // kind's place name, then the kind's name.
                    marker.FullName = labelled ? pin.Label : pin.Kind == "portal" ? null : Kinds.PlaceName(pin.Source) ?? Kinds.KindName(pin.Kind);
                    // For patch kinds with a count, the count goes into the caption only. The
                    // plate shows the plain name.
                    marker.HoverName = Kinds.IsPatch(pin.Kind) && pin.Count > 0 && marker.FullName != null && Localization.instance != null
                        ? Localization.instance.Localize("$brasavo_cartographer_patch_count", marker.FullName, pin.Count.ToString(CultureInfo.InvariantCulture)) : marker.FullName;
                    // Short names replace only names that no player wrote.
                    SetName(marker, NamesMode == HiddenNames ? null : (NamesMode == ShortNames && !labelled ? Kinds.ShortName(pin.Source) ?? marker.FullName : marker.FullName));
                }
                if (marker.Cross != null && marker.Cross.activeSelf != pin.Crossed)
                {
                    marker.Cross.SetActive(pin.Crossed);
                }
            }
            // Runs after new marks are added, so they do not cover the graves.
            GravesOnTop(v);
        }

        /// <summary>Grave marks drawn over the rest</summary>
        private static void GravesOnTop(View v)
        {
            foreach (Marker m in v.Marks.Values)
            {
                if (m.Kind == "grave")
                {
                    // The last sibling is drawn last, on top.
                    m.Rect.SetAsLastSibling();
                }
            }
        }

        /// <summary>The game's location icons and kept pin types, read again; a change bumps the count</summary>
        private static void CollectGamePlaces(Minimap map)
        {
            Dictionary<Vector3, Sprite> found = new Dictionary<Vector3, Sprite>();
            Dictionary<Vector3, float> sizes = new Dictionary<Vector3, float>();
            Dictionary<Vector3, string> names = new Dictionary<Vector3, string>();
            Dictionary<Vector3, string> sites = new Dictionary<Vector3, string>();
            ZoneSystem.instance?.GetLocationIcons(sites);
            foreach (KeyValuePair<Vector3, string> site in sites)
            {
                Sprite picture = Icons.GamePlace(site.Value);
                // Every location gets a size and a name even without an icon, but only those with
                // a sprite go into found and get a mark.
                sizes[site.Key] = Kinds.GamePlaceSize;
                // The prefix tells NameGameMarks this is a location. Pin names are localized or
                // taken as boss names instead.
                names[site.Key] = PlacePrefix + site.Value;
                if (picture != null)
                {
                    found[site.Key] = picture;
                    continue;
                }
                // The game's own icon of that name, if there is one
                foreach (Minimap.LocationSpriteData data in map.m_locationIcons)
                {
                    if (data.m_name == site.Value && data.m_icon != null)
                    {
                        found[site.Key] = data.m_icon;
                    }
                }
            }
            // The game's own pins of the kept types
            Kind boss = Kinds.Get("boss");
            // A game boss pin is skipped when one of our boss pins lies within the boss kind's
            // fold distance (at least 10 m) on the ground plane.
            foreach (Minimap.PinData pin in GamePins.Invoke(map))
            {
                // Death pins are left to our grave marks while those replace them.
                if (!GameMarked.Contains(pin.m_type) || pin.m_icon == null || pin.m_type == Minimap.PinType.Death && GravesMarked)
                {
                    continue;
                }
                // A boss already marked by one of our pins nearby is left to ours
                if (pin.m_type == Minimap.PinType.Boss && boss != null && Client.Pins.All.Any(c => c.Kind == "boss" && Utils.DistanceXZ(c.Pos, pin.m_pos) <= Mathf.Max(boss.Fold, 10f)))
                {
                    continue;
                }
                // Entries are keyed by position, so a kept pin on a location's spot replaces that
                // location's icon and name.
                found[pin.m_pos] = Icons.GamePin(pin.m_type, pin.m_name) ?? pin.m_icon;
                sizes[pin.m_pos] = pin.m_type == Minimap.PinType.Boss ? Kinds.GameBossSize : 1.35f;
                names[pin.m_pos] = pin.m_name;
            }
            // Only a change is drawn again
            if (found.Count != _gamePlaces.Count || names.Count != _gameNames.Count
                || !found.All(kv => _gamePlaces.TryGetValue(kv.Key, out Sprite had) && had == kv.Value)
                || !names.All(kv => _gameNames.TryGetValue(kv.Key, out string had) && had == kv.Value))
            {
                _gamePlaces = found;
                _gameSizes = sizes;
                _gameNames = names;
                // Sizes are not compared. A change in icons or names bumps the count, and each
                // shown board rebuilds its game marks.
                _gameMarksCount++; // Both boards' game marks are rebuilt
            }
        }

        /// <summary>Names for the game's places</summary>
        private static void NameGameMarks(View v)
        {
            foreach (KeyValuePair<Vector3, Marker> mark in v.Game)
            {
                string full = null;
                // A blank or missing name leaves the mark with no plate and no caption.
                if (_gameNames.TryGetValue(mark.Key, out string key) && !string.IsNullOrWhiteSpace(key))
                {
                    full = key.StartsWith(PlacePrefix, StringComparison.Ordinal) ? Kinds.GamePlaceName(key.Substring(PlacePrefix.Length))
                        : Kinds.BossNameForPin(key) ?? Localization.instance?.Localize(key);
                }
                mark.Value.FullName = full;
                if (v.Large)
                {
                    SetName(mark.Value, NamesMode == HiddenNames ? null : mark.Value.FullName);
                }
            }
        }

        /// <summary>The game's places as marks (rebuilt only when one appears, goes or changes its sprite)</summary>
        private static void RefreshGameMarks(View v)
        {
            // Only places that went away or whose sprite changed are removed, and only those and
            // new ones added. An existing place keeps its mark.
            foreach (Vector3 gone in v.Game.Keys.Where(k => !_gamePlaces.TryGetValue(k, out Sprite now) || now != v.Game[k].Image.sprite).ToList())
            {
                UnityEngine.Object.Destroy(v.Game[gone].Rect.gameObject);
                v.Game.Remove(gone);
            }
            float baseSize = v.PinSize;
            foreach (KeyValuePair<Vector3, Sprite> place in _gamePlaces)
            {
                if (!v.Game.ContainsKey(place.Key))
                {
                    // 1.15 is used when no size is known, the same as for locations.
                    v.Game[place.Key] = NewMarker(v, place.Value, baseSize * (_gameSizes.TryGetValue(place.Key, out float size) ? size : Kinds.GamePlaceSize));
                    v.Game[place.Key].Pos = place.Key;
                    v.Game[place.Key].Kind = "game";
                }
            }
            GravesOnTop(v);
        }

        /// <summary>Player arrows, with their names on the big board</summary>
        private static void RefreshPlayers(Minimap map, View v)
        {
            List<Minimap.PinData> live = PlayerPins.Invoke(map);
            // Marks are keyed by the game's own PinData entries, so a player's mark lasts as long
            // as the game keeps that entry.
            foreach (Minimap.PinData gone in v.Players.Keys.Where(p => !live.Contains(p)).ToList())
            {
                UnityEngine.Object.Destroy(v.Players[gone].Rect.gameObject);
                v.Players.Remove(gone);
            }
            foreach (Minimap.PinData pin in live)
            {
                if (!v.Players.TryGetValue(pin, out Marker marker))
                {
                    v.Players[pin] = marker = NewMarker(v, pin.m_icon, v.PinSize);
                    marker.Kind = "";
                }
                if (v.Large)
                {
                    // The name is set again only when it differs, with null and empty counted as
                    // the same.
                    if ((marker.Wanted ?? "") != (pin.m_name ?? ""))
                    {
                        SetName(marker, pin.m_name);
                    }
                }
                marker.Pos = pin.m_pos;
            }
        }

        /// <summary>One mark: a square on the board's layer, with a cross-off tick</summary>
        private static Marker NewMarker(View v, Sprite sprite, float size)
        {
            GameObject go = new GameObject("mark", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(v.Layer, false);
            RectTransform rect = (RectTransform)go.transform;
            // Anchored at the layer's bottom left, so Place can set positions in board units from
            // there.
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(size, size);

            Image image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            if (sprite == null)
            {
                image.color = CartographerItem.Red;
            }

            // The game's own checkmark, from its pin prefab
            if (_crossSprite == null && _builtFor != null)
            {
                // The checkmark is taken once from the game's pin prefab and reused for every
                // later mark.
                _crossSprite = _builtFor.m_pinPrefab.transform.Find("Checked")?.GetComponent<Image>()?.sprite;
            }
            GameObject cross = null;
            if (_crossSprite != null)
            {
                cross = new GameObject("crossed", typeof(RectTransform), typeof(Image));
                cross.transform.SetParent(go.transform, false);
                RectTransform crossRect = (RectTransform)cross.transform;
                crossRect.anchorMin = Vector2.zero;
                crossRect.anchorMax = Vector2.one;
                crossRect.offsetMax = crossRect.offsetMin = Vector2.zero;
                Image crossImage = cross.GetComponent<Image>();
                crossImage.sprite = _crossSprite;
                crossImage.raycastTarget = false;
                cross.SetActive(false);
            }

            // Cross stays null when the game's checkmark was not found, and callers check for
            // that.
            return new Marker { Rect = rect, Image = image, Cross = cross };
        }

        /// <summary>One drawn mark on a board</summary>
        private sealed class Marker
        {
            public RectTransform Rect;
            public Image Image;
            public Vector3 Pos;
            public string Kind;
            /// <summary>
            /// Infinity means the mark never fades out by zoom.
            /// </summary>
            public float UpTo = float.PositiveInfinity;
            /// <summary>
            /// Place jumps straight to the target for any value below 0, so new marks appear
            /// without fading in.
            /// </summary>
            public float Fade = -1f; // Not yet drawn
            public bool Badge;
            public bool Hidden;
            public string Wanted;
            public string FullName;
            public string HoverName; // Long form, for the caption
            public GameObject Name;
            public GameObject Cross;
            public CanvasGroup Group;
        }

        /// <summary>One board and what is drawn on it</summary>
        private sealed class View
        {
            public bool Large;
            public RawImage Image;
            public RectTransform PinRoot;
            public RectTransform NameRoot;
            public RectTransform Layer;
            public RectTransform Ground;
            public float BasePinSize;
            public bool Shown;
            public float Placed;
            public int DrawnVersion = -1;
            public string DrawnLanguage;
            public int DrawnNames = -1;
            public int DrawnGameMarks = -1;
            public readonly Dictionary<int, Marker> Marks = new Dictionary<int, Marker>();
            public readonly Dictionary<Vector3, Marker> Game = new Dictionary<Vector3, Marker>();
            public readonly Dictionary<Minimap.PinData, Marker> Players = new Dictionary<Minimap.PinData, Marker>();
            public RectTransform Clip;
            public RectTransform SharpLayer;
            public RectTransform UnexploredLayer;
            /// <summary>
            /// One layer for each sharp level from 0 to 6, with 0 the finest.
            /// </summary>
            public readonly RectTransform[] SharpLevels = new RectTransform[SharpMap.Levels];
            public readonly Dictionary<long, RawImage> Sharp = new Dictionary<long, RawImage>();
            public GameFog Fog;
            public float DetailAlpha;
            public RectTransform DetailLayer;
            public readonly Dictionary<long, RawImage> Details = new Dictionary<long, RawImage>();
            public int DrawnDetails = -1;
            public RectTransform Cover;
            public readonly List<RawImage> CoverImages = new List<RawImage>();
            public int DrawnCover = -1;

            /// <summary>The pin size with the owner's icon scale</summary>
            public float PinSize
            {
                get { return BasePinSize * Plugin.IconScale; }
            }

            /// <summary>Every mark: our pins, the game's places, the players</summary>
            public IEnumerable<Marker> All
            {
                get { return Marks.Values.Concat(Game.Values).Concat(Players.Values); }
            }

            /// <summary>Takes every mark off the board</summary>
            public void Clear()
            {
                foreach (Marker m in All.ToList())
                {
                    if (m.Rect != null)
                    {
                        UnityEngine.Object.Destroy(m.Rect.gameObject);
                    }
                }
                Marks.Clear();
                Game.Clear();
                Players.Clear();
                DrawnVersion = -1;
                DrawnGameMarks = -1;
            }
        }

        /// <summary>One legend line</summary>
        private sealed class LegendRow
        {
            public string Kind;
            public GameObject Root;
            public Image Icon;
            public TMP_Text Text;
            public GameObject Lens;
        }

        /// <summary>Gives a mark its label (or takes it away again)</summary>
        private static void SetName(Marker m, string label)
        {
            // The plate itself is made later by Place once names show. Here an existing plate is
            // only rewritten or removed.
            m.Wanted = string.IsNullOrEmpty(label) ? null : label;
            if (m.Wanted == null)
            {
                if (m.Name != null)
                {
                    UnityEngine.Object.Destroy(m.Name);
                }
                m.Name = null;
                return;
            }
            if (m.Name != null)
            {
                WriteName(m);
            }
        }

        /// <summary>The game's own name plate, once a label is wanted</summary>
        private static void MakeName(Marker m)
        {
            GameObject prefab = PinNamePrefab.Invoke(_builtFor);
            if (prefab == null)
            {
                return;
            }
            m.Name = UnityEngine.Object.Instantiate(prefab, m.Rect, false);
            RectTransform rect = (RectTransform)m.Name.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero; // On the mark's own centre
            foreach (TMP_Text word in m.Name.GetComponentsInChildren<TMP_Text>(true))
            {
                word.richText = false; // A label of the player's own writing reaches here: no markup in it
            }
            WriteName(m);
        }

        /// <summary>The label, into the plate</summary>
        private static void WriteName(Marker m)
        {
            TMP_Text word = m.Name.GetComponentInChildren<TMP_Text>(true);
            if (word != null && word.text != m.Wanted)
            {
                word.text = m.Wanted; // Only when it changes
            }
        }

        /// <summary>How pin names are shown (full, short or not at all)</summary>
        private static int NamesMode
        {
            get { return Plugin.ShowNames == null || !Plugin.ShowNames.Value ? HiddenNames : Plugin.ShortPlaceNames != null && Plugin.ShortPlaceNames.Value ? ShortNames : FullNames; }
        }

        /// <summary>The shown caption and its opacity (for tests to read back)</summary>
        internal static (string name, float alpha) HoverForTest()
        {
            return (_hover != null && _hoverText != null ? _hoverText.text : null, _hover != null && _hover.activeSelf ? _hoverAlpha : 0f);
        }

        #region Pointer caption

        /// <summary>A caption next to whatever mark the pointer is over</summary>
        private static void Hover(Minimap map)
        {
            Marker over = null;
            // Where the pointer is (the middle of the screen on a pad without a mouse)
            Vector2 point = PointerForTest ?? (ZInput.IsGamepadActive() && !ZInput.IsMouseActive() ? new Vector2(Screen.width / 2f, Screen.height / 2f) : (Vector2)ZInput.pointerPosition);
            if (OnMap(map, point, out Camera camera) && RectTransformUtility.ScreenPointToLocalPointInRectangle(_big.Layer, point, camera, out Vector2 inLayer))
            {
                // The local point counts from the layer's pivot. Subtracting rect.min makes it
                // count from the bottom left, the frame the marks are placed in.
                over = IconAt(inLayer - _big.Layer.rect.min);
            }
            // A mark destroyed under the caption is let go
            if (_hoverMark != null && _hoverMark.Rect == null)
            {
                _hoverMark = null;
            }
            // A new mark takes the caption only once the old one has faded out
            if (over != null && over != _hoverMark && (_hoverMark == null || _hoverAlpha <= 0f))
            {
                if (_hover == null)
                {
                    MakeHover();
                }
                // Without the game's plate prefab there is no caption at all.
                if (_hover == null)
                {
                    return;
                }
                _hoverMark = over;
            }
            string wanted = _hoverMark == null ? null : _hoverMark.HoverName ?? _hoverMark.FullName;
            if (_hoverMark != null && _hoverText != null && _hoverText.text != wanted)
            {
                _hoverText.text = wanted;
            }
            // Fades at 1/0.15 per second, so it goes fully in or out in 0.15 s of real time.
            _hoverAlpha = Mathf.MoveTowards(_hoverAlpha, over != null && over == _hoverMark ? 1f : 0f, Time.unscaledDeltaTime / HoverFade);
            if (_hoverAlpha <= 0f || _hoverMark == null)
            {
                HideHover();
                return;
            }
            if (!_hover.activeSelf)
            {
                _hover.SetActive(true);
            }
            _hoverGroup.alpha = _hoverAlpha;
            ((RectTransform)_hover.transform).anchoredPosition = _hoverMark.Rect.anchoredPosition;
            Transform parent = _hover.transform.parent;
            // Kept as the layer's last child, so marks made later are not drawn over it.
            if (_hover.transform.GetSiblingIndex() != parent.childCount - 1)
            {
                _hover.transform.SetAsLastSibling(); // On top of the marks
            }
        }

        /// <summary>The named mark under a point on the big board's layer (the nearest, if several)</summary>
        private static Marker IconAt(Vector2 local)
        {
            Marker best = null;
            float bestDistance = float.MaxValue;
            foreach (Marker m in _big.Marks.Values.Concat(_big.Game.Values))
            {
                // Only named marks that are shown and fully faded in get a caption.
                if (!string.IsNullOrEmpty(m.FullName) && m.Rect != null && m.Fade >= 1f && m.Rect.gameObject.activeInHierarchy)
                {
                    Vector2 from = local - m.Rect.anchoredPosition;
                    Vector2 half = m.Rect.sizeDelta * 0.5f;
                    // The point must lie within the mark's own square. Among overlapping marks,
                    // the one with the nearest centre wins.
                    if (Mathf.Abs(from.x) <= half.x && Mathf.Abs(from.y) <= half.y && from.sqrMagnitude < bestDistance)
                    {
                        best = m;
                        bestDistance = from.sqrMagnitude;
                    }
                }
            }
            return best;
        }

        /// <summary>No caption</summary>
        private static void HideHover()
        {
            _hoverAlpha = 0f;
            _hoverMark = null;
            if (_hover != null && _hover.activeSelf)
            {
                _hover.SetActive(false);
            }
        }

        /// <summary>The caption, made from the game's own name plate</summary>
        private static void MakeHover()
        {
            GameObject prefab = PinNamePrefab.Invoke(_builtFor);
            if (prefab == null)
            {
                return;
            }
            // On our own board with the marks
            _hover = UnityEngine.Object.Instantiate(prefab, _big.Layer, false);
            _hover.name = "BrasaVo_Cartographer_Hover";
            RectTransform hoverRect = (RectTransform)_hover.transform;
            hoverRect.anchorMin = hoverRect.anchorMax = Vector2.zero; // The layer's own anchors, like the marks
            foreach (TMP_Text word in _hover.GetComponentsInChildren<TMP_Text>(true))
            {
                word.richText = false; // A label of the player's, too: no markup from it
            }
            _hoverText = _hover.GetComponentInChildren<TMP_Text>(true);
            _hoverGroup = _hover.GetComponent<CanvasGroup>() ?? _hover.AddComponent<CanvasGroup>();
            _hoverGroup.blocksRaycasts = false;
            _hoverGroup.interactable = false;
            _hover.SetActive(false);
        }
        #endregion

        /// <summary>Whether a screen point is on the map board (and not on any of the panels over it)</summary>
        private static bool OnMap(Minimap map, Vector2 point, out Camera camera)
        {
            RectTransform board = map.m_mapImageLarge.rectTransform;
            Canvas canvas = board.GetComponentInParent<Canvas>();
            // Unity expects a null camera for a screen-space overlay canvas.
            camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            if (!RectTransformUtility.RectangleContainsScreenPoint(board, point, camera))
            {
                return false;
            }
            // A point over any of our panels, the tabs, the public-position tick or a key hint is
            // not on the map.
            if (Over(_options, point, camera) || Over(_legend, point, camera) || Over(_sightPanel, point, camera) ||
                Over(_mapTab, point, camera) || Over(_autoTab, point, camera) || Over(map.m_publicPosition, point, camera))
            {
                return false;
            }
            if (map.m_hints != null)
            {
                for (int i = 0; i < map.m_hints.Count; i++)
                {
                    if (map.m_hints[i] != null && Over(map.m_hints[i].transform, point, camera))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>Whether a shown panel or button is under a screen point</summary>
        private static bool Over(Component panel, Vector2 point, Camera camera)
        {
            if (panel != null && panel.gameObject.activeInHierarchy && panel.transform is RectTransform rect)
            {
                return RectTransformUtility.RectangleContainsScreenPoint(rect, point, camera);
            }
            return false;
        }

        /// <summary>The name a mark shows on the big board (null if none)</summary>
        internal static string NameShownFor(int pinId)
        {
            return _big != null && _big.Marks.TryGetValue(pinId, out Marker mark) && mark.Name != null && mark.Name.activeInHierarchy
                ? mark.Name.GetComponentInChildren<TMP_Text>(true)?.text : null;
        }

        /// <summary>
        ///   The sharp map tiles on a board: one image per finished chunk,
        ///   per level, placed through the board's current view and clipped
        ///   to where the map is explored.
        /// </summary>
        private static void PlaceSharp(Minimap map, View v)
        {
            // Lowest of our layers
            if (v.Clip == null)
            {
                v.Clip = new GameObject("BrasaVo_Cartographer_Clip", typeof(RectTransform), typeof(RectMask2D))
                    .GetComponent<RectTransform>();
                v.Clip.SetParent(v.Ground, false);
                v.Clip.anchorMin = v.Clip.anchorMax = Vector2.zero;
                v.Clip.pivot = Vector2.zero;
                v.SharpLayer = Layer("BrasaVo_Cartographer_Sharp", v.Clip);
                // The levels are made from 6 down to 0. Finer levels are then later siblings and
                // draw over the coarser ones that fill in first.
                for (int i = 6; i >= 0; i--)
                {
                    v.SharpLevels[i] = Layer("level" + i, v.SharpLayer);
                }
                v.UnexploredLayer = Layer("BrasaVo_Cartographer_Unexplored", v.Ground);
            }
            // The clip stays the ground's first child, with the unexplored layer right above it,
            // whatever else is added later.
            v.Clip.SetAsFirstSibling();
            v.UnexploredLayer.SetSiblingIndex(v.Clip.GetSiblingIndex() + 1);

            RawImage raw = v.Image;
            Rect uv = raw.uvRect;
            Rect box = raw.rectTransform.rect;
            int size = map.m_textureSize;
            float metersPerPixel = map.m_pixelSize;

            // How wide one map pixel is on the screen: the detail fades in as it grows
            bool on = Plugin.DetailedMapOn && Client.Synced && Client.FogTexture != null && raw.material.GetTexture("_FogTex") == Client.FogTexture;
            // This is the screen width of one map pixel: the box width over the map pixels in
            // view. With 2048 pixels, uv width 0.05 and a 1000-wide box it is about 9.8.
            float worldPixelScreen = 1f / size / uv.width * box.width;
            float fadeIn = v.Large ? 3f : 0.9f;
            float fadeOut = v.Large ? 3f : 0.9f;
            // On the big board, detail is off at 3 or less, half at 4.5 and full from 6. On the
            // small board the same happens between 0.9 and 1.8. It is always off unless our fog is
            // the one on the board.
            v.DetailAlpha = on ? Mathf.Clamp01((worldPixelScreen - fadeIn) / fadeOut) : 0f;

            // The level: world metres per screen pixel, halved for each level up
            int level = Mathf.Clamp(Mathf.FloorToInt(Mathf.Log(Mathf.Max(
                metersPerPixel * size * uv.width / Mathf.Max(box.width, 1f),
                0.5f) / 0.5f, 2f)), 0, 6);
            // A coarser level asked for first, to fill in quickly
            int best = Mathf.Min(level + 2, 6);

            // The level is worked out in the lines above. Say a map pixel is 8 m, the map is 2048
            // pixels wide, uv width is 0.05 and the box is 1000 wide. Then one screen pixel covers
            // 8 × 2048 × 0.05 / 1000 ≈ 0.82 m, and log2(0.82 / 0.5) ≈ 0.71, which floors to level
            // 0. Each doubling of metres per screen pixel goes one level up, clamped to 0 through
            // 6. The corners below turn uv into metres around the map's centre, so uv 0.5 is 0 m.
            if (on)
            {
                // The view in world metres
                (float xMin, float xMax) = (
                    (uv.xMin * size - size / 2f) * metersPerPixel, (uv.xMax * size - size / 2f) * metersPerPixel);
                (float zMin, float zMax) = (
                    (uv.yMin * size - size / 2f) * metersPerPixel, (uv.yMax * size - size / 2f) * metersPerPixel);
                // The coarser level (two up, at most 6) is asked for first. The exact level is
                // asked for only when it differs.
                SharpMap.Want(xMin, zMin, xMax, zMax, best);
                if (level != best)
                {
                    SharpMap.Want(xMin, zMin, xMax, zMax, level);
                }
            }
            Plugin.MapLook look = Plugin.Look;
            HashSet<long> shown = new HashSet<long>();
            foreach (SharpMap.Chunk chunk in SharpMap.Ready)
            {
                shown.Add(chunk.Id);
                if (!v.Sharp.TryGetValue(chunk.Id, out RawImage img))
                {
                    GameObject go = new GameObject("chunk", typeof(RectTransform), typeof(RawImage));
                    go.transform.SetParent(v.SharpLevels[chunk.Level], false);
                    img = go.GetComponent<RawImage>();
                    img.raycastTarget = false;
                    RectTransform sized = (RectTransform)go.transform;
                    sized.anchorMin = sized.anchorMax = Vector2.zero;
                    sized.pivot = Vector2.zero;
                    v.Sharp[chunk.Id] = img;
                }
                img.texture = chunk.MainTex;
                // This is a chunk's corner in uv. Say chunks are 512 m, a pixel is 8 m and the map
                // is 2048 pixels: X = 1 gives (64 + 1024) / 2048 = 0.53125, and cw = 64 / 2048 =
                // 0.03125.
                float cu = (chunk.X * chunk.ChunkSize / metersPerPixel + size / 2f) / size;
                float cz = (chunk.Z * chunk.ChunkSize / metersPerPixel + size / 2f) / size;
                float cw = chunk.ChunkSize / metersPerPixel / size;
                // Only chunks of the map look in use, at this level or coarser, and touching the
                // view are drawn. Coarser ones stay underneath while finer ones arrive.
                bool onView = on && chunk.Look == look && chunk.Level >= level &&
                    cu + cw > uv.xMin && cu < uv.xMax && cz + cw > uv.yMin && cz < uv.yMax;
                if (img.gameObject.activeSelf != onView)
                {
                    img.gameObject.SetActive(onView);
                }
                if (onView)
                {
                    float pw = cw / uv.width * box.width;
                    img.rectTransform.anchoredPosition = new Vector2((cu - uv.xMin) / uv.width * box.width,
                        (cz - uv.yMin) / uv.height * box.height);
                    // Half a pixel of overlap keeps seams from showing between neighbouring
                    // chunks.
                    img.rectTransform.sizeDelta = new Vector2(pw + 0.5f, pw + 0.5f);
                    // A chunk fades in (it arrives a little after the map opens, and a plain switch would pop)
                    float alpha = Mathf.Clamp01((Time.unscaledTime - chunk.ReadyAt) / 0.4f);
                    img.color = new Color(1f, 1f, 1f, alpha);
                }
            }
            if (v.Fog == null)
            {
                v.Fog = new GameFog(v.UnexploredLayer);
            }
            v.Fog.Update(raw, on ? 1f : 0f);
            // The tiles reach only as far as the explored part of the view
            Rect shownRect = on ? v.Fog.Shown(uv, box) : Rect.zero;
            v.Clip.anchoredPosition = shownRect.position;
            v.Clip.sizeDelta = shownRect.size;
            // The clip moves with the explored rectangle. The tile layer inside it is shifted back
            // by the same amount so the tiles stay where the board puts them.
            v.SharpLayer.anchoredPosition = -shownRect.position;
            if (v.DetailLayer != null)
            {
                v.DetailLayer.anchoredPosition = -shownRect.position;
            }
            // Chunks no longer in SharpMap.Ready lose their images on this board.
            foreach (long gone in new List<long>(v.Sharp.Keys))
            {
                if (!shown.Contains(gone))
                {
                    UnityEngine.Object.Destroy(v.Sharp[gone].gameObject);
                    v.Sharp.Remove(gone);
                }
            }
        }

        /// <summary>
        ///   The areas where nothing spawns (when this client knows them and
        ///   they are asked for): one image per patch, each cut to the view.
        /// </summary>
        private static void PlaceCover(Minimap map, View v)
        {
            bool shown = Plugin.NoSpawnShown && CoverOverlay.Areas.Count > 0;
            if (v.Cover == null)
            {
                // The layer is made only once there is something to show on it.
                if (!shown)
                {
                    return; // Nothing on this board, and nothing to make one for
                }
                v.Cover = Layer("BrasaVo_Cartographer_NoSpawn", v.Ground);
            }
            if (v.Cover.gameObject.activeSelf != shown)
            {
                v.Cover.gameObject.SetActive(shown);
            }
            if (!shown)
            {
                return;
            }
            // Just above the unexplored layer (or the clip)
            int after = v.UnexploredLayer != null ? v.UnexploredLayer.GetSiblingIndex() + 1
                : v.Clip != null ? v.Clip.GetSiblingIndex() + 1 : 0;
            // The cover sits just above the unexplored layer, or above the clip, or first when
            // neither exists yet. PlaceSharp can later push it up when it makes those.
            if (v.Cover.GetSiblingIndex() != after)
            {
                v.Cover.SetSiblingIndex(after);
            }

            List<CoverOverlay.Patch> areas = CoverOverlay.Areas;
            if (v.DrawnCover != CoverOverlay.Version)
            {
                v.DrawnCover = CoverOverlay.Version;
                // The images are pooled. More are made when there are more areas, and spares are
                // emptied and switched off but kept.
                while (v.CoverImages.Count < areas.Count)
                {
                    GameObject go = new GameObject("area", typeof(RectTransform), typeof(RawImage));
                    go.transform.SetParent(v.Cover, false);
                    RectTransform sized = (RectTransform)go.transform;
                    sized.anchorMin = sized.anchorMax = sized.pivot = Vector2.zero;
                    RawImage img = go.GetComponent<RawImage>();
                    img.raycastTarget = false;
                    v.CoverImages.Add(img);
                }
                for (int i = 0; i < v.CoverImages.Count; i++)
                {
                    v.CoverImages[i].texture = i < areas.Count ? areas[i].Texture : null;
                    if (i >= areas.Count && v.CoverImages[i].gameObject.activeSelf)
                    {
                        v.CoverImages[i].gameObject.SetActive(false);
                    }
                }
            }

            // Each patch's world rectangle through the board's current uv;
            // whatever falls outside the view is cut off
            Rect uv = v.Image.uvRect;
            Rect box = v.Image.rectTransform.rect;
            float world = map.m_textureSize * map.m_pixelSize;
            for (int i = 0; i < areas.Count; i++)
            {
                CoverOverlay.Patch area = areas[i];
                RawImage img = v.CoverImages[i];
                // The map is centred on the world origin and world is its full width in metres, so
                // X0 = 0 gives uv 0.5.
                float u0 = area.X0 / world + 0.5f;
                float z0 = area.Z0 / world + 0.5f;
                float uw = area.W * area.Texel / world;
                float uh = area.H * area.Texel / world;
                float x0 = Mathf.Max(u0, uv.xMin), x1 = Mathf.Min(u0 + uw, uv.xMax);
                float z0c = Mathf.Max(z0, uv.yMin), z1 = Mathf.Min(z0 + uh, uv.yMax);
                bool onView = x1 > x0 && z1 > z0c;
                if (img.gameObject.activeSelf != onView)
                {
                    img.gameObject.SetActive(onView);
                }
                if (onView)
                {
                    // Only the part inside the view is drawn, and uvRect picks the same part of
                    // the patch's texture. A patch from uv 0.4, 0.2 wide, seen through a view of
                    // 0.45 to 0.55, shows 0.45 to 0.55 with a uvRect from 0.25, 0.5 wide.
                    img.uvRect = new Rect((x0 - u0) / uw, (z0c - z0) / uh, (x1 - x0) / uw, (z1 - z0c) / uh);
                    img.rectTransform.anchoredPosition = new Vector2(
                        (x0 - uv.xMin) / uv.width * box.width,
                        (z0c - uv.yMin) / uv.height * box.height);
                    img.rectTransform.sizeDelta = new Vector2(
                        (x1 - x0) / uv.width * box.width,
                        (z1 - z0c) / uv.height * box.height);
                }
            }
        }

        /// <summary>How many no-spawn patches are on the view (for the troubleshoot panel)</summary>
        internal static int CoverShown(bool large)
        {
            View v = large ? _big : _small;
            return v != null && v.Cover != null && v.Cover.gameObject.activeInHierarchy ? v.CoverImages.Count(i => i != null && i.gameObject.activeSelf) : 0;
        }

        /// <summary>A plain box anchored at the bottom left</summary>
        private static RectTransform Layer(string name, Transform parent)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            return rect;
        }

        /// <summary>
        ///   The detail tiles on a board: a "before" and a "now" picture per
        ///   32 m tile, fading from one to the other as a tile changes.
        /// </summary>
        private static void PlaceDetails(Minimap map, View v)
        {
            if (v.DetailLayer == null)
            {
                v.DetailLayer = Layer("BrasaVo_Cartographer_Detail", v.Clip);
            }
            v.DetailLayer.SetAsLastSibling();

            if (v.DrawnDetails != DetailTiles.Version)
            {
                v.DrawnDetails = DetailTiles.Version;
                // Tiles are added or removed only when the DetailTiles version changes. Destroying
                // the "now" picture's parent removes the whole holder with both pictures.
                foreach (long gone in v.Details.Keys.Where(k => !DetailTiles.All.ContainsKey(k) && !DetailTiles.Fading.ContainsKey(k)).ToList())
                {
                    UnityEngine.Object.Destroy(v.Details[gone].transform.parent.gameObject);
                    v.Details.Remove(gone);
                }
                foreach (long key in DetailTiles.All.Keys.Concat(DetailTiles.Fading.Keys))
                {
                    if (!v.Details.ContainsKey(key))
                    {
                        GameObject go = new GameObject("tile", typeof(RectTransform));
                        go.transform.SetParent(v.DetailLayer, false);
                        RectTransform rect = (RectTransform)go.transform;
                        rect.anchorMin = rect.anchorMax = Vector2.zero;
                        rect.pivot = Vector2.zero;
                        TilePicture(go.transform, "before"); // What it looked like before
                        RawImage now = TilePicture(go.transform, "now");
                        v.Details[key] = now;
                    }
                }
            }

            RawImage img = v.Image;
            Rect uv = img.uvRect;
            Rect box = img.rectTransform.rect;
            int size = map.m_textureSize;
            float metersPerPixel = map.m_pixelSize;
            // A tile's width on the screen
            float tileScreen = Detail.TileSize / metersPerPixel / size / uv.width * box.width;

            // Tiles are 32 m. Say a pixel is 8 m and the view runs from -100 to 100 map pixels:
            // that is -800 to 800 m, so tiles -25 through 25 are asked for, around the view's
            // centre.
            if (v.DetailAlpha > 0)
            {
                const float metersPerTile = Detail.TileSize;
                float x0 = uv.xMin * size - size / 2f, x1 = uv.xMax * size - size / 2f;
                float z0 = uv.yMin * size - size / 2f, z1 = uv.yMax * size - size / 2f;
                // The tiles in view are asked for
                DetailAsker.Look(
                    Mathf.FloorToInt(x0 * metersPerPixel / metersPerTile), Mathf.FloorToInt(z0 * metersPerPixel / metersPerTile),
                    Mathf.FloorToInt(x1 * metersPerPixel / metersPerTile), Mathf.FloorToInt(z1 * metersPerPixel / metersPerTile),
                    new Vector3((x0 + x1) / 2f * metersPerPixel, 0f, (z0 + z1) / 2f * metersPerPixel), map);
            }
            // Tiles outside the view, or on a board with detail faded out, are switched off.
            foreach (var tile in v.Details)
            {
                int tx = Detail.KeyX(tile.Key), tz = Detail.KeyZ(tile.Key);
                float cu = (tx * Detail.TileSize / metersPerPixel + size / 2f) / size;
                float cz = (tz * Detail.TileSize / metersPerPixel + size / 2f) / size;
                float ow = Detail.TileSize / metersPerPixel / size;
                bool onView = v.DetailAlpha > 0 && cu + ow > uv.xMin && cu < uv.xMax && cz + ow > uv.yMin && cz < uv.yMax;
                GameObject go = tile.Value.transform.parent.gameObject;
                if (go.activeSelf != onView)
                {
                    go.SetActive(onView);
                }
                if (onView)
                {
                    RectTransform rect = (RectTransform)go.transform;
                    rect.anchoredPosition = new Vector2((cu - uv.xMin) / uv.width * box.width,
                        (cz - uv.yMin) / uv.height * box.height);
                    rect.sizeDelta = new Vector2(tileScreen + 0.5f, tileScreen + 0.5f);
                    // Child 0 is the "before" picture, made first in the holder. In the mask
                    // below, 1 means left, 2 right, 4 below and 8 above. A tile whose only painted
                    // neighbour is on its right gets 1 | 4 | 8 = 13.
                    RawImage before = go.transform.GetChild(0).GetComponent<RawImage>();
                    // The sides where no painted tile follows are open
                    int open = (!Painted(tx - 1, tz) ? 1 : 0) | (Painted(tx + 1, tz) ? 0 : 2) |
                               (Painted(tx, tz - 1) ? 0 : 4) | (Painted(tx, tz + 1) ? 0 : 8);
                    ((FadedTile)tile.Value).Open = open;
                    ((FadedTile)before).Open = open;
                    // "now" fades in over "before" as the tile changes
                    Texture2D picTexture = null, beforeTexture = null;
                    // At 1 the "now" picture shows fully, and "before" is not shown.
                    float nowFade = 1f;
                    if (DetailTiles.All.TryGetValue(tile.Key, out DetailTiles.Tile done))
                    {
                        picTexture = DetailTiles.TextureOf(done);
                        beforeTexture = done.Before;
                        nowFade = DetailTiles.Fresh(done.ChangedAt);
                    }
                    else if (DetailTiles.Fading.TryGetValue(tile.Key, out var fading))
                    {
                        beforeTexture = fading.Item1;
                        nowFade = DetailTiles.Fresh(fading.Item2);
                    }
                    Show(tile.Value, picTexture, v.DetailAlpha * nowFade);
                    // While "now" fades in over a picture it replaces, "before" stays at full
                    // strength beneath it. When a tile loses its picture, "before" instead fades
                    // out as nowFade rises.
                    Show(before, nowFade < 1f ? beforeTexture : null, picTexture != null ? v.DetailAlpha : v.DetailAlpha * (1f - nowFade));
                }
            }
        }

        /// <summary>Whether a tile holds a picture (finished or fading)</summary>
        private static bool Painted(int x, int z)
        {
            long key = Detail.Key(x, z);
            return DetailTiles.All.ContainsKey(key) || DetailTiles.Fading.ContainsKey(key);
        }

        /// <summary>One picture of a tile, filling its square</summary>
        private static RawImage TilePicture(Transform holder, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(FadedTile));
            go.transform.SetParent(holder, false);
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            FadedTile picture = go.GetComponent<FadedTile>();
            picture.raycastTarget = false;
            picture.uvRect = Detail.Own;
            return picture;
        }

        /// <summary>Shows one layer at a strength (and turns it off at nothing)</summary>
        private static void Show(RawImage img, Texture2D picture, float alpha)
        {
            // Below about half of one 8-bit alpha step the image is turned off rather than drawn
            // invisibly.
            bool on = picture != null && alpha > 0.002f;
            if (img.enabled != on)
            {
                img.enabled = on;
            }
            if (!on)
            {
                return;
            }
            if (img.texture != picture)
            {
                img.texture = picture;
            }
            img.color = new Color(1, 1, 1, alpha);
        }

        /// <summary>Places every mark through the board's current view, fading those thinned out or off the view</summary>
        private static void Place(Minimap map, View v)
        {
            RawImage raw = v.Image;
            Rect uv = raw.uvRect;
            Rect box = raw.rectTransform.rect;
            int size = map.m_textureSize;
            float metersPerPixel = map.m_pixelSize;
            // Names show only on the big board, and only below the game's own show-names zoom.
            bool showText = v.Large && map.LargeZoom < map.m_showNamesZoom;
            HashSet<string> hidden = Plugin.Hidden;
            bool showHidden = Plugin.ShowHidden != null && Plugin.ShowHidden.Value;
            float thinZoom = ThinZoom(map, v);
            // The fade's step since the last placing
            float step = (Time.unscaledTime - v.Placed) / FadeTime;
            // The step is the time since the last placing over FadeTime: a frame 0.03 s later
            // moves the fade by 0.1, so a full fade takes 0.3 s.
            v.Placed = Time.unscaledTime;
            foreach (Marker marker in v.All)
            {
                // This is the same uv mapping as the map texture: a position of 0 m lands at uv
                // 0.5.
                float u = (marker.Pos.x / metersPerPixel + size / 2f) / size;
                float z = (marker.Pos.z / metersPerPixel + size / 2f) / size;
                // The test is strictly inside the view. Marks of hidden kinds, and hidden pins
                // while they are not to be shown, also count as outside.
                bool inside = u > uv.xMin && u < uv.xMax && z > uv.yMin && z < uv.yMax && !hidden.Contains(marker.Kind) && (!marker.Hidden || showHidden);
                float target = thinZoom <= marker.UpTo ? 1f : 0f;
                // The target is 1 while the board's thinning zoom is at or under the mark's UpTo.
                // A mark entering the view, or drawn for the first time, takes its target at once.
                // Only marks already in view fade, by step each call.
                marker.Fade = inside && marker.Fade >= 0f ? Mathf.MoveTowards(marker.Fade, target, step) : target;
                bool wanted = inside && marker.Fade > 0f;
                if (marker.Rect.gameObject.activeSelf != wanted)
                {
                    marker.Rect.gameObject.SetActive(wanted);
                }
                if (wanted)
                {
                    // A CanvasGroup is added the first time a mark needs partial opacity, and it
                    // is kept after that.
                    if (marker.Group == null && marker.Fade < 1f)
                    {
                        marker.Group = marker.Rect.gameObject.AddComponent<CanvasGroup>();
                    }
                    if (marker.Group != null && marker.Group.alpha != marker.Fade)
                    {
                        marker.Group.alpha = marker.Fade;
                    }
                    // With anchors at zero, anchoredPosition counts from the layer's bottom left,
                    // the same frame as the uv mapping above.
                    Vector2 anchored = new Vector2((u - uv.xMin) / uv.width * box.width, (z - uv.yMin) / uv.height * box.height);
                    // Badges sit up and to the side of their spot
                    if (marker.Badge)
                    {
                        // A badge moves by 0.6 of its size up and to the right: a 40-wide badge
                        // sits 24 across and 24 up.
                        anchored += marker.Rect.sizeDelta * 0.6f;
                    }
                    marker.Rect.anchoredPosition = anchored;
                    // Plates only once asked for
                    if (showText && marker.Name == null && marker.Wanted != null)
                    {
                        MakeName(marker);
                    }
                    // The caption hides a plate that says the same
                    bool nameShown = showText && !(marker == _hoverMark && _hoverAlpha > 0 && marker.Wanted == (marker.HoverName ?? marker.FullName));
                    if (marker.Name != null && marker.Name.activeSelf != nameShown)
                    {
                        marker.Name.SetActive(nameShown);
                    }
                }
            }
        }

        /// <summary>The zoom thinning goes by on a board (the small one's scaled to the big one's)</summary>
        /// <remarks>0 with thinning off.</remarks>
        private static float ThinZoom(Minimap map, View v)
        {
            if (!Plugin.ThinOn)
            {
                return 0f;
            }
            if (v.Large)
            {
                return map.LargeZoom;
            }
            // The result is zero while any size it needs is missing, the same as with thinning
            // off.
            if (_big == null || _big.BasePinSize <= 0 || v.BasePinSize <= 0)
            {
                return 0f;
            }
            float bigScreen = _big.Image.rectTransform.rect.height;
            float ourScreen = v.Image.rectTransform.rect.height;
            if (bigScreen <= 0 || ourScreen <= 0)
            {
                return 0f;
            }
            // This gives the small board's view as a big-board zoom. Its uv height is scaled by
            // the share of its height one pin takes, over the big board's share. Say the small
            // board is 200 high with 40 pins and the big one 1000 high with 40 pins: a uv height
            // of 0.02 gives 0.02 × 0.2 × 25 = 0.1.
            return v.Image.uvRect.height * (v.BasePinSize / ourScreen) * (bigScreen / _big.BasePinSize);
        }

        /// <summary>The legend: the kinds found, grouped, with what is thinned out marked</summary>
        private static void RefreshLegend()
        {
            // The zoom is 0 with thinning off.
            float zoom = Plugin.ThinOn && Minimap.instance != null ? Minimap.instance.LargeZoom : 0f;
            // kind -> number shown (found but too small to see stays in grey)
            Dictionary<string, int> counts = new Dictionary<string, int>();
            HashSet<string> tooSmall = new HashSet<string>(); // Found, but only too small to see yet
            HashSet<string> stillShown = new HashSet<string>(); // Kinds with a pin still shown at this zoom
            foreach (Pin pin in Client.Pins.All)
            {
                int have;
                counts.TryGetValue(pin.Kind, out have);
                if (!Kinds.BigEnough(pin))
                {
                    // A too-small pin still makes its kind's entry, with the count unchanged, so
                    // the kind is listed in grey.
                    counts[pin.Kind] = have;
                    tooSmall.Add(pin.Kind);
                    continue;
                }
                counts[pin.Kind] = have + 1;
                if (!Kinds.Thinned(pin.Kind, pin.Source, zoom))
                {
                    stillShown.Add(pin.Kind);
                }
            }
            // A kind with any big-enough pin is not greyed because of its small ones.
            tooSmall.RemoveWhere(k => counts[k] > 0); // Wherever a big enough one came
            HashSet<string> marked = new HashSet<string>(counts.Keys.Where(k => !tooSmall.Contains(k)));
            // Whether a kind is thinned out at this zoom
            bool Lensed(string kind)
            {
                if (tooSmall.Contains(kind))
                {
                    return false;
                }
                // A kind with counted pins is thinned only when none of its pins still shows.
                // Other kinds, such as the game's places or test kinds, go by the kind's own
                // setting at this zoom.
                return marked.Contains(kind) ? !stillShown.Contains(kind) : Kinds.Thinned(kind, zoom);
            }
            // The game's places count too
            if (_gamePlaces.Count > 0)
            {
                // All of the game's places count together as the single kind "game".
                counts["game"] = _gamePlaces.Count;
            }
            if (_testKinds != null)
            {
                foreach (Kind kind in _testKinds)
                {
                    counts[kind.Id] = 1;
                }
            }
            List<Kind> shown = _testKinds ?? Kinds.All.Where(k => counts.ContainsKey(k.Id)).ToList();
            // Rebuilt whenever what is listed or folded changes
            if (string.Join(",", shown.Select(k => k.Id)) + "|" + string.Join(",", Plugin.Folded.OrderBy(g => g)) != _legendShape || Rows.Count == 0)
            {
                // The shape string holds the shown kinds' ids in order, then the folded groups
                // sorted, so folding in a different order does not rebuild the legend.
                BuildLegend(shown);
            }
            HashSet<string> hiddenKinds = Plugin.Hidden;
            foreach (LegendRow row in Rows.Skip(1)) // Count, greyed if thinned or too small, fainter if hidden
            {
                if (row.Kind.StartsWith("group:", StringComparison.Ordinal))
                {
                    string group = row.Kind.Substring(6);
                    List<Kind> members = shown.Where(k => Kinds.GroupOf(k.Id) == group).ToList();
                    int count = members.Sum(k => counts[k.Id]);
                    row.Text.text = string.Format("{0}  <color=#b0a080>{1}</color>", Localization.instance.Localize("$brasavo_cartographer_group_" + group), count);
                    // Greyed while nothing of it is seen
                    row.Text.alpha = members.Count > 0 && members.All(k => Lensed(k.Id) || tooSmall.Contains(k.Id)) ? ThinnedAlpha : 1f;
                    continue;
                }
                bool hidden = hiddenKinds.Contains(row.Kind);
                bool lensed = !hidden && Lensed(row.Kind);
                // Every listed kind is in counts, because the list is built from counts (test
                // kinds get a count of 1).
                row.Text.text = string.Format("{0}  <color=#b0a080>{1}</color>", Localization.instance.Localize("$" + Kinds.Get(row.Kind).TextKey), counts[row.Kind]);
                // Hidden kinds show at 0.35, thinned or too small ones at ThinnedAlpha, and the
                // rest in full. Hidden wins, and a hidden kind never shows the lens.
                float alpha = hidden ? 0.35f : lensed || tooSmall.Contains(row.Kind) ? ThinnedAlpha : 1f;
                Color tint = Kinds.Get(row.Kind).Tint;
                row.Icon.color = new Color(tint.r, tint.g, tint.b, alpha);
                row.Text.alpha = alpha;
                if (row.Lens != null && row.Lens.activeSelf != lensed)
                {
                    row.Lens.SetActive(lensed);
                }
            }
        }

        /// <summary>The sight panel: the explorer's rating, and a line per effect found</summary>
        /// <remarks>Built on first use (it needs the local player).</remarks>
        private static void RefreshSight()
        {
            if (_sightPanel == null || Player.m_localPlayer == null)
            {
                return;
            }
            if (_sight == null)
            {
                _sight = Words(_sightPanel, "", 17f);
                RectTransform sightBody = (RectTransform)_sight.transform;
                sightBody.anchorMin = new Vector2(0, 1);
                sightBody.anchorMax = new Vector2(0, 1);
                sightBody.pivot = new Vector2(0, 1);
                sightBody.anchoredPosition = new Vector2(10f, -6f);
                sightBody.sizeDelta = new Vector2(LegendWidth, SightRow);
                _sight.enableAutoSizing = true;
                _sight.fontSizeMin = 11f;
                _sight.fontSizeMax = 17f;
            }
            (int percent, List<Detector.SightRow> effect) = Detector.Status(Player.m_localPlayer);
            // Every line is its own row (icon and words)
            _sight.text = Localization.instance.Localize("$brasavo_cartographer_sight", string.Format("<color=#ffd27a>{0}</color>", percent));
            // The rows are pooled. More are made when more effects come, and the extras are
            // switched off when fewer remain.
            while (SightRows.Count < effect.Count)
            {
                GameObject rowObject = new GameObject("effect", typeof(RectTransform));
                rowObject.transform.SetParent(_sightPanel, false);
                RectTransform row = (RectTransform)rowObject.transform;
                row.anchorMin = new Vector2(0, 1);
                row.anchorMax = new Vector2(1, 1);
                row.pivot = new Vector2(0, 1);
                row.sizeDelta = new Vector2(-20f, SightRow);
                GameObject iconObject = new GameObject("icon", typeof(RectTransform), typeof(Image));
                iconObject.transform.SetParent(rowObject.transform, false);
                RectTransform icon = (RectTransform)iconObject.transform;
                icon.anchorMin = new Vector2(0, 0.5f);
                icon.anchorMax = new Vector2(0, 0.5f);
                icon.pivot = new Vector2(0, 0.5f);
                icon.sizeDelta = new Vector2(24f, 24f);
                Image image = iconObject.GetComponent<Image>();
                image.preserveAspect = true;
                image.raycastTarget = false;
                TMP_Text words = Words(rowObject.transform, "", 14f);
                RectTransform text = (RectTransform)words.transform;
                text.anchorMin = Vector2.zero;
                text.anchorMax = Vector2.one;
                text.offsetMin = new Vector2(RowHeight, 0);
                text.offsetMax = Vector2.zero;
                words.alignment = TextAlignmentOptions.MidlineLeft;
                words.textWrappingMode = TextWrappingModes.Normal;
                words.enableAutoSizing = true;
                words.fontSizeMin = 9f;
                words.fontSizeMax = 14f;
                SightRows.Add((image, words));
            }
            // The panel's height is 12 + 26 × (effects + 1), so two effects make it 90 high.
            for (int i = 0; i < SightRows.Count; i++)
            {
                (Image image, TMP_Text words) = SightRows[i];
                bool on = i < effect.Count;
                image.transform.parent.gameObject.SetActive(on);
                if (on)
                {
                    RectTransform rowObject = (RectTransform)image.transform.parent;
                    // Row i sits under the headline, 6 + 26 × (i + 1) down from the top.
                    rowObject.anchoredPosition = new Vector2(10f, -6f - SightRow * (i + 1));
                    image.sprite = Icons.Resolve(effect[i].Icon, null);
                    // Effects that do not apply are drawn at 0.45. An icon without a sprite is
                    // made fully clear so no plain square shows.
                    float alpha = effect[i].Rules ? 1f : 0.45f;
                    image.color = new Color(1f, 1f, 1f, image.sprite != null ? alpha : 0f);
                    words.text = effect[i].Text;
                    words.alpha = alpha;
                }
            }
            // The panel is as high as its rows
            _sightPanel.sizeDelta = new Vector2(0f, 12f + SightRow * (effect.Count + 1));
        }

        /// <summary>The sight panel's words right now (for the troubleshoot panel)</summary>
        internal static string SightText
        {
            get
            {
                return _sight == null ? null : string.Join("\n", new[] { _sight.text }.Concat(
                    SightRows.Where(r => r.text.transform.parent.gameObject.activeSelf).Select(r => r.text.text)));
            }
        }

        /// <summary>The options panel: ticks and sliders for the settings, on the big map</summary>
        private static void BuildOptions(Minimap map, Transform root)
        {
            Options.Clear();
            // The ticks are copies of the game's public-position toggle. Without it there is no
            // panel and no sliders, and the pad walks only the legend.
            if (map.m_publicPosition == null)
            {
                return;
            }
            _options = new GameObject("BrasaVo_Cartographer_Options", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            _options.SetParent(root, false);
            _options.anchorMin = _options.anchorMax = new Vector2(0, 1);
            _options.pivot = new Vector2(0, 1);
            _options.anchoredPosition = new Vector2(24f, -90f);
            _options.GetComponent<Image>().color = new Color(0, 0, 0, ThinnedAlpha);

            // The order here is the ticks' order on the panel and the pad's order through them. A
            // missing setting counts as on here and for mined-out.
            Option(map, "colour", "$brasavo_cartographer_tick_colour", () => Plugin.ColourIcons == null || Plugin.ColourIcons.Value,
                on => Plugin.ColourIcons?.TrySetFromText(on ? "true" : "false", out _));
            Option(map, "shownames", "$brasavo_cartographer_tick_shownames", () => Plugin.ShowNames != null && Plugin.ShowNames.Value,
                on => Plugin.ShowNames?.TrySetFromText(on ? "true" : "false", out _));
            Option(map, "hidden", "$brasavo_cartographer_tick_hidden", () => Plugin.ShowHidden != null && Plugin.ShowHidden.Value,
                on => { if (Plugin.ShowHidden != null) { Plugin.ShowHidden.Value = on; } });
            Option(map, "crossoffminedout", "$brasavo_cartographer_tick_crossoffminedout", () => Plugin.CrossOffMinedOut == null || Plugin.CrossOffMinedOut.Value,
                on => Plugin.CrossOffMinedOut?.TrySetFromText(on ? "true" : "false", out _));
            Option(map, "wisp", "$brasavo_cartographer_tick_wisp", () => Plugin.HideMine != null && Plugin.HideMine.Value,
                on => { if (Plugin.HideMine != null) { Plugin.HideMine.Value = on; } });
            Option(map, "style", "$brasavo_cartographer_tick_style", () => Plugin.Look == Plugin.MapLook.Atlas,
                on => Plugin.MapStyle?.TrySetFromText(on ? "Atlas" : "Game", out _));
            Option(map, "nospawn", "$brasavo_cartographer_tick_nospawn", () => Plugin.NoSpawnAreas != null && Plugin.NoSpawnAreas.Value,
                on => Plugin.NoSpawnAreas?.TrySetFromText(on ? "true" : "false", out _));
            _options.Find("nospawn")?.gameObject.SetActive(Plugin.NoSpawnAllowedHere);
            // Sliders take the rows after the ticks, and ReflowOptions packs everything again.
            // SliderRow copies a tick's words for its label, so the ticks must come first.
            _iconSize = PercentSlider("iconsize", "$brasavo_cartographer_tick_iconsize", Options.Count, Plugin.IconSize, Plugin.IconSizeLeast, Plugin.IconSizeMost);
            _patchSize = PatchSizeSlider(Options.Count + 1);
            _fadeDistance = PercentSlider("fadedistance", "$brasavo_cartographer_tick_fadedistance", Options.Count + 2, Plugin.FadeDistance, Plugin.FadeDistanceLeast, Plugin.FadeDistanceMost);
            // This row is hidden while thinning is off. Update shows it again once thinning comes
            // on.
            _fadeDistance.transform.parent.gameObject.SetActive(Plugin.ThinOn);
            ReflowOptions(); // Last (some ticks may not be shown)
            _options.gameObject.SetActive(false);
        }

        /// <summary>One row per shown tick and slider, packed together without gaps</summary>
        private static void ReflowOptions()
        {
            if (_options == null)
            {
                return;
            }
            int row = 0;
            // Each row's centre is at -6 - 40 × (row + 0.5), so -26, -66 and so on. Ticks sit by
            // their centre at x 290; slider rows start at x 0.
            foreach ((Toggle toggle, Func<bool> get) in Options)
            {
                if (toggle != null && toggle.gameObject.activeSelf)
                {
                    ((RectTransform)toggle.transform).anchoredPosition = new Vector2(290f, -6f - OptionRow * (row++ + 0.5f));
                }
            }
            foreach (string sliderRow in new[] { "iconsize", "patchsize", "fadedistance" })
            {
                if (_options.Find(sliderRow) is RectTransform slider && slider.gameObject.activeSelf)
                {
                    slider.anchoredPosition = new Vector2(0, -6f - OptionRow * (row++ + 0.5f));
                }
            }
            // Seven ticks and three sliders make 10 rows: 400 + 12 = 412 high, with
            // OptionFontLeast as the margin at the bottom.
            _options.sizeDelta = new Vector2(OptionsWidth, row * OptionRow + OptionFontLeast);
        }

        /// <summary>One tick: a copy of the game's public-position toggle with our own words</summary>
        private static void Option(Minimap map, string name, string textKey, Func<bool> get, Action<bool> set)
        {
            GameObject made = UnityEngine.Object.Instantiate(map.m_publicPosition.gameObject, _options, false);
            made.name = name;
            // Left alone, a copy would answer to the original's pad key
            foreach (UIGamePad gamePad in made.GetComponentsInChildren<UIGamePad>(true))
            {
                UnityEngine.Object.DestroyImmediate(gamePad);
            }
            Transform pad = made.transform.Find("gamepad_hint");
            if (pad != null)
            {
                UnityEngine.Object.DestroyImmediate(pad.gameObject);
            }
            made.SetActive(true);
            RectTransform rect = (RectTransform)made.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(290f, -6f - OptionRow * (Options.Count + 0.5f));
            Toggle toggle = made.GetComponent<Toggle>();
            // A fresh event, so the copy no longer drives the game's own setting. Our listener is
            // added below.
            toggle.onValueChanged = new Toggle.ToggleEvent();
            // Taken out of any toggle group, so the ticks do not switch each other off.
            toggle.group = null;
            if (toggle.graphic is Image box)
            {
                Sprite tick = Icons.Mod("ui_tick"); // A tick of our own
                if (tick != null)
                {
                    box.sprite = tick;
                    box.preserveAspect = true;
                }
            }
            TMP_Text text = made.GetComponentInChildren<TMP_Text>(true);
            if (text != null)
            {
                RectTransform textRect = (RectTransform)text.transform;
                textRect.anchorMin = textRect.anchorMax = new Vector2(0, 0.5f);
                textRect.pivot = new Vector2(1, 0.5f);
                // The words are right-pivoted 10 left of the box and 260 wide, so they end just
                // left of the tick.
                textRect.anchoredPosition = new Vector2(-10f, 0); // Left of the box
                textRect.sizeDelta = new Vector2(260f, OptionRow - 2);
                text.alignment = TextAlignmentOptions.MidlineRight;
                text.textWrappingMode = TextWrappingModes.Normal;
                text.enableAutoSizing = true;
                text.fontSizeMin = OptionFontLeast;
                text.fontSizeMax = 18f;
                text.fontSize = 18f;
                text.overflowMode = TextOverflowModes.Ellipsis;
                text.text = Localization.instance.Localize(textKey);
            }
            // The tick is set without notifying, so building the panel does not write the setting
            // back.
            toggle.SetIsOnWithoutNotify(get());
            toggle.onValueChanged.AddListener(on => set(on));
            Options.Add((toggle, get));
        }

        /// <summary>A percent as the slider's value (ten steps to a doubling around 100)</summary>
        private static float SliderOf(int percent)
        {
            // Ten steps to a doubling around 100%. So 200 gives 10, 50 gives -10, and 141 gives
            // round(10 × 0.496) = 5. Percents under 1 count as 1, so the logarithm stays finite.
            return Mathf.Round(SliderSteps * Mathf.Log(Mathf.Max(percent, 1) / 100f, 2f));
        }

        /// <summary>Back to a percent within the range's own ends</summary>
        private static int PercentOf(float slider, int least, int most)
        {
            // This undoes SliderOf: 5 gives 100 × 2^0.5 ≈ 141. Rounding and the clamp keep the
            // stored value within the slider's own least and most.
            return Mathf.Clamp(Mathf.RoundToInt(100f * Mathf.Pow(2f, slider / SliderSteps)), least, most);
        }

        /// <summary>A percent slider backed by a setting</summary>
        private static Slider PercentSlider(string name, string textKey, int row, Setting<int> setting, int least, int most)
        {
            Slider slider = SliderRow(name, Localization.instance.Localize(textKey), row, out _);
            // 50 to 200 percent become slider values -10 to 10.
            slider.minValue = SliderOf(least);
            slider.maxValue = SliderOf(most);
            slider.wholeNumbers = true;
            slider.navigation = new Navigation { mode = Navigation.Mode.None }; // The pad steps it through Navigate
            // With no setting, the slider starts at 100%, which is 0.
            slider.SetValueWithoutNotify(SliderOf(setting?.Value ?? 100));
            slider.onValueChanged.AddListener(v => setting?.TrySetFromText(PercentOf(v, least, most).ToString(), out _));
            return slider;
        }

        /// <summary>Switches the patch outlines between the three preset sizes</summary>
        private static Slider PatchSizeSlider(int row)
        {
            Slider slider = SliderRow("patchsize", "", row, out _patchSizeLabel);
            slider.minValue = 0;
            slider.maxValue = 2;
            slider.wholeNumbers = true;
            slider.navigation = new Navigation { mode = Navigation.Mode.None }; // The pad steps it through Navigate
            slider.SetValueWithoutNotify((int)Plugin.Patches);
            // The values 0, 1 and 2 become the PatchSizes value of that number, written by its
            // name.
            slider.onValueChanged.AddListener(v => Plugin.PatchSize?.TrySetFromText(((Plugin.PatchSizes)Mathf.RoundToInt(v)).ToString(), out _));
            WritePatchSizeLabel();
            return slider;
        }

        /// <summary>The patch size slider's label for a size</summary>
        internal static string PatchSizeText(Plugin.PatchSizes size)
        {
            return Localization.instance.Localize("$brasavo_cartographer_tick_patchsize", Localization.instance.Localize("$brasavo_cartographer_patchsize_" + size.ToString().ToLowerInvariant()));
        }

        /// <summary>Writes the patch size slider's label</summary>
        private static void WritePatchSizeLabel()
        {
            if (_patchSizeLabel == null || Localization.instance == null)
            {
                return;
            }
            string wanted = PatchSizeText(Plugin.Patches);
            if (_patchSizeLabel.text != wanted)
            {
                _patchSizeLabel.text = wanted;
            }
        }

        /// <summary>The patch size slider and its label (for tests)</summary>
        internal static (Slider slider, string word) PatchSliderForTest()
        {
            return (_patchSize, _patchSizeLabel != null ? _patchSizeLabel.text : null);
        }

        /// <summary>A panel row: a slider beside a label of its own</summary>
        private static Slider SliderRow(string name, string labelText, int row, out TMP_Text label)
        {
            label = null;
            RectTransform rowObject = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rowObject.SetParent(_options, false);
            rowObject.anchorMin = rowObject.anchorMax = new Vector2(0, 1);
            rowObject.pivot = new Vector2(0, 0.5f);
            rowObject.anchoredPosition = new Vector2(0f, -6f - OptionRow * (row + 0.5f));
            rowObject.sizeDelta = new Vector2(OptionsWidth, OptionRow);

            // A tick must already be built. Without one the row gets no label, and the patch size
            // label stays null.
            TMP_Text sample = _options.GetComponentInChildren<TMP_Text>(true); // A tick's words, for their look
            if (sample != null)
            {
                label = UnityEngine.Object.Instantiate(sample.gameObject, rowObject, false).GetComponent<TMP_Text>();
                label.name = "label";
                RectTransform labelRect = (RectTransform)label.transform;
                labelRect.anchorMin = labelRect.anchorMax = new Vector2(0, 0.5f);
                labelRect.pivot = new Vector2(1, 0.5f);
                // The label spans x 10 to 186. The slider (right-pivoted at 306, 110 wide) spans
                // 196 to 306 inside the 320-wide panel.
                labelRect.anchoredPosition = new Vector2(186f, 0);
                labelRect.sizeDelta = new Vector2(176f, OptionRow - 2);
                label.alignment = TextAlignmentOptions.MidlineRight;
                label.text = labelText;
            }

            GameObject made = UnityEngine.UI.DefaultControls.CreateSlider(new UnityEngine.UI.DefaultControls.Resources());
            made.name = "slider";
            made.transform.SetParent(rowObject, false);
            RectTransform sliderRect = (RectTransform)made.transform;
            sliderRect.anchorMin = sliderRect.anchorMax = new Vector2(0, 0.5f);
            sliderRect.pivot = new Vector2(1, 0.5f);
            sliderRect.anchoredPosition = new Vector2(306f, 0);
            sliderRect.sizeDelta = new Vector2(110f, OptionFontLeast + 6f);
            Transform background = made.transform.Find("Background");
            if (background != null)
            {
                background.GetComponent<Image>().color = new Color(0.12f, 0.10f, 0.08f, 0.95f);
            }
            Transform fill = made.transform.Find("Fill Area/Fill");
            if (fill != null)
            {
                fill.GetComponent<Image>().color = new Color(0.95f, 0.66f, 0.25f, 0.9f);
            }
            Transform handle = made.transform.Find("Handle Slide Area/Handle");
            if (handle != null)
            {
                handle.GetComponent<Image>().color = new Color(0.98f, 0.9f, 0.72f, 1f);
                ((RectTransform)handle).sizeDelta = new Vector2(OptionFontLeast, 0);
            }
            return made.GetComponent<Slider>();
        }

        /// <summary>Finds the map's key hints, and adds one for naming a pin</summary>
        private static void FindHints(Minimap map)
        {
            // Cleared first, so a map without these hints keeps none from the map before.
            _hintName = null;
            _hintAdd = null;
            _hintRemove = null;
            _hintCross = null;
            _hintRemoveText = null;
            _hintCrossText = null;
            Transform hud = map.m_largeRoot.transform.Find("KeyHints/keyboard_hints");
            if (hud == null)
            {
                return;
            }
            _hintAdd = hud.Find("AddPin")?.gameObject;
            Transform cross = hud.Find("CrossOffPin");
            _hintCross = cross?.Find("Label")?.GetComponent<TMP_Text>();
            _hintRemove = hud.Find("RemovePin/Label")?.GetComponent<TMP_Text>();
            if (cross != null)
            {
                _hintName = UnityEngine.Object.Instantiate(cross.gameObject, hud, false);
                _hintName.name = "BrasaVo_Cartographer_NameMark";
                // The copy goes right after the cross-off hint it was made from, and stays hidden
                // until our tab shows it.
                _hintName.transform.SetSiblingIndex(cross.GetSiblingIndex() + 1);
                _hintName.SetActive(false);
            }
        }

        /// <summary>Our key hints on our tab, the game's on its own</summary>
        private static void ShowHints(bool tab)
        {
            if (_hintAdd != null && _hintAdd.activeSelf == tab)
            {
                _hintAdd.SetActive(!tab); // No adding pins on our tab
            }
            if (_hintName != null)
            {
                if (_hintName.activeSelf != tab)
                {
                    _hintName.SetActive(tab);
                }
                // Written again every visit (the language may have changed)
                TMP_Text nameText = _hintName.GetComponentInChildren<TMP_Text>(true);
                // NameKey replaces "Alt +" only where the translated text contains exactly that.
                string nameWanted = Localization.instance.Localize("$brasavo_cartographer_hint_name").Replace("Alt +", NameKey);
                if (nameText != null && tab && nameText.text != nameWanted)
                {
                    nameText.text = nameWanted;
                }
            }
            Retell(_hintCross, ref _hintCrossText, tab, "$brasavo_cartographer_hint_cross");
            Retell(_hintRemove, ref _hintRemoveText, tab, "$brasavo_cartographer_hint_hide");
        }

        /// <summary>Sets a key hint's words under our tab (remembering the game's), and back again after</summary>
        private static void Retell(TMP_Text label, ref string gameText, bool tab, string ours)
        {
            if (label == null)
            {
                return;
            }
            string text = Localization.instance.Localize(ours);
            // The game's words are remembered whenever the label differs from ours, then swapped
            // out. When leaving, they come back only if the label still shows ours.
            if (tab && label.text != text)
            {
                gameText = label.text;
                label.text = text;
            }
            else if (!tab && gameText != null && label.text == text)
            {
                label.text = Localization.instance.Localize(gameText);
            }
        }

        /// <summary>Test seam: lay the legend out for whatever kinds are handed over</summary>
        internal static void BuildLegendForTest(List<Kind> kinds)
        {
            _testKinds = kinds;
            BuildLegend(kinds);
        }

        /// <summary>Test seam: back to the real kinds</summary>
        internal static void EndLegendTest()
        {
            _testKinds = null;
            _nextLegend = 0f; // Rebuilt at the next look while the map is open
        }

        /// <summary>The pad hints (crossing off, hiding, naming a pin) in our words under our tab</summary>
        private static void TellPadHints(Minimap map, bool tab)
        {
            if (!tab)
            {
                // Back to the game's words
                foreach (var seen in PadHintsAsGame)
                {
                    if (seen.Key != null)
                    {
                        seen.Key.text = seen.Value;
                    }
                }
                PadHintsAsGame.Clear();
                return;
            }
            // The game's words are known only once Retell has run on our tab, which Update does
            // after this call. On the first frame on our tab, the pad hints therefore wait a
            // frame.
            if (_hintCrossText == null || _hintRemoveText == null)
            {
                return;
            }
            string addWord = _hintAdd?.GetComponentInChildren<TMP_Text>(true)?.text;
            foreach (string layer in new[] { "KeyHints/gamepad_hints", "KeyHints/gamepadmouse_hints" })
            {
                Transform root = map.m_largeRoot.transform.Find(layer);
                if (root == null || !root.gameObject.activeInHierarchy)
                {
                    continue;
                }
                foreach (TMP_Text word in root.GetComponentsInChildren<TMP_Text>())
                {
                    string now = word.text;
                    string ours = now;
                    // A pad hint that ends with the keyboard hint's words has only that ending
                    // replaced. The button glyph before it stays.
                    if (now.EndsWith(_hintCrossText))
                    {
                        ours = now.Substring(0, now.Length - _hintCrossText.Length) + Localization.instance.Localize("$brasavo_cartographer_hint_cross");
                    }
                    else if (now.EndsWith(_hintRemoveText))
                    {
                        ours = now.Substring(0, now.Length - _hintRemoveText.Length) + Localization.instance.Localize("$brasavo_cartographer_hint_hide");
                    }
                    else if (addWord != null && now.EndsWith(addWord))
                    {
                        ours = now.Substring(0, now.Length - addWord.Length) + Localization.instance.Localize("$brasavo_cartographer_hint_name_pad");
                    }
                    else if (word.name == "Text - HidePin")
                    {
                        // The key's glyph stays, the words after it are ours
                        int close = now.IndexOf("</mspace>", StringComparison.Ordinal);
                        if (close >= 0)
                        {
                            ours = now.Substring(0, close + "</mspace>".Length) + Localization.instance.Localize("$brasavo_cartographer_hint_dpad");
                        }
                    }
                    if (ours != now)
                    {
                        // The game's words are remembered once, to put back
                        if (!PadHintsAsGame.ContainsKey(word))
                        {
                            // Only the first words seen are kept, so ours are never remembered as
                            // the game's.
                            PadHintsAsGame[word] = now;
                        }
                        word.text = ours;
                    }
                }
            }
        }

        /// <summary>The game's pad hint words we replaced</summary>
        private static readonly Dictionary<TMP_Text, string> PadHintsAsGame = new Dictionary<TMP_Text, string>();

        /// <summary>The legend is written again at the next look</summary>
        internal static void LegendChanged()
        {
            _nextLegend = 0f;
        }

        /// <summary>The fade setting changed: both boards are drawn anew</summary>
        internal static void FadeChanged()
        {
            if (_big != null)
            {
                _big.DrawnVersion = -1;
            }
            if (_small != null)
            {
                _small.DrawnVersion = -1;
            }
            LegendChanged();
        }

        /// <summary>The patch size changed: both boards are drawn anew, the slider follows</summary>
        internal static void PatchSizeChanged()
        {
            if (_big != null)
            {
                _big.DrawnVersion = -1;
            }
            if (_small != null)
            {
                _small.DrawnVersion = -1;
            }
            LegendChanged();
            if (_patchSize != null && !Mathf.Approximately(_patchSize.value, (int)Plugin.Patches))
            {
                _patchSize.SetValueWithoutNotify((int)Plugin.Patches);
            }
            WritePatchSizeLabel();
        }

        /// <summary>The mined-out setting changed: both boards are drawn anew</summary>
        internal static void MinedOutShownChanged()
        {
            if (_big != null)
            {
                _big.DrawnVersion = -1;
            }
            if (_small != null)
            {
                _small.DrawnVersion = -1;
            }
            LegendChanged();
        }

        /// <summary>Lays the legend out: a heading, then a scrolling window of groups and their kinds</summary>
        private static void BuildLegend(List<Kind> kinds)
        {
            foreach (LegendRow old in Rows)
            {
                UnityEngine.Object.Destroy(old.Root);
            }
            Rows.Clear();
            // The scroll position is read before the old window is destroyed.
            float scrolled = _legendContent != null ? _legendContent.anchoredPosition.y : 0f; // Kept across the rebuild
            if (_legendScroll != null)
            {
                UnityEngine.Object.Destroy(_legendScroll.gameObject);
            }
            HashSet<string> folded = Plugin.Folded;
            _legendShape = string.Join(",", kinds.Select(k => k.Id)) + "|" + string.Join(",", folded.OrderBy(g => g));

            GameObject heading = new GameObject("heading", typeof(RectTransform));
            heading.transform.SetParent(_legend, false);
            RectTransform headingRect = (RectTransform)heading.transform;
            headingRect.anchorMin = headingRect.anchorMax = new Vector2(0, 1);
            headingRect.pivot = new Vector2(0, 1);
            headingRect.sizeDelta = new Vector2(LegendWidth, 42f);
            headingRect.anchoredPosition = new Vector2(10f, -6f);
            string headingKey = kinds.Count == 0
                ? (Plugin.AlwaysOn != null && Plugin.AlwaysOn.Value ? "$brasavo_cartographer_legend_empty_always" : "$brasavo_cartographer_legend_empty")
                : "$brasavo_cartographer_legend";
            TMP_Text title = Words(heading.transform, Localization.instance.Localize(headingKey), 16f);
            ((RectTransform)title.transform).sizeDelta = headingRect.sizeDelta;
            title.textWrappingMode = TextWrappingModes.Normal;
            // The heading is always Rows[0], which other code skips.
            Rows.Add(new LegendRow { Kind = "", Root = heading, Text = title });

            // This sits below the heading: 6 + 42 = 48, plus 3.
            const float windowTop = -51f;
            GameObject window = new GameObject("BrasaVo_Cartographer_LegendWindow", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            window.transform.SetParent(_legend, false);
            RectTransform windowRect = (RectTransform)window.transform;
            windowRect.anchorMin = windowRect.anchorMax = new Vector2(0, 1);
            windowRect.pivot = new Vector2(0, 1);
            windowRect.anchoredPosition = new Vector2(0f, windowTop);
            window.GetComponent<Image>().color = new Color(0, 0, 0, 0.01f); // Catches the scroll wheel
            _legendContent = new GameObject("rows", typeof(RectTransform)).GetComponent<RectTransform>();
            _legendContent.SetParent(windowRect, false);
            _legendContent.anchorMin = _legendContent.anchorMax = new Vector2(0, 1);
            _legendContent.pivot = new Vector2(0, 1);
            _legendContent.anchoredPosition = Vector2.zero;
            if (_chevron == null)
            {
                _chevron = Chevron();
            }
            if (_lens == null)
            {
                _lens = Lens();
            }

            float y = 0f;
            foreach (string group in Kinds.Groups)
            {
                List<Kind> members = kinds.Where(k => Kinds.GroupOf(k.Id) == group).ToList();
                if (members.Count == 0)
                {
                    continue;
                }
                bool open = !folded.Contains(group);
                // Clicking a group folds or unfolds it. A folded group shows only its own row.
                GameObject groupRow = Row("group:" + group, 10f, y, () => Plugin.ToggleFolded(group));
                Image chevron = Icon(groupRow.transform, _chevron, 15f, 4f);
                // Turned -90, pointing down, when open; pointing right when folded.
                chevron.transform.localRotation = Quaternion.Euler(0f, 0f, open ? -90f : 0f);
                chevron.color = new Color(1f, 0.85f, 0.55f);
                TMP_Text groupText = Label(groupRow.transform, 25f, 17f);
                groupText.fontStyle = FontStyles.Bold;
                Rows.Add(new LegendRow { Kind = "group:" + group, Root = groupRow, Icon = chevron, Text = groupText });
                y -= RowHeight;
                if (!open)
                {
                    continue;
                }
                foreach (Kind kind in members)
                {
                    string id = kind.Id;
                    // Clicking a kind hides or shows it.
                    GameObject kindRow = Row(id, 22f, y, () => Plugin.ToggleHidden(id));
                    Image icon = Icon(kindRow.transform, Icons.For(kind), 26f, 0f);
                    TMP_Text text = Label(kindRow.transform, 34f, 16f);
                    Image lens = Icon(kindRow.transform, _lens, 15f, 15f);
                    ((RectTransform)lens.transform).anchoredPosition += new Vector2(0f, -6f);
                    lens.gameObject.name = "lens";
                    lens.gameObject.SetActive(false);
                    Rows.Add(new LegendRow { Kind = id, Root = kindRow, Icon = icon, Text = text, Lens = lens.gameObject });
                    y -= RowHeight;
                }
            }

            float contentHeight = -y + 4f;
            _legendContent.sizeDelta = new Vector2(270f, contentHeight);
            // As tall as the rows, within what the screen leaves over the sight panel
            float room = ((RectTransform)_legend.parent).rect.height - 90f - 90f + windowTop - SightRoom;
            // The room is what the parent leaves after 90 above and below, the heading and
            // SightRoom: a 1080-high parent gives 1080 − 180 − 51 − 170 = 679. The window is as
            // tall as its rows, at least one row and at most that room, and the room never counts
            // as less than 120.
            float windowHeight = Mathf.Clamp(contentHeight, RowHeight, Mathf.Max(120f, room));
            windowRect.sizeDelta = new Vector2(270f, windowHeight);
            ScrollRect scroll = window.GetComponent<ScrollRect>();
            scroll.viewport = windowRect;
            scroll.content = _legendContent;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = RowHeight;
            scroll.inertia = false;
            _legendScroll = scroll;
            // The kept scroll is clamped to the new content, at most content height minus window
            // height.
            _legendContent.anchoredPosition = new Vector2(0f, Mathf.Clamp(scrolled, 0f, Mathf.Max(0f, contentHeight - windowHeight)));
            // The legend's height is the heading, plus the window, plus 8.
            _legend.sizeDelta = new Vector2(270f, -windowTop + windowHeight + 8f);
        }

        /// <summary>A clickable legend row</summary>
        private static GameObject Row(string name, float x, float y, UnityEngine.Events.UnityAction click)
        {
            GameObject row = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            row.transform.SetParent(_legendContent, false);
            RectTransform rect = (RectTransform)row.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 1);
            // Width shrinks with the indent so every row ends at the same right edge: an indent of
            // 10 gives 250, 22 gives 238.
            rect.sizeDelta = new Vector2(LegendWidth - x + 10f, RowHeight);
            rect.anchoredPosition = new Vector2(x, y);
            row.GetComponent<Image>().color = new Color(0, 0, 0, 0.01f); // Catches the click
            row.GetComponent<Button>().onClick.AddListener(click);
            return row;
        }

        /// <summary>A square icon in a row, from its left edge</summary>
        private static Image Icon(Transform row, Sprite sprite, float size, float x)
        {
            GameObject made = new GameObject("icon", typeof(RectTransform), typeof(Image));
            made.transform.SetParent(row, false);
            RectTransform rect = (RectTransform)made.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(size, size);
            // x is the icon's left edge; its centre is half its size further right.
            rect.anchoredPosition = new Vector2(x + size / 2f, 0f);
            Image image = made.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>A row's words, filling it from the left</summary>
        private static TMP_Text Label(Transform row, float left, float size)
        {
            TMP_Text label = Words(row, "", size);
            RectTransform rect = (RectTransform)label.transform;
            rect.anchorMin = new Vector2(0, 0);
            rect.anchorMax = new Vector2(1, 1);
            rect.offsetMin = new Vector2(left, 0);
            rect.offsetMax = Vector2.zero;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            return label;
        }

        /// <summary>A fold arrow, drawn as a soft-edged triangle pointing right</summary>
        private static Sprite Chevron()
        {
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            Color32[] pixels = new Color32[32 * 32];
            for (int row = 0; row < 32; row++)
            {
                for (int column = 0; column < 32; column++)
                {
                    float px = column + 0.5f;
                    float py = row + 0.5f;
                    // The left edge is at x 8, and the slanted edges run from the tip at x 26 to a
                    // half-height of 12 at the left edge, spanning y 4 to 28. Adding 0.5 and
                    // clamping makes a one-pixel soft edge.
                    float fromLeft = px - 8f;
                    float fromSlant = (26f - px) * 12f / 18f - Mathf.Abs(py - 16f);
                    float alpha = Mathf.Clamp01(Mathf.Min(fromLeft, fromSlant) + 0.5f);
                    pixels[row * 32 + column] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        }

        /// <summary>The magnifying-glass badge: a ring and a handle, outlined dark</summary>
        private static Sprite Lens()
        {
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            Color32[] pixels = new Color32[32 * 32];
            Color light = new Color(1f, 0.92f, 0.75f);
            Color dark = new Color(0.12f, 0.09f, 0.06f);
            Vector2 centre = new Vector2(13f, 19f);
            Vector2 handleStart = new Vector2(19f, 13f);
            Vector2 handleEnd = new Vector2(27f, 5f);
            for (int row = 0; row < 32; row++)
            {
                for (int column = 0; column < 32; column++)
                {
                    Vector2 p = new Vector2(column + 0.5f, row + 0.5f);
                    // A ring of radius 8 around (13, 19), with a handle from (19, 13) to (27, 5).
                    // Light within 1.5 of the ring or 2.2 of the handle, dark out to 3 and 3.7.
                    // Inside 6.5 of the centre the glass is filled faintly at 0.35.
                    float ring = Mathf.Abs(Vector2.Distance(p, centre) - 8f);
                    float along = Mathf.Clamp01(Vector2.Dot(p - handleStart, handleEnd - handleStart) / (handleEnd - handleStart).sqrMagnitude);
                    float handle = Vector2.Distance(p, handleStart + along * (handleEnd - handleStart));
                    float inner = Mathf.Clamp01(0.5f - Mathf.Min(ring - 1.5f, handle - 2.2f));
                    float outer = Mathf.Clamp01(0.5f - Mathf.Min(ring - 3f, handle - 3.7f));
                    float glass = Vector2.Distance(p, centre) < 6.5f ? 0.35f : 0f;
                    Color colour = Color.Lerp(dark, light, inner);
                    pixels[row * 32 + column] = new Color(colour.r, colour.g, colour.b, Mathf.Max(outer, glass));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        }

        /// <summary>Whether the pointer is over the legend while it has something to scroll</summary>
        internal static bool PointerOverLegend()
        {
            // True only while the rows are taller than the window by more than a pixel.
            if (_legendScroll == null || !_legendScroll.gameObject.activeInHierarchy || _legendContent == null
                || _legendContent.rect.height <= ((RectTransform)_legendScroll.transform).rect.height + 1f)
            {
                return false;
            }
            Canvas canvas = _legendScroll.GetComponentInParent<Canvas>();
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint((RectTransform)_legendScroll.transform, ZInput.pointerPosition, camera);
        }

        /// <summary>Scrolls the legend so that one of its rows is in view</summary>
        private static void ShowInLegend(Transform row)
        {
            if (_legendScroll == null || _legendContent == null || row == null || row.parent != _legendContent)
            {
                return;
            }
            RectTransform rect = (RectTransform)row;
            float windowHeight = ((RectTransform)_legendScroll.transform).rect.height;
            float top = -rect.anchoredPosition.y;
            float bottom = top + rect.rect.height;
            Vector2 scrolled = _legendContent.anchoredPosition;
            // Both are measured downward from the content's top, as the scroll offset is. A row at
            // -300, 30 high, in a 200-high window scrolled to 0, has its bottom at 330, so the
            // content scrolls to 130.
            if (top < scrolled.y)
            {
                scrolled.y = top;
            }
            else if (bottom > scrolled.y + windowHeight)
            {
                scrolled.y = bottom - windowHeight;
            }
            _legendContent.anchoredPosition = scrolled;
        }

        /// <summary>Kinds handed over by a test (null otherwise)</summary>
        private static List<Kind> _testKinds;

        /// <summary>What the legend was last built for</summary>
        private static string _legendShape;

        /// <summary>The legend's scrolling window and its rows</summary>
        private static UnityEngine.UI.ScrollRect _legendScroll;
        private static UnityEngine.RectTransform _legendContent;

        /// <summary>A group's fold arrow (drawn, as this font cannot write one)</summary>
        private static Sprite _chevron;
    }
}
