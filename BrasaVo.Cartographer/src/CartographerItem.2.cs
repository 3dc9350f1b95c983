/*
 * Makes a crafted tool, a red wisp ingredient, a red light ball and a pickable red wisp by copying
 * the game's own prefabs under one inactive, persistent holder, then recolouring their lights,
 * particles, trails, materials and icons. Build runs only once every source prefab and the
 * workbench exist, and it fills the Built table in one step at its end. Register puts those copies
 * into the network scene's prefab lists and into the object database's items, recipes and status
 * effects, and Harmony postfixes call it again whenever either of those wakes or the database is
 * copied. Each player's wish to show the effect is kept in their custom data. Using the tool flips
 * that wish through Toggle, and Keep then adds or removes the status effect so that it matches the
 * wish, whether the tool is carried, whether the player is alive and the always-on setting.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrasaVo.Cartographer
{
    // The tool and the red wisp it is made from. Both are copies of the
    // game's own prefabs, recoloured.
    internal static class CartographerItem
    {
        /// <summary>
        /// Prefab names for the copies; Register keys them by the stable hash of these names.
        /// </summary>
        public const string ItemName = "BrasaVo_Cartographer";
        public const string WispItemName = "BrasaVo_RedWispItem";
        public const string BallName = "BrasaVo_CartographerBall";
        public const string EffectName = "BrasaVo_SE_Cartographer";

        /// <summary>
        /// Key in the player's custom data; only the value "1" counts as wanting the effect.
        /// </summary>
        private const string WantKey = "BrasaVo.Cartographer.CartographerItem";
        public static readonly Color Red = new Color(1f, 0.16f, 0.1f);
        /// <summary>
        /// Hue on Unity's 0 to 1 scale, so 0.005 sits just past pure red.
        /// </summary>
        private const float RedHue = 0.005f;

        /// <summary>
        /// Keyed by prefab name; it holds either none or all four copies, because they are only
        /// added together at the end of Build.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Built = new Dictionary<string, GameObject>();
        /// <summary>
        /// Caches one red copy per source material, so renderers that share a material also share
        /// its red copy and textures are reddened only once.
        /// </summary>
        private static readonly Dictionary<Material, Material> RedMaterials = new Dictionary<Material, Material>();
        /// <summary>
        /// Kept inactive so that copies parented under it stay inactive in the hierarchy and their
        /// scripts do not wake as templates.
        /// </summary>
        private static GameObject _holder;
        private static Recipe _recipe;
        private static StatusEffect _effect;

        /// <summary>
        /// False when there is no graphics device, as in batch mode; texture and material work
        /// needs the GPU, so it is skipped then.
        /// </summary>
        private static bool Graphics =>
            SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

        public static IEnumerable<GameObject> Prefabs => Built.Values;
        public static StatusEffect Effect => _effect;

        // The game's own prefabs, recoloured. Stays false until those exist.
        public static bool Build(ZNetScene scene)
        {
            // Four entries means an earlier call finished, so the copies are never built twice.
            if (Built.Count == 4) return true;

            GameObject wisp = scene.GetPrefab("LuredWisp");
            GameObject liveWisp = scene.GetPrefab("Wisp");
            GameObject mist = scene.GetPrefab("Demister");
            GameObject raspberry = scene.GetPrefab("Raspberry");
            GameObject wood = scene.GetPrefab("Wood");
            GameObject station = scene.GetPrefab("piece_workbench");
            // Each lookup is guarded, so a missing prefab or component leaves null here instead of
            // throwing, and the single check below catches it.
            CraftingStation bench = station == null ? null : station.GetComponent<CraftingStation>();
            ItemDrop mistItem = mist == null ? null : mist.GetComponent<ItemDrop>();
            SE_Demister mistEffect = mistItem == null ? null : mistItem.m_itemData.m_shared.m_equipStatusEffect as SE_Demister;

            if (wisp == null || liveWisp == null || mist == null || raspberry == null
                || wood == null || mistEffect == null || mistEffect.m_ballPrefab == null || bench == null)
            {
                Plugin.Log.LogWarning("The game's wisps, Wisplight, raspberries or wood are not there yet; the Cartographer waits for them");
                // Nothing has been added to Built yet, so a later Register call can retry from the
                // start.
                return false;
            }

            // Created once and reused, including across retries after a failed check.
            if (_holder == null)
            {
                _holder = new GameObject("BrasaVo_Cartographer_Prefabs");
                _holder.SetActive(false);
                Object.DontDestroyOnLoad(_holder);
            }

            // The red wisp: what you catch and craft with.
            GameObject wispItem = Copy(liveWisp, WispItemName);
            ItemDrop.ItemData.SharedData wispShared = wispItem.GetComponent<ItemDrop>().m_itemData.m_shared;
            wispShared.m_name = "$item_brasavo_redwisp";
            wispShared.m_description = "$item_brasavo_redwisp_description";
            Redden(wispItem, 0.9f, 2.5f);
            // Icons are reddened only with a GPU, because Hue reads them back through a render
            // texture.
            if (Graphics) wispShared.m_icons = wispShared.m_icons.Select(Hue).ToArray();

            // The tool: the demister without its mist clearing, a single item.
            GameObject tool = Copy(mist, ItemName);
            RemoveMistClearing(tool);
            ItemDrop.ItemData.SharedData toolShared = tool.GetComponent<ItemDrop>().m_itemData.m_shared;
            toolShared.m_name = "$item_brasavo_cartographer";
            toolShared.m_description = "$item_brasavo_cartographer_description";
            // With the equip status effect cleared, the copy no longer carries the source item's
            // equip effect. The tool's use goes through the UseItem prefix instead.
            toolShared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            toolShared.m_equipStatusEffect = null;
            toolShared.m_maxStackSize = 1;
            toolShared.m_teleportable = true;
            // Redden takes the smaller of each value, so lights are capped at intensity 0.6 and
            // range 3 and are never made brighter than the source.
            Redden(tool, 0.6f, 3f);
            if (Graphics) toolShared.m_icons = toolShared.m_icons.Select(Hue).ToArray();

            // The ball: the demister's ball without its mist clearing, reddened.
            GameObject ball = Copy(mistEffect.m_ballPrefab, BallName);
            RemoveMistClearing(ball);
            Redden(ball, 0.6f, 3.5f);

            // The wisp in the ground: a copy of the game's LuredWisp, its
            // lure burned out, its drop the red wisp.
            GameObject lure = Copy(wisp, "BrasaVo_RedWisp");
            // DestroyImmediate is used because Destroy waits until the end of the frame, and the
            // copy must lose its LuredWisp before it is registered.
            Object.DestroyImmediate(lure.GetComponent<LuredWisp>());
            lure.GetComponent<ZNetView>().m_persistent = true;
            Pickable pickable = lure.GetComponent<Pickable>();
            pickable.m_itemPrefab = wispItem;
            pickable.m_amount = 1;
            pickable.m_respawnTimeMinutes = 3f;
            pickable.m_overrideName = "$item_brasavo_redwisp";
            // Its ball and effects go under "visual", hidden when picked;
            // its colliders go under "night".
            GameObject night = new GameObject("night");
            night.transform.SetParent(lure.transform, false);
            GameObject visual = new GameObject("visual");
            visual.transform.SetParent(night.transform, false);
            // The child list is copied first, because reparenting while walking lure.transform
            // would change the list being walked; children that match neither test stay on the
            // root.
            foreach (Transform child in lure.transform.Cast<Transform>().ToList())
            {
                if (child.name == "demister_ball" || child.name == "effects")
                {
                    child.SetParent(visual.transform, false);
                }
                else if (child.GetComponent<Collider>() != null)
                {
                    child.SetParent(night.transform, false);
                }
            }
            pickable.m_hideWhenPicked = visual;
            lure.AddComponent<RedWisp>();
            // Reddened after the reparenting; GetComponentsInChildren with true also reaches the
            // inactive and the moved children.
            Redden(lure, 1f, 4f);

            // The recipe: a red wisp, raspberries and wood at a workbench.
            _recipe = ScriptableObject.CreateInstance<Recipe>();
            _recipe.name = "Recipe_BrasaVo_Cartographer";
            _recipe.m_item = tool.GetComponent<ItemDrop>();
            _recipe.m_amount = 1;
            _recipe.m_enabled = true;
            _recipe.m_craftingStation = bench;
            _recipe.m_repairStation = null;
            _recipe.m_minStationLevel = 1;
            _recipe.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = wispItem.GetComponent<ItemDrop>(), m_amount = 1, m_recover = true },
                new Piece.Requirement { m_resItem = raspberry.GetComponent<ItemDrop>(), m_amount = 5, m_recover = false },
                new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 2, m_recover = true }
            };

            // The status effect that carries the red ball while it is on.
            SE_Cartographer effect = ScriptableObject.CreateInstance<SE_Cartographer>();
            effect.name = EffectName;
            effect.m_name = "$item_brasavo_cartographer";
            effect.m_tooltip = "$se_brasavo_cartographer_tooltip";
            // Null when the tool has no icons.
            effect.m_icon = toolShared.m_icons.FirstOrDefault();
            effect.m_ballPrefab = ball;
            effect.m_ttl = 0f;
            _effect = effect;

            // All four copies are stored together, which is what makes the Count == 4 check above
            // mean a finished build.
            Built[WispItemName] = wispItem;
            Built[ItemName] = tool;
            Built[BallName] = ball;
            Built["BrasaVo_RedWisp"] = lure;
            Plugin.Log.LogInfo("Cartographer, red wisps and their light made");
            return true;
        }

        private static GameObject Copy(GameObject source, string name)
        {
            // The copy is placed under the inactive holder, with worldPositionStays false so that
            // it keeps the source's local transform.
            GameObject copy = Object.Instantiate(source, _holder.transform, false);
            copy.name = name;
            return copy;
        }

        // Strips what clears the mist from a copy: its Demister scripts and
        // its particle force fields.
        private static void RemoveMistClearing(GameObject go)
        {
            // The true argument includes inactive children, so mist clearing on disabled parts is
            // stripped too.
            foreach (Demister demister in go.GetComponentsInChildren<Demister>(true))
            {
                Object.DestroyImmediate(demister);
            }
            foreach (ParticleSystemForceField field in go.GetComponentsInChildren<ParticleSystemForceField>(true))
            {
                Object.DestroyImmediate(field);
            }
        }

        // A red copy of a material, made once per source material: its
        // colours and its main texture reddened.
        private static Material RedMaterial(Material m)
        {
            if (m == null) return null;
            if (RedMaterials.TryGetValue(m, out Material cached)) return cached;

            // The copy is made from m, so the source material and every prefab still using it keep
            // their colours.
            Material red = new Material(m) { name = m.name + "_red" };
            foreach (string property in new[] { "_Color", "_TintColor", "_EmissionColor" })
            {
                // Only the colour properties the shader has are touched; the others are skipped.
                if (red.HasProperty(property)) red.SetColor(property, Reddened(red.GetColor(property)));
            }
            if (red.HasProperty("_MainTex") && red.mainTexture != null)
            {
                // The texture is read back through a render texture, because the source may not be
                // readable from the CPU; after Apply the CPU copy is dropped.
                Texture2D texture = Readable(red.mainTexture);
                Color32[] pixels = texture.GetPixels32();
                // Each Color32 widens to Color, is reddened, and narrows back to Color32 on
                // assignment.
                for (int pixel = 0; pixel < pixels.Length; pixel++) pixels[pixel] = Reddened((Color)pixels[pixel]);
                texture.SetPixels32(pixels);
                texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                texture.name = red.mainTexture.name + "_red";
                red.mainTexture = texture;
            }
            RedMaterials[m] = red;
            return red;
        }

        private static void Redden(GameObject go, float intensity, float range)
        {
            foreach (Light light in go.GetComponentsInChildren<Light>(true))
            {
                light.color = Red;
                // For example, a source light of intensity 1.5 with a cap of 0.9 becomes 0.9,
                // while one of 0.5 stays 0.5.
                light.intensity = Mathf.Min(light.intensity, intensity);
                light.range = Mathf.Min(light.range, range);
            }
            foreach (ParticleSystem particleSystem in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particleSystem.main;
                // MainModule is a handle that writes through to the particle system, so assigning
                // to this local changes the system itself.
                main.startColor = Reddened(main.startColor);
                ParticleSystem.ColorOverLifetimeModule overLifetime = particleSystem.colorOverLifetime;
                if (overLifetime.enabled) overLifetime.color = Reddened(overLifetime.color);
            }
            foreach (TrailRenderer trail in go.GetComponentsInChildren<TrailRenderer>(true))
            {
                trail.colorGradient = Reddened(trail.colorGradient);
            }
            // Without graphics, lights, particles and trails are still reddened, but materials are
            // left as they are.
            if (!Graphics) return;
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                // This writes sharedMaterials, so the copy's own renderers get the red materials;
                // null slots stay null.
                renderer.sharedMaterials = renderer.sharedMaterials.Select(RedMaterial).ToArray();
            }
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
                // Any other mode, such as a random colour, is returned unchanged.
                default:
                    return g;
            }
        }

        private static Gradient Reddened(Gradient g)
        {
            if (g == null) return null;
            Gradient red = new Gradient { mode = g.mode };
            // Only the colour keys are reddened; the key times and all alpha keys are kept as they
            // are.
            red.SetKeys(g.colorKeys.Select(k => new GradientColorKey(Reddened(k.color), k.time)).ToArray(), g.alphaKeys);
            return red;
        }

        private static Sprite Hue(Sprite sprite)
        {
            if (sprite == null || sprite.texture == null) return sprite;
            // textureRect is the sprite's area inside a possibly larger texture, and only that
            // area is copied.
            Rect rect = sprite.textureRect;
            Texture2D texture = Readable(sprite.texture, rect);
            Color32[] pixels = texture.GetPixels32();
            for (int pixel = 0; pixel < pixels.Length; pixel++) pixels[pixel] = Reddened((Color)pixels[pixel]);
            texture.SetPixels32(pixels);
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            // pivot is in pixels and Sprite.Create expects it normalised; for example, a pivot of
            // (32, 32) on a 64 by 64 rect gives (0.5, 0.5).
            Sprite hued = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                sprite.pivot / rect.size, sprite.pixelsPerUnit);
            hued.name = sprite.name + "_red";
            return hued;
        }

        // The hue moves to red, the saturation to at least 0.75, the
        // brightness and alpha stay. Nearly grey colours are left alone.
        private static Color Reddened(Color c)
        {
            // For example, blue (0.2, 0.4, 1.0) has saturation 0.8 and value 1, so it becomes HSV
            // (0.005, 0.8, 1), about (1, 0.22, 0.2). A grey of saturation 0.1 is returned
            // unchanged.
            Color.RGBToHSV(c, out float _, out float saturation, out float value);
            if (saturation < 0.12f) return c;
            Color red = Color.HSVToRGB(RedHue, Mathf.Max(saturation, 0.75f), value);
            red.a = c.a;
            return red;
        }

        // Any texture, readable: a copy read back through a render texture.
        private static Texture2D Readable(Texture source)
        {
            return Readable(source, new Rect(0, 0, source.width, source.height));
        }

        private static Texture2D Readable(Texture source, Rect rect)
        {
            // The render texture is the source's full size, and the rect picks the part that is
            // read back. The width and height are truncated to whole pixels.
            RenderTexture render = RenderTexture.GetTemporary(source.width, source.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The active render texture is restored afterwards, so whatever was rendering before
            // is not redirected.
            RenderTexture previous = RenderTexture.active;
            UnityEngine.Graphics.Blit(source, render);
            RenderTexture.active = render;
            Texture2D texture = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false);
            texture.ReadPixels(rect, 0, 0);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(render);
            return texture;
        }

        // Adds the prefabs to the scene's lists, so they can be spawned by name.
        public static void Register(ZNetScene scene)
        {
            if (!Build(scene)) return;
            // The scene's private lookup by hashed name; writing into it lets spawn by name find
            // the copies, and an entry with the same hash is overwritten.
            Dictionary<int, GameObject> named = Traverse.Create(scene).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>();
            foreach (GameObject prefab in Built.Values)
            {
                // Contains checks make repeated calls from several Awake postfixes harmless.
                if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
                named[prefab.name.GetStableHashCode()] = prefab;
            }
            // The scene and the database can wake in either order, so the database is also filled
            // from here when it already exists.
            if (ObjectDB.instance != null) Register(ObjectDB.instance);
        }

        public static void Register(ObjectDB db)
        {
            // A database with no items yet is skipped; a later copy or Awake calls Register again.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;
            // Builds on demand when the database wakes before Build has run and a scene is already
            // available.
            if (Built.Count == 0 && (ZNetScene.instance == null || !Build(ZNetScene.instance))) return;
            bool items = false;
            // Only the wisp and the tool go into the item list; the ball and the ground wisp are
            // scene prefabs only.
            string[] grids = { WispItemName, ItemName };
            foreach (string grid in grids)
            {
                if (!db.m_items.Contains(Built[grid]))
                {
                    db.m_items.Add(Built[grid]);
                    items = true;
                }
            }
            if (!db.m_recipes.Contains(_recipe)) db.m_recipes.Add(_recipe);
            if (!db.m_StatusEffects.Contains(_effect)) db.m_StatusEffects.Add(_effect);
            // UpdateRegisters is private, so it is invoked by reflection; it runs only when an
            // item was actually added.
            if (items) AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null);
        }

        public static bool IsCartographer(ItemDrop.ItemData item)
        {
            // Matches by the shared name token, so any item with this name counts as the tool.
            return item != null && item.m_shared != null && item.m_shared.m_name == "$item_brasavo_cartographer";
        }

        // The player's wish, kept in the player's custom data.
        public static bool Wanted(Player p)
        {
            return p != null && p.m_customData.TryGetValue(WantKey, out string mine) && mine == "1";
        }

        public static bool Carried(Player p)
        {
            // Searches the whole inventory, not just equipped items.
            return p != null && ((Humanoid)p).GetInventory().GetAllItems().Any(IsCartographer);
        }

        public static bool Active(Player p)
        {
            // With AlwaysOn, any living player counts as active; otherwise the player needs both
            // the wish and the tool.
            return p != null && !((Character)p).IsDead() && (AlwaysOn || (Wanted(p) && Carried(p)));
        }

        // From the plugin's configuration. Read per use.
        public static bool AlwaysOn => Plugin.AlwaysOn?.Value == true;

        public static void Toggle(Player p)
        {
            // While the effect is always on, the wish is left unchanged and the player is only
            // told why.
            if (AlwaysOn)
            {
                ((Character)p).Message(MessageHud.MessageType.Center, "$msg_brasavo_cartographer_always");
                return;
            }
            bool want = !Wanted(p);
            // Turning the wish off removes the key instead of storing another value, and Wanted
            // treats a missing key as not wanted.
            if (want) p.m_customData[WantKey] = "1";
            else p.m_customData.Remove(WantKey);
            ((Character)p).Message(MessageHud.MessageType.Center,
                want ? "$msg_brasavo_cartographer_out" : "$msg_brasavo_cartographer_away");
            // The status effect follows the new wish at once, without waiting for another caller.
            Keep(p);
        }

        // Adds or removes the status effect to match the wish; the recipe is
        // off while the setting keeps the effect always on.
        public static void Keep(Player p)
        {
            if (p == null || _effect == null) return;
            // The recipe is re-synced with the setting on every call, so changing the setting
            // takes effect at the next Keep.
            if (_recipe != null) _recipe.m_enabled = !AlwaysOn;
            SEMan seman = ((Character)p).GetSEMan();
            int hash = _effect.NameHash();
            // Under AlwaysOn this is false even though Active is true, so the status effect is
            // removed here.
            bool want = Active(p) && !AlwaysOn;
            if (want && !seman.HaveStatusEffect(hash)) seman.AddStatusEffect(_effect);
            else if (!want && seman.HaveStatusEffect(hash)) seman.RemoveStatusEffect(hash, true);
        }
    }

    // Using the tool toggles the local player's wish instead of the game's use.
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class UseCartographer
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData __1)
        {
            // Returning true lets the game's own UseItem run; that happens for other items and for
            // players other than the local one.
            if (!CartographerItem.IsCartographer(__1) || !(__instance is Player self) || self != Player.m_localPlayer) return true;
            CartographerItem.Toggle(self);
            return false;
        }
    }

    // While the effect is on, the tool's slot shows the equipped mark.
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class ShowCartographerOut
    {
        private static void Postfix(InventoryGrid __instance, Player __0, Inventory ___m_inventory,
            List<InventoryElement> ___m_elements, int ___m_width)
        {
            Player p = __0;
            // Runs only for the grid showing the player's own inventory, and only while the
            // toggled effect is on.
            if (p == null || ___m_inventory == null || CartographerItem.AlwaysOn || !CartographerItem.Active(p) || ___m_inventory != ((Humanoid)p).GetInventory()) return;
            foreach (ItemDrop.ItemData item in ___m_inventory.GetAllItems())
            {
                if (!CartographerItem.IsCartographer(item)) continue;
                // Slots are stored row by row; for example, width 8 and position (3, 2) gives
                // index 2 × 8 + 3 = 19.
                int index = item.m_gridPos.y * ___m_width + item.m_gridPos.x;
                if (index >= 0 && index < ___m_elements.Count) ___m_elements[index].m_equiped.enabled = true;
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneAwake
    {
        private static void Postfix(ZNetScene __instance)
        {
            CartographerItem.Register(__instance);
            Kinds.Learn(__instance);
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class ObjectDBAwake
    {
        private static void Postfix(ObjectDB __instance)
        {
            CartographerItem.Register(__instance);
        }
    }

    // CopyOtherDB replaces the lists: our items and recipe are put back after.
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDBCopy
    {
        private static void Postfix(ObjectDB __instance)
        {
            // The Contains checks in Register mean that running it again after every copy never
            // adds an entry twice.
            CartographerItem.Register(__instance);
        }
    }
}
