// Stand-in for the Unity engine (UnityEngine): textures as pixel buffers (rows bottom-up, as Unity keeps them),
// render textures and Graphics.Blit as plain copies, sprites, shaders, materials as property bags, GL as no-ops.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RFloat = 18 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        internal int w, h;
        internal Color32[] pixels = new Color32[0];
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        internal void Size(int width, int height) { w = width; h = height; pixels = new Color32[width * height]; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// Pixels are always kept as Color32, whatever the format, so RFloat or Alpha8 data keep
        /// neither Unity's precision nor its layout; mipChain is ignored.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Size(width, height); format = textureFormat; }
        /// <summary>
        /// The linear flag is ignored.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }
        public TextureFormat format { get; private set; }
        public bool ignoreMipmapLimit { get; set; }
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white) { white = new Texture2D(4, 4) { name = "UnityWhite" }; Array.Fill(white.pixels, new Color32(255, 255, 255, 255)); }
                return white;
            }
        }
        public bool Reinitialize(int width, int height) { Size(width, height); return true; }
        /// <summary>
        /// No-ops because the pixel array is the texture itself; nothing is uploaded, unlike Unity.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>
        /// Out-of-range coordinates are always clamped, whereas Unity clamps or repeats according
        /// to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = color; }
        public void SetPixels(Color[] colors) { for (var i = 0; i < pixels.Length; i++) pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, pixels.Length);
        // Copies from RenderTexture.active: the source rect's pixels to (destX, destY) here.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            if (from == null) return;
            for (var y = 0; y < (int)source.height; y++)
                for (var x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.w && sy < from.h && sx >= 0 && sy >= 0 && dx < w && dy < h)
                        pixels[dy * w + dx] = from.pixels[sy * from.w + sx];
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) => Size(width, height);
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Every call allocates a new texture, and ReleaseTemporary does nothing, where Unity pools
        /// temporaries.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
        public void Release() { }
    }

    public static class Graphics
    {
        // A plain copy, scaled to the nearest pixel when the sizes differ.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unlike Unity's Blit, this leaves RenderTexture.active unchanged.
            if (source == null || dest == null || source.w == 0 || source.h == 0) return;
            for (var y = 0; y < dest.h; y++)
                for (var x = 0; x < dest.w; x++)
                    dest.pixels[y * dest.w + x] = source.pixels[y * source.h / dest.h * source.w + x * source.w / dest.w];
        }
    }

    public static class GL
    {
        public const int QUADS = 7;
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public static void Color(Color c) { }
        public static void LoadOrtho() { }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void TexCoord2(float x, float y) { }
        public static void Vertex3(float x, float y, float z) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public Rect rect => textureRect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, textureRect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, Color> globals = new Dictionary<int, Color>();
        Shader() { }
        /// <summary>
        /// Any name yields a shader, created on first request, whereas Unity returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            lock (byName)
            {
                if (byName.TryGetValue(name, out var s) && s) return s;
                s = byName[name] = new Shader { name = name };
                StandIn.Register(s);
                return s;
            }
        }
        public static int PropertyToID(string name) { lock (ids) return ids.TryGetValue(name, out var id) ? id : ids[name] = ids.Count + 1; }
        public static Color GetGlobalColor(int nameID) { lock (globals) return globals.TryGetValue(nameID, out var c) ? c : default; }
        public static void SetGlobalColor(int nameID, Color value) { lock (globals) globals[nameID] = value; }
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; renderQueue = source.renderQueue; CopyPropertiesFromMaterial(source); }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void CopyPropertiesFromMaterial(Material mat) { foreach (var kv in mat.values) values[kv.Key] = kv.Value; }
        /// <summary>
        /// True only for properties set on this material, whereas Unity asks the shader whether it
        /// declares the property.
        /// </summary>
        public bool HasProperty(string name) => values.ContainsKey(name);
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetInt(string name, int value) => values[name] = (float)value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public bool SetPass(int pass) => true;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void Clear() => values.Clear();
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
    }
}
