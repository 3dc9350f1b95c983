/*
 * Draws the map's fog into a picture laid over the map image. Each Update sizes a render texture
 * to the map, at most 1600 pixels on its longer side. It copies the map's material with the main,
 * mask and lava textures blanked and the height texture filled with a constant, then draws one
 * quad with it through Draw, which holds the sun colours and the active render target only for
 * that call. When the draw succeeds, Unfade reworks the fog ring by ring between radius 0.1 and
 * WorldEdge from the map's middle, using the RimFade table. Release frees the picture until the
 * next Update makes a new one.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace BrasaVo.Cartographer
{
    internal sealed class GameFog
    {
        /// <summary>
        /// Global shader colours that Draw reads first and writes back afterwards, so the game sees
        /// them unchanged once the fog is drawn.
        /// </summary>
        private static readonly int SunColor = Shader.PropertyToID("_SunColor");
        private static readonly int SunFogColor = Shader.PropertyToID("_SunFogColor");
        /// <summary>
        /// Solidness on a 0 to 255 scale: entry i belongs to radius 0.1 + 0.02 * i, so the 17
        /// entries run from 0.1 to 0.42.
        /// </summary>
        private static readonly float[] RimFade = {
            255f, 249f, 235f, 220f, 204f, 187f, 171f, 154f, 138f,
            123f, 109f, 96f, 84f, 74f, 67f, 62f, 60f
        };

        /// <summary>
        /// When true, Draw forces both sun colours' alpha to 1 for the fog draw only.
        /// </summary>
        internal static bool HoldSun = true;

        /// <summary>
        /// Upper bound on the picture's longer side, in pixels.
        /// </summary>
        private const int MostPixels = 1600;
        private readonly RawImage _image;
        private RenderTexture _picture;
        private Material _material;
        /// <summary>
        /// These three are static, so they are shared by every GameFog: the textures are built once
        /// and the shader warning is logged at most once per session.
        /// </summary>
        private static Texture2D _clear;
        private static Texture2D _dry;
        private static bool _failedOnce;

        /// <summary>
        /// When set, Draw calls it before drawing, and the Action it returns, if any, runs in
        /// Draw's finally block after the sun colours are put back.
        /// </summary>
        internal static Func<Action> TestOverride;

        public GameFog(RectTransform parent)
        {
            // The child is anchored and pivoted at the parent's lower-left corner, so Update only
            // has to set its size. It ignores raycasts so clicks reach the map beneath, and it
            // stays hidden until an Update draws.
            GameObject scratch = new GameObject("BrasaVo_Cartographer_GameFog", typeof(RectTransform), typeof(RawImage));
            scratch.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)scratch.transform;
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;

            _image = scratch.GetComponent<RawImage>();
            _image.raycastTarget = false;
            _image.enabled = false;
        }

        /// <summary>
        /// Set again on every Update: true only when that Update got as far as showing the picture,
        /// which it also does when the shader failed and the old fog is kept.
        /// </summary>
        public bool Drawn { get; private set; }

        /// <summary>
        /// Draws the fog with the map's own shader into a picture laid over the
        /// map. If the shader will not draw, the last fog drawn is kept.
        /// </summary>
        public void Update(RawImage mapImage, float alpha)
        {
            // Cleared first, so every early return leaves it false.
            Drawn = false;
            if (alpha <= 0f || mapImage == null || mapImage.material == null)
            {
                if (_image.enabled)
                {
                    _image.enabled = false;
                }

                return;
            }

            Rect uv = mapImage.uvRect;
            Rect map = mapImage.rectTransform.rect;
            // The longer side is scaled down to 1600 and never up. For a 2000 by 1000 map the
            // scale is 0.8, which gives a 1600 by 800 picture; a 100 by 10 map keeps scale 1 and
            // is raised to 100 by 16 by the minimums below.
            float scale = Mathf.Min(1f, MostPixels / Mathf.Max(new[] { map.width, map.height, 1f }));
            int width = Mathf.Max(16, Mathf.RoundToInt(map.width * scale));
            int height = Mathf.Max(16, Mathf.RoundToInt(map.height * scale));
            // The render texture is only rebuilt when the map's size changes. The old one is
            // released and destroyed so it does not leak GPU memory.
            if (_picture == null || _picture.width != width || _picture.height != height)
            {
                if (_picture != null)
                {
                    _picture.Release();
                    UnityEngine.Object.Destroy(_picture);
                }

                _picture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
                {
                    name = "BrasaVo_GameFog"
                };
            }

            // The copy is rebuilt only when the map switches shader. Its property values are
            // copied again each frame below, so changes to the map material still carry over.
            if (_material == null || _material.shader != mapImage.material.shader)
            {
                if (_material != null)
                {
                    UnityEngine.Object.Destroy(_material);
                }

                _material = new Material(mapImage.material)
                {
                    name = "BrasaVo_GameFog"
                };
            }

            _material.CopyPropertiesFromMaterial(mapImage.material);
            // Blanking these layers and giving the height slot a uniform texture leaves only the
            // fog in what the map shader draws.
            _material.SetTexture("_MainTex", Clear());
            _material.SetTexture("_MaskTex", Clear());
            _material.SetTexture("_HeightTex", Dry());
            _material.SetTexture("_lavaTex", Clear());

            // The unfading is applied only to a fresh draw. On failure the picture is left
            // untouched and shown again below.
            if (Draw(_material, _picture, uv))
            {
                Unfade(_picture, uv);
            }
            else if (!_failedOnce)
            {
                _failedOnce = true;
                Plugin.Log?.LogWarning("Cartographer: the game's map shader would not draw the fog this frame; the last fog drawn is kept");
            }

            // The picture is shown even after a failed draw, so the last good fog stays on screen.
            _image.enabled = true;
            _image.texture = _picture;
            RectTransform image = _image.rectTransform;
            image.anchoredPosition = Vector2.zero;
            // Sized to the whole map rect from the lower-left anchor, which lines it up with the
            // map image.
            image.sizeDelta = map.size;
            // The fade is applied through the image's tint alpha, so alpha changes never need a
            // redraw.
            _image.color = new Color(1f, 1f, 1f, alpha);
            Drawn = true;
        }

        public Rect Shown(Rect view, Rect rect)
        {
            // The full rect from the origin while fog is shown, otherwise an empty rect.
            return Drawn ? new Rect(Vector2.zero, rect.size) : Rect.zero;
        }

        private static bool Draw(Material material, RenderTexture target, Rect uv)
        {
            // The active target is switched for the draw and restored in the finally block, even
            // when drawing throws.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = target;

            Func<Action> test = TestOverride;
            Action cancel = test == null ? null : test();
            Color sun = Shader.GetGlobalColor(SunColor);
            Color sunFog = Shader.GetGlobalColor(SunFogColor);
            // Only the alpha changes; red, green and blue keep the game's current values.
            if (HoldSun)
            {
                Shader.SetGlobalColor(SunColor, new Color(sun.r, sun.g, sun.b, 1f));
                Shader.SetGlobalColor(SunFogColor, new Color(sunFog.r, sunFog.g, sunFog.b, 1f));
            }

            try
            {
                return DrawWith(material, target, uv);
            }
            finally
            {
                Shader.SetGlobalColor(SunColor, sun);
                Shader.SetGlobalColor(SunFogColor, sunFog);
                if (cancel != null)
                {
                    cancel();
                }

                RenderTexture.active = previous;
            }
        }

        private static bool DrawWith(Material material, RenderTexture target, Rect uv)
        {
            // If the pass cannot be set, this returns before GL.Clear, so the target keeps
            // whatever it held before.
            if (!material.SetPass(0))
            {
                return false;
            }

            // Cleared to transparent, so nothing from an earlier frame shows through.
            GL.Clear(true, true, Color.clear);
            GL.PushMatrix();
            // LoadOrtho maps 0 to 1 onto the whole target. The texture coordinates come from the
            // map image's uvRect, so the shader draws the same window of the map that the image
            // shows.
            GL.LoadOrtho();
            GL.Begin(GL.QUADS);
            GL.Color(Color.white);
            GL.TexCoord2(uv.xMin, uv.yMin);
            GL.Vertex3(0f, 0f, 0f);
            GL.TexCoord2(uv.xMin, uv.yMax);
            GL.Vertex3(0f, 1f, 0f);
            GL.TexCoord2(uv.xMax, uv.yMax);
            GL.Vertex3(1f, 1f, 0f);
            GL.TexCoord2(uv.xMax, uv.yMin);
            GL.Vertex3(1f, 0f, 0f);
            GL.End();
            GL.PopMatrix();
            return true;
        }

        /// <summary>
        /// How solid the fog is at a distance from the middle of the map, from the
        /// rim fade table: fully solid inside 0.1 and from 0.4272461 out, fading
        /// along the table in between.
        /// </summary>
        private static float Solidness(float r)
        {
            if (r <= 0.1f || r >= WorldEdge)
            {
                return 1f;
            }

            // Worked example: r = 0.13 gives step 1.5 and low 1, which blends 249 and 235 halfway
            // to 242, and 242 / 255 is about 0.949.
            float step = (r - 0.1f) / 0.02f;
            int low = Mathf.FloorToInt(step);
            // From r = 0.42 up to WorldEdge the table has run out, so the value stays at 60 / 255,
            // about 0.235.
            if (low >= RimFade.Length - 1)
            {
                return RimFade[RimFade.Length - 1] / 255f;
            }

            return Mathf.Lerp(RimFade[low], RimFade[low + 1], step - low) / 255f;
        }

        /// <summary>
        /// Equal to 0.1 + 0.3272461, the outer radius of the rings Grid draws.
        /// </summary>
        private const float WorldEdge = 0.4272461f;

        /// <summary>
        /// Both are made together on the first Unfade that finds the shader, and are then kept.
        /// </summary>
        private static Material _unfade;
        private static Material _darken;

        private static void Unfade(RenderTexture target, Rect uv)
        {
            // Nothing to do when the whole view lies inside the solid middle.
            float field = 0f;
            // If every corner of the shown rectangle lies within radius 0.1, the whole rectangle
            // does too.
            foreach (Vector2 corner in new[] { uv.min, uv.max, new Vector2(uv.xMin, uv.yMax), new Vector2(uv.xMax, uv.yMin) })
            {
                field = Mathf.Max(field, (corner - new Vector2(0.5f, 0.5f)).magnitude);
            }

            if (field <= 0.1f)
            {
                return;
            }

            if (_unfade == null)
            {
                // Without this built-in shader, every Unfade returns here and the fog stays as the
                // map shader drew it.
                Shader shader = Shader.Find("Hidden/Internal-Colored");
                if (shader == null)
                {
                    return;
                }

                // Blend result = source * destination alpha + destination. With a black source
                // colour, red, green and blue stay as they are, and alpha becomes destination
                // alpha * (1 + source alpha).
                _unfade = Blending(shader, "BrasaVo_FogUnfade", BlendMode.DstAlpha, BlendMode.One);
                // Blend result = destination * source colour, which multiplies the picture by the
                // vertex colour.
                _darken = Blending(shader, "BrasaVo_FogDarken", BlendMode.Zero, BlendMode.SrcColor);
            }

            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = target;
            GL.PushMatrix();
            GL.LoadOrtho();

            // Red, green and blue are scaled by the solidness; alpha is multiplied by 1 and so is
            // unchanged.
            Grid(_darken, uv, solid => new Color(solid, solid, solid, 1f));

            // Each pass multiplies alpha by the cube root of gap, so three passes multiply it by
            // gap. The cap of 8 keeps the added source alpha at most 1. Example: solid 0.6 gives
            // gap 1.8 and a per-pass factor of about 1.216.
            for (int pass = 0; pass < 3; pass++)
            {
                Grid(_unfade, uv, solid =>
                {
                    // Where solid is 1, gap is 1, the added alpha is 0, and the pass changes
                    // nothing.
                    float gap = solid >= 1f ? 1f : Mathf.Min(8f, 1.08f / solid);
                    return new Color(0f, 0f, 0f, Mathf.Pow(gap, 1f / 3f) - 1f);
                });
            }

            GL.PopMatrix();
            RenderTexture.active = previous;
        }

        private static Material Blending(Shader shader, string name, BlendMode src, BlendMode dst)
        {
            // HideAndDontSave keeps these materials out of the hierarchy and out of scene unloads,
            // so the static fields stay usable.
            Material material = new Material(shader)
            {
                name = name,
                hideFlags = HideFlags.HideAndDontSave
            };
            // These properties set the built-in colour shader's blend, cull and depth-write state.
            material.SetInt("_SrcBlend", (int)src);
            material.SetInt("_DstBlend", (int)dst);
            material.SetInt("_Cull", (int)CullMode.Off);
            material.SetInt("_ZWrite", 0);
            return material;
        }

        private static void Grid(Material material, Rect uv, Func<float, Color> colour)
        {
            material.SetPass(0);
            GL.Begin(GL.QUADS);
            // 32 rings of equal width, about 0.0102 each, span radius 0.1 to WorldEdge.
            for (int ring = 0; ring < 32; ring++)
            {
                float inner = 0.1f + 0.3272461f * ring / 32f;
                float outer = 0.1f + 0.3272461f * (ring + 1) / 32f;
                Color innerColour = colour(Solidness(inner));
                // The outer edge of the last ring is kept just inside WorldEdge, so it takes the
                // table's value rather than the solid 1 that Solidness returns at the edge.
                Color outerColour = colour(Solidness(Mathf.Min(outer, WorldEdge - 0.0001f)));
                for (int segment = 0; segment < 160; segment++)
                {
                    // 160 segments per ring, each 2.25 degrees wide.
                    float from = 2f * Mathf.PI * segment / 160;
                    float to = 2f * Mathf.PI * (segment + 1) / 160;
                    Vector2 p00 = Polar(inner, from);
                    Vector2 p01 = Polar(outer, from);
                    Vector2 p11 = Polar(outer, to);
                    Vector2 p10 = Polar(inner, to);

                    // Only what lands on the part of the map that is shown.
                    float minx = Mathf.Min(Mathf.Min(p00.x, p01.x), Mathf.Min(p11.x, p10.x));
                    float maxx = Mathf.Max(Mathf.Max(p00.x, p01.x), Mathf.Max(p11.x, p10.x));
                    float miny = Mathf.Min(Mathf.Min(p00.y, p01.y), Mathf.Min(p11.y, p10.y));
                    float maxy = Mathf.Max(Mathf.Max(p00.y, p01.y), Mathf.Max(p11.y, p10.y));
                    // Quads whose bounding box misses the shown window are skipped. They would
                    // land outside the picture anyway.
                    if (maxx < uv.xMin || minx > uv.xMax || maxy < uv.yMin || miny > uv.yMax)
                    {
                        continue;
                    }

                    // Colour is set per vertex, so GL blends it across each quad from the inner
                    // edge to the outer edge.
                    Vertex(uv, p00, innerColour);
                    Vertex(uv, p01, outerColour);
                    Vertex(uv, p11, outerColour);
                    Vertex(uv, p10, innerColour);
                }
            }
            GL.End();
        }

        private static Vector2 Polar(float r, float angle)
        {
            // Map coordinates with the centre at (0.5, 0.5).
            return new Vector2(0.5f + r * Mathf.Cos(angle), 0.5f + r * Mathf.Sin(angle));
        }

        private static void Vertex(Rect uv, Vector2 at, Color colour)
        {
            GL.Color(colour);
            // Maps uv.xMin to 0 and uv.xMax to 1, which fits the window onto the ortho picture.
            GL.Vertex3((at.x - uv.xMin) / uv.width, (at.y - uv.yMin) / uv.height, 0f);
        }

        // These are made once and kept for the whole session.
        private static Texture2D Clear()
        {
            if (_clear != null)
            {
                return _clear;
            }

            _clear = new Texture2D(4, 4, TextureFormat.RGBA32, false)
            {
                name = "BrasaVo_Clear",
                wrapMode = TextureWrapMode.Clamp
            };
            // A new Color32 array is all zeros, so every texel is transparent black.
            _clear.SetPixels32(new Color32[16]);
            _clear.Apply();
            return _clear;
        }

        private static Texture2D Dry()
        {
            if (_dry != null)
            {
                return _dry;
            }

            // RFloat keeps only the red channel, so each texel holds the float 35.
            _dry = new Texture2D(4, 4, TextureFormat.RFloat, false)
            {
                name = "BrasaVo_Dry",
                wrapMode = TextureWrapMode.Clamp
            };
            Color fog = new Color(35f, 0f, 0f, 1f);
            Color[] colours = new Color[16];
            for (int i = 0; i < colours.Length; i++)
            {
                colours[i] = fog;
            }
            _dry.SetPixels(colours);
            _dry.Apply();
            return _dry;
        }

        public void Release()
        {
            // The render texture is released and destroyed, and the field is nulled, so the next
            // Update builds a new one.
            if (_picture != null)
            {
                _picture.Release();
                UnityEngine.Object.Destroy(_picture);
            }

            _picture = null;
            _image.enabled = false;
        }
    }
}
