using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace BrasaVo.Cartographer
{
    /// <summary>
    /// The Cartographer: a red relic made from the game's demister, crafted from a red wisp, raspberries and
    /// wood, and switched out or away by using it. While it is out and carried, its status effect is on.
    /// 
    /// None of it is new: the red wisp item is the game's wisp with red tints, the relic is the game's demister
    /// with the same red glow, and the pickable red wisp is the game's lured wisp.
    /// </summary>
    internal static class CartographerItem
    {
        public const string ItemName   = "BrasaVo_Cartographer";
        public const string WispItemName = "BrasaVo_RedWispItem";
        public const string BallName   = "BrasaVo_CartographerBall";
        public const string EffectName = "BrasaVo_SE_Cartographer";

        // On the player's custom data, so whether it is out is kept with the player.
        private const string WantKey = "BrasaVo.Cartographer.CartographerItem";

        // Wisps, Wisplight and the demister are all blue as the game draws them; this is red.
        public static readonly Color Red = new Color(1.0f, 0.16f, 0.10f);
        private const float RedHue = 0.005f;

        private static GameObject _holder;
        public static GameObject DartPrefab    => _dart;
        public static GameObject StreamPrefab  => _stream;

        // Lets a test supply the stream prefab.
        internal static void StreamForTest(GameObject prefab) => _stream = prefab;

        // Without a graphics device textures and materials are left alone.
        private static bool Graphics => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        public const string DartName   = "BrasaVo_CartographerDart";
        private static GameObject _dart;
        public const string StreamName = "BrasaVo_CartographerStream";
        private static GameObject _stream;
        private static Recipe _recipe;
        private static StatusEffect _effect;

        // Each prefab built here, once, by name.
        private static readonly Dictionary<string, GameObject> Built
            = new Dictionary<string, GameObject>();
        private static readonly Dictionary<Material, Material> RedMaterials
            = new Dictionary<Material, Material>();

        public static IEnumerable<GameObject> Prefabs => Built.Values;
        public static StatusEffect Effect => _effect;

        /// <summary>
        /// Builds the Cartographer, its ball and its wisp from the game's own: a second prefab of the demisting
        /// charm and a second prefab of the wisp lantern, made red. Built once.
        /// </summary>
        public static bool Build(ZNetScene scene)
        {
            // Four is the number of entries added at the end. Anything less means no complete
            // build has happened yet.
            if (Built.Count == 4)
                return true;

            var luredWisp   = scene.GetPrefab("LuredWisp");
            var wisp        = scene.GetPrefab("Wisp");
            var demister    = scene.GetPrefab("Demister");
            var raspberry   = scene.GetPrefab("Raspberry");
            var wood        = scene.GetPrefab("Wood");
            var workbench   = scene.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>();
            var source      = demister?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_equipStatusEffect as SE_Demister;

            // The game's own lookups come back empty until the game has loaded everything, so hold off until it
            // all exists.
            if (luredWisp == null || wisp == null || demister == null || raspberry == null || wood == null
                || source == null || source.m_ballPrefab == null || workbench == null)
            {
                Plugin.Log.LogWarning("The game's wisps, Wisplight, raspberries or wood are not there yet; "
                    + "the Cartographer waits for them");
                // Returning false stops Register, so a later Awake retries the whole build.
                return false;
            }

            if (_holder == null)
            {
                // Inactive, so the copies under it never wake, and kept across scene loads.
                _holder = new GameObject("BrasaVo_Cartographer_Prefabs");
                _holder.SetActive(false);
                Object.DontDestroyOnLoad(_holder);
            }

            var wispItem = Copy(wisp, WispItemName);
            var wispShared = wispItem.GetComponent<ItemDrop>().m_itemData.m_shared;
            wispShared.m_name = "$item_brasavo_redwisp";
            wispShared.m_description = "$item_brasavo_redwisp_description";
            Redden(wispItem, 0.9f, 2.5f);
            if (Graphics)
                wispShared.m_icons = wispShared.m_icons.Select(Hue).ToArray();

            var cartographer = Copy(demister, ItemName);
            // A blue clearing in the mist around the player is no part of a red relic.
            RemoveMistClearing(cartographer);
            var cartographerShared = cartographer.GetComponent<ItemDrop>().m_itemData.m_shared;
            cartographerShared.m_name = "$item_brasavo_cartographer";
            cartographerShared.m_description = "$item_brasavo_cartographer_description";
            // Misc with no equip effect, so the relic grants nothing of the demister's. Its effect
            // comes only through Keep.
            cartographerShared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            cartographerShared.m_equipStatusEffect = null;
            cartographerShared.m_maxStackSize = 1;
            cartographerShared.m_teleportable = true;
            Redden(cartographer, 0.6f, 3.0f);
            if (Graphics)
                cartographerShared.m_icons = cartographerShared.m_icons.Select(Hue).ToArray();

            // The demister's ball, red, for the status effect; and a copy of it without its network parts,
            // its light levels or its start sound, for darts.
            var ball = Copy(source.m_ballPrefab, BallName);
            RemoveMistClearing(ball);
            Redden(ball, 0.6f, 3.5f);

            // Copied from the already reddened ball, so it shares its red materials and needs no
            // second Redden.
            var dart = Copy(ball, DartName);
            Object.DestroyImmediate(dart.GetComponent<ZSyncTransform>());
            Object.DestroyImmediate(dart.GetComponent<ZNetView>());
            foreach (var light in dart.GetComponentsInChildren<LightLod>(true))
                Object.DestroyImmediate(light);

            // DartPrefab exposes the stripped copy. The networked ball stays under BallName, in
            // Built and on the effect.
            _dart = dart;
            // Without that child nothing is removed.
            var startSound = _dart.transform.Find("effects/SFX Start");
            if (startSound != null)
                Object.DestroyImmediate(startSound.gameObject);

            // The game's beam from a crafting station to its extension, copied without its network view and made
            // red, to draw a stream from a wisp to what it points at.
            var beam = ConnectionBeam();
            if (beam != null)
            {
                // The stream is not put in Built, so it is never registered with the scene or the
                // database.
                _stream = Copy(beam, StreamName);
                foreach (var view in _stream.GetComponentsInChildren<ZNetView>(true))
                    Object.DestroyImmediate(view);
                Redden(_stream, 0.6f, 3f);
            }
            else
                Plugin.Log.LogWarning("Cartographer: the game's beam from a crafting station to an extension "
                    + "was not found; the wisp flies out with no stream");

            // The pickable red wisp: the game's lured wisp without its luring.
            var redWisp = Copy(luredWisp, ServerWork.RedWispPrefab);
            // Immediate, so later lookups on the red wisp no longer see the luring component.
            Object.DestroyImmediate(redWisp.GetComponent<LuredWisp>());
            redWisp.GetComponent<ZNetView>().m_persistent = true;
            var pickable = redWisp.GetComponent<Pickable>();
            pickable.m_itemPrefab = wispItem;
            // One red wisp per pick, back after three minutes.
            pickable.m_amount = 1;
            pickable.m_respawnTimeMinutes = 3.0f;
            pickable.m_overrideName = "$item_brasavo_redwisp";
            // The ball and its effects go under "visual", which hides when picked; the colliders go under "night".
            var night = new GameObject("night");
            night.transform.SetParent(redWisp.transform, false);
            var visual = new GameObject("visual");
            visual.transform.SetParent(night.transform, false);
            // Copied to a list first, because reparenting children while enumerating the transform
            // would change the enumeration. Children that are neither the ball, the effects nor
            // colliders stay directly under the red wisp.
            foreach (Transform child in redWisp.transform.Cast<Transform>().ToList())
            {
                if (child.name == "demister_ball" || child.name == "effects")
                    child.SetParent(visual.transform, false);
                else if (child.GetComponent<Collider>() != null)
                    child.SetParent(night.transform, false);
            }
            // Only "visual" hides on picking. The colliders stay under "night" and remain.
            pickable.m_hideWhenPicked = visual;
            redWisp.AddComponent<RedWisp>();
            // Runs after the reparenting. The search includes inactive children, so nothing under
            // the new parents is missed.
            Redden(redWisp, 1.0f, 4.0f);

            _recipe = ScriptableObject.CreateInstance<Recipe>();
            _recipe.name = "Recipe_BrasaVo_Cartographer";
            _recipe.m_item = cartographer.GetComponent<ItemDrop>();
            _recipe.m_amount = 1;
            _recipe.m_enabled = true;
            // At the workbench: a red wisp, five raspberries and two wood.
            _recipe.m_craftingStation = workbench;
            _recipe.m_repairStation = null;
            _recipe.m_minStationLevel = 1;
            _recipe.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = wispItem.GetComponent<ItemDrop>(),  m_amount = 1, m_recover = true },
                new Piece.Requirement { m_resItem = raspberry.GetComponent<ItemDrop>(), m_amount = 5, m_recover = false },
                new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 2, m_recover = true },
            };

            var effect = ScriptableObject.CreateInstance<SE_Cartographer>();
            effect.name = EffectName;
            effect.m_name = "$item_brasavo_cartographer";
            effect.m_tooltip = "$se_brasavo_cartographer_tooltip";
            // Taken after the icons are reddened, so the effect shows the red icon whenever there
            // is graphics.
            effect.m_icon = cartographer.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons.FirstOrDefault();
            effect.m_ballPrefab = ball;
            effect.m_ttl = 0f;
            _effect = effect;

            // Built is filled only here, after every step has succeeded, so its count is always 0
            // or 4. A failed build leaves it empty and the next call tries again.
            Built[WispItemName] = wispItem;
            Built[ItemName]     = cartographer;
            Built[BallName]     = ball;
            Built[ServerWork.RedWispPrefab] = redWisp;

            Plugin.Log.LogInfo("Cartographer, red wisps and their light made");

            return true;
        }

        // The connection prefab of the first station extension among the scene's prefabs; failing that, of any
        // station extension loaded.
        private static GameObject ConnectionBeam()
        {
            if (ZNetScene.instance != null)
                foreach (var prefab in ZNetScene.instance.m_prefabs)
                {
                    var extension = prefab != null ? prefab.GetComponent<StationExtension>() : null;
                    if (extension != null && extension.m_connectionPrefab != null)
                        return extension.m_connectionPrefab;
                }
            foreach (var extension in Resources.FindObjectsOfTypeAll<StationExtension>())
                if (extension != null && extension.m_connectionPrefab != null)
                    return extension.m_connectionPrefab;
            return null;
        }

        private static GameObject Copy(GameObject source, string name)
        {
            // Under the inactive holder, so the copy stays inert.
            var copy = Object.Instantiate(source, _holder.transform, instantiateInWorldSpace: false);
            copy.name = name;
            return copy;
        }

        // The cartographer and its ball are the game's demister and the demister's ball; what is not wanted
        // in either is the clearing in the mist around the player.
        private static void RemoveMistClearing(GameObject go)
        {
            foreach (var demister in go.GetComponentsInChildren<Demister>(true))
                Object.DestroyImmediate(demister);
            foreach (var force in go.GetComponentsInChildren<ParticleSystemForceField>(true))
                Object.DestroyImmediate(force);
        }

        private static void Redden(GameObject go, float intensity, float range)
        {
            foreach (var light in go.GetComponentsInChildren<Light>(true))
            {
                light.color = Red;
                // Min only lowers. A light of intensity 2 capped at 0.6 becomes 0.6, and one at
                // 0.4 stays 0.4. The same holds for range.
                light.intensity = Mathf.Min(light.intensity, intensity);
                light.range = Mathf.Min(light.range, range);
            }

            foreach (var particles in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The module is a struct that writes through to its particle system, so assigning
                // to the local is enough.
                var main = particles.main;
                main.startColor = Reddened(main.startColor);

                var over = particles.colorOverLifetime;
                if (over.enabled)
                    over.color = Reddened(over.color);
            }

            foreach (var trail in go.GetComponentsInChildren<TrailRenderer>(true))
                trail.colorGradient = Reddened(trail.colorGradient);

            // Light, particle and trail colours change even without a graphics device. Materials
            // and textures do not.
            if (!Graphics)
                return;

            foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
                renderer.sharedMaterials = renderer.sharedMaterials.Select(RedMaterial).ToArray();
        }

        private static Material RedMaterial(Material m)
        {
            if (m == null)
                return null;
            Material cached;
            // One red copy per source material, shared by every prefab that uses it, including
            // across repeated builds.
            if (RedMaterials.TryGetValue(m, out cached))
                return cached;
            var copy = new Material(m) { name = m.name + "_red" };
            foreach (var property in new[] { "_Color", "_TintColor", "_EmissionColor" })
                if (copy.HasProperty(property))
                    copy.SetColor(property, Reddened(copy.GetColor(property)));
            if (copy.HasProperty("_MainTex") && copy.mainTexture != null)
            {
                // The game's textures cannot be read a pixel at a time, so each is drawn onto one that can.
                var texture = Readable(copy.mainTexture);
                var pixels = texture.GetPixels32();
                for (var i = 0; i < pixels.Length; i++)
                    pixels[i] = Reddened(pixels[i]);
                texture.SetPixels32(pixels);
                // Made non-readable after upload, which drops the CPU copy. The pixels cannot be
                // read again afterwards.
                texture.Apply(true, true);
                texture.name = copy.mainTexture.name + "_red";
                copy.mainTexture = texture;
            }
            RedMaterials[m] = copy;
            return copy;
        }

        // A coloured pixel takes the red hue and at least this saturation, at its own brightness.
        private static Color Reddened(Color c)
        {
            float r, s, v;
            Color.RGBToHSV(c, out r, out s, out v);
            // Below 0.12 saturation the hue means little, so greys and whites are not tinted.
            // (0.5, 0.5, 0.5) has saturation 0 and comes back unchanged.
            if (s < 0.12f)
                return c; // grey and white stay as they are
            // With hdr true the brightness above 1 of an emissive colour is kept, not clipped. For
            // example (0.2, 0.4, 1.0) has saturation 0.8 and brightness 1, and becomes about (1.0,
            // 0.22, 0.20).
            var red = Color.HSVToRGB(RedHue, Mathf.Max(s, 0.75f), v, true); // hdr
            red.a = c.a;
            return red;
        }

        private static ParticleSystem.MinMaxGradient Reddened(ParticleSystem.MinMaxGradient g)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Reddened(g.color));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Reddened(g.colorMin), Reddened(g.colorMax));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Reddened(g.gradient));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Reddened(g.gradientMin), Reddened(g.gradientMax));
                // Any other mode is left unchanged.
                default:
                    return g;
            }
        }

        private static Gradient Reddened(Gradient g)
        {
            if (g == null)
                return null;
            var red = new Gradient { mode = g.mode };
            red.SetKeys(
                g.colorKeys.Select(k => new GradientColorKey(Reddened(k.color), k.time)).ToArray(),
                g.alphaKeys); // the alpha is not touched, only the colour behind it
            return red;
        }

        private static Sprite Hue(Sprite sprite) => Recoloured(sprite, c => Reddened(c), "_red");

        /// <summary>A copy of a sprite with each pixel's colour changed, named with the suffix.</summary>
        internal static Sprite Recoloured(Sprite sprite, Func<Color32, Color32> colour, string suffix)
        {
            if (sprite == null || sprite.texture == null)
                return sprite;
            // A sprite can sit inside a larger atlas, so only its own rect is read. The new
            // texture holds just that part.
            var rect = sprite.textureRect;
            var texture = Readable(sprite.texture, rect);
            var pixels = texture.GetPixels32();
            for (var i = 0; i < pixels.Length; i++)
                pixels[i] = colour(pixels[i]);
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            var icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                sprite.pivot / rect.size, sprite.pixelsPerUnit);
            icon.name = sprite.name + suffix;
            return icon;
        }

        // Copies a texture, or a part of it, into one whose pixels can be read.
        private static Texture2D Readable(Texture source)
        {
            return Readable(source, new Rect(0, 0, source.width, source.height));
        }

        private static Texture2D Readable(Texture source, Rect rect)
        {
            var temporary = RenderTexture.GetTemporary(source.width, source.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // ReadPixels reads from the active render texture, so the previous one is restored and
            // the temporary released on the way out.
            var previous = RenderTexture.active;
            UnityEngine.Graphics.Blit(source, temporary);
            RenderTexture.active = temporary;
            var readable = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false);
            // The game's textures are not marked readable, which is why they are blit rather than read.
            readable.ReadPixels(rect, 0, 0);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temporary);
            return readable;
        }

        /// <summary>
        /// Puts all four on the scene's prefab list and its named prefabs, so the world can make them; then the
        /// items on the object database, if there is one yet.
        /// </summary>
        public static void Register(ZNetScene scene)
        {
            if (!Build(scene))
                return;
            // m_namedPrefabs is private. It is keyed by the stable hash of the prefab name, so
            // renaming any built prefab changes how the world finds it.
            var named = HarmonyLib.Traverse.Create(scene)
                .Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
            foreach (var prefab in Built.Values)
            {
                // Awake can run more than once, so the list is checked and the dictionary is
                // written by key. Neither ends up with duplicates.
                if (!scene.m_prefabs.Contains(prefab))
                    scene.m_prefabs.Add(prefab);
                named[prefab.name.GetStableHashCode()] = prefab;
            }
            // The scene and the object database can wake in either order. This call and the build
            // inside the database Register cover both orders.
            if (ObjectDB.instance != null)
                Register(ObjectDB.instance);
        }

        /// <summary>
        /// Every item the game carries is in the list it carries in; instantiating a prefab that no live list
        /// holds breaks a drop, so the items go in as well.
        /// </summary>
        public static void Register(ObjectDB db)
        {
            // An empty database is skipped. CopyOtherDB fills it later and Register runs again
            // then.
            if (db == null || db.m_items == null || db.m_items.Count == 0)
                return;
            // Builds here only when the scene woke first and nothing is built yet. Without a scene
            // the items wait for the scene's Register.
            if (Built.Count == 0 && (ZNetScene.instance == null || !Build(ZNetScene.instance)))
                return;
            var added = false;
            foreach (var name in new[] { WispItemName, ItemName })
                if (!db.m_items.Contains(Built[name]))
                {
                    db.m_items.Add(Built[name]);
                    added = true;
                }

            // The recipe and the status effect go on the lists too, once each.
            if (!db.m_recipes.Contains(_recipe))
                db.m_recipes.Add(_recipe);
            if (!db.m_StatusEffects.Contains(_effect))
                db.m_StatusEffects.Add(_effect);

            // Only needed when an item was actually put on the list.
            if (added)
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null);
        }

        public static bool IsCartographer(ItemDrop.ItemData item)
        {
            // Recognised by its name token alone, so any item sharing that token counts as the
            // relic.
            return item != null && item.m_shared != null && item.m_shared.m_name == "$item_brasavo_cartographer";
        }

        /// <summary>Wanted is the wanting; Carried is the item itself, in the player's inventory.</summary>
        public static bool Wanted(Player p)
        {
            string held;
            // Only "1" counts. Toggle removes the key rather than storing another value, so an
            // absent key means not wanted.
            return p != null && p.m_customData.TryGetValue(WantKey, out held) && held == "1";
        }

        public static bool Carried(Player p)
        {
            // Any stack anywhere in the inventory counts; the relic need not be equipped.
            return p != null && p.GetInventory().GetAllItems().Any(IsCartographer);
        }

        /// <summary>Wanted and carried, or always on: the Cartographer is out.</summary>
        public static bool Active(Player p)
        {
            // && binds tighter than ||: always on, or else wanted and carried. A dead player is
            // never active.
            return p != null && !p.IsDead() && (AlwaysOn || Wanted(p) && Carried(p));
        }

        /// <summary>
        /// Always on: the setting that keeps it out without the relic.
        /// </summary>
        public static bool AlwaysOn => Plugin.AlwaysOn != null && Plugin.AlwaysOn.Value;

        // Using the relic puts it out or away; when it is always on, it only says so.
        public static void Toggle(Player p)
        {
            // The want flag is left as it was, so turning the setting off restores the player's
            // last choice.
            if (AlwaysOn)
            {
                // The setting is the one thing there is to turn it on or off with.
                p.Message(MessageHud.MessageType.Center, "$msg_brasavo_cartographer_always");
                return;
            }
            var wanted = !Wanted(p);
            if (wanted)
                p.m_customData[WantKey] = "1";
            else
                p.m_customData.Remove(WantKey);
            p.Message(MessageHud.MessageType.Center,
                wanted ? "$msg_brasavo_cartographer_out" : "$msg_brasavo_cartographer_away");
            // Applies the change at once instead of waiting for the next call to Keep.
            Keep(p);
        }

        /// <summary>
        /// Adds the status effect when the relic is out and removes it when it is not; the recipe is off while
        /// it is always on.
        /// </summary>
        public static void Keep(Player p)
        {
            if (p == null || _effect == null)
                return;
            if (_recipe != null)
                _recipe.m_enabled = !AlwaysOn;
            var se = p.GetSEMan();
            var id = _effect.NameHash();
            // While always on, keep is false, so the effect is removed and never added.
            var keep = Active(p) && !AlwaysOn;
            // The checks keep the effect from being added twice or removed when absent.
            if (keep && !se.HaveStatusEffect(id))
                se.AddStatusEffect(_effect);
            else if (!keep && se.HaveStatusEffect(id))
                se.RemoveStatusEffect(id, true);
        }
    }

    // Using the relic toggles it instead of the game's own use.
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class UseCartographer
    {
        /// <summary>
        /// __1 is bound by position to UseItem's second argument, the item. Returning false skips
        /// the game's own use.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData __1)
        {
            // Other humanoids and remote players fall through to the game's own handling.
            if (!CartographerItem.IsCartographer(__1) || !(__instance is Player player) || player != Player.m_localPlayer)
                return true;
            CartographerItem.Toggle(player);
            return false;
        }
    }

    // Marks the relic as equipped in the player's own grid while it is out, each time the grid is drawn.
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class ShowCartographerOut
    {
        private static void Postfix(InventoryGrid __instance, Player __0, Inventory ___m_inventory,
            List<InventoryElement> ___m_elements, int ___m_width)
        {
            // Only the player's own grid is marked, never a container's, and nothing is marked
            // while always on.
            if (__0 == null || ___m_inventory == null || CartographerItem.AlwaysOn || !CartographerItem.Active(__0) || ___m_inventory != __0.GetInventory())
                return;
            foreach (var item in ___m_inventory.GetAllItems())
            {
                if (!CartographerItem.IsCartographer(item))
                    continue;
                // Row-major grid position: with width 8, (3, 2) gives 2 × 8 + 3 = 19. Out-of-range
                // positions are skipped.
                var index = item.m_gridPos.y * ___m_width + item.m_gridPos.x;
                if (index >= 0 && index < ___m_elements.Count)
                    ___m_elements[index].m_equiped.enabled = true;
            }
        }
    }

    // Builds and registers the prefabs when the scene wakes.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneAwake
    {
        private static void Postfix(ZNetScene __instance)
        {
            CartographerItem.Register(__instance);
            Kinds.Learn(__instance);
        }
    }

    // Puts the items on each object database that wakes.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDBAwake
    {
        private static void Postfix(ObjectDB __instance)
        {
            CartographerItem.Register(__instance);
        }
    }

    // CopyOtherDB replaces the item lists, so the items go back on after it.
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDBCopy
    {
        private static void Postfix(ObjectDB __instance)
        {
            CartographerItem.Register(__instance);
        }
    }
}
