/*
 * Console lines that act as a player around the Cartographer, and the content they need.
 * CartographerPlayerContent adds the wisp, raspberry and demister items with small pictures, the
 * demister's status effect and its ball, and pickable prefabs that carry colliders so pick can
 * find them. Other lines move the player, use items, list what is nearby, and set the time, the
 * weather and a torch. The map is driven by turning world points into screen points for StandIn's
 * mouse and keys, by pressing named controls, by typing into the text box and by zooming. The
 * screen line walks the map's and the hud's UI trees through Shown, printing each thing that says
 * or shows something.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrasaVo.Host
{
    // What a player does with the Cartographer: catching a red wisp, using the relic, the weather and the night
    // round them, and the map: opening it, pointing, clicking, typing; `screen` prints what the screen shows.
    internal static partial class Lines
    {
        [Content]
        private static void CartographerPlayerContent(ObjectDB db, ZNetScene scene)
        {
            GameObject wisp = Item(db, scene, "Wisp", "$item_wisp", 50, 1);
            GameObject raspberry = Item(db, scene, "Raspberry", "$item_raspberries", 50, 1);
            GameObject ball = Thing(scene, "demister_ball", typeof(ZSyncTransform), typeof(Light), typeof(LightLod), typeof(Demister), typeof(ParticleSystemForceField));
            // The force field is the ball's own component, so the Demister works with no scene
            // object outside the ball.
            ball.GetComponent<Demister>().m_forceField = ball.GetComponent<ParticleSystemForceField>();
            // An "effects" child with a particle system, with an "SFX Start" audio source under
            // it.
            Child(Child(ball, "effects", typeof(ParticleSystem)), "SFX Start", typeof(AudioSource));
            SE_Demister clears = ScriptableObject.CreateInstance<SE_Demister>();
            clears.name = "Demister";
            clears.m_name = "$se_demister";
            // Equipping the demister applies this effect, which carries the ball prefab. It is
            // also added to the ObjectDB's status effects.
            clears.m_ballPrefab = ball;
            GameObject demister = Item(db, scene, "Demister", "$item_demister", 1, 1);
            demister.GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect = clears;
            db.m_StatusEffects.Add(clears);
            foreach (GameObject item in new[] { wisp, raspberry, demister })
                item.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { Picture(item.name) };

            GameObject lured = Thing(scene, "LuredWisp", typeof(Pickable), typeof(LuredWisp));
            GameObject glow = Child(lured, "demister_ball", typeof(Light), typeof(ParticleSystem));
            Child(lured, "effects", typeof(ParticleSystem));
            // Pick only takes pickables with a collider in their children, so each pickable here
            // gets one.
            Child(lured, "collider", typeof(SphereCollider));
            lured.GetComponent<Pickable>().m_itemPrefab = wisp;
            // The glow child is what hides when the wisp is picked.
            lured.GetComponent<Pickable>().m_hideWhenPicked = glow;
            GameObject bush = Thing(scene, "RaspberryBush", typeof(Pickable));
            bush.GetComponent<Pickable>().m_itemPrefab = raspberry;
            bush.GetComponent<Pickable>().m_respawnTimeMinutes = 300f;
            bush.GetComponent<Pickable>().m_hideWhenPicked = Child(bush, "berries");
            Child(bush, "collider", typeof(BoxCollider));
            Child(Thing(scene, "Beech1", typeof(TreeBase)), "collider", typeof(CapsuleCollider));
        }

        private static GameObject Child(GameObject parent, string name, params System.Type[] components)
        {
            // The components are added when the object is made, and SetParent with false keeps the
            // local position at zero.
            var child = new GameObject(name, components);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        private static Sprite Picture(string name)
        {
            Sprite sprite = Sprite.Create(new Texture2D(8, 8), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }

        [Line("pick", "pick [PREFAB]: the player goes to the nearest thing to pick (a red wisp: BrasaVo_RedWisp) that can be reached, and picks it")]
        private static void Pick(string[] words)
        {
            Player player = Player.m_localPlayer;
            // A thing counts if it is active, matches PREFAB when one is given, has a collider and
            // is not yet picked. The nearest is taken by full 3D distance.
            Pickable pickable = Resources.FindObjectsOfTypeAll<Pickable>()
                .Where(p => p.gameObject.activeInHierarchy && (words.Length < 2 || Prefab(p) == words[1]) && p.GetComponentsInChildren<Collider>().Length > 0 && !p.GetPicked())
                .OrderBy(p => Vector3.Distance(p.transform.position, player.transform.position)).FirstOrDefault();
            if (pickable == null) { Host.Say("nothing to pick here"); return; }
            // The player is moved 1 m toward −Z of the thing before interacting, so it is in
            // reach.
            player.transform.position = pickable.transform.position + new Vector3(0f, 0f, -1f);
            pickable.Interact(player, false, false);
            Host.Say("picked " + Prefab(pickable) + " at " + At(pickable.transform.position) + "; inventory: " + Contents(player.GetInventory()));
        }

        [Line("useitem", "useitem ITEM: the player uses ITEM from their inventory (the Cartographer: BrasaVo_Cartographer)")]
        private static void UseItem(string[] words)
        {
            Player player = Player.m_localPlayer;
            // The item is matched by its drop prefab's name, not its shown name.
            ItemDrop.ItemData item = player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == words[1]);
            if (item == null) { Host.Say("no " + words[1] + " in the inventory"); return; }
            player.UseItem(player.GetInventory(), item, true);
            Host.Say("status effects: " + string.Join(", ", player.GetSEMan().m_statusEffects.Select(se => se.name)));
        }

        [Line("around", "around [R]: what is in the world within R m of the local player (30), as the player would see it")]
        private static void Around(string[] words)
        {
            Vector3 me = Player.m_localPlayer.transform.position;
            float r = words.Length > 1 ? Number(words[1]) : 30f;
            // Only root objects are listed that are active, not UI, not the local player, not
            // named with a leading underscore, and neither cameras nor plugins. Distance is
            // measured on the XZ plane.
            List<GameObject> seen = Resources.FindObjectsOfTypeAll<Transform>().Select(t => t.gameObject)
                .Where(g => g.transform.parent == null && g.activeInHierarchy && !(g.transform is RectTransform) && g.GetComponent<Player>() != Player.m_localPlayer
                    && !g.name.StartsWith("_") && g.GetComponent<Camera>() == null && g.GetComponent<BepInEx.BaseUnityPlugin>() == null && Utils.DistanceXZ(g.transform.position, me) <= r)
                .OrderBy(g => Utils.DistanceXZ(g.transform.position, me)).ToList();
            Host.Say(seen.Count + " thing(s) within " + r + " m" + string.Concat(seen.Select(g => "; " + (g.GetComponent<Player>()?.GetPlayerName() ?? g.name.Replace("(Clone)", ""))
                + " " + At(g.transform.position) + string.Format(CultureInfo.InvariantCulture, " {0:0.#} m", Utils.DistanceXZ(g.transform.position, me)))));
        }

        [Line("time", "time FRACTION: the time of day here (0.5 noon, 0 or 1 midnight)")]
        private static void TimeOfDay(string[] words)
        {
            EnvMan env = EnvMan.instance;
            env.m_startFraction = 0f;
            // The offset is cleared first so the read that follows is not shifted by an earlier
            // one. The new offset is (target − now) mod 1, kept non-negative: target 0.5 at 0.8
            // gives (−0.3 % 1 + 1) % 1 = 0.7.
            env.m_startFraction = ((Number(words[1]) - env.GetDayFraction()) % 1f + 1f) % 1f;
            Host.Say("day fraction " + env.GetDayFraction().ToString("0.###", CultureInfo.InvariantCulture) + (EnvMan.IsNight() ? ", night" : ", day"));
        }

        [Line("weather", "weather NAME [FOG]: the weather here (Clear, Rain, SnowStorm, ...) with its fog density (0.01 clear, 0.06 thickest)")]
        private static void Weather(string[] words)
        {
            // The new setup carries only the name; all its other settings keep their defaults.
            EnvMan.instance.m_currentEnv = new EnvSetup { m_name = words[1] };
            RenderSettings.fogDensity = words.Length > 2 ? Number(words[2]) : 0.01f;
            Host.Say("weather " + words[1] + ", fog " + RenderSettings.fogDensity.ToString(CultureInfo.InvariantCulture));
        }

        [Line("light", "light on|off: the local player holds a lit torch, or puts it away")]
        private static void Torch(string[] words)
        {
            Transform held = Player.m_localPlayer.transform.Find("torch");
            // The torch child, holding a Light, is made on first use and found again by name after
            // that.
            if (held == null) held = Child(Player.m_localPlayer.gameObject, "torch", typeof(Light)).transform;
            // Any word but "on", or none, puts the torch away.
            held.gameObject.SetActive(words.Length > 1 && words[1] == "on");
            Host.Say(held.gameObject.activeSelf ? "torch lit" : "torch away");
        }

        // Where a world point is on the screen, on the large map as it is now.
        private static Vector2 OnScreen(Vector3 world)
        {
            Minimap map = Minimap.instance;
            Rect uv = map.m_mapImageLarge.uvRect;
            // The world's width in metres: the map's pixels times the metres each one covers.
            float size = map.m_textureSize * map.m_pixelSize;
            // The point is scaled into map UV, where 0.5 is the world's centre, then moved and
            // scaled by the large map's uvRect into screen pixels. With uvRect (0, 0, 1, 1), world
            // 0 0 lands at the middle of the screen.
            return new Vector2((world.x / size + 0.5f - uv.x) / uv.width * Screen.width, (world.z / size + 0.5f - uv.y) / uv.height * Screen.height);
        }

        private static bool LargeMap()
        {
            if (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large) return true;
            Host.Say("the map is not open (key M opens it)");
            return false;
        }

        [Line("point", "point X Z: the mouse pointer over X Z on the open map")]
        private static void PointAt(string[] words)
        {
            // Only the pointer moves; nothing is clicked.
            if (LargeMap()) StandIn.MousePosition = OnScreen(Point(words, 1));
        }

        [Line("click", "click X Z [alt|right]: clicks X Z on the open map (with Alt held, or the right button: the game's remove-pin)")]
        private static void Click(string[] words)
        {
            if (!LargeMap()) return;
            StandIn.MousePosition = OnScreen(Point(words, 1));
            bool alt = words.Contains("alt");
            // Alt is held only around the click and is let go right after it.
            if (alt) StandIn.Hold(KeyCode.LeftAlt, true);
            if (words.Contains("right")) Minimap.instance.RemovePinUnderPointer();
            else Minimap.instance.OnMapLeftClick();
            if (alt) StandIn.Hold(KeyCode.LeftAlt, false);
            Host.Say("clicked " + At(Point(words, 1)) + (TextInput.IsVisible() ? "; text box open: " + TextInput.instance.m_topic : ""));
        }

        [Line("press", "press NAME [VALUE]: presses the button, flips the tick or sets the slider NAME shown on the map (screen lists them)")]
        private static void Press(string[] words)
        {
            // Takes the first object under the minimap named NAME that has a Selectable on itself
            // or below it.
            Selectable control = Minimap.instance.GetComponentsInChildren<Transform>().Where(t => t.name == words[1])
                .Select(t => t.GetComponentInChildren<Selectable>()).FirstOrDefault(s => s != null);
            // A button is invoked, a toggle is flipped, and a slider takes words[2]; a missing
            // value fails in Number.
            if (control is Button button) button.onClick.Invoke();
            else if (control is Toggle tick) tick.isOn = !tick.isOn;
            else if (control is Slider slider) slider.value = Number(words[2]);
            else { Host.Say("no " + words[1] + " on the screen"); return; }
            Host.Say("pressed " + words[1]);
        }

        [Line("type", "type TEXT: types TEXT into the open text box and presses Enter")]
        private static void TypeText(string[] words)
        {
            if (!TextInput.IsVisible()) { Host.Say("no text box open"); return; }
            // Every word after the first is joined with single spaces, so runs of spaces in TEXT
            // become one.
            TextInput.instance.OnEnter(string.Join(" ", words.Skip(1)));
            Host.Say("typed");
        }

        [Line("zoom", "zoom Z: zooms the map that shows (large or minimap) to Z (the share of the world in view)")]
        private static void Zoom(string[] words)
        {
            if (Minimap.instance.m_mode == Minimap.MapMode.Large) Minimap.instance.LargeZoom = Number(words[1]);
            else Minimap.instance.SmallZoom = Number(words[1]);
        }

        [Line("pad", "pad on|off: the player takes up the gamepad (key UpArrow/DownArrow/RightArrow/LeftArrow, JoystickButton4/5/0) or the mouse")]
        private static void Pad(string[] words) => ZInput.s_gamepad = words.Length > 1 && words[1] == "on";

        [Line("screen", "screen: what the screen shows: the map or minimap and the hud, each shown thing with its text and picture")]
        private static void ShowScreen(string[] words)
        {
            Minimap map = Minimap.instance;
            if (map == null) { Host.Say("no screen here"); return; }
            bool large = map.m_mode == Minimap.MapMode.Large;
            Host.Say((large ? "large map" : "minimap") + ", zoom " + (large ? map.LargeZoom : map.SmallZoom).ToString("0.####", CultureInfo.InvariantCulture)
                + (TextInput.IsVisible() ? "; text box: " + Localization.instance.Localize(TextInput.instance.m_topic) + " '" + TextInput.instance.m_text + "'" : ""));
            // Each top-level child of the shown board starts at depth 1, and its name is printed
            // after its parent's.
            foreach (Transform shown in (large ? map.m_largeRoot : map.m_smallRoot).transform) Shown(shown, 1, false);
            Host.Say("hud");
            foreach (Transform shown in Hud.instance.m_statusEffectListRoot) Shown(shown, 1, false);
        }

        // Each shown UI object that says or shows something: its name (after its parent's, if that says nothing), text,
        // picture and size, tick or slider, and how faint.
        private static void Shown(Transform at, int depth, bool under)
        {
            // activeSelf is checked, not activeInHierarchy, so an inactive object and everything
            // below it are skipped.
            if (!at.gameObject.activeSelf) return;
            var parts = new List<string>();
            TMP_Text text = at.GetComponent<TMP_Text>();
            Image image = at.GetComponent<Image>();
            // Rich-text tags are stripped, so "<b>Pins</b>" prints as 'Pins'.
            if (text != null && text.text.Length > 0) parts.Add("'" + Regex.Replace(text.text, "<[^>]*>", "") + "'");
            if (image != null && image.sprite != null) parts.Add("[" + (image.sprite.name.Length > 0 ? image.sprite.name : "picture") + " " + Mathf.RoundToInt(image.rectTransform.sizeDelta.x) + "]");
            if (at.GetComponent<Toggle>() is Toggle tick) parts.Add(tick.isOn ? "ticked" : "unticked");
            if (at.GetComponent<Slider>() is Slider slider) parts.Add("at " + slider.value);
            // A button that is not interactable is reported as chosen.
            if (at.GetComponent<Button>() is Button button) parts.Add(button.interactable ? "button" : "button chosen");
            // The faintest of the text's alpha, the picture's alpha and the CanvasGroup's alpha;
            // anything missing counts as 1.
            float faint = Mathf.Min(text != null ? text.alpha : 1f, Mathf.Min(image != null && image.sprite != null ? image.color.a : 1f, at.GetComponent<CanvasGroup>()?.alpha ?? 1f));
            if (faint < 1f) parts.Add("faded " + faint.ToString("0.##", CultureInfo.InvariantCulture));
            // A thing under a printed ancestor gives only its own name; otherwise its parent's
            // name goes in front.
            string name = (under ? "" : at.parent.name + "/") + at.name;
            if (parts.Count > 0) Host.Say(new string(' ', 2 * depth) + name.Replace("(Clone)", "") + " " + string.Join(" ", parts));
            // Depth grows only below things that were printed, so silent containers add no indent.
            foreach (Transform child in at) Shown(child, parts.Count > 0 ? depth + 1 : depth, parts.Count > 0);
        }
    }
}
