/*
 * Adds a second tab to the game's map. While that tab is chosen, it draws its own layer on both
 * the large and the small map: the client's shared pins, the game's location and event pins, and
 * the player pins. The large map also gets a legend, a sight panel, quick-setting ticks and
 * sliders, and tiled detail imagery clipped to what the fog shows. Update drives everything each
 * frame. It builds the UI once per Minimap instance. Show swaps the fog texture and the game's
 * pins in or out when the tab turns on or off. Markers are rebuilt when the pin version, language,
 * name mode or game-place count changes, and Place positions and fades them. The static state
 * belongs to one built map at a time: Forget clears it before each Build, and Redraw throws away
 * drawn markers so the next Update builds them over. The small map's zoom is kept separately for
 * each tab and saved back to percent settings about a second after it stops changing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BrasaVo.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrasaVo.Cartographer
{
    /// <summary>
    /// Cartographer's own tab inside the vanilla map: our shared marks, the game's places and
    /// the players on both the large and the small map, with a legend, quick settings, a
    /// sight panel and the detailed map drawn under them. Two tabs say which view is up.
    /// </summary>
    internal static class MapTab
    {
        /// <summary>
        /// Field references into the game's map, read and written by reference. The fog texture is
        /// put back when the tab hides, and the pin list is scanned by PutAwayGamePins and
        /// CollectGamePlaces.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, Texture2D> GameFog =
            AccessTools.FieldRefAccess<Minimap, Texture2D>("m_fogTexture");
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> GamePins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
        /// <summary>
        /// The game's name-tag prefab, cloned both for our marks' names and for the hover plate.
        /// The player pin list is mirrored by RefreshPlayers. The update flag is set by Show so the
        /// game lays its pins out again.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, GameObject> PinNamePrefab =
            AccessTools.FieldRefAccess<Minimap, GameObject>("m_pinNamePrefab");
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> PlayerPins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_playerPins");
        private static readonly AccessTools.FieldRef<Minimap, bool> PinUpdateRequired =
            AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");

        // Looked up by name, so an install where these are not here anymore runs on.
        private static readonly MethodInfo ScreenToWorld = AccessTools.Method(
            typeof(Minimap), "ScreenToWorld", new[] { typeof(Vector3) });
        private static readonly PropertyInfo InteractRadius =
            AccessTools.Property(typeof(Minimap), "InteractRadius");

        /// <summary>
        /// Typed delegates used by Under. Under returns null when either delegate is null, so
        /// clicks, pad actions and hiding then find no mark and do nothing.
        /// </summary>
        internal static readonly Func<Minimap, Vector3, Vector3> ScreenToWorldOf =
            typeof(Minimap).LivesOn<Func<Minimap, Vector3, Vector3>>("ScreenToWorld");
        private static readonly Func<Minimap, float> InteractRadiusOf =
            typeof(Minimap).LivesOn<Func<Minimap, float>>("get_InteractRadius");

        // How far past the game's own smallest zoom the little map reaches on the tab, and
        // how much closer it starts there.
        const float ExtraZoom = 4f;
        /// <summary>
        /// Example: with a game minimum zoom of 0.01, the tab allows 0.0025. With no saved tab zoom
        /// and an own zoom of 0.04, the small map first opens on the tab at 0.02.
        /// </summary>
        const float SmallCloser = 2f;

        /// <summary>
        /// Read from map.m_minZoom by KeepZoom before KeepZoom lowers it, so it holds the game's
        /// value. It is the base that the percent zoom settings are measured against. Forget sets
        /// it back to 0 so the next map's value is read afresh.
        /// </summary>
        private static float _gameMinZoom;              // captured once
        /// <summary>
        /// Pin types whose game pins CollectGamePlaces copies onto our layer, keyed by position.
        /// Death pins are skipped while grave marks are on, and boss pins are skipped near a boss
        /// mark of ours.
        /// </summary>
        private static readonly Minimap.PinType[] GameMarked =
        {
            Minimap.PinType.Death, Minimap.PinType.EventArea, Minimap.PinType.Boss,
            Minimap.PinType.Icon3, Minimap.PinType.Icon4, Minimap.PinType.RandomEvent,
        };

        /// <summary>
        /// Pin types the game may keep drawing itself while the tab is up. PutAwayGamePins still
        /// hides any of them that has a copy in _gamePlaces at the same position, so the same place
        /// is drawn once.
        /// </summary>
        private static readonly HashSet<Minimap.PinType> GameShown = new HashSet<Minimap.PinType>
        {
            Minimap.PinType.Death, Minimap.PinType.EventArea, Minimap.PinType.Boss,
            Minimap.PinType.Icon3, Minimap.PinType.Icon4, Minimap.PinType.RandomEvent,
        };

        /// <summary>True once the share hint has been hidden for this tab, so it is shown
        /// back only where we hid it.</summary>
        static bool _sharedHintWasOn;
        /// <summary>
        /// Created in BuildOptions only when the game's position toggle exists to clone from. Every
        /// use checks it for null.
        /// </summary>
        private static RectTransform _options;          // ours, the quick settings panel
        private static Slider _iconSize;
        private static Slider _fadeDistance;
        /// <summary>
        /// Each tick with the getter it mirrors. Update re-reads the getters once a second to keep
        /// the ticks in step with settings changed elsewhere, and Choices walks the list for the
        /// pad.
        /// </summary>
        private static readonly List<(Toggle control, Func<bool> on)> Options
            = new List<(Toggle, Func<bool>)>();

        // The game's hints as they are, put back as they were when the tab closes.
        private static GameObject _hintAdd;             // keyboard hint, hidden on tab
        /// <summary>
        /// A clone of the cross-off hint placed right after it, carrying the naming hint. It is
        /// visible only while the tab is up.
        /// </summary>
        private static GameObject _hintName;            // our own, like the cross-off one
        private static TMP_Text _hintCross;
        private static TMP_Text _hintRemove;
        /// <summary>
        /// Saved by Retell the first time our text goes onto the label, and written back when the
        /// tab closes. TellPadHints also uses these as suffixes to find the matching pad hints.
        /// </summary>
        private static string _hintCrossText;           // what it said
        private static string _hintRemoveText;

        // Where the event bar sat before we moved it clear of our tabs.
        private static Vector2? _eventBarHome;

        /// <summary>
        /// The map instance the UI was built for. Update rebuilds when a different instance
        /// arrives. If Build finds no inventory tab to clone, this is left unchanged, so Update
        /// returns and tries again the next frame.
        /// </summary>
        private static Minimap _builtFor;
        private static Button _mapTab;
        private static Button _autoTab;
        private static RectTransform _legend;
        private static RectTransform _sightPanel;
        /// <summary>
        /// Created lazily by RefreshSight, and set back to null on each Build so it is made again
        /// under the new panel.
        /// </summary>
        private static TMP_Text _sight;                 // heading
        private static readonly List<(Image image, TMP_Text text)> SightRows
            = new List<(Image, TMP_Text)>();
        /// <summary>
        /// The game's selected-pin panels found in Build. Show turns them off while the large tab
        /// view is up and back on after.
        /// </summary>
        private static readonly List<GameObject> GamePanels = new List<GameObject>();

        // The fonts the game's own text uses, taken from its tab button.
        private static TMP_FontAsset _font;
        private static Material _fontMaterial;
        // The cross the game draws on a checked pin, for our marks to carry too.
        private static Sprite _crossSprite;

        // One row of the legend: its own sprite, its own count.
        private static readonly List<LegendRow> Rows = new List<LegendRow>();
        /// <summary>
        /// Rows[0] is always the heading, with an empty Kind, so RefreshLegend and Choices skip the
        /// first entry.
        /// </summary>
        private sealed class LegendRow
        {
            /// <summary>
            /// A kind id for a kind row, or "group:" followed by the group name for a fold row.
            /// </summary>
            public string Kind;
            public GameObject Root;
            public Image Icon;
            public TMP_Text Text;
            public GameObject Lens;             // the magnifier, hung on a kind row only
        }
        /// <summary>
        /// Raised each time CollectGamePlaces finds a different set of places. Each view compares
        /// its DrawnGameMarks with this value to know when to rebuild its game markers.
        /// </summary>
        private static int _gameMarksCount;
        /// <summary>
        /// Unscaled time of the next game-place collection, two seconds apart. Setting it to 0
        /// makes the next frame collect at once.
        /// </summary>
        private static float _nextGameMarks;
        /// <summary>
        /// Unscaled time of the next legend and sight refresh, one second apart. Setting it to 0
        /// refreshes on the next frame the big view is up.
        /// </summary>
        private static float _nextLegend;
        /// <summary>
        /// Game places keyed by world position. CollectGamePlaces replaces the whole dictionary
        /// instead of editing it, so a view can compare its markers against a consistent set.
        /// </summary>
        private static Dictionary<Vector3, Sprite> _gamePlaces = new Dictionary<Vector3, Sprite>();
        private static Dictionary<Vector3, float> _gameSizes = new Dictionary<Vector3, float>();

        /// <summary>
        /// One drawn icon on one view, for our pin, a game place or a player pin. Its name tag and
        /// cross are children of Rect, so they move, fade and get destroyed with it.
        /// </summary>
        private sealed class Marker
        {
            public RectTransform Rect;
            public Image Image;
            public Vector3 Pos;
            public string Kind;
            /// <summary>
            /// Set from the kind. Place shifts a badge up and right by 0.6 of its own size, off its
            /// true position.
            /// </summary>
            public bool Badge;
            /// <summary>
            /// A pin the client has hidden. It is drawn at 0.35 alpha, and only while ShowHidden is
            /// on.
            /// </summary>
            public bool Hidden;
            /// <summary>
            /// The text the name tag should carry, or null for no tag. SetName sets it, and
            /// MakeName and WriteName put it on the tag.
            /// </summary>
            public string Wanted;
            /// <summary>
            /// The untrimmed name shown by the hover plate, even when the tag itself carries the
            /// short name.
            /// </summary>
            public string FullName;
            public GameObject Name;
            public GameObject Cross;
            /// <summary>
            /// Added only once the marker first fades below full, and kept after that.
            /// </summary>
            public CanvasGroup Group;
            /// <summary>
            /// The thinning zoom past which the marker fades out. Only RefreshMarks sets it, so
            /// game and player markers keep infinity and do not thin.
            /// </summary>
            public float UpTo = float.PositiveInfinity;
            /// <summary>
            /// -1 means the marker has not been placed yet. The first Place then snaps the fade to
            /// its target instead of fading in from nothing.
            /// </summary>
            public float Fade = -1f;
        }

        // One view per map the game draws with: the big one and the little one, each with
        // its own uvRect, texture size and pixel size.
        private sealed class View
        {
            public bool Large;
            public string DrawnLanguage;
            public RawImage Image;
            public RectTransform PinRoot;
            public RectTransform NameRoot;
            public RectTransform Layer;     // ours, right above the game's pins
            public float BasePinSize;
            /// <summary>
            /// Our pins keyed by pin id, game places keyed by world position, and players keyed by
            /// the game's own PinData object.
            /// </summary>
            public readonly Dictionary<int, Marker> Marks = new Dictionary<int, Marker>();
            public readonly Dictionary<Vector3, Marker> Game = new Dictionary<Vector3, Marker>();
            public readonly Dictionary<Minimap.PinData, Marker> Players = new Dictionary<Minimap.PinData, Marker>();
            /// <summary>
            /// -1 means never drawn. Show, Clear and FadeChanged set it back to -1 to force
            /// RefreshMarks on the next Update.
            /// </summary>
            public int DrawnVersion = -1;
            public int DrawnNames = -1;
            public int DrawnGameMarks = -1;
            /// <summary>
            /// Flipped only by Show, which Update calls when the wanted state differs from this
            /// value.
            /// </summary>
            public bool Shown;
            /// <summary>When this view's icons were last placed: the fade's clock.</summary>
            public float Placed;

            // The sharp map's chunks, clipped to what the fog shows, laid out off the view's own zoom.
            public RectTransform Clip;
            /// <summary>
            /// Sits inside Clip at minus Clip's offset. The tiles keep map-space positions while
            /// the clip window moves over them.
            /// </summary>
            public RectTransform SharpLayer;
            public RectTransform UnexploredLayer;
            /// <summary>
            /// Created from level 6 down to 0, so level 0 is the last sibling and draws above the
            /// rest. Place shows only levels at or above least, so lower levels, picked when zoomed
            /// further in, cover coarser ones.
            /// </summary>
            public readonly RectTransform[] SharpLevels = new RectTransform[7];
            /// <summary>
            /// Tiles keyed by chunk id. Tiles whose chunk is no longer in SharpMap.Ready are
            /// destroyed at the end of PlaceSharp.
            /// </summary>
            public readonly Dictionary<long, RawImage> Sharp = new Dictionary<long, RawImage>();
            /// <summary>
            /// The "now" picture of each detail tile. Its parent is the tile holder, which also
            /// holds the "before" picture as child 0.
            /// </summary>
            public readonly Dictionary<long, RawImage> Details = new Dictionary<long, RawImage>();
            /// <summary>
            /// Created lazily in PlaceSharp over UnexploredLayer. Its Shown rect sets the clip
            /// window.
            /// </summary>
            public GameFog Fog;
            /// <summary>How visible our own detail is this frame, 0 when zoomed out and 1
            /// when zoomed in.</summary>
            public float DetailAlpha;
            /// <summary>
            /// DetailTiles.Version as of the last rebuild of the tile holders. -1 forces a rebuild.
            /// </summary>
            public int DrawnDetails = -1;
            public RectTransform DetailLayer;

            /// <summary>
            /// BasePinSize already carries the LargeIcons or SmallIcons factor. This multiplies in
            /// the icon-size setting too, so markers made after a size change take the new size.
            /// </summary>
            public float PinSize { get { return BasePinSize * Plugin.IconScale; } }

            /// <summary>
            /// All three marker sets, in that order, as walked by Place and Clear.
            /// </summary>
            public IEnumerable<Marker> All
            {
                get { return Marks.Values.Concat(Game.Values).Concat(Players.Values); }
            }

            /// <summary>
            /// Destroying each marker's object also removes its name tag and cross, which are
            /// children. The version resets make the next Update refill Marks and Game from
            /// scratch.
            /// </summary>
            public void Clear()
            {
                foreach (var m in All.ToList())
                    if (m.Rect != null) UnityEngine.Object.Destroy(m.Rect.gameObject);
                Marks.Clear();
                Game.Clear();
                Players.Clear();
                DrawnVersion = -1;
                DrawnGameMarks = -1;
            }
        }
        private static View _big, _small;

        static bool? _zoomTab;              // whose turn it is, last seen
        static float _ownSmall, _tabSmall;  // each one's little-map zoom, 0 until known
        static bool  _zoomDirty;
        static float _zoomKeepAt;           // when an unsaved change is written down

        private static int _chosen;
        private static GameObject _chosenMark;

        /// <summary>
        /// Stored in the LastTab setting, so the choice outlasts a restart. With no setting, it
        /// reads false and writes nothing. The setter writes only on change, so calling it every
        /// frame saves nothing new.
        /// </summary>
        public static bool Selected
        {
            get { return Plugin.LastTab != null && Plugin.LastTab.Value; }
            private set
            {
                if (Plugin.LastTab != null && Plugin.LastTab.Value != value) Plugin.LastTab.Value = value;
            }
        }
        /// <summary>
        /// True while the big view is drawn. Controller uses it to ignore pad input otherwise.
        /// </summary>
        public static bool Showing { get { return _big != null && _big.Shown; } }

        // ---------------------------------------------------------------- per frame --

        const float LargeIcons = 1.25f;
        /// <summary>
        /// Scale on the game's pin sizes for the large and small views, applied once in Build
        /// through BasePinSize.
        /// </summary>
        const float SmallIcons = 1.6f;

        /// <summary>
        /// Per-frame driver. It must run after the game's map update so that the pins the game just
        /// laid out can be hidden or copied.
        /// </summary>
        public static void Update(Minimap map)
        {
            // The second check catches a Build that returned early because there was no inventory
            // tab yet, so nothing below runs on null views.
            if (_builtFor != map) Build(map);
            if (_builtFor != map) return;

            // Runs whether or not the tab is up, because it also restores the game's zoom bounds
            // when the game's view is chosen.
            KeepZoom(map);

            // Keeps the tab buttons in step with a Selected changed elsewhere, such as from
            // settings. The current tab is the one that cannot be clicked.
            if (_mapTab != null && _mapTab.interactable != Selected)
            {
                _mapTab.interactable = Selected;
                _autoTab.interactable = !Selected;
            }

            // Each view is on only in its own map mode and with our tab chosen. Show is called
            // only on a change, so the fog and pin swap happens once per transition.
            bool big = map.m_mode == Minimap.MapMode.Large && Selected;
            bool small = map.m_mode == Minimap.MapMode.Small && Selected;
            if (big != _big.Shown) Show(map, _big, big);
            if (small != _small.Shown) Show(map, _small, small);
            // These three run even with nothing of ours visible, so they can put the game's bar,
            // share hint and pad hints back the frame the tab goes.
            KeepEventBarClear(map, big);
            KeepSharedHint(map, big);
            TellPadHints(map, big);
            // Nothing of ours on screen: drop the hover plate and skip all the drawing below.
            if (!big && !small) { HideHover(); return; }

            // Map mode is one of the two, so exactly one of big or small is true here, and that
            // view's game pins are the ones put away.
            PutAwayGamePins(map, big ? _big : _small);
            if (Time.unscaledTime >= _nextGameMarks)
            {
                _nextGameMarks = Time.unscaledTime + 2f;
                CollectGamePlaces(map);
            }
            // Fog, markers, detail and placing are done for each shown view. Since only one mode
            // is up at a time, this is normally one view.
            foreach (var v in new[] { _big, _small })
            {
                if (!v.Shown) continue;

                // The fog texture may be swapped in after we set it: keep ours on the map.
                var tex = Client.FogTexture;
                if (tex != null && v.Image.material.GetTexture("_FogTex") != tex)
                    v.Image.material.SetTexture("_FogTex", tex);

                // Names are redrawn when the language changes too.
                var language = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "";
                // Marks are rebuilt when the pin model's version changes, when the language
                // changes (names are localised), or when the name mode changes. A legend refresh
                // is also forced so the counts follow.
                if (v.DrawnVersion != Client.Version || v.DrawnLanguage != language || v.DrawnNames != NamesMode)
                {
                    v.DrawnVersion = Client.Version;
                    v.DrawnLanguage = language;
                    v.DrawnNames = NamesMode;
                    RefreshMarks(v);
                    _nextLegend = 0f;
                }
                // Game markers are rebuilt only when CollectGamePlaces found a different set.
                if (v.DrawnGameMarks != _gameMarksCount)
                {
                    v.DrawnGameMarks = _gameMarksCount;
                    RefreshGameMarks(v);
                }
                // Player pins move every frame, so they are synced every frame rather than on a
                // version.
                RefreshPlayers(map, v);
                // A switch turned off still clears away what it had drawn.
                if (Plugin.DetailedMapOn || v.Details.Count > 0 || v.Sharp.Count > 0)
                {
                    // PlaceSharp must come first. It creates Clip, under which PlaceDetails puts
                    // its layer, and it sets DetailAlpha, which PlaceDetails reads.
                    PlaceSharp(map, v);
                    PlaceDetails(map, v);
                }
                // Placed last, after this frame's markers have been made or removed, so none is
                // drawn at a stale position.
                Place(map, v);
            }

            if (big)
            {
                TellBiome(map);
                // Called every frame while the big view is up, so the hint texts follow a language
                // change.
                ShowHints(true);
                Hover(map);
            }
            else
            {
                HideHover();
            }
            // The chosen-row mark is for the pad only.
            if (!big || !ZInput.IsGamepadActive()) HideChosen();
            // The number of thinning tiers passed at the current zoom, or -1 when not on the big
            // map or not thinning. A change forces a legend refresh so the dimming and lenses
            // follow the zoom at once.
            int legendTiers = big && Plugin.ThinOn ? Kinds.TiersPast(map.LargeZoom) : -1;
            if (big && legendTiers != _legendTiers) { _legendTiers = legendTiers; _nextLegend = 0f; }
            // Legend, sight panel, ticks, sliders and row visibility are refreshed once a second,
            // not every frame.
            if (big && Time.unscaledTime >= _nextLegend)
            {
                _nextLegend = Time.unscaledTime + 1f;
                RefreshLegend();
                RefreshSight();
                // A setting changed from elsewhere is mirrored onto its tick without firing the
                // tick's write-back.
                foreach (var o in Options)
                    if (o.control != null && o.control.isOn != o.on())
                        o.control.SetIsOnWithoutNotify(o.on());
                // Our sliders track the settings screen's while the map is open.
                if (_iconSize != null && Plugin.IconSize != null
                    && !Mathf.Approximately(_iconSize.value, SliderOf(Plugin.IconSize.Value)))
                    _iconSize.SetValueWithoutNotify(SliderOf(Plugin.IconSize.Value));
                // The fade-distance slider follows its setting in the same way as the icon-size
                // slider above.
                if (_fadeDistance != null && Plugin.FadeDistance != null
                    && !Mathf.Approximately(_fadeDistance.value, SliderOf(Plugin.FadeDistance.Value)))
                    _fadeDistance.SetValueWithoutNotify(SliderOf(Plugin.FadeDistance.Value));
                // Shown only where their setting allows them.
                var liveRow = _options != null ? _options.Find("live") : null;
                // With no such setting, the live-map row counts as allowed.
                bool allowed = Plugin.DetailedMapAllowed == null || Plugin.DetailedMapAllowed.Value;
                bool rearrange = false;
                if (liveRow != null && liveRow.gameObject.activeSelf != allowed)
                { liveRow.gameObject.SetActive(allowed); rearrange = true; }

                var styleRow = _options != null ? _options.Find("style") : null;
                // The style tick only matters when the live map is both allowed and on.
                bool stylable = allowed && Plugin.LiveMap != null && Plugin.LiveMap.Value;
                if (styleRow != null && styleRow.gameObject.activeSelf != stylable)
                {
                    styleRow.gameObject.SetActive(stylable);
                    rearrange = true;
                }

                var fd = _options != null ? _options.Find("fadedistance") : null;
                // Fade distance only takes effect while thinning is on, so its row shows only
                // then.
                if (fd != null && fd.gameObject.activeSelf != Plugin.ThinOn)
                    { fd.gameObject.SetActive(Plugin.ThinOn); rearrange = true; }

                var wispRow = _options != null ? _options.Find("wisp") : null;
                // The wisp row is hidden when AlwaysOn is set, and shown when that setting is
                // absent or off.
                bool wisps = Plugin.AlwaysOn == null || !Plugin.AlwaysOn.Value;
                if (wispRow != null && wispRow.gameObject.activeSelf != wisps)
                    { wispRow.gameObject.SetActive(wisps); rearrange = true; }
                // Rows are restacked only when one was shown or hidden, so the panel keeps its
                // size otherwise.
                if (rearrange) ReflowOptions();
            }
        }

        /// <summary>The biome at the point under the cursor, and nothing where nothing has
        /// been explored.</summary>
        static void TellBiome(Minimap map)
        {
            // Writes into the game's own large-map biome label.
            var text = map.m_biomeNameLarge;
            if (text == null || ScreenToWorld == null || WorldGenerator.instance == null) return;

            // The pointer while a mouse or touch is in use. Otherwise the screen centre, which is
            // where the pad's cursor sits.
            Vector3 p = (ZInput.IsMouseActive() || ZInput.IsTouchPressedDown())
                ? ZInput.pointerPosition
                : new Vector3(Screen.width / 2f, Screen.height / 2f);
            // Called through reflection, and skipped above when the method was not found.
            var world = (Vector3)ScreenToWorld.Invoke(map, new object[] { p });

            // An empty text over unexplored ground, so the biome is not given away.
            string now = Client.IsExplored(world, map)
                ? WorldGenerator.instance.GetBiomeSector(world, false).GetName(false) : "";
            if (text.text != now) text.text = now;   // TMP re-lays-out on writes, not reads
        }

        /// <summary>
        /// True when grave marking is set on and this process is the server, or when the setting
        /// reports IsRemote. CollectGamePlaces and PutAwayGamePins then leave the game's death pins
        /// to our grave marks.
        /// </summary>
        private static bool GravesMarked
        {
            get
            {
                return Plugin.MarkGraves != null && Plugin.MarkGraves.Value
                    && ((ZNet.instance != null && ZNet.instance.IsServer()) || Plugin.MarkGraves.IsRemote);
            }
        }

        /// <summary>Hides the game's own pins we draw ourselves, and their nametags.</summary>
        private static void PutAwayGamePins(Minimap map, View v)
        {
            // Only pins whose UI element sits under this view's pin root are touched, so the other
            // map's pins are left as they are.
            foreach (var data in GamePins(map))
            {
                if (data.m_uiElement == null || data.m_uiElement.parent != v.PinRoot) continue;

                // The game still draws the kinds in GameShown, except death pins when our grave
                // marks cover them, and pins we draw a copy of.
                bool show = GameShown.Contains(data.m_type) && (data.m_type != Minimap.PinType.Death || !GravesMarked)
                    && !_gamePlaces.ContainsKey(data.m_pos);
                // Example: a boss pin at a position held in _gamePlaces is hidden because we draw
                // the copy. A death pin is hidden while graves are marked. Any type outside
                // GameShown is hidden.
                if (data.m_uiElement.gameObject.activeSelf != show) data.m_uiElement.gameObject.SetActive(show);
                // A pin hidden here also loses its name tag, which the game keeps as a separate
                // object.
                if (!show && data.m_NamePinData != null && data.m_NamePinData.PinNameGameObject != null
                    && data.m_NamePinData.PinNameGameObject.activeSelf)
                    data.m_NamePinData.PinNameGameObject.SetActive(false);
            }
        }

        /// <summary>Put the share hint back when the tab closes, hidden while a tab is up.</summary>
        static void KeepSharedHint(Minimap map, bool tab)
        {
            // The game's shared-map hint object on the large map.
            var hint = map.m_sharedMapHint;
            if (hint == null) return;

            // Only where it had to be hidden, from the moment we hide it.
            if (tab && hint.activeSelf)
            {
                // Recorded only when this code hid an active hint. A hint the game itself had
                // turned off is not switched on when the tab closes.
                _sharedHintWasOn = true;
                hint.SetActive(false);
            }
            else if (!tab && _sharedHintWasOn)
            {
                _sharedHintWasOn = false;
                hint.SetActive(true);
            }
        }

        /// <summary>
        /// The event bar is moved down out of our tabs' way while the big map is up, and put
        /// back when it closes. It takes no clicks.
        /// </summary>
        static void KeepEventBarClear(Minimap map, bool unused)
        {
            // Gives up quietly until both the HUD's event bar and our tab exist.
            var bar = Hud.instance != null ? Hud.instance.m_eventBar : null;
            if (bar == null || _autoTab == null) return;

            var t = (RectTransform)bar.transform;
            // Done once: the bar's home position is kept for putting it back, and every graphic
            // under it stops catching raycasts so it cannot take clicks meant for the tabs.
            if (_eventBarHome == null)
            {
                _eventBarHome = t.anchoredPosition;
                foreach (var g in bar.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
            }

            // Put back the moment the map goes.
            if (map.m_mode != Minimap.MapMode.Large || !bar.activeInHierarchy)
            {
                // Put back whenever the large map is not up or the bar is not showing, so a move
                // lasts only while it is needed.
                if (t.anchoredPosition != _eventBarHome.Value) t.anchoredPosition = _eventBarHome.Value;
                return;
            }

            // The comparison is made in world coordinates, because the bar and the tabs sit under
            // different parents.
            var tab = (RectTransform)_autoTab.transform;
            var corners = new Vector3[4];
            tab.GetWorldCorners(corners);
            float top = corners[0].y;                       // the tab's bottom
            // The highest top edge among the bar's rects. GetWorldCorners puts the top-left corner
            // at index 1.
            float bottom = float.MinValue;
            foreach (var r in bar.GetComponentsInChildren<RectTransform>())
            {
                r.GetWorldCorners(corners);
                bottom = Mathf.Max(bottom, corners[1].y);
            }

            // Example: tab bottom at 500, bar top at 498, so 498 is above 494. The bar drops by
            // 498 - 500 + 12 = 10, leaving its top at 488, 12 below the tab. The next frame finds
            // 488 below 494 and moves nothing.
            if (bottom > top - 6f)
            {
                var drop = new Vector3(0f, bottom - top + 12f, 0f);
                t.position -= drop;
            }
        }

        /// <summary>
        /// Called by the tab buttons and from outside. It updates the buttons at once instead of
        /// waiting for the next Update.
        /// </summary>
        public static void Select(bool cartographer)
        {
            Selected = cartographer;
            if (_mapTab != null)
            {
                _mapTab.interactable = cartographer;
                _autoTab.interactable = !cartographer;
            }
        }

        /// <summary>
        /// Our layer on, the game's nametags off, and our fog on the map; the other way round
        /// when the tab goes away.
        /// </summary>
        private static void Show(Minimap map, View v, bool on)
        {
            // Turning off sets the game's pin-update flag so the game lays its pins out afresh
            // after we hid some.
            v.Shown = on;
            if (!on) PinUpdateRequired(map) = true;
            var tex = on ? Client.FogTexture : null;
            // Our fog texture while on, when there is one; the game's own fog texture otherwise,
            // and whenever turning off.
            v.Image.material.SetTexture("_FogTex", (on && tex != null) ? tex : GameFog(map));

            // Our layer and the game's name root are opposites, so only one set of names is ever
            // up.
            v.Layer.gameObject.SetActive(on);
            v.NameRoot.gameObject.SetActive(!on);
            // Game pins under this view's root that PutAwayGamePins deactivated are switched back
            // on.
            if (!on)
                foreach (var data in GamePins(map))
                    if (data.m_uiElement != null && data.m_uiElement.parent == v.PinRoot && !data.m_uiElement.gameObject.activeSelf)
                        data.m_uiElement.gameObject.SetActive(true);

            // Forces marks and game marks to be redrawn, and places collected, on the next Update
            // after each switch.
            v.DrawnVersion = -1;
            v.DrawnGameMarks = -1;
            _nextGameMarks = 0f;

            // The legend, quick settings, hints and the game's selection panels belong to the
            // large map only.
            if (!v.Large) return;

            _legend.gameObject.SetActive(on);
            if (_options != null) _options.gameObject.SetActive(on);
            ShowHints(on);
            // The game's selected-pin panels are hidden while our legend and settings take their
            // place.
            foreach (var panel in GamePanels)
                if (panel != null) panel.SetActive(!on);
        }

        /// <summary>Each side keeps its own little-map zoom: the tab's reaches further in. When
        /// the turn changes hands, the leaving side's zoom is kept and the other's put back.</summary>
        static void KeepZoom(Minimap map)
        {
            // Read before anything below lowers m_minZoom, so it holds the game's own minimum.
            if (_gameMinZoom <= 0f) _gameMinZoom = map.m_minZoom;

            // The tab switched, or this is the first frame after a build or a new game.
            if (_zoomTab != Selected)
            {
                if (_zoomTab == null)
                {
                    // First run: both zooms come from their percent settings. A missing or zero
                    // own setting falls back to the map's current zoom, and a missing tab setting
                    // stays 0, meaning not yet known.
                    _ownSmall = ZoomOf(Plugin.MinimapZoom) ?? map.SmallZoom;
                    _tabSmall = ZoomOf(Plugin.MinimapZoomOnTab) ?? 0f;
                }
                else if (_zoomTab.Value) _tabSmall = map.SmallZoom;
                else _ownSmall = map.SmallZoom;

                // The leaving side's zoom was saved just above. The tab side is then allowed
                // ExtraZoom times closer, and the game's side gets its minimum back.
                map.m_minZoom = Selected ? _gameMinZoom / ExtraZoom : _gameMinZoom;
                // The tab takes its own kept zoom, or on first use half the game side's zoom.
                map.SmallZoom = Selected ? (_tabSmall > 0f ? _tabSmall : _ownSmall / SmallCloser) : _ownSmall;
                // Read back from the map, so the next frame's comparison starts from the value the
                // map now holds.
                if (Selected) _tabSmall = map.SmallZoom;
                else
                {
                    _ownSmall = map.SmallZoom;
                    // While the tab was chosen, the large map could have gone below the game's
                    // minimum; it is raised back to it.
                    map.LargeZoom = Mathf.Max(map.LargeZoom, _gameMinZoom);
                }
                _zoomTab = Selected;
                // A change still waiting for its delay is saved at the handover, so switching tabs
                // inside the second does not lose it.
                if (_zoomDirty) KeepZoomNow();
                return;
            }

            // There is no event for a zoom change: read it and save it a moment later.
            float now = map.SmallZoom;
            // The map gives no zoom event, so the current side's zoom is compared each frame with
            // the last value kept. Each change restarts the one-second wait, so a zoom is saved
            // once it settles.
            if (!Mathf.Approximately(now, Selected ? _tabSmall : _ownSmall))
            {
                if (Selected) _tabSmall = now; else _ownSmall = now;
                _zoomDirty = true;
                _zoomKeepAt = Time.unscaledTime + 1f;
            }
            if (_zoomDirty && Time.unscaledTime >= _zoomKeepAt) KeepZoomNow();
        }

        /// <summary>Both zooms, if they have been measured at all, as the whole-percent
        /// settings they are saved under.</summary>
        static void KeepZoomNow()
        {
            // Cleared first, so a save that returns early does not leave the flag set.
            _zoomDirty = false;
            // Without the game's minimum there is no base for a percent.
            if (_gameMinZoom <= 0f) return;

            // Each side is written only when it is known (above 0) and its percent differs,
            // through the setting's text form in invariant culture.
            if (Plugin.MinimapZoom != null && _ownSmall > 0f && Plugin.MinimapZoom.Value != ZoomPercent(_ownSmall))
                Plugin.MinimapZoom.TrySetFromText(
                    ZoomPercent(_ownSmall).ToString(System.Globalization.CultureInfo.InvariantCulture), out _);
            if (Plugin.MinimapZoomOnTab != null && _tabSmall > 0f && Plugin.MinimapZoomOnTab.Value != ZoomPercent(_tabSmall))
                Plugin.MinimapZoomOnTab.TrySetFromText(
                    ZoomPercent(_tabSmall).ToString(System.Globalization.CultureInfo.InvariantCulture), out _);
        }

        // Rounded, not truncated, so a zoom read back does not drift a percent each save.
        static int ZoomPercent(float zoom) { return Mathf.RoundToInt(zoom / _gameMinZoom * 100f); }

        /// <summary>
        /// The reverse of ZoomPercent. Example: 150 with a minimum of 0.01 gives 0.015. A missing
        /// setting, a value of 0 or less, or an unknown minimum gives null.
        /// </summary>
        static float? ZoomOf(Setting<int> kept)
        {
            return kept != null && kept.Value > 0 && _gameMinZoom > 0f
                ? (float?)(kept.Value / 100f * _gameMinZoom) : null;
        }

        /// <summary>A new game starts both zooms afresh from their settings.</summary>
        internal static void ZoomAsNewGame() { _zoomTab = null; _zoomDirty = false; _ownSmall = _tabSmall = 0f; }

        /// <summary>A slider moved one side's kept zoom: applied at once where that side is up.</summary>
        internal static void ZoomKeptChanged(bool onTab)
        {
            // Uses the map the UI was built for, since a slider can move outside any map update.
            var map = _builtFor;
            // Ignored until KeepZoom has set up this map's zooms at least once.
            if (map == null || _zoomTab == null || _gameMinZoom <= 0f) return;

            var kept = ZoomOf(onTab ? Plugin.MinimapZoomOnTab : Plugin.MinimapZoom);
            // The same percent as already held does nothing, so a setting echoed back from our own
            // save does not jump the zoom.
            if (kept == null || ZoomPercent(onTab ? _tabSmall : _ownSmall) == ZoomPercent(kept.Value)) return;

            if (onTab) _tabSmall = kept.Value; else _ownSmall = kept.Value;
            // The map itself changes only if the slider's side is the one currently chosen;
            // otherwise the value waits for the next switch.
            if (_zoomTab.Value == onTab) map.SmallZoom = kept.Value;
        }

        private static Pin Under(Minimap map) { return Under(map, ZInput.pointerPosition); }

        /// <summary>
        /// The nearest of our pins within the game's interact radius of the screen point, measured
        /// on the ground plane (x and z).
        /// </summary>
        private static Pin Under(Minimap map, Vector2 screen)
        {
            if (ScreenToWorldOf == null || InteractRadiusOf == null) return null;

            var world = ScreenToWorldOf(map, screen);
            // bestDist starts at the radius, so only pins inside it can win.
            float reach = InteractRadiusOf(map);
            var hidden = Plugin.Hidden;
            bool showHidden = Plugin.ShowHidden != null && Plugin.ShowHidden.Value;

            Pin best = null;
            float bestDist = reach;
            // Candidates come from the pin model's Near lookup and are then filtered the same way
            // the map draws them: hidden kinds, hidden pins unless they are shown, and kinds
            // thinned at the current zoom.
            foreach (var p in Client.Pins.Near(world, reach))
            {
                if (hidden.Contains(p.Kind)) continue;
                if (Client.Hidden.Contains(p.Id) && !showHidden) continue;
                // A mark thinned out at this zoom is not offered to a click.
                if (Plugin.ThinOn && Kinds.Thinned(p.Kind, map.LargeZoom)) continue;

                float dist = new Vector2(p.Pos.x - world.x, p.Pos.z - world.z).magnitude;
                // <= means that of two pins at an equal distance, the later one in the lookup
                // wins.
                if (dist <= bestDist) { best = p; bestDist = dist; }
            }
            return best;
        }

        /// <summary>Hides the mark under the pointer, or shows it again.</summary>
        public static void HideUnderPointer(Minimap map)
        {
            // Toggles: a hidden mark is shown again, any other is hidden.
            var p = Under(map);
            if (p != null) Net.Hide(p.Id, !Client.Hidden.Contains(p.Id));
        }

        /// <summary>
        /// The pad's own moves: the d-pad walks our settings and legend, X crosses off the mark
        /// at the centre, B hides it, A names it.
        /// </summary>
        public static void Controller(Minimap map)
        {
            // Only while our large view is up, a pad is active and no text box is open.
            if (!Showing || map.m_mode != Minimap.MapMode.Large || !ZInput.IsGamepadActive() || TextInput.IsVisible()) return;

            // The d-pad runs every frame. With no button down, Navigate is called with step 0 and
            // only re-highlights the current choice.
            Navigate(ZInput.GetButtonDown("JoyDPadDown") ? 1 : ZInput.GetButtonDown("JoyDPadUp") ? -1 : 0,
                ZInput.GetButtonDown("JoyDPadRight"), ZInput.GetButtonDown("JoyDPadLeft"));

            // On a pad the screen centre stands in for the pointer.
            var middle = new Vector2(Screen.width / 2f, Screen.height / 2f);
            if (ZInput.GetButtonDown("JoyTabLeft"))                         // X
            {
                var p = Under(map, middle);
                if (p != null) Net.Cross(p.Id, !p.Crossed);
            }
            if (ZInput.GetButtonDown("JoyTabRight"))                        // B
            {
                var p = Under(map, middle);
                if (p != null) Net.Hide(p.Id, !Client.Hidden.Contains(p.Id));
            }
            // Naming acts on release of A, and only while no mouse is in use.
            if (ZInput.GetButtonUp("JoyButtonA") && !ZInput.IsMouseActive())
            {
                var p = Under(map, middle);
                if (p != null) Name(p);
            }
        }

        /// <summary>
        /// Up and down move the chosen one, right turns the chosen one on (or a slider up),
        /// left turns a slider back down.
        /// </summary>
        internal static Selectable Navigate(int step, bool flip, bool back = false)
        {
            // Built fresh on every call, so rows hidden since the last call drop out.
            var choices = Choices();
            if (choices.Count == 0) return null;

            // Clamped first, because the list may have shrunk since the last call.
            _chosen = Mathf.Clamp(_chosen, 0, choices.Count - 1);
            // Wraps both ways. Example: with 5 choices, index 0 and step -1 gives ((-1 % 5) + 5) %
            // 5 = 4, the last one.
            _chosen = (((_chosen + step) % choices.Count) + choices.Count) % choices.Count;
            var found = choices[_chosen];
            // Right flips a tick, clicks a legend row (folding a group or hiding a kind) or moves
            // a slider one step up. Each slider step is a tenth of a doubling.
            if (flip)
            {
                if (found is Toggle tick) tick.isOn = !tick.isOn;           // ticks
                else if (found is Button button) button.onClick.Invoke();   // legend rows
                else if (found is Slider slider) slider.value = Mathf.Min(slider.value + 1, slider.maxValue);
            }
            else if (back)
            {
                if (found is Slider slider) slider.value = Mathf.Max(slider.value - 1, slider.minValue);
            }
            // The highlight is moved even with no step, so it shows from the first pad frame.
            Highlight(found);
            return found;
        }

        /// <summary>
        /// Order: shown ticks, the icon-size slider, the fade slider when its row is shown, then
        /// every legend row after the heading. Group and kind rows both carry Buttons.
        /// </summary>
        private static List<Selectable> Choices()
        {
            var choices = new List<Selectable>();
            foreach (var o in Options)
                if (o.control != null && o.control.gameObject.activeSelf) choices.Add(o.control);
            if (_iconSize != null) choices.Add(_iconSize);
            if (_fadeDistance != null && _fadeDistance.transform.parent.gameObject.activeSelf)
                choices.Add(_fadeDistance);
            foreach (var row in Rows.Skip(1))
            {
                var button = row.Root != null ? row.Root.GetComponent<Button>() : null;
                if (button != null) choices.Add(button);
            }
            return choices;
        }

        // One shared mark behind whatever is chosen, in the settings panel or the legend.
        private static void Highlight(Selectable chosen)
        {
            // Created once and then moved between controls.
            if (_chosenMark == null)
            {
                _chosenMark = new GameObject("BrasaVo_Cartographer_Chosen", typeof(RectTransform), typeof(Image));
                var image = _chosenMark.GetComponent<Image>();
                image.color = new Color(1f, 0.75f, 0.3f, 0.35f);
                image.raycastTarget = false;
            }
            var t = (RectTransform)_chosenMark.transform;
            // The highlight becomes a child of the chosen control, first among its siblings so it
            // draws behind the control's own parts.
            var parent = chosen.transform;
            // A tick sits directly under the options panel; a slider sits inside its holder, and a
            // legend row inside the content, so for these the mark fills the control.
            var panel = parent.parent == _options ? _options : parent;
            // Scrolls the legend to the row. It returns at once for controls that are not legend
            // rows.
            ShowInLegend(parent);

            if (t.parent != parent) { t.SetParent(parent, false); t.SetAsFirstSibling(); }
            if (panel == _options)
            {
                // Tick rows: a bar 310 wide ending 24 to the right of the tick's centre, reaching
                // left over its label.
                t.anchorMin = t.anchorMax = new Vector2(0.5f, 0.5f);
                t.pivot = new Vector2(1f, 0.5f);
                t.sizeDelta = new Vector2(OptionsWidth - 10f, OptionRow - 6f);
                t.anchoredPosition = new Vector2(24f, 0f);
            }
            else
            {
                // Anything else: stretched over the whole control.
                t.anchorMin = Vector2.zero;
                t.anchorMax = Vector2.one;
                t.offsetMin = t.offsetMax = Vector2.zero;
            }
            if (!_chosenMark.activeSelf) _chosenMark.SetActive(true);
        }

        private static void HideChosen()
        {
            if (_chosenMark != null && _chosenMark.activeSelf) _chosenMark.SetActive(false);
        }

        // Portals are named by the game; every other mark of ours can be named here.
        private static void Name(Pin p)
        {
            // Does nothing for portals or when there is no text box. A name is at most 40
            // characters.
            if (p.Kind == "portal" || TextInput.instance == null) return;

            TextInput.instance.RequestText(new Naming(p.Id), "$brasavo_cartographer_name_mark", 40);
        }

        /// <summary>What the naming hint calls the key that names a mark, by platform.</summary>
        public static string NameKey
        {
            get
            {
                // macOS players get the Option key's name; every other platform gets Alt.
                var p = Application.platform;
                return p == RuntimePlatform.OSXPlayer || p == RuntimePlatform.OSXEditor
                    ? "Option +" : "Alt +";
            }
        }

        /// <summary>
        /// Receives the text box's result for one pin. It holds only the id, so a pin removed while
        /// the box is open reads as "".
        /// </summary>
        private sealed class Naming : TextReceiver
        {
            private readonly int _id;
            public Naming(int id) { _id = id; }

            public string GetText()
            {
                Pin p;
                return Client.Pins.ById.TryGetValue(_id, out p) ? (p.Label ?? "") : "";
            }

            /// <summary>
            /// The new label is sent through Net, not written to the pin locally.
            /// </summary>
            public void SetText(string text) { Net.Label(_id, text); }
        }

        /// <summary>
        /// What our name plate shows for one of ours, read off the nametag object itself.
        /// </summary>
        internal static string NameShownFor(int pinId)
        {
            // Null when there is no big view, no marker for the pin, or no active name tag, for
            // example while zoomed out past the names zoom.
            Marker marker;
            if (_big == null || !_big.Marks.TryGetValue(pinId, out marker)) return null;

            var name = marker.Name;
            if (name == null || !name.activeInHierarchy) return null;

            return name.GetComponentInChildren<TMP_Text>(true)?.text;
        }

        /// <summary>A click crosses the mark off, or on again; with Alt held it names it.</summary>
        public static void Click(Minimap map)
        {
            var p = Under(map);
            if (p == null) return;

            // Alt on either side of the keyboard names the mark; otherwise a click flips its
            // crossed state.
            if (ZInput.GetKey(KeyCode.LeftAlt, true) || ZInput.GetKey(KeyCode.RightAlt, true)) Name(p);
            else Net.Cross(p.Id, !p.Crossed);
        }

        /// <summary>
        /// Throw away what has been drawn after a settings change, so the next Update builds
        /// it over from scratch.
        /// </summary>
        public static void Redraw()
        {
            Icons.Clear();
            // Clears both views' markers and resets their versions, so the next Update refills
            // them at the current sizes.
            _big?.Clear(); _small?.Clear();

            // Legend rows are destroyed and the shape is forgotten, so the next refresh builds the
            // legend anew.
            foreach (var row in Rows)
                UnityEngine.Object.Destroy(row.Root);
            Rows.Clear();
            _legendShape = null;
            // Game places and the legend are redone on the very next frame, not after their
            // timers.
            _nextGameMarks = 0f;
            _nextLegend = 0f;
        }

        /// <summary>
        /// Forget everything this built inside the game's own map, for when its scene goes.
        /// </summary>
        public static void Forget()
        {
            // Any zoom still waiting to be saved is written while the game's minimum is still
            // known, since it is reset below.
            if (_zoomDirty) KeepZoomNow();

            _builtFor = null;
            // The views and the zoom bookkeeping are dropped. Update's _builtFor check then builds
            // afresh for the next map.
            _small = _big = null;
            _zoomTab = null;
            _gameMinZoom = 0f;
            _ownSmall = _tabSmall = 0f;
            GamePanels.Clear(); Rows.Clear();
            _eventBarHome = null;
            _sharedHintWasOn = false;
            _legendShape = null;
            _legendScroll = null;
            _legendContent = null;
            // New dictionaries rather than cleared ones, matching how CollectGamePlaces replaces
            // them.
            _gamePlaces = new Dictionary<Vector3, Sprite>();
            _gameSizes = new Dictionary<Vector3, float>();
            Icons.Clear();
        }

        // ---------------------------------------------------------------- the build --

        /// <summary>
        /// Once per map: the two tabs, both views, the legend, the sight panel, the quick
        /// settings and the hints, and the game's panels to hide while the tab is up.
        /// </summary>
        private static void Build(Minimap map)
        {
            // The tabs are cloned from the inventory's craft tab. Without it, Build returns before
            // anything changes and Update tries again next frame.
            var tab = InventoryGui.instance != null ? InventoryGui.instance.m_tabCraft : null;
            if (tab == null) return;

            // Clears every static left from a previous map before anything new is made.
            Forget();
            _builtFor = map;

            var canvas = map.m_largeRoot.transform;

            // -1 places the map tab left of centre, +1 the other tab right of centre.
            _mapTab = Tab(tab, canvas, "$brasavo_cartographer_tab_map", -1);
            _autoTab = Tab(tab, canvas, "$brasavo_cartographer_tab_auto", +1);
            SizeTabs(_mapTab, _autoTab);
            // The map tab returns to the game's view; the other tab chooses ours.
            _mapTab.onClick.AddListener(() => Select(false));
            _autoTab.onClick.AddListener(() => Select(true));

            // The game's own font, taken from the cloned tab.
            var sample = _autoTab.GetComponentInChildren<TMP_Text>(true);
            // The font and material are taken from the cloned tab's text, so Words matches the
            // game's look.
            _font = sample != null ? sample.font : null;
            _fontMaterial = sample != null ? sample.fontSharedMaterial : null;
            // Pushes the saved choice onto the new buttons' interactable state.
            Select(Selected);

            // Each map with its own layer over the game's pins.
            _big = NewView(map.m_mapImageLarge, map.m_pinRootLarge, map.m_pinNameRootLarge,
                map.m_pinSizeLarge * LargeIcons, true, "BrasaVo_Cartographer_Marks");
            // Both views are built now but stay inactive until Show turns one on.
            _small = NewView(map.m_mapImageSmall, map.m_pinRootSmall, map.m_pinNameRootSmall,
                map.m_pinSizeSmall * SmallIcons, false, "BrasaVo_Cartographer_SmallMarks");

            // Top right of the large map, 24 in and 90 down, on a 60% black background. It stays
            // hidden until the big view shows.
            _legend = new GameObject("BrasaVo_Cartographer_Legend", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            _legend.SetParent(canvas, false);
            _legend.anchorMin = _legend.anchorMax = new Vector2(1f, 1f);
            _legend.pivot = new Vector2(1f, 1f);
            _legend.anchoredPosition = new Vector2(-24f, -90f);
            _legend.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            _legend.gameObject.SetActive(false);
            // The sight panel under the legend, with its own background.
            _sightPanel = new GameObject("BrasaVo_Cartographer_Sight", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            // A child of the legend, so it moves and hides with it.
            _sightPanel.SetParent(_legend, false);
            _sightPanel.anchorMin = new Vector2(0f, 0f);            // stretch across the legend
            _sightPanel.anchorMax = new Vector2(1f, 0f);
            _sightPanel.pivot = new Vector2(0.5f, 1f);              // top edge, growing down
            // Hangs 6 below the legend's bottom edge. RefreshSight sets its height from its rows.
            _sightPanel.anchoredPosition = new Vector2(0f, -6f);
            _sightPanel.sizeDelta = new Vector2(0f, 60f);
            _sightPanel.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            // Its rows are built lazily, in RefreshSight.
            _sight = null;
            // Old rows belonged to the previous map's panel, so they are forgotten here.
            SightRows.Clear();
            BuildOptions(map, canvas);
            // Must run after the tabs exist: it clones the cross-off hint into the game's hint
            // list.
            FindHints(map);

            // The game's selection panels, found by walking up from their icons.
            foreach (var icon in new[] { map.m_selectedIcon0, map.m_selectedIconDeath, map.m_selectedIconBoss })
            {
                // The game's three selected-pin icons, each walked up to its own panel.
                if (icon == null) continue;
                Transform panel = icon.transform;
                // Climbs while the parent is neither the canvas nor an object holding the large
                // map image. The result is the biggest ancestor that does not contain the map.
                while (panel.parent != null && panel.parent != canvas &&
                       !panel.parent.GetComponentsInChildren<RawImage>(true).Contains(map.m_mapImageLarge))
                    panel = panel.parent;
                // A panel that still holds the map image is left out, so hiding panels cannot hide
                // the map. Icons sharing a panel add it once.
                if (!panel.GetComponentsInChildren<RawImage>(true).Contains(map.m_mapImageLarge) && !GamePanels.Contains(panel.gameObject))
                    GamePanels.Add(panel.gameObject);
            }
        }

        private static View NewView(RawImage image, RectTransform pins, RectTransform names, float pinSize, bool large, string name)
        {
            // Right above the game's own pins.
            var layer = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            // A sibling of the game's pin root with the same rect, placed right after it so our
            // icons draw above the game's.
            layer.SetParent(pins.parent, false);
            layer.anchorMin = pins.anchorMin;
            layer.anchorMax = pins.anchorMax;
            layer.pivot = pins.pivot;
            layer.sizeDelta = pins.sizeDelta;
            layer.anchoredPosition = pins.anchoredPosition;
            layer.SetSiblingIndex(pins.GetSiblingIndex() + 1);
            // Stays inactive until Show turns the view on.
            layer.gameObject.SetActive(false);

            return new View { Large = large, Image = image, PinRoot = pins, NameRoot = names, Layer = layer, BasePinSize = pinSize };
        }

        /// <summary>One of the game's tab buttons, cloned, with its pad components and its
        /// click listeners taken off.</summary>
        private static Button Tab(Button source, Transform root, string text, int side)
        {
            // A clone parented to the large map's root, keeping the game's tab look.
            var clone = UnityEngine.Object.Instantiate(source.gameObject, root, false);
            clone.name = "BrasaVo_Cartographer_Tab" + (side < 0 ? "Map" : "Auto");
            // Destroyed immediately, not at frame end, so the pad components cannot act on this
            // clone.
            foreach (var c in clone.GetComponentsInChildren<UIGamePad>(true)) UnityEngine.Object.DestroyImmediate(c);
            clone.SetActive(true);

            var button = clone.GetComponent<Button>();
            // The clone's own listeners act on inventory state nothing here has.
            button.onClick = new Button.ButtonClickedEvent();

            // Anchored at the top centre of the map's root.
            var t = (RectTransform)clone.transform;
            t.anchorMin = t.anchorMax = new Vector2(0.5f, 1f);
            t.pivot = new Vector2(0.5f, 1f);
            // Each half reaches to the map's own middle, until SizeTabs sets both.
            var half = Mathf.Max(t.rect.width, 160f);
            // Example: a 160-wide half puts the tab centres at plus and minus 84, 16 down.
            // SizeTabs then sets the final widths.
            t.anchoredPosition = new Vector2(side * (half / 2f + 4f), -16f);
            // Every text in the clone gets the localised tab name.
            foreach (var label in clone.GetComponentsInChildren<TMP_Text>(true))
                label.text = Localization.instance.Localize(text);
            return button;
        }

        /// <summary>Both tabs as wide as the wider text needs, either side of the centre line.</summary>
        private static void SizeTabs(params Button[] tabs)
        {
            // At least 160 wide, or the widest label's preferred width plus 48 for padding.
            float width = 160f;
            foreach (var tab in tabs)
                foreach (var label in tab.GetComponentsInChildren<TMP_Text>(true))
                    width = Mathf.Max(width, label.GetPreferredValues(label.text).x + 48f);

            for (int i = 0; i < tabs.Length; i++)
            {
                var t = (RectTransform)tabs[i].transform;
                t.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
                // Each tab's inner edge ends 4 from the centre line. Example: width 200 puts the
                // centres at plus and minus 104, leaving an 8-wide gap.
                t.anchoredPosition = new Vector2((i == 0 ? -1 : 1) * (width / 2f + 4f), t.anchoredPosition.y);

                foreach (var label in tabs[i].GetComponentsInChildren<TMP_Text>(true))
                {
                    // No wrapping or clipping, since the width was measured to fit the text.
                    label.textWrappingMode = TextWrappingModes.NoWrap;
                    label.overflowMode = TextOverflowModes.Overflow;
                }
            }
        }

        /// <summary>A text of ours in the game's font.</summary>
        private static TMP_Text Words(Transform parent, string text, float size)
        {
            // A new TextMeshPro label in the game's font and material when found, in a warm
            // off-white. It does not catch raycasts, so it cannot block clicks on the map.
            var go = new GameObject("text", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var label = go.AddComponent<TextMeshProUGUI>();
            if (_font != null) label.font = _font;
            if (_fontMaterial != null) label.fontSharedMaterial = _fontMaterial;
            label.fontSize = size;
            label.color = new Color(1f, 0.92f, 0.78f);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.raycastTarget = false;
            label.text = text;
            return label;
        }

        // ---------------------------------------------------------------- painting --

        /// <summary>
        /// Our marks, one per pin: made, updated and removed as the pins change.
        /// </summary>
        private static void RefreshMarks(View v)
        {
            var model = Client.Pins;

            // Markers whose pin is gone from the model are destroyed first. The keys are copied so
            // Marks can be edited during the walk.
            foreach (var id in v.Marks.Keys.Where(id => !model.ById.ContainsKey(id)).ToList())
            {
                UnityEngine.Object.Destroy(v.Marks[id].Rect.gameObject);
                v.Marks.Remove(id);
            }

            float pinSize = v.PinSize;
            foreach (var pin in model.All)
            {
                // Pins of kinds the Kinds registry does not know are skipped, so they get no
                // marker.
                var kind = Kinds.Get(pin.Kind);
                if (kind == null) continue;

                Marker marker;
                if (!v.Marks.TryGetValue(pin.Id, out marker))
                {
                    // Size is the view's pin size times the kind's own size factor, fixed when the
                    // marker is made.
                    marker = NewMarker(v, Icons.For(pin), pinSize * Kinds.SizeOf(pin.Kind));
                    if (marker.Image.sprite != null) marker.Image.color = kind.Tint;   // red without a sprite: NewMarker owns that
                    marker.Badge = kind.Badge;
                    v.Marks[pin.Id] = marker;
                }

                // Position, kind and fade threshold are refreshed on every rebuild, since a pin
                // can move or change kind.
                marker.Pos = pin.Pos;
                marker.Kind = pin.Kind;
                marker.UpTo = Kinds.FadesPast(pin.Kind);
                marker.Hidden = Client.Hidden.Contains(pin.Id);
                // Hidden pins at 0.35 alpha, others at full, in the kind's tint.
                if (marker.Image.sprite != null)
                    marker.Image.color = new Color(kind.Tint.r, kind.Tint.g, kind.Tint.b, marker.Hidden ? 0.35f : 1f);

                // Names only on the large map.
                if (v.Large)
                {
                    // A player-given label wins; otherwise the place name from the pin's source.
                    bool named = !string.IsNullOrEmpty(pin.Label);
                    marker.FullName = named ? pin.Label : Kinds.PlaceName(pin.Source);
                    // Hidden mode takes the name down. Short mode uses the short place name only
                    // for unlabelled pins, falling back to the full name when no short name
                    // exists. Full mode uses the full name.
                    SetName(marker, NamesMode == HiddenNames ? null
                        : NamesMode == ShortNames && !named ? Kinds.ShortName(pin.Source) ?? marker.FullName
                        : marker.FullName);
                }

                // Markers made without a cross sprite have no cross to switch.
                if (marker.Cross != null && marker.Cross.activeSelf != pin.Crossed) marker.Cross.SetActive(pin.Crossed);
            }

            // Runs after new markers are added, since each is appended as the last sibling.
            GravesOnTop(v);
        }

        /// <summary>
        /// Also called after game markers are rebuilt, since those are appended after the graves.
        /// </summary>
        private static void GravesOnTop(View v)
        {
            // Graves last of our own marks, so they lie above every other one.
            foreach (var m in v.Marks.Values)
                if (m.Kind == "grave") m.Rect.SetAsLastSibling();
        }

        /// <summary>The game's places and its own marked pins, refreshed every couple of
        /// seconds; a boss pin next to one of ours is left out.</summary>
        private static void CollectGamePlaces(Minimap map)
        {
            // Fresh dictionaries each time, compared with the current ones at the end.
            var sprites = new Dictionary<Vector3, Sprite>();
            var sizes = new Dictionary<Vector3, float>();
            var icons = new Dictionary<Vector3, string>();
            // The zone system fills in each location icon's position and name.
            ZoneSystem.instance?.GetLocationIcons(icons);
            foreach (var loc in icons)
            {
                // Our own sprite for the place when Icons has one; otherwise the game's location
                // icon of the same name. A place with neither gets a size but no sprite, and so
                // gets no marker.
                var sprite = Icons.GamePlace(loc.Value);
                sizes[loc.Key] = 1.15f;
                if (sprite != null) { sprites[loc.Key] = sprite; continue; }
                foreach (var data in map.m_locationIcons)
                    if (data.m_name == loc.Value && data.m_icon != null) sprites[loc.Key] = data.m_icon;
            }

            // Our boss kind, whose Fold distance decides when a game boss pin counts as the same
            // place.
            var boss = Kinds.Get("boss");
            foreach (var data in GamePins(map))
            {
                // Only the types in GameMarked that carry an icon are copied.
                if (!GameMarked.Contains(data.m_type) || data.m_icon == null) continue;
                // Death pins are left to our grave marks where those cover them.
                if (data.m_type == Minimap.PinType.Death && GravesMarked) continue;
                // Close to a boss mark of ours: drawing both doubles the one place.
                if (data.m_type == Minimap.PinType.Boss && boss != null
                    && Client.Pins.All.Any(p => p.Kind == "boss" && Utils.DistanceXZ(p.Pos, data.m_pos) <= Mathf.Max(boss.Fold, 10f))) continue;
                // Example: with a boss Fold of 6, any boss mark of ours within max(6, 10) = 10
                // units on the ground plane drops the game's boss pin. Our sprite for the pin type
                // and name is used where Icons has one, else the game's icon.
                sprites[data.m_pos] = Icons.GamePin(data.m_type, data.m_name) ?? data.m_icon;
                // Boss pins at 1.3 and other game pins at 1.35 times the pin size, against 1.15
                // for places.
                sizes[data.m_pos] = data.m_type == Minimap.PinType.Boss ? 1.3f : 1.35f;
            }

            // Same count and every position mapped to the same sprite: nothing is replaced and the
            // count is not raised, so the views skip rebuilding. Sizes alone are not compared.
            if (sprites.Count == _gamePlaces.Count && sprites.All(kv =>
                    _gamePlaces.TryGetValue(kv.Key, out var was) && was == kv.Value))
                return;
            _gamePlaces = sprites;
            _gameSizes = sizes;
            // Each view sees the new count and rebuilds its game markers on its next Update.
            _gameMarksCount++;
        }

        private static void RefreshGameMarks(View v)
        {
            // A place gone, or drawn with another sprite now, loses its marker; a new one is made.
            foreach (var key in v.Game.Keys.Where(k => !_gamePlaces.TryGetValue(k, out var s) || s != v.Game[k].Image.sprite).ToList())
            {
                // The old marker is destroyed; the loop below makes a new one with the current
                // sprite.
                UnityEngine.Object.Destroy(v.Game[key].Rect.gameObject);
                v.Game.Remove(key);
            }
            float pinSize = v.PinSize;
            foreach (var kv in _gamePlaces)
            {
                if (v.Game.ContainsKey(kv.Key)) continue;
                float mapSize;
                // Size from the collected factor, or 1.15 when none was recorded.
                var marker = NewMarker(v, kv.Value, pinSize * (_gameSizes.TryGetValue(kv.Key, out mapSize) ? mapSize : 1.15f));
                marker.Pos = kv.Key;
                // Kind "game" lets the legend's game row hide all of these at once.
                marker.Kind = "game";
                v.Game[kv.Key] = marker;
            }
            // Graves go back to the top, since the new game markers were appended after them.
            GravesOnTop(v);
        }

        private static void RefreshPlayers(Minimap map, View v)
        {
            // The game's live list. Markers are matched by the PinData object itself, not by its
            // position.
            var pins = PlayerPins(map);
            // Copied before removal, so v.Players can be edited while walking the keys.
            foreach (var data in v.Players.Keys.Where(p => !pins.Contains(p)).ToList())
            {
                UnityEngine.Object.Destroy(v.Players[data].Rect.gameObject);
                v.Players.Remove(data);
            }

            foreach (var data in pins)
            {
                Marker marker;
                if (!v.Players.TryGetValue(data, out marker))
                {
                    // At the view's plain pin size; player pins take no kind factor.
                    v.Players[data] = marker = NewMarker(v, data.m_icon, v.PinSize);
                    marker.Kind = "";          // on at any zoom
                }

                bool named = v.Large && !string.IsNullOrEmpty(data.m_name);
                // The tag is set only when the wanted text changed, so a steady name is not
                // rewritten every frame.
                if (v.Large && (marker.Wanted ?? "") != (named ? data.m_name : ""))
                    SetName(marker, named ? data.m_name : null);

                // Position is refreshed every frame as players move.
                marker.Pos = data.m_pos;
            }
        }

        /// <summary>
        /// An icon for the map to show: an image, or a red square whenever none will load,
        /// so a pin is never shown missing. Carries the game's cross, hidden until crossed.
        /// </summary>
        private static Marker NewMarker(View v, Sprite sprite, float size)
        {
            // Anchored at the layer's bottom-left corner, so anchoredPosition is the offset that
            // Place computes from that corner.
            var go = new GameObject("mark", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(v.Layer, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(size, size);

            var image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            // Tinted red only when there is no sprite; RefreshMarks tints sprited markers by kind.
            if (sprite == null) image.color = CartographerItem.Red;

            // The cross the game draws on a checked pin, off its pin prefab.
            if (_crossSprite == null && _builtFor != null)
                _crossSprite = _builtFor.m_pinPrefab.transform.Find("Checked")
                    ?.GetComponent<Image>()?.sprite;

            // Stays null when no cross sprite was found, so Cross can be null on any marker.
            GameObject cross = null;
            if (_crossSprite != null)
            {
                cross = new GameObject("crossed", typeof(RectTransform), typeof(Image));
                cross.transform.SetParent(go.transform, false);
                var crossRect = (RectTransform)cross.transform;
                // Stretched over the whole icon, so it scales with the icon.
                crossRect.anchorMin = Vector2.zero;
                crossRect.anchorMax = Vector2.one;
                crossRect.offsetMin = crossRect.offsetMax = Vector2.zero;
                var image2 = cross.GetComponent<Image>();
                image2.sprite = _crossSprite;
                image2.raycastTarget = false;
                // Shown only for crossed pins, by RefreshMarks.
                cross.SetActive(false);
            }

            return new Marker { Rect = rect, Image = image, Cross = cross };
        }

        // Name modes: full names, short place names, or none.
        private const int FullNames = 0, ShortNames = 1, HiddenNames = 2;

        /// <summary>The tag to write on a mark, or null to take its name down.</summary>
        private static void SetName(Marker m, string label)
        {
            // An empty label counts the same as none.
            m.Wanted = string.IsNullOrEmpty(label) ? null : label;
            if (m.Wanted == null)
            {
                // The tag object is destroyed, not just hidden. A later name makes a new one in
                // Place.
                if (m.Name != null) UnityEngine.Object.Destroy(m.Name);
                m.Name = null;
                return;
            }
            // An existing tag is rewritten at once; a new one is made lazily in Place, only once
            // names are zoomed in enough to show.
            if (m.Name != null) WriteName(m);
            // else: made in Place, once the name is to be shown.
        }

        private static void MakeName(Marker m)
        {
            // Without the game's prefab no tag is made, and Place tries again the next frame.
            var prefab = PinNamePrefab(_builtFor);
            if (prefab == null) return;

            // A child of the marker, centred on it, so it moves, fades and is destroyed with the
            // icon.
            m.Name = UnityEngine.Object.Instantiate(prefab, m.Rect, false);
            var t = (RectTransform)m.Name.transform;
            t.anchorMin = t.anchorMax = new Vector2(0.5f, 0.5f);
            t.anchoredPosition = Vector2.zero;
            // Rich text is off, so a label containing markup is shown as typed.
            foreach (var label in m.Name.GetComponentsInChildren<TMP_Text>(true)) label.richText = false;
            WriteName(m);
        }

        private static void WriteName(Marker m)
        {
            var label = m.Name.GetComponentInChildren<TMP_Text>(true);
            // Written only on change, since TextMeshPro lays out again on each write.
            if (label != null && label.text != m.Wanted) label.text = m.Wanted;
        }

        private static int NamesMode
        {
            get
            {
                // Hiding names beats short names; with both settings off or absent, full names.
                return Plugin.HideNames != null && Plugin.HideNames.Value ? HiddenNames
                    : Plugin.ShortPlaceNames != null && Plugin.ShortPlaceNames.Value ? ShortNames : FullNames;
            }
        }

        // ---------------------------------------------------------------- hover ------

        internal static (string text, float alpha) HoverForTest()
        {
            // The hover text and its current alpha, with alpha 0 whenever the plate is inactive.
            return (_hover != null && _hoverText != null ? _hoverText.text : null,
                _hover != null && _hover.activeSelf ? _hoverAlpha : 0f);
        }
        private static GameObject _hover;
        private static TMP_Text _hoverText;
        private static CanvasGroup _hoverGroup;
        private static Marker _hoverMark;
        /// <summary>
        /// From 0 to 1, and moved toward its target each frame by Hover.
        /// </summary>
        private static float _hoverAlpha;
        const float HoverFade = 0.15f;      // seconds to full, and to none after

        internal static Vector2? PointerForTest;    // set by tests; null at rest
        private static void Hover(Minimap map)
        {
            // The pointer, or the screen's centre on a pad.
            Marker under = null;
            // A test point first, then the screen centre on a pad with no mouse, else the pointer.
            Vector2 point = PointerForTest
                ?? (ZInput.IsGamepadActive() && !ZInput.IsMouseActive()
                    ? new Vector2(Screen.width / 2f, Screen.height / 2f) : (Vector2)ZInput.pointerPosition);

            Camera cam;
            // Only over the large map and not over any panel. The point is turned into layer space
            // and then moved so its origin is the layer's bottom-left corner, the same space as
            // marker positions.
            if (OnMap(map, point, out cam) &&
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_big.Layer, point, cam, out var local))
                under = IconAt(local - _big.Layer.rect.min);

            // A mark destroyed under us is let go.
            if (_hoverMark != null && _hoverMark.Rect == null) _hoverMark = null;
            // A different marker lies under the point.
            if (under != null && under != _hoverMark)
            {
                // A new mark takes over only once the old one has faded.
                if (_hoverMark == null || _hoverAlpha <= 0f)
                {
                    // With no prefab there is no plate, and this frame's hover gives up.
                    if (_hover == null) MakeHover();
                    if (_hover == null) return;
                    // A new marker takes over only when none is held or the held one has faded
                    // fully. Until then the old one keeps fading out, since the point is no longer
                    // over it.
                    _hoverMark = under;
                }
            }

            // The plate shows the full name even where the tag shows the short one.
            if (_hoverMark != null && _hoverText != null && _hoverText.text != _hoverMark.FullName)
                _hoverText.text = _hoverMark.FullName;
            // Example: at 60 frames a second a step is (1/60)/0.15, about 0.11, so it goes from 0
            // to 1 in about 9 frames.
            _hoverAlpha = Mathf.MoveTowards(_hoverAlpha, under != null && under == _hoverMark ? 1f : 0f,
                Time.unscaledDeltaTime / HoverFade);
            // Fully faded or nothing held: the plate is switched off and the held marker dropped.
            if (_hoverAlpha <= 0f || _hoverMark == null) { HideHover(); return; }

            if (!_hover.activeSelf) _hover.SetActive(true);
            _hoverGroup.alpha = _hoverAlpha;
            var t = (RectTransform)_hover.transform;
            // Plate and markers share the big layer with zero anchors, so copying the position
            // puts the plate on the icon.
            t.anchoredPosition = _hoverMark.Rect.anchoredPosition;
            var siblings = _hover.transform.parent;            // drawn above every icon
            // Moved to the end whenever something else was added after it, so it stays above every
            // icon.
            if (_hover.transform.GetSiblingIndex() != siblings.childCount - 1)
                _hover.transform.SetAsLastSibling();
        }

        /// <summary>The nearest shown, named mark of ours whose icon holds the point.</summary>
        private static Marker IconAt(Vector2 local)
        {
            // Only our own marks that have a full name, exist, are fully faded in and active; game
            // and player markers are never hovered.
            Marker best = null;
            float bestD = float.MaxValue;
            foreach (var m in _big.Marks.Values)
            {
                if (string.IsNullOrEmpty(m.FullName) || m.Rect == null || m.Fade < 1f || !m.Rect.gameObject.activeInHierarchy) continue;
                var d = local - m.Rect.anchoredPosition;
                // The point must fall inside the icon's box, half its size each way from its
                // centre.
                if (Mathf.Abs(d.x) > m.Rect.sizeDelta.x / 2f || Mathf.Abs(d.y) > m.Rect.sizeDelta.y / 2f) continue;
                // Among icons holding the point, the one whose centre is nearest wins, compared by
                // squared distance.
                if (d.sqrMagnitude >= bestD) continue;
                best = m;
                bestD = d.sqrMagnitude;
            }
            return best;
        }

        private static void HideHover()
        {
            // Alpha is reset too, so the next hover fades in from nothing.
            _hoverAlpha = 0f;
            _hoverMark = null;
            if (_hover != null && _hover.activeSelf) _hover.SetActive(false);
        }

        private static void MakeHover()
        {
            var prefab = PinNamePrefab(_builtFor);
            if (prefab == null) return;

            // Put in the big layer, next to the icons it labels, and given a recognisable name.
            _hover = UnityEngine.Object.Instantiate(prefab, _big.Layer, false);
            _hover.name = "BrasaVo_Cartographer_Hover";
            var t = (RectTransform)_hover.transform;
            t.anchorMin = t.anchorMax = Vector2.zero;
            foreach (var label in _hover.GetComponentsInChildren<TMP_Text>(true)) label.richText = false;
            _hoverText = _hover.GetComponentInChildren<TMP_Text>(true);
            // A CanvasGroup carries the fade and lets clicks pass through the plate to the map.
            _hoverGroup = _hover.GetComponent<CanvasGroup>() ?? _hover.AddComponent<CanvasGroup>();
            _hoverGroup.blocksRaycasts = false;
            _hoverGroup.interactable = false;
            _hover.SetActive(false);
        }

        /// <summary>Over the big map, and not over anyone's panels: ours (the legend, the sight
        /// panel, the two tabs, the settings) or the game's (the position toggle and the key
        /// hints).</summary>
        private static bool OnMap(Minimap map, Vector2 point, out Camera cam)
        {
            // The large map image's rect, in whatever space its canvas uses.
            var rect = ((Graphic)map.m_mapImageLarge).rectTransform;
            var canvas = rect.GetComponentInParent<Canvas>();
            // No camera for a screen-space overlay canvas, as RectTransformUtility expects;
            // otherwise the canvas's own camera.
            cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            if (!RectTransformUtility.RectangleContainsScreenPoint(rect, point, cam)) return false;
            // Our legend, sight panel, settings and both tabs, plus the game's position toggle,
            // all block the hover.
            if (Over(_options, point, cam) || Over(_legend, point, cam) || Over(_sightPanel, point, cam) || Over(_mapTab, point, cam) || Over(_autoTab, point, cam) || Over((Component)map.m_publicPosition, point, cam)) return false;
            // Each of the game's key-hint objects blocks it too.
            if (map.m_hints != null)
                for (int i = 0; i < map.m_hints.Count; i++)
                    if (map.m_hints[i] != null && Over(map.m_hints[i].transform, point, cam)) return false;
            return true;
        }

        private static bool Over(Component panel, Vector2 point, Camera cam)
        {
            // A panel that is null or inactive does not block the point.
            return panel != null && panel.gameObject.activeInHierarchy
                && panel.transform is RectTransform rect
                && RectTransformUtility.RectangleContainsScreenPoint(rect, point, cam);
        }

        // ---------------------------------------------------------- the sharp map --

        private static void PlaceSharp(Minimap map, View v)
        {
            // Clip and its layers are built the first time this view needs them.
            if (v.Clip == null)
            {
                v.Clip = new GameObject("BrasaVo_Cartographer_Clip", typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
                v.Clip.SetParent(v.Layer, false);
                v.Clip.anchorMin = v.Clip.anchorMax = Vector2.zero;
                v.Clip.pivot = Vector2.zero;
                // Levels are created from 6 down to 0, so level 0 ends up last and draws over the
                // coarser levels.
                v.SharpLayer = Layer("BrasaVo_Cartographer_Sharp", v.Clip);
                for (int level = 6; level >= 0; level--)
                    v.SharpLevels[level] = Layer("level" + level, v.SharpLayer);
                // Directly in the view layer, right above the clip, so fog over unexplored ground
                // covers the tiles but stays below the marks.
                v.UnexploredLayer = Layer("BrasaVo_Cartographer_Unexplored", v.Layer);
            }
            // Kept at the very bottom of our layer so markers, appended later, draw above the map
            // imagery.
            v.Clip.SetAsFirstSibling();
            v.UnexploredLayer.SetSiblingIndex(v.Clip.GetSiblingIndex() + 1);

            var image = v.Image;
            Rect uv = image.uvRect;
            Rect rect = image.rectTransform.rect;
            int size = map.m_textureSize;
            float pixel = map.m_pixelSize;
            // Drawn only with the detailed map on, the client synced and our own fog texture on
            // the map's material.
            bool on = Plugin.DetailedMapOn && Client.Synced && Client.FogTexture != null
                && image.material.GetTexture("_FogTex") == Client.FogTexture;
            // UI units per map texture pixel. Example: size 2048, uv width 0.05 and rect width
            // 1000 give 1 / 2048 / 0.05 * 1000, about 9.77.
            float scale = 1f / size / uv.width * rect.width;
            float from = v.Large ? 3f : 0.9f;
            float span = v.Large ? 3f : 0.9f;
            // Fades in from scale 3 to 6 on the large map, or 0.9 to 1.8 on the small one. With
            // 9.77 it is fully on.
            v.DetailAlpha = on ? Mathf.Clamp01((scale - from) / span) : 0f;
            // Level from world units per UI unit, halved and taken as log base 2. Example: pixel
            // 12, size 2048, uv width 0.05 and width 1000 give 1.2288; divided by 0.5 that is
            // 2.46, log2 is about 1.3, so least is 1.
            int least = Mathf.Clamp(Mathf.FloorToInt(Mathf.Log(
                Mathf.Max(pixel * size * uv.width / Mathf.Max(rect.width, 1f), 0.5f) / 0.5f, 2f)), 0, 6);
            // Two levels coarser, capped at 6. It is asked for first, then least, when the two
            // differ.
            int wanted = Mathf.Min(least + 2, 6);
            if (on)
            {
                // Texture coordinates to world: the texture centre is world origin. Example: uv
                // xMin 0.5 with size 2048 and pixel 12 gives (1024 - 1024) * 12 = 0.
                float xMin = (uv.xMin * size - size / 2f) * pixel;
                float xMax = (uv.xMax * size - size / 2f) * pixel;
                float zMin = (uv.yMin * size - size / 2f) * pixel;
                float zMax = (uv.yMax * size - size / 2f) * pixel;
                // Asks SharpMap for chunks over the visible world range at the wanted level, then
                // at the finest level needed.
                SharpMap.Want(xMin, zMin, xMax, zMax, wanted);
                if (least != wanted) SharpMap.Want(xMin, zMin, xMax, zMax, least);
            }

            // Chunks of another style stay built but are hidden until the style matches again.
            var look = Plugin.Look;
            var ready = new HashSet<long>();
            foreach (var chunk in SharpMap.Ready)
            {
                long id = chunk.Id;
                ready.Add(id);
                RawImage tile;
                if (!v.Sharp.TryGetValue(id, out tile))
                {
                    var go = new GameObject("chunk", typeof(RectTransform), typeof(RawImage));
                    // Parented by level, so its draw order follows the level order set up above.
                    go.transform.SetParent(v.SharpLevels[chunk.Level], false);
                    tile = go.GetComponent<RawImage>();
                    tile.raycastTarget = false;
                    var t = (RectTransform)go.transform;
                    t.anchorMin = t.anchorMax = Vector2.zero;
                    t.pivot = Vector2.zero;
                    v.Sharp[id] = tile;
                }
                tile.texture = chunk.MainTex;
                // Chunk grid to texture coordinates. Example: chunk X 2 with ChunkSize 256, pixel
                // 12 and size 2048 gives (42.67 + 1024) / 2048, about 0.521.
                float x = (chunk.X * chunk.ChunkSize / pixel + size / 2f) / size;
                float z = (chunk.Z * chunk.ChunkSize / pixel + size / 2f) / size;
                float width = chunk.ChunkSize / pixel / size;
                // Shown when the detailed map is on, the style matches, the level is not finer
                // than least and the chunk overlaps the view's uv rect.
                bool shown = on && chunk.Look == look && chunk.Level >= least
                    && x + width > uv.xMin && x < uv.xMax && z + width > uv.yMin && z < uv.yMax;
                if (tile.gameObject.activeSelf != shown) tile.gameObject.SetActive(shown);
                if (!shown) continue;

                float side = width / uv.width * rect.width;
                tile.rectTransform.anchoredPosition = new Vector2(
                    (x - uv.xMin) / uv.width * rect.width, (z - uv.yMin) / uv.height * rect.height);
                // Half a unit of overlap hides hairline seams between neighbouring tiles.
                tile.rectTransform.sizeDelta = new Vector2(side + 0.5f, side + 0.5f);
                // Fades in over 0.4 seconds from when the chunk became ready.
                float fade = Mathf.Clamp01((Time.unscaledTime - chunk.ReadyAt) / 0.4f);
                tile.color = new Color(1f, 1f, 1f, fade);
            }

            // Created lazily; its update gets 1 while on and 0 while off.
            if (v.Fog == null) v.Fog = new GameFog(v.UnexploredLayer);
            v.Fog.Update(image, on ? 1f : 0f);
            // The window the fog leaves open. When off it is a zero rect, which hides everything
            // clipped, sharp tiles and detail alike.
            Rect shownRect = on ? v.Fog.Shown(uv, rect) : Rect.zero;
            v.Clip.anchoredPosition = shownRect.position;
            v.Clip.sizeDelta = shownRect.size;
            // Offset by minus the clip's position, so tile positions stay measured from the map
            // image's corner.
            v.SharpLayer.anchoredPosition = -shownRect.position;
            if (v.DetailLayer != null) v.DetailLayer.anchoredPosition = -shownRect.position;

            // Tiles whose chunk has left the ready set are destroyed.
            foreach (var id in new List<long>(v.Sharp.Keys))
            {
                if (ready.Contains(id)) continue;
                UnityEngine.Object.Destroy(v.Sharp[id].gameObject);
                v.Sharp.Remove(id);
            }
        }

        private static RectTransform Layer(string name, Transform parent)
        {
            // A zero-size container anchored bottom-left, so children are positioned from its
            // origin.
            var layer = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            layer.SetParent(parent, false);
            layer.anchorMin = layer.anchorMax = Vector2.zero;
            layer.pivot = Vector2.zero;
            return layer;
        }

        /// <summary>Our painted detail tiles, each crossfading from what it showed before.</summary>
        private static void PlaceDetails(Minimap map, View v)
        {
            // Inside Clip, so detail is cut by the fog window like the sharp tiles, and kept last
            // so it draws above them.
            if (v.DetailLayer == null) v.DetailLayer = Layer("BrasaVo_Cartographer_Detail", v.Clip);
            v.DetailLayer.SetAsLastSibling();

            // The tile holders are rebuilt only when DetailTiles.Version changes, not every frame.
            if (v.DrawnDetails != DetailTiles.Version)
            {
                v.DrawnDetails = DetailTiles.Version;
                // Tiles in neither the live nor the fading set lose their whole holder.
                foreach (var key in v.Details.Keys.Where(k => !DetailTiles.All.ContainsKey(k) && !DetailTiles.Fading.ContainsKey(k)).ToList())
                {
                    UnityEngine.Object.Destroy(v.Details[key].transform.parent.gameObject);
                    v.Details.Remove(key);
                }
                foreach (var key in DetailTiles.All.Keys.Concat(DetailTiles.Fading.Keys))
                {
                    if (v.Details.ContainsKey(key)) continue;
                    // Each holder stacks two pictures: "before" first, drawn below, and "now" on
                    // top.
                    var holder = new GameObject("tile", typeof(RectTransform));
                    holder.transform.SetParent(v.DetailLayer, false);
                    var t = (RectTransform)holder.transform;
                    t.anchorMin = t.anchorMax = Vector2.zero;
                    t.pivot = Vector2.zero;
                    TilePicture(holder.transform, "before");
                    v.Details[key] = TilePicture(holder.transform, "now");
                }
            }

            var image = v.Image;
            Rect uv = image.uvRect;
            Rect rect = image.rectTransform.rect;
            int size = map.m_textureSize;
            float pixel = map.m_pixelSize;
            // Each detail tile covers 32 world units; this is that width in UI units at the
            // current zoom.
            float side = 32f / pixel / size / uv.width * rect.width;
            float alpha = v.DetailAlpha;
            // DetailAsker is told what to look at only while detail shows. Tile indices are the
            // floor of world position over 32. Example: xMin -70 gives -3.
            if (alpha > 0f)
            {
                float xMin = (uv.xMin * size - size / 2f) * pixel;
                float xMax = (uv.xMax * size - size / 2f) * pixel;
                float zMin = (uv.yMin * size - size / 2f) * pixel;
                float zMax = (uv.yMax * size - size / 2f) * pixel;
                DetailAsker.Look(Mathf.FloorToInt(xMin / 32f), Mathf.FloorToInt(zMin / 32f),
                    Mathf.FloorToInt(xMax / 32f), Mathf.FloorToInt(zMax / 32f),
                    new Vector3((xMin + xMax) / 2f, 0f, (zMin + zMax) / 2f), map);
            }

            foreach (var kv in v.Details)
            {
                // The tile's grid position, decoded from its key.
                int tx = Detail.KeyX(kv.Key);
                int tz = Detail.KeyZ(kv.Key);
                float x = (tx * 32f / pixel + size / 2f) / size;
                float z = (tz * 32f / pixel + size / 2f) / size;
                float width = 32f / pixel / size;
                // Visible while detail shows and the tile overlaps the view's uv rect; otherwise
                // the whole holder is switched off.
                bool shown = alpha > 0f && x + width > uv.xMin && x < uv.xMax && z + width > uv.yMin && z < uv.yMax;
                var holder = kv.Value.transform.parent.gameObject;
                if (holder.activeSelf != shown) holder.SetActive(shown);
                if (!shown) continue;

                var t = (RectTransform)holder.transform;
                t.anchoredPosition = new Vector2((x - uv.xMin) / uv.width * rect.width, (z - uv.yMin) / uv.height * rect.height);
                t.sizeDelta = new Vector2(side + 0.5f, side + 0.5f);
                // The open-edge mask sets bit 1 for no painted tile to the west, 2 east, 4 south
                // and 8 north. Example: a tile painted only to its east gets 1 + 4 + 8 = 13. The
                // mask goes to both pictures.
                var before = holder.transform.GetChild(0).GetComponent<RawImage>();
                // Open edges where no painted neighbour joins on.
                int open = (Painted(tx - 1, tz) ? 0 : 1) | (Painted(tx + 1, tz) ? 0 : 2)
                    | (Painted(tx, tz - 1) ? 0 : 4) | (Painted(tx, tz + 1) ? 0 : 8);
                ((FadedTile)kv.Value).Open = open;
                ((FadedTile)before).Open = open;

                Texture2D now = null;
                Texture2D was = null;
                float fresh = 1f;
                DetailTiles.Tile tile;
                // A live tile has its current texture, the texture it replaced and how fresh its
                // change is.
                if (DetailTiles.All.TryGetValue(kv.Key, out tile))
                {
                    now = DetailTiles.TextureOf(tile);
                    was = tile.Before;
                    fresh = DetailTiles.Fresh(tile.ChangedAt);
                }
                else if (DetailTiles.Fading.TryGetValue(kv.Key, out var fading))
                {
                    // A fading tile has only its old texture and the time it started fading.
                    was = fading.Item1;
                    fresh = DetailTiles.Fresh(fading.Item2);
                }
                // The new picture is drawn at the detail alpha times its freshness.
                Show(kv.Value, now, alpha * fresh);
                // While a new picture fades in, the old one stays at full alpha beneath it. For a
                // fading tile the old one fades as 1 - fresh. Example: fresh 0.25 gives now at
                // 0.25 over before at 1, or before alone at 0.75.
                Show(before, fresh < 1f ? was : null, now != null ? alpha : alpha * (1f - fresh));
            }
        }

        private static bool Painted(int x, int z)
        {
            // Live and fading tiles both count, so edges stay closed while a neighbour fades.
            long key = Detail.Key(x, z);
            return DetailTiles.All.ContainsKey(key) || DetailTiles.Fading.ContainsKey(key);
        }

        private static RawImage TilePicture(Transform holder, string name)
        {
            // Stretched over its holder, showing the Detail.Own part of its texture.
            var go = new GameObject(name, typeof(RectTransform), typeof(FadedTile));
            go.transform.SetParent(holder, false);
            var t = (RectTransform)go.transform;
            t.anchorMin = Vector2.zero;
            t.anchorMax = Vector2.one;
            t.offsetMin = t.offsetMax = Vector2.zero;
            var picture = go.GetComponent<FadedTile>();
            picture.raycastTarget = false;
            picture.uvRect = Detail.Own;
            return picture;
        }

        private static void Show(RawImage img, Texture2D picture, float alpha)
        {
            // Alpha of 0.002 or less switches the picture off, rather than drawing a nearly
            // invisible image.
            bool on = picture != null && alpha > 0.002f;
            if (img.enabled != on) img.enabled = on;
            if (!on) return;
            if (img.texture != picture) img.texture = picture;
            img.color = new Color(1f, 1f, 1f, alpha);
        }

        // ------------------------------------------------------------ placing marks --

        const float FadeTime = 0.3f;        // seconds for a mark to fade in or out
        /// <summary>
        /// Legend alpha for kinds thinned out at the current zoom.
        /// </summary>
        const float ThinnedAlpha = 0.6f;

        private static void Place(Minimap map, View v)
        {
            var image = v.Image;
            Rect uv = image.uvRect;
            Rect rect = image.rectTransform.rect;
            int size = map.m_textureSize;
            float pixel = map.m_pixelSize;
            // Names only on the large map, and only zoomed in past the game's own names zoom.
            bool names = v.Large && map.LargeZoom < map.m_showNamesZoom;
            var hidden = Plugin.Hidden;
            bool showHidden = Plugin.ShowHidden != null && Plugin.ShowHidden.Value;
            // 0 when thinning is off.
            float zoom = ThinZoom(map, v);
            // Elapsed time since this view last placed, over FadeTime. Example: 1/60 s gives about
            // 0.056, so a fade takes about 18 frames. After a long pause the step is large and
            // fades snap.
            float step = (Time.unscaledTime - v.Placed) / FadeTime;
            v.Placed = Time.unscaledTime;

            foreach (var m in v.All)
            {
                // World to texture coordinates. Example: x 1200 with pixel 12 and size 2048 gives
                // (100 + 1024) / 2048, about 0.549.
                float x = (m.Pos.x / pixel + size / 2f) / size;
                float z = (m.Pos.z / pixel + size / 2f) / size;
                // Strictly inside the uv rect, its kind not hidden, and hidden pins only when they
                // are shown.
                bool inView = x > uv.xMin && x < uv.xMax && z > uv.yMin && z < uv.yMax
                    && !hidden.Contains(m.Kind) && (!m.Hidden || showHidden);
                // 1 up to the marker's thinning zoom, 0 past it.
                float target = zoom <= m.UpTo ? 1f : 0f;
                // Fades only while in view and after the first placing; otherwise it snaps to the
                // target, so a mark scrolled into view does not fade in.
                m.Fade = inView && m.Fade >= 0f ? Mathf.MoveTowards(m.Fade, target, step) : target;
                bool shown = inView && m.Fade > 0f;
                // Off when out of view or fully faded.
                if (m.Rect.gameObject.activeSelf != shown) m.Rect.gameObject.SetActive(shown);
                if (!shown) continue;

                // The CanvasGroup is added only once a fade is under way, and kept after.
                if (m.Group == null && m.Fade < 1f) m.Group = m.Rect.gameObject.AddComponent<CanvasGroup>();
                if (m.Group != null && m.Group.alpha != m.Fade) m.Group.alpha = m.Fade;

                // Texture coordinates to layer units, measured from the layer's bottom-left
                // corner.
                var at = new Vector2((x - uv.xMin) / uv.width * rect.width, (z - uv.yMin) / uv.height * rect.height);
                if (m.Badge) at += m.Rect.sizeDelta * 0.6f;
                m.Rect.anchoredPosition = at;

                // Tags are made lazily here, the first time names show for a marker that wants
                // one.
                if (names && m.Name == null && m.Wanted != null) MakeName(m);
                // The hover panel carries the full name, so a short one under it goes.
                bool nameShown = names && (m != _hoverMark || _hoverAlpha <= 0f || m.Wanted == m.FullName);
                // The hovered marker's own tag is hidden while the hover plate shows, unless the
                // tag already carries the full name.
                if (m.Name != null && m.Name.activeSelf != nameShown) m.Name.SetActive(nameShown);
            }
        }

        /// <summary>The zoom marks thin out by: the big map's own, or the small map's measured
        /// in the big map's terms.</summary>
        private static float ThinZoom(Minimap map, View v)
        {
            // 0 turns thinning off.
            if (!Plugin.ThinOn) return 0f;
            // The big map thins by its own zoom.
            if (v.Large) return map.LargeZoom;
            // Without both pin sizes there is nothing to compare, so the small map does not thin.
            if (_big == null || _big.BasePinSize <= 0f || v.BasePinSize <= 0f) return 0f;

            float height = v.Image.rectTransform.rect.height;
            float bigHeight = _big.Image.rectTransform.rect.height;
            if (height <= 0f || bigHeight <= 0f) return 0f;
            // Scales the small view's shown map height by its pin size over view height, then by
            // the big view's height over its pin size. Example: 0.02 * (32 / 200) * (1000 / 40) =
            // 0.08.
            return v.Image.uvRect.height * (v.BasePinSize / height) * (bigHeight / _big.BasePinSize);
        }

        private static int _legendTiers = -1;               // last tier set the legend was
                                                            // counted under

        internal static bool MarkShown(int pinId, bool large)
        {
            // True only while the view is up and the pin's marker is active this frame.
            var v = large ? _big : _small;
            Marker m;
            return v != null && v.Shown && v.Marks.TryGetValue(pinId, out m) && m.Rect != null && m.Rect.gameObject.activeSelf;
        }
        internal static float DrawnSize(int pinId, bool large)
        {
            var v = large ? _big : _small;
            Marker m;
            // The marker's drawn width, or 0 when there is none.
            return v != null && v.Marks.TryGetValue(pinId, out m) && m.Rect != null ? m.Rect.sizeDelta.x : 0f;
        }

        /// <summary>The size this view draws its marks at: its pin size times the icon setting.</summary>
        internal static float UsualSize(bool large)
        {
            var v = large ? _big : _small;
            // 0 before a view exists.
            return v != null ? v.PinSize : 0f;
        }

        // ---------------------------------------------------------- legend and sight --

        private static Sprite _lens;
        const float RowHeight = 30f;
        const float LegendWidth = 250f;
        const float SightRow = 26f;
        const float OptionRow = 40f;
        const float OptionsWidth = 320f;
        internal const float OptionFontLeast = 12f;
        /// <summary>
        /// Ten slider steps per doubling of a percent.
        /// </summary>
        const int SliderSteps = 10;
        /// <summary>
        /// When set, replaces the kinds found from the pins.
        /// </summary>
        private static List<Kind> _testKinds;
        /// <summary>
        /// Each pad hint label changed, with the game's own text for it.
        /// </summary>
        private static readonly Dictionary<TMP_Text, string> PadHintsAsGame = new Dictionary<TMP_Text, string>();
        /// <summary>
        /// Kind ids and folded groups joined into one string. A change between refreshes rebuilds
        /// the legend.
        /// </summary>
        private static string _legendShape;
        private static ScrollRect _legendScroll;
        private static RectTransform _legendContent;
        private static Sprite _chevron;
        /// <summary>
        /// Height kept below the legend window for the sight panel.
        /// </summary>
        const float SightRoom = 170f;

        private static void RefreshLegend()
        {
            // Count of our pins per kind.
            var counts = new Dictionary<string, int>();
            foreach (var p in Client.Pins.All)
            {
                int n;
                counts.TryGetValue(p.Kind, out n);
                counts[p.Kind] = n + 1;
            }
            // Game places are counted under the kind "game".
            if (_gamePlaces.Count > 0) counts["game"] = _gamePlaces.Count;
            if (_testKinds != null)
                foreach (var k in _testKinds) counts[k.Id] = 1;

            // Only kinds that have something to count, in the registry's order.
            var kinds = _testKinds ?? Kinds.All.Where(k => counts.ContainsKey(k.Id)).ToList();
            // Rebuilt when the kinds or folds change, or when no rows exist yet; otherwise only
            // texts and colours change below.
            if (string.Join(",", kinds.Select(k => k.Id)) + "|" + string.Join(",", Plugin.Folded.OrderBy(g => g)) != _legendShape
                || Rows.Count == 0)
                BuildLegend(kinds);

            var hidden = Plugin.Hidden;
            float zoom = Plugin.ThinOn && Minimap.instance != null ? Minimap.instance.LargeZoom : 0f;
            // The heading row is skipped.
            foreach (var row in Rows.Skip(1))
            {
                if (row.Kind.StartsWith("group:", StringComparison.Ordinal))
                {
                    // Removes the six characters of "group:".
                    string group = row.Kind.Substring(6);
                    var members = kinds.Where(k => Kinds.GroupOf(k.Id) == group).ToList();
                    // The group's total, over its members' counts.
                    int count = members.Sum(k => counts[k.Id]);
                    row.Text.text = string.Format("{0}  <color=#b0a080>{1}</color>",
                        Localization.instance.Localize("$brasavo_cartographer_group_" + group), count);
                    // A group is dimmed only when it has members and every one of them is thinned.
                    row.Text.alpha = members.Count > 0 && members.All(k => Kinds.Thinned(k.Id, zoom)) ? ThinnedAlpha : 1f;
                }
                else
                {
                    // A hidden kind is dimmed to 0.35 and shows no lens; a thinned kind is dimmed
                    // to 0.6 and shows the lens.
                    bool off = hidden.Contains(row.Kind);
                    bool thinned = !off && Kinds.Thinned(row.Kind, zoom);
                    row.Text.text = string.Format("{0}  <color=#b0a080>{1}</color>",
                        Localization.instance.Localize("$" + Kinds.Get(row.Kind).TextKey), counts[row.Kind]);
                    float alpha = off ? 0.35f : thinned ? ThinnedAlpha : 1f;
                    var tint = Kinds.Get(row.Kind).Tint;
                    row.Icon.color = new Color(tint.r, tint.g, tint.b, alpha);
                    row.Text.alpha = alpha;
                    if (row.Lens != null && row.Lens.activeSelf != thinned) row.Lens.SetActive(thinned);
                }
            }
        }

        /// <summary>The sight panel: the player's detection range as a heading, and one row per
        /// effect on it.</summary>
        private static void RefreshSight()
        {
            // Nothing until the local player exists.
            if (_sightPanel == null || Player.m_localPlayer == null) return;

            if (_sight == null)
            {
                // The heading, autosized from 11 to 17 to fit the legend width.
                _sight = Words(_sightPanel, "", 17f);
                var t = (RectTransform)_sight.transform;
                t.anchorMin = t.anchorMax = new Vector2(0f, 1f);
                t.pivot = new Vector2(0f, 1f);
                t.anchoredPosition = new Vector2(10f, -6f);
                t.sizeDelta = new Vector2(LegendWidth, SightRow);
                _sight.enableAutoSizing = true;
                _sight.fontSizeMin = 11f;
                _sight.fontSizeMax = 17f;
            }

            // Detection range and the effects on it, worked out by Detector.
            var status = Detector.Status(Player.m_localPlayer);
            int range = status.Item1;
            var effects = status.Item2;
            _sight.text = Localization.instance.Localize("$brasavo_cartographer_sight",
                string.Format("<color=#ffd27a>{0}</color>", range));

            // Rows are added as needed and never destroyed; spare rows are hidden below.
            while (SightRows.Count < effects.Count)
            {
                var row = new GameObject("effect", typeof(RectTransform));
                row.transform.SetParent(_sightPanel, false);
                var rt = (RectTransform)row.transform;
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.sizeDelta = new Vector2(-20f, SightRow);

                var iconGo = new GameObject("icon", typeof(RectTransform), typeof(Image));
                iconGo.transform.SetParent(row.transform, false);
                var it = (RectTransform)iconGo.transform;
                it.anchorMin = it.anchorMax = new Vector2(0f, 0.5f);
                it.pivot = new Vector2(0f, 0.5f);
                it.sizeDelta = new Vector2(24f, 24f);
                var icon = iconGo.GetComponent<Image>();
                icon.preserveAspect = true;
                icon.raycastTarget = false;

                var text = Words(row.transform, "", 14f);
                var tt = (RectTransform)text.transform;
                tt.anchorMin = Vector2.zero;
                tt.anchorMax = Vector2.one;
                tt.offsetMin = new Vector2(30f, 0f);
                tt.offsetMax = Vector2.zero;
                text.alignment = TextAlignmentOptions.MidlineLeft;
                text.textWrappingMode = TextWrappingModes.Normal;
                text.enableAutoSizing = true;
                text.fontSizeMin = 9f;
                text.fontSizeMax = 14f;
                SightRows.Add((icon, text));
            }

            for (int i = 0; i < SightRows.Count; i++)
            {
                var (icon, text) = SightRows[i];
                bool used = i < effects.Count;
                // Row i sits 6 + 26 * (i + 1) down. Example: the first effect at -32, just below
                // the heading.
                icon.transform.parent.gameObject.SetActive(used);
                if (!used) continue;

                ((RectTransform)icon.transform.parent).anchoredPosition = new Vector2(10f, -6f - SightRow * (i + 1));
                // An effect with no sprite gets a transparent icon.
                icon.sprite = Icons.Resolve(effects[i].Icon, null);
                // Effects that do not apply now are dimmed to 0.45.
                float alpha = effects[i].Rules ? 1f : 0.45f;
                icon.color = new Color(1f, 1f, 1f, icon.sprite != null ? alpha : 0f);
                text.text = effects[i].Text;
                text.alpha = alpha;
            }
            // Example: two effects give 12 + 26 * 3 = 90.
            _sightPanel.sizeDelta = new Vector2(0f, 12f + SightRow * (effects.Count + 1));
        }

        internal static string SightText
        {
            get
            {
                // The heading, then each visible row's text, one per line.
                if (_sight == null) return null;
                return string.Join("\n", new[] { _sight.text }.Concat(
                    SightRows.Where(r => r.text.transform.parent.gameObject.activeSelf).Select(r => r.text.text)));
            }
        }

        // ---------------------------------------------------------- quick settings --

        private static void BuildOptions(Minimap map, Transform root)
        {
            // Cleared first, so a rebuild does not keep ticks from the previous map.
            Options.Clear();
            // The ticks are cloned from the game's position toggle, so without it there is no
            // panel.
            if (map.m_publicPosition == null) return;

            _options = new GameObject("BrasaVo_Cartographer_Options", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            _options.SetParent(root, false);
            _options.anchorMin = _options.anchorMax = new Vector2(0f, 1f);
            _options.pivot = new Vector2(0f, 1f);
            // Top left, 24 in and 90 down, mirroring the legend on the other side.
            _options.anchoredPosition = new Vector2(24f, -90f);
            _options.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);

            // Each tick's name is what Update looks up with Find to show or hide its row.
            Option(map, "colour", "$brasavo_cartographer_tick_colour",
                () => Plugin.ColourIcons == null || Plugin.ColourIcons.Value,
                on => Plugin.ColourIcons?.TrySetFromText(on ? "true" : "false", out _));
            Option(map, "short", "$brasavo_cartographer_tick_short",
                () => Plugin.ShortPlaceNames != null && Plugin.ShortPlaceNames.Value,
                on => Plugin.ShortPlaceNames?.TrySetFromText(on ? "true" : "false", out _));
            Option(map, "hidenames", "$brasavo_cartographer_tick_hidenames",
                () => Plugin.HideNames != null && Plugin.HideNames.Value,
                on => Plugin.HideNames?.TrySetFromText(on ? "true" : "false", out _));
            // Show-hidden and the wisp tick write their value directly; the others go through the
            // setting's text form.
            Option(map, "hidden", "$brasavo_cartographer_tick_hidden",
                () => Plugin.ShowHidden != null && Plugin.ShowHidden.Value,
                on => { if (Plugin.ShowHidden != null) Plugin.ShowHidden.Value = on; });
            Option(map, "thin", "$brasavo_cartographer_tick_thin",
                () => Plugin.ThinOn,
                on => Plugin.ThinMarks?.TrySetFromText(on ? "true" : "false", out _));
            Option(map, "wisp", "$brasavo_cartographer_tick_wisp",
                () => Plugin.HideMine != null && Plugin.HideMine.Value,
                on => { if (Plugin.HideMine != null) Plugin.HideMine.Value = on; });
            Option(map, "live", "$brasavo_cartographer_tick_live",
                () => Plugin.LiveMap != null && Plugin.LiveMap.Value,
                on => Plugin.LiveMap?.TrySetFromText(on ? "true" : "false", out _));
            // Ticked means the Atlas style; unticked means the game's style.
            Option(map, "style", "$brasavo_cartographer_tick_style",
                () => Plugin.Look == Plugin.MapLook.Atlas,
                on => Plugin.MapStyle?.TrySetFromText(on ? "Atlas" : "Game", out _));

            // The sliders take the rows after the ticks and range from 50% to 200%.
            _iconSize = PercentSlider("iconsize", "$brasavo_cartographer_tick_iconsize", Options.Count, Plugin.IconSize, 50, 200);
            _fadeDistance = PercentSlider("fadedistance", "$brasavo_cartographer_tick_fadedistance", Options.Count + 1, Plugin.FadeDistance, 50, 200);
            // The fade row starts hidden unless thinning is on.
            _fadeDistance.transform.parent.gameObject.SetActive(Plugin.ThinOn);
            ReflowOptions();
            // Hidden until Show turns the big view on.
            _options.gameObject.SetActive(false);
        }

        /// <summary>Stacks the shown rows, ticks first and sliders after, and fits the panel.</summary>
        private static void ReflowOptions()
        {
            if (_options == null) return;

            // Shown ticks are stacked first at x 290, their centre. Example: the third shown row's
            // centre is at -6 - 40 * 2.5 = -106.
            int row = 0;
            foreach (var o in Options)
                if (o.control != null && o.control.gameObject.activeSelf)
                    ((RectTransform)o.control.transform).anchoredPosition = new Vector2(290f, -6f - OptionRow * (row++ + 0.5f));
            foreach (var name in new[] { "iconsize", "fadedistance" })
            {
                var t = _options.Find(name) as RectTransform;
                if (t != null && t.gameObject.activeSelf)
                    t.anchoredPosition = new Vector2(0f, -6f - OptionRow * (row++ + 0.5f));
            }
            // Fits the shown rows plus 12 of padding. Example: 4 rows give 172.
            _options.sizeDelta = new Vector2(OptionsWidth, row * OptionRow + 12f);
        }

        /// <summary>One tick row, cloned from the game's own position toggle.</summary>
        private static void Option(Minimap map, string name, string textKey, Func<bool> read, Action<bool> write)
        {
            var row = UnityEngine.Object.Instantiate(map.m_publicPosition.gameObject, _options, false);
            row.name = name;
            // The game's pad parts are removed so the clone answers only to Navigate.
            foreach (var pad in row.GetComponentsInChildren<UIGamePad>(true)) UnityEngine.Object.DestroyImmediate(pad);
            var padHint = row.transform.Find("gamepad_hint");
            if (padHint != null) UnityEngine.Object.DestroyImmediate(padHint.gameObject);
            row.SetActive(true);

            var t = (RectTransform)row.transform;
            t.anchorMin = t.anchorMax = new Vector2(0f, 1f);
            t.pivot = new Vector2(0.5f, 0.5f);
            // A first position; ReflowOptions sets the final one.
            t.anchoredPosition = new Vector2(290f, -6f - OptionRow * (Options.Count + 0.5f));

            var toggle = row.GetComponent<Toggle>();
            // New listeners, and no group, so the clone is tied to neither the game's position
            // setting nor its toggle group.
            toggle.onValueChanged = new Toggle.ToggleEvent();
            toggle.group = null;
            var tick = toggle.graphic as Image;
            if (tick != null)
            {
                // Our own tick sprite when Icons has one; otherwise the game's stays.
                var sprite = Icons.Mod("ui_tick");
                if (sprite != null)
                {
                    tick.sprite = sprite;
                    tick.preserveAspect = true;
                }
            }

            var label = row.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                // The label sits left of the tick, right-aligned, autosized between 12 and 18 and
                // cut with an ellipsis.
                var lt = (RectTransform)label.transform;
                lt.anchorMin = lt.anchorMax = new Vector2(0f, 0.5f);
                lt.pivot = new Vector2(1f, 0.5f);
                lt.anchoredPosition = new Vector2(-10f, 0f);
                lt.sizeDelta = new Vector2(260f, 38f);
                label.alignment = TextAlignmentOptions.MidlineRight;
                label.textWrappingMode = TextWrappingModes.Normal;
                label.enableAutoSizing = true;
                label.fontSizeMin = OptionFontLeast;
                label.fontSizeMax = 18f;
                label.fontSize = 18f;
                label.overflowMode = TextOverflowModes.Ellipsis;
                label.text = Localization.instance.Localize(textKey);
            }

            // Set without notifying, so building the row does not write the setting back.
            toggle.SetIsOnWithoutNotify(read());
            toggle.onValueChanged.AddListener(on => write(on));
            Options.Add((toggle, read));
        }

        // Sliders move in steps of a doubling's tenth.
        private static float SliderOf(int percent)
        {
            // Example: 200% gives 10 * log2(2) = 10, and 50% gives -10. The floor of 1 keeps the
            // logarithm off zero and negatives.
            return Mathf.Round(SliderSteps * Mathf.Log(Mathf.Max(percent, 1) / 100f, 2f));
        }

        private static int PercentOf(float slider, int least, int most)
        {
            // Example: step 5 gives 100 * 2^0.5 = 141.4, so 141, then clamped to the slider's
            // range. 141 maps back to step 5, so a round trip is stable.
            return Mathf.Clamp(Mathf.RoundToInt(100f * Mathf.Pow(2f, slider / SliderSteps)), least, most);
        }

        private static Slider PercentSlider(string name, string textKey, int row, Setting<int> setting, int least, int most)
        {
            // One full-width row holding a label and a slider.
            var holder = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            holder.SetParent(_options, false);
            holder.anchorMin = holder.anchorMax = new Vector2(0f, 1f);
            holder.pivot = new Vector2(0f, 0.5f);
            holder.anchoredPosition = new Vector2(0f, -6f - OptionRow * (row + 0.5f));
            holder.sizeDelta = new Vector2(OptionsWidth, OptionRow);

            // The label is cloned from the first text already under the panel, a tick's label, so
            // it matches their font and style.
            var sample = _options.GetComponentInChildren<TMP_Text>(true);
            if (sample != null)
            {
                var label = UnityEngine.Object.Instantiate(sample.gameObject, holder, false).GetComponent<TMP_Text>();
                label.name = "label";
                var lt = (RectTransform)label.transform;
                lt.anchorMin = lt.anchorMax = new Vector2(0f, 0.5f);
                lt.pivot = new Vector2(1f, 0.5f);
                lt.anchoredPosition = new Vector2(186f, 0f);
                lt.sizeDelta = new Vector2(176f, 38f);
                label.alignment = TextAlignmentOptions.MidlineRight;
                label.text = Localization.instance.Localize(textKey);
            }

            // Unity's default slider, recoloured below by its standard part names.
            var go = DefaultControls.CreateSlider(new DefaultControls.Resources());
            go.name = "slider";
            go.transform.SetParent(holder, false);
            var st = (RectTransform)go.transform;
            st.anchorMin = st.anchorMax = new Vector2(0f, 0.5f);
            st.pivot = new Vector2(1f, 0.5f);
            st.anchoredPosition = new Vector2(306f, 0f);
            st.sizeDelta = new Vector2(110f, 18f);

            var background = go.transform.Find("Background");
            if (background != null) background.GetComponent<Image>().color = new Color(0.12f, 0.1f, 0.08f, 0.95f);
            var fill = go.transform.Find("Fill Area/Fill");
            if (fill != null) fill.GetComponent<Image>().color = new Color(0.95f, 0.66f, 0.25f, 0.9f);
            var handle = go.transform.Find("Handle Slide Area/Handle");
            if (handle != null)
            {
                handle.GetComponent<Image>().color = new Color(0.98f, 0.9f, 0.72f, 1f);
                ((RectTransform)handle).sizeDelta = new Vector2(12f, 0f);
            }

            var slider = go.GetComponent<Slider>();
            slider.minValue = SliderOf(least);
            slider.maxValue = SliderOf(most);
            // Whole numbers, so each position is one tenth of a doubling.
            slider.wholeNumbers = true;
            // No UI navigation, so pad input reaches it only through Navigate.
            slider.navigation = new Navigation { mode = Navigation.Mode.None };
            // With no setting, the slider sits at 100%, step 0.
            slider.SetValueWithoutNotify(SliderOf(setting?.Value ?? 100));
            // Each move is written as a whole percent through the setting's text form.
            slider.onValueChanged.AddListener(v => setting?.TrySetFromText(PercentOf(v, least, most).ToString(), out _));
            return slider;
        }

        // ---------------------------------------------------------------- hints ------

        private static void FindHints(Minimap map)
        {
            // Cleared first, so hints from a previous map are not touched.
            _hintName = null;
            _hintAdd = null;
            _hintRemove = null;
            _hintCross = null;
            _hintRemoveText = null;
            _hintCrossText = null;

            // The game's keyboard hints under the large map's root.
            var hints = map.m_largeRoot.transform.Find("KeyHints/keyboard_hints");
            if (hints == null) return;

            _hintAdd = hints.Find("AddPin")?.gameObject;
            var cross = hints.Find("CrossOffPin");
            _hintCross = cross?.Find("Label")?.GetComponent<TMP_Text>();
            _hintRemove = hints.Find("RemovePin/Label")?.GetComponent<TMP_Text>();
            if (cross != null)
            {
                // A clone of the cross-off hint, placed right after it and hidden until ShowHints
                // turns it on.
                _hintName = UnityEngine.Object.Instantiate(cross.gameObject, hints, false);
                _hintName.name = "BrasaVo_Cartographer_NameMark";
                _hintName.transform.SetSiblingIndex(cross.GetSiblingIndex() + 1);
                _hintName.SetActive(false);
            }
        }

        private static void ShowHints(bool tab)
        {
            // The add-pin hint is shown only while the tab is down.
            if (_hintAdd != null && _hintAdd.activeSelf == tab) _hintAdd.SetActive(!tab);
            if (_hintName != null)
            {
                if (_hintName.activeSelf != tab) _hintName.SetActive(tab);
                var label = _hintName.GetComponentInChildren<TMP_Text>(true);
                // The localised naming hint, with "Alt +" replaced by the platform's key name.
                string text = Localization.instance.Localize("$brasavo_cartographer_hint_name").Replace("Alt +", NameKey);
                if (label != null && tab && label.text != text) label.text = text;
            }
            Retell(_hintCross, ref _hintCrossText, tab, "$brasavo_cartographer_hint_cross");
            Retell(_hintRemove, ref _hintRemoveText, tab, "$brasavo_cartographer_hint_hide");
        }

        /// <summary>Our text on a game hint while the tab is up, and the game's back after.</summary>
        private static void Retell(TMP_Text label, ref string gameText, bool tab, string ours)
        {
            // Does nothing for a hint that was not found.
            if (label == null) return;

            string text = Localization.instance.Localize(ours);
            if (tab)
            {
                // The first time our text goes on, the game's text is saved.
                if (label.text != text)
                {
                    gameText = label.text;
                    label.text = text;
                }
            }
            else if (gameText != null && label.text == text)
            {
                // Put back only if the label still shows our text. The saved text is localised
                // again on the way.
                label.text = Localization.instance.Localize(gameText);
            }
        }

        internal static void BuildLegendForTest(List<Kind> kinds)
        {
            _testKinds = kinds;
            BuildLegend(kinds);
        }

        internal static void EndLegendTest()
        {
            _testKinds = null;
            _nextLegend = 0f;
        }

        /// <summary>The pad hints say what our buttons do while the tab is up, and the game's
        /// words come back when it closes.</summary>
        private static void TellPadHints(Minimap map, bool tab)
        {
            // Tab closed: every changed label gets the game's text back.
            if (!tab)
            {
                foreach (var kv in PadHintsAsGame)
                    if (kv.Key != null) kv.Key.text = kv.Value;
                PadHintsAsGame.Clear();
                return;
            }
            // Both saved texts come from Retell in ShowHints; until then, nothing is changed.
            if (_hintCrossText == null || _hintRemoveText == null) return;

            string addText = _hintAdd?.GetComponentInChildren<TMP_Text>(true)?.text;
            // Both sets of pad hints, each only while shown.
            foreach (var path in new[] { "KeyHints/gamepad_hints", "KeyHints/gamepadmouse_hints" })
            {
                var hints = map.m_largeRoot.transform.Find(path);
                if (hints == null || !hints.gameObject.activeInHierarchy) continue;

                foreach (var label in hints.GetComponentsInChildren<TMP_Text>())
                {
                    string was = label.text;
                    string now = was;
                    // Labels ending in the game's text keep their leading button glyph, and the
                    // rest is replaced with ours.
                    if (was.EndsWith(_hintCrossText))
                        now = was.Substring(0, was.Length - _hintCrossText.Length) + Localization.instance.Localize("$brasavo_cartographer_hint_cross");
                    else if (was.EndsWith(_hintRemoveText))
                        now = was.Substring(0, was.Length - _hintRemoveText.Length) + Localization.instance.Localize("$brasavo_cartographer_hint_hide");
                    else if (addText != null && was.EndsWith(addText))
                        now = was.Substring(0, was.Length - addText.Length) + Localization.instance.Localize("$brasavo_cartographer_hint_name_pad");
                    else if (label.name == "Text - HidePin")
                    {
                        // This label keeps everything up to the end of its mspace tag, the button
                        // glyph, and the d-pad hint replaces the rest.
                        int end = was.IndexOf("</mspace>", StringComparison.Ordinal);
                        if (end >= 0)
                            now = was.Substring(0, end + "</mspace>".Length) + Localization.instance.Localize("$brasavo_cartographer_hint_dpad");
                    }

                    if (now != was)
                    {
                        // Only the first original is kept, so later frames do not save our own
                        // text as the game's.
                        if (!PadHintsAsGame.ContainsKey(label)) PadHintsAsGame[label] = was;
                        label.text = now;
                    }
                }
            }
        }

        internal static void LegendChanged()
        {
            _nextLegend = 0f;
        }

        internal static void FadeChanged()
        {
            // Forces marks to be rebuilt, since each marker's fade threshold comes from the fade
            // setting.
            if (_big != null) _big.DrawnVersion = -1;
            if (_small != null) _small.DrawnVersion = -1;
            LegendChanged();
        }

        // ---------------------------------------------------------------- the legend --

        /// <summary>The legend's heading and a scrolling list of groups, each foldable, with
        /// one clickable row per kind to hide or show it.</summary>
        private static void BuildLegend(List<Kind> kinds)
        {
            // The old rows and scroll window are destroyed before rebuilding.
            foreach (var row in Rows) UnityEngine.Object.Destroy(row.Root);
            Rows.Clear();
            // The scroll offset is kept, so a fold or unfold does not jump back to the top.
            float scrolled = _legendContent != null ? _legendContent.anchoredPosition.y : 0f;
            if (_legendScroll != null) UnityEngine.Object.Destroy(_legendScroll.gameObject);

            var folded = Plugin.Folded;
            _legendShape = string.Join(",", kinds.Select(k => k.Id)) + "|" + string.Join(",", folded.OrderBy(g => g));

            var heading = new GameObject("heading", typeof(RectTransform));
            heading.transform.SetParent(_legend, false);
            var ht = (RectTransform)heading.transform;
            ht.anchorMin = ht.anchorMax = new Vector2(0f, 1f);
            ht.pivot = new Vector2(0f, 1f);
            ht.sizeDelta = new Vector2(LegendWidth, 42f);
            ht.anchoredPosition = new Vector2(10f, -6f);
            // With no kinds, one of two empty messages, depending on AlwaysOn.
            var title = Words(heading.transform, Localization.instance.Localize(kinds.Count == 0
                ? (Plugin.AlwaysOn != null && Plugin.AlwaysOn.Value ? "$brasavo_cartographer_legend_empty_always" : "$brasavo_cartographer_legend_empty")
                : "$brasavo_cartographer_legend"), 16f);
            ((RectTransform)title.transform).sizeDelta = ht.sizeDelta;
            title.textWrappingMode = TextWrappingModes.Normal;
            // The heading always goes in as Rows[0].
            Rows.Add(new LegendRow { Kind = "", Root = heading, Text = title });

            // The window starts 51 down, under the 42-high heading and its margins.
            float top = -51f;
            var window = new GameObject("BrasaVo_Cartographer_LegendWindow",
                typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            window.transform.SetParent(_legend, false);
            var wt = (RectTransform)window.transform;
            wt.anchorMin = wt.anchorMax = new Vector2(0f, 1f);
            wt.pivot = new Vector2(0f, 1f);
            wt.anchoredPosition = new Vector2(0f, top);
            // A nearly invisible image, so the window catches the scroll wheel.
            window.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f);

            _legendContent = new GameObject("rows", typeof(RectTransform)).GetComponent<RectTransform>();
            _legendContent.SetParent(wt, false);
            _legendContent.anchorMin = _legendContent.anchorMax = new Vector2(0f, 1f);
            _legendContent.pivot = new Vector2(0f, 1f);
            _legendContent.anchoredPosition = Vector2.zero;

            if (_chevron == null) _chevron = Chevron();
            if (_lens == null) _lens = Lens();

            // y runs down from 0, one row height per row.
            float y = 0f;
            foreach (var group in Kinds.Groups)
            {
                var members = kinds.Where(k => Kinds.GroupOf(k.Id) == group).ToList();
                if (members.Count == 0) continue;

                bool open = !folded.Contains(group);
                // Clicking a group row folds or unfolds it.
                var groupRow = Row("group:" + group, 10f, y, () => Plugin.ToggleFolded(group));
                var chevron = Icon(groupRow.transform, _chevron, 15f, 4f);
                // The arrow points down when open and right when folded.
                chevron.transform.localRotation = Quaternion.Euler(0f, 0f, open ? -90f : 0f);
                chevron.color = new Color(1f, 0.85f, 0.55f);
                var groupText = Label(groupRow.transform, 25f, 17f);
                groupText.fontStyle = FontStyles.Bold;
                Rows.Add(new LegendRow { Kind = "group:" + group, Root = groupRow, Icon = chevron, Text = groupText });
                y -= RowHeight;
                if (!open) continue;

                foreach (var kind in members)
                {
                    string id = kind.Id;
                    // Kind rows are indented to 22; a click hides or shows the kind.
                    var row = Row(id, 22f, y, () => Plugin.ToggleHidden(id));
                    var icon = Icon(row.transform, Icons.For(kind), 26f, 0f);
                    var text = Label(row.transform, 34f, 16f);
                    // The 15-wide lens sits over the icon's lower right corner, hidden until the
                    // kind is thinned.
                    var lens = Icon(row.transform, _lens, 15f, 15f);
                    ((RectTransform)lens.transform).anchoredPosition += new Vector2(0f, -6f);
                    lens.gameObject.name = "lens";
                    lens.gameObject.SetActive(false);
                    Rows.Add(new LegendRow { Kind = id, Root = row, Icon = icon, Text = text, Lens = lens.gameObject });
                    y -= RowHeight;
                }
            }

            // Example: one open group of 4 kinds is 5 rows, so 150 + 4 = 154.
            float height = -y + 4f;
            _legendContent.sizeDelta = new Vector2(270f, height);
            // The root height less 90 above, 90 below, 51 for the heading and SightRoom for the
            // sight panel. Example: 1080 - 180 - 51 - 170 = 679.
            float room = ((RectTransform)_legend.parent).rect.height - 90f - 90f + top - SightRoom;
            // At least one row, at most the room, but never under 120.
            float shown = Mathf.Clamp(height, RowHeight, Mathf.Max(120f, room));
            wt.sizeDelta = new Vector2(270f, shown);

            var scroll = window.GetComponent<ScrollRect>();
            scroll.viewport = wt;
            scroll.content = _legendContent;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = RowHeight;
            scroll.inertia = false;
            _legendScroll = scroll;

            // The kept scroll offset, clamped to what the new content allows.
            _legendContent.anchoredPosition = new Vector2(0f, Mathf.Clamp(scrolled, 0f, Mathf.Max(0f, height - shown)));
            // Heading, window and 8 of margin.
            _legend.sizeDelta = new Vector2(270f, -top + shown + 8f);
        }

        private static GameObject Row(string name, float x, float y, UnityEngine.Events.UnityAction click)
        {
            // A nearly transparent image, so the button has something to catch clicks on.
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(_legendContent, false);
            var t = (RectTransform)go.transform;
            t.anchorMin = t.anchorMax = new Vector2(0f, 1f);
            t.pivot = new Vector2(0f, 1f);
            // Every row's right edge ends at 260. Example: x 10 gives width 250, and x 22 gives
            // 238.
            t.sizeDelta = new Vector2(LegendWidth - x + 10f, RowHeight);
            t.anchoredPosition = new Vector2(x, y);
            go.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f);
            go.GetComponent<Button>().onClick.AddListener(click);
            return go;
        }

        private static Image Icon(Transform row, Sprite sprite, float size, float x)
        {
            var go = new GameObject("icon", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(row, false);
            var t = (RectTransform)go.transform;
            t.anchorMin = t.anchorMax = new Vector2(0f, 0.5f);
            t.pivot = new Vector2(0.5f, 0.5f);
            t.sizeDelta = new Vector2(size, size);
            // x is the icon's left edge.
            t.anchoredPosition = new Vector2(x + size / 2f, 0f);
            var image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            return image;
        }

        private static TMP_Text Label(Transform row, float left, float size)
        {
            var label = Words(row, "", size);
            var t = (RectTransform)label.transform;
            t.anchorMin = new Vector2(0f, 0f);
            t.anchorMax = new Vector2(1f, 1f);
            // Text starts at left and fills the rest of the row.
            t.offsetMin = new Vector2(left, 0f);
            t.offsetMax = Vector2.zero;
            label.alignment = TextAlignmentOptions.MidlineLeft;
            return label;
        }

        /// <summary>A small right-pointing arrow, drawn in code.</summary>
        private static Sprite Chevron()
        {
            // Alpha comes from distance to the shape's edges, which smooths them. left is the
            // distance right of x = 8, and slant is the distance inside the two sloped edges that
            // meet at x = 26 on the middle row.
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[1024];
            for (int row = 0; row < 32; row++)
            {
                for (int col = 0; col < 32; col++)
                {
                    float x = col + 0.5f;
                    float y = row + 0.5f;
                    float left = x - 8f;
                    float slant = (26f - x) * 12f / 18f - Mathf.Abs(y - 16f);
                    float alpha = Mathf.Clamp01(Mathf.Min(left, slant) + 0.5f);
                    pixels[row * 32 + col] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        }

        /// <summary>A magnifying glass, drawn in code, for kinds thinned out at this zoom.</summary>
        private static Sprite Lens()
        {
            // A ring of radius 8 around (13, 19) and a handle down to the lower right. The light
            // inner stroke sits in a wider dark outline, with faint glass inside radius 6.5.
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[1024];
            var light = new Color(1f, 0.92f, 0.75f);
            var dark = new Color(0.12f, 0.09f, 0.06f);
            for (int row = 0; row < 32; row++)
            {
                for (int col = 0; col < 32; col++)
                {
                    var p = new Vector2(col + 0.5f, row + 0.5f);
                    float ring = Mathf.Abs(Vector2.Distance(p, new Vector2(13f, 19f)) - 8f);
                    var from = new Vector2(19f, 13f);
                    var to = new Vector2(27f, 5f);
                    float along = Mathf.Clamp01(Vector2.Dot(p - from, to - from) / (to - from).sqrMagnitude);
                    float handle = Vector2.Distance(p, from + along * (to - from));
                    float inner = Mathf.Clamp01(0.5f - Mathf.Min(ring - 1.5f, handle - 2.2f));
                    float outer = Mathf.Clamp01(0.5f - Mathf.Min(ring - 3f, handle - 3.7f));
                    float glass = Vector2.Distance(p, new Vector2(13f, 19f)) < 6.5f ? 0.35f : 0f;
                    var colour = Color.Lerp(dark, light, inner);
                    pixels[row * 32 + col] = new Color(colour.r, colour.g, colour.b, Mathf.Max(outer, glass));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        }

        /// <summary>True while the pointer is over a legend long enough to scroll, so the
        /// wheel scrolls it rather than zooming the map.</summary>
        internal static bool PointerOverLegend()
        {
            // False unless the legend is shown and its content is taller than its window by more
            // than one unit.
            if (_legendScroll == null || !_legendScroll.gameObject.activeInHierarchy || _legendContent == null
                || _legendContent.rect.height <= ((RectTransform)_legendScroll.transform).rect.height + 1f)
                return false;

            var canvas = _legendScroll.GetComponentInParent<Canvas>();
            // No camera for an overlay canvas, as in OnMap.
            var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint((RectTransform)_legendScroll.transform, ZInput.pointerPosition, cam);
        }

        /// <summary>Scrolls the legend so a chosen row is in view.</summary>
        private static void ShowInLegend(Transform row)
        {
            // Only rows directly in the legend content; anything else returns at once.
            if (_legendScroll == null || _legendContent == null || row == null || row.parent != _legendContent) return;

            var t = (RectTransform)row;
            float window = ((RectTransform)_legendScroll.transform).rect.height;
            // Distances measured down from the content's top.
            float top = -t.anchoredPosition.y;
            float bottom = top + t.rect.height;
            var at = _legendContent.anchoredPosition;
            // Example: window 300, row 30 high at y -330, scroll 0. Its bottom at 360 is past 300,
            // so the scroll becomes 60.
            if (top < at.y) at.y = top;
            else if (bottom > at.y + window) at.y = bottom - window;
            _legendContent.anchoredPosition = at;
        }
    }
}
