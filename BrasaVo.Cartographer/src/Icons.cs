using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrasaVo.Cartographer
{
    /// <summary>
    /// The pictures of the marks, the legend and the sight rows. A picture is named by its
    /// sources, "|" between them, and the first that gives a sprite wins: "mod:NAME" the mod's
    /// own (blank placeholders in this build), "item:PREFAB" an item's icon, "map:NAME" a sprite
    /// of the game's by name. "piece:" and "auto" give nothing here.
    /// </summary>
    internal static class Icons
    {
        private const int Side = 32;

        // The mod's own pictures are made once; what the sources resolved to is kept until Clear.
        private static readonly Dictionary<string, Sprite> Own = new Dictionary<string, Sprite>();
        private static readonly Dictionary<string, Sprite> Resolved = new Dictionary<string, Sprite>();

        public static void Clear() => Resolved.Clear();

        /// <summary>A pin's picture: its place's own, else its kind's.</summary>
        public static Sprite For(Pin pin)
        {
            Kind kind = Kinds.Get(pin?.Kind);
            if (kind == null) return null;
            string own = pin.Source != null && Kinds.LocationFinds.TryGetValue(pin.Source, out Find find) ? find.Icon : null;
            return Resolve(own != null ? own + "|" + kind.Icon : kind.Icon, pin.Source);
        }

        public static Sprite For(Kind kind) => kind == null ? null : Resolve(kind.Icon);

        /// <summary>Our picture for one of the game's own places, or null to keep the game's.</summary>
        public static Sprite GamePlace(string location)
            => location != null && Kinds.AllGamePlaces.Contains(location) ? For(Kinds.Get("game")) : null;

        /// <summary>Our picture for one of the game's own pins, or null to keep the game's.</summary>
        public static Sprite GamePin(Minimap.PinType type, string name)
        {
            switch (type)
            {
                case Minimap.PinType.Boss:
                    // The boss the pin stands for, and the picture of the place it is fought at.
                    string creature = Kinds.AllBossPins.FirstOrDefault(kv => kv.Key == name
                        || (Localization.instance != null && Localization.instance.Localize(kv.Key) == name)).Value;
                    string place = Kinds.AllBossPlaces.FirstOrDefault(kv => creature != null && kv.Value == creature).Key;
                    string own = place != null && Kinds.LocationFinds.TryGetValue(place, out Find find) ? find.Icon : null;
                    return Resolve(own != null ? own + "|" + Kinds.Get("boss").Icon : Kinds.Get("boss").Icon);
                case Minimap.PinType.Death:
                    return For(Kinds.Get("grave"));
                case Minimap.PinType.StartTemple:
                case Minimap.PinType.Hildir1:
                case Minimap.PinType.Hildir3:
                    return For(Kinds.Get("game"));
                default:
                    return null;
            }
        }

        /// <summary>One of the mod's own pictures: a blank placeholder of that name.</summary>
        public static Sprite Mod(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Own.TryGetValue(name, out Sprite sprite)) return sprite;
            var texture = new Texture2D(Side, Side, TextureFormat.RGBA32, false);
            texture.SetPixels32(new Color32[Side * Side]);
            texture.Apply();
            sprite = Sprite.Create(texture, new Rect(0f, 0f, Side, Side), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return Own[name] = sprite;
        }

        /// <summary>The first of the sources that gives a sprite; "self" stands for the given prefab.</summary>
        public static Sprite Resolve(string spec, string self = null)
        {
            if (string.IsNullOrEmpty(spec)) return null;
            string key = spec + "#" + self;
            if (Resolved.TryGetValue(key, out Sprite found)) return found;
            foreach (string source in spec.Split('|'))
            {
                int colon = source.IndexOf(':');
                string what = colon < 0 ? source : source.Substring(0, colon);
                string name = colon < 0 ? "" : source.Substring(colon + 1);
                if (name == "self") name = self ?? "";
                if (what == "mod") found = Mod(name);
                else if (what == "item") found = ObjectDB.instance?.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons?.FirstOrDefault();
                else if (what == "map") found = Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(s => s != null && s.name == name);
                if (found != null) break;
            }
            if (found != null && Plugin.ColourIcons != null && !Plugin.ColourIcons.Value) found = CartographerItem.Recoloured(found, Grey, "_grey");
            return Resolved[key] = found;
        }

        /// <summary>A pixel in black and white: its grey from its brightness, its alpha kept.</summary>
        private static Color32 Grey(Color32 c)
        {
            byte grey = (byte)Mathf.RoundToInt(0.299f * c.r + 0.587f * c.g + 0.114f * c.b);
            return new Color32(grey, grey, grey, c.a);
        }
    }
}
