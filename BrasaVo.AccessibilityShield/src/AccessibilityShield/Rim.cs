using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrasaVo.AccessibilityShield
{
    // The rim is a band of rings around the shield. It is laid out again, facing the eye,
    // whenever the eye moves. A second mesh over the same points multiplies the frame by the
    // filter's tint.
    internal class Rim : MonoBehaviour
    {
        internal const int Rings = 16;
        internal const int Around = 64;

        private readonly Vector3[] _points = new Vector3[Rings * Around];
        private readonly Color32[] _colours = new Color32[Rings * Around];
        private readonly Color32[] _ringColour = new Color32[Rings];
        private readonly Color[] _ringFilter = new Color[Rings];
        private readonly float[] _ringCos = new float[Rings];
        private readonly float[] _ringSin = new float[Rings];
        private Mesh _mesh;

        private static int[] _triangles;

        private Vector3 _eye = new Vector3(float.NaN, 0f, 0f);
        private Vector3 _forward;
        private float _light = -1f, _level = -1f;

        private static Bounds Whole { get { return new Bounds(Vector3.zero, Vector3.one * 2f); } }

        private Mesh _filterMesh;
        private Color32[] _filtered;
        private Color32? _fillForTest;
        private bool _fogBlind;
        internal void FillFilterForTest(Color32? colour) { _fillForTest = colour; _eye = new Vector3(float.NaN, 0f, 0f); }
        internal bool FogBlindForTest { get { return _fogBlind; } set { _fogBlind = value; _eye = new Vector3(float.NaN, 0f, 0f); } }
        internal float Least { get; private set; }
        private float _fresnel = Bubble.RimFresnel;
        internal float Fresnel
        {
            get { return _fresnel; }
            set { _fresnel = value; _eye = new Vector3(float.NaN, 0f, 0f); }
        }
        private bool _nearFloor = true;
        internal bool NearFloorForTest { get { return _nearFloor; } set { _nearFloor = value; _eye = new Vector3(float.NaN, 0f, 0f); } }

        internal float Light { get { return _light; } }
        // The light and the level as they were last laid.
        internal float Level { get { return _level; } }
        // How far clear of the sphere the eye is: 0 up against it, 1 well away.
        internal float Near { get { return _near; } }
        private float _near = 1f;
        internal float EdgeShare { get { return _edge; } }
        private float _edge = 1f;
        // Where the ridge starts now.
        internal float StartsAt { get { return _from; } }
        private float _from = Bubble.RimFrom;
        private float _fog = -1f;
        // The outermost ring's alpha.
        internal float EdgeAlpha { get { return _ringColour[Rings - 1].a / 255f; } }
        private Vector2 _clip = new Vector2(0.3f, 1000f);

        internal float Power { get; private set; } = Bubble.RimPower;
        internal float Most { get; private set; } = Bubble.RimMost;
        internal float From { get; private set; } = Bubble.RimFrom;
        internal float NearClearAt { get; private set; } = Bubble.NearClear;
        internal float NearGoneAt { get; private set; } = Bubble.NearGone;
        internal float NearLeastAt { get { return _nearLeast; } set { _nearLeast = value; _eye = new Vector3(float.NaN, 0f, 0f); } }
        private float _nearLeast = Bubble.NearLeast;
        internal float NearFromAt { get { return _nearFrom; } set { _nearFrom = value; _eye = new Vector3(float.NaN, 0f, 0f); } }
        private float _nearFrom = Bubble.NearFrom;
        internal float NearFilterLeastAt { get { return _nearFilterLeast; } set { _nearFilterLeast = value; _eye = new Vector3(float.NaN, 0f, 0f); } }
        private float _nearFilterLeast = Bubble.NearFilterLeast;

        internal const float FilterScale = 3f;

        internal Color Outer { get; private set; }
        internal Color Inner { get; private set; }
        internal Color NightOuter { get; private set; }
        internal Color NightInner { get; private set; }
        internal Color Colour { get { return Outer; } }

        internal Color Filter { get; private set; }
        internal float FilterMost { get; private set; }
        internal float FilterPower { get; private set; }
        internal bool Filtering { get { return _filterMesh != null; } }
        // Absorbing filters raise the tint to the weight's power rather than blending towards it.
        internal bool Absorbing { get; private set; }

        internal static bool Linear { get { return QualitySettings.activeColorSpace == ColorSpace.Linear; } }

        // The particle shaders double their tint colour, so it is kept at half of what is drawn.
        internal static Color TintFor(Color drawn)
        {
            // Halving is done in linear space when the project draws in linear, so the shader's
            // doubling gives the intended colour back exactly.
            Color c = Rim.Linear ? (drawn.linear * 0.5f).gamma : drawn * 0.5f;
            c.a = 0.5f;
            return c;
        }
        internal static Color Drawn(Color tint)
        {
            Color c = Rim.Linear ? (tint.linear * 2f).gamma : tint * 2f;
            c.a = 1f;
            return c;
        }

        // Which shader the rim is drawn with, when there is a choice.
        private static Shader _alphaBlended;
        private static bool _lookedForAlphaBlended;
        internal static Shader DrawnIn
        {
            get
            {
                // The search runs once even if it fails, so a missing shader is not looked for on
                // every access.
                if (!_lookedForAlphaBlended) { _lookedForAlphaBlended = true; _alphaBlended = Bubble.FindShader("Legacy Shaders/Particles/Alpha Blended"); }
                return Bubble.NoParticlesForTest ? null : (_alphaBlended != null && !Bubble.NoAlphaBlendedForTest ? _alphaBlended : (Bubble.Additive != null ? Bubble.Additive.shader : null));
            }
        }

        // The filter pass: a multiplying material, looked for once.
        private static Material _filter;
        private static bool _lookedForFilter;
        internal static Material FilterMaterial
        {
            get
            {
                if (_filter == null && !_lookedForFilter)
                {
                    _lookedForFilter = true;
                    Shader s = Bubble.FindShader("Particles/Standard Unlit2") ?? Bubble.FindShader("Particles/Standard Unlit");
                    if (s != null)
                    {
                        _filter = new Material(s) { mainTexture = Texture2D.whiteTexture, name = "BrasaVo_shield_filter" };
                        // Three times over a vertex grey of 85 gives about one, so an untinted
                        // point leaves the frame as it was.
                        Color hot = new Color(FilterScale, FilterScale, FilterScale, 1f);
                        _filter.SetColor("_Color", Linear ? hot.gamma : hot);
                        // Multiplies the frame by the vertex colour without adding to it.
                        _filter.SetFloat("_SrcBlend", (float)BlendMode.DstColor);
                        _filter.SetFloat("_DstBlend", (float)BlendMode.Zero);
                        _filter.SetFloat("_ZWrite", 0f);
                        _filter.SetFloat("_Cull", (float)CullMode.Off);
                        // One before the transparent queue, so the tint goes down before the rim's
                        // own transparent colours.
                        _filter.renderQueue = 2999;
                    }
                }
                return (Bubble.NoFilterForTest || Bubble.NoParticlesForTest) ? null : _filter;
            }
        }

        internal static Rim Make(Transform into, Shader shader)
        {
            // Without a shader to draw through there is no rim to make.
            Material m = For(shader);
            if (m == null) return null;
            GameObject go = new GameObject("BrasaVo_shield_rim");
            go.transform.SetParent(into, false);
            MeshFilter mf = go.AddComponent<MeshFilter>();
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            mr.sharedMaterial = m; // the shared one: this mesh's lifetime is not its renderer's
            Rim rim = go.AddComponent<Rim>();
            // The triangles and the unit circle must exist before the first mesh is built.
            Shape();
            rim._mesh = NewMesh("BrasaVo_shield_rim", rim._points);
            rim._mesh.colors32 = rim._colours;
            mf.sharedMesh = rim._mesh;

            Material filter = FilterMaterial;
            if (filter != null)
            {
                // The second coat: the same surface, drawn as the filter would colour it.
                GameObject second = new GameObject("BrasaVo_shield_filter");
                second.transform.SetParent(go.transform, false);
                rim._filterMesh = NewMesh("BrasaVo_shield_filter", rim._points);
                byte dim = (byte)Mathf.RoundToInt(85f);
                rim._filtered = Enumerable.Repeat(new Color32(dim, dim, dim, 255), rim._points.Length).ToArray();
                rim._filterMesh.colors32 = rim._filtered;
                second.AddComponent<MeshFilter>().sharedMesh = rim._filterMesh;
                MeshRenderer fr = second.AddComponent<MeshRenderer>();
                fr.shadowCastingMode = ShadowCastingMode.Off;
                fr.receiveShadows = false;
                fr.lightProbeUsage = LightProbeUsage.Off;
                fr.reflectionProbeUsage = ReflectionProbeUsage.Off;
                fr.sharedMaterial = filter; // the shared one, like the surface's
                second.AddComponent<FilterDrawn>().Rim = rim;
            }

            rim.Tone(Bubble.RimInner, Bubble.RimBlue, Bubble.RimNightInner, Bubble.RimNightBlue);
            rim.Through(Bubble.RimFilter, Bubble.RimFilterMost, Bubble.RimFilterPower, Bubble.RimFilterAbsorbs);
            // Scaled so the rim is 2.222 across in the world, whatever its parents' scale: its own
            // mesh, 2 across, is measured at its world scale.
            go.transform.localScale *= 2.222f / Bubble.Across(mf);
            return rim;
        }

        // Both passes share one index buffer.
        private static Mesh NewMesh(string name, Vector3[] points)
        {
            Mesh mesh = new Mesh();
            mesh.name = name;
            mesh.MarkDynamic();
            mesh.vertices = points;
            mesh.triangles = _triangles;
            // A fixed box of side 2 holds every point, as all sit within the unit sphere.
            mesh.bounds = Whole; // the points move about the origin, so Unity's would miss it
            return mesh;
        }

        private static readonly float[] RoundCos = new float[Around];
        private static readonly float[] RoundSin = new float[Around];

        // One material per distinct shader, so a game change back and forth keeps both.
        private static readonly Dictionary<Shader, Material> Materials = new Dictionary<Shader, Material>();
        internal static Material For(Shader shader)
        {
            if (shader == null) return null;
            Material m;
            if (!Materials.TryGetValue(shader, out m) || m == null)
            {
                m = new Material(shader) { mainTexture = Texture2D.whiteTexture, name = "BrasaVo_shield_rim" };
                m.SetColor("_TintColor", TintFor(Color.white));
                Materials[shader] = m;
            }
            return m;
        }

        internal void Set(float power, float most, float least, float from = float.NaN)
        {
            Power = power; Most = most; Least = least;
            if (!float.IsNaN(from)) From = from;
            _eye = new Vector3(float.NaN, 0f, 0f);
        }

        internal void Through(Color filter, float most, float power, bool absorbing = false)
        {
            Filter = filter; FilterMost = most; FilterPower = power; Absorbing = absorbing;
            _eye = new Vector3(float.NaN, 0f, 0f);
        }

        // Day's two ramps are this rim's own; night's are the night colours taken in their place.
        internal void Tone(Color inner, Color outer, Color nightInner, Color nightOuter)
        {
            Inner = inner; Outer = outer; NightInner = nightInner; NightOuter = nightOuter;
            _dayFrom = Linear ? inner.linear : inner; _dayTo = Linear ? outer.linear : outer;
            _nightFrom = Linear ? nightInner.linear : nightInner; _nightTo = Linear ? nightOuter.linear : nightOuter;
            _eye = new Vector3(float.NaN, 0f, 0f);
        }
        private Color _dayFrom, _dayTo, _nightFrom, _nightTo;

        // A smoothstep from 'from' to 1, raised to the given power.
        private static float Rise(float along, float from, float power)
        {
            // The divisor is floored so a start at 1 cannot divide by zero.
            float t = Mathf.Clamp01((along - from) / Mathf.Max(1e-4f, 1f - from));
            t = t * t * (3f - 2f * t);
            return power != 1f ? Mathf.Pow(t, power) : t;
        }

        private void OnWillRenderObject()
        {
            ForCamera();
        }

        internal static int Laid, Asked;
        // Lays the rim out for the camera now rendering, with that camera's clip planes.
        internal void ForCamera()
        {
            Camera cam = Camera.current;
            if (cam == null) return;
            Asked++;

            _clip = new Vector2(cam.nearClipPlane, cam.farClipPlane);
            Paint(transform.InverseTransformPoint(cam.transform.position),
                  transform.InverseTransformDirection(cam.transform.forward), SceneLight.Level, SceneLight.Strength);
        }

        internal void Paint(Vector3 eye, Vector3 forward, float level, float strength)
        {
            // The fog settings are folded into one number only to tell when they change; it is
            // never used as a distance, and it stays 0 whenever fog cannot matter, which skips all
            // per-point fog work.
            float fog = !RenderSettings.fog || _filtered == null || _fogBlind ? 0f
                      : (int)RenderSettings.fogMode + RenderSettings.fogDensity + RenderSettings.fogStartDistance * 1e-3f
                      + RenderSettings.fogEndDistance * 1e-4f + RenderSettings.fogColor.r * 1e-2f + RenderSettings.fogColor.g * 1e-3f + RenderSettings.fogColor.b * 1e-4f
                      + _clip.x * 1e-1f;
            // Where we stand matters to the positions; fog alone repaints only the colours.
            bool moved = !((eye - _eye).sqrMagnitude < 1e-6f);
            if (!moved && Mathf.Abs(level - _level) < 2e-3f && Mathf.Abs(strength - _light) < 2e-3f && fog == _fog) {
                // With fog on, the fill depends on which way we look.
                if (fog == 0f || (forward - _forward).sqrMagnitude < 1e-6f) return;
            }
            Laid++;
            _eye = eye; _forward = forward;
            _level = level; _light = strength; _fog = fog;

            float rho = eye.magnitude;
            // Distance from the centre in rim units, mapped to 0 at NearGoneAt and 1 at
            // NearClearAt; with the defaults, rho 1.82 gives about 0.5 before smoothing.
            _near = Mathf.Clamp01((rho * 1.01f - NearGoneAt) / Mathf.Max(1e-3f, NearClearAt - NearGoneAt));
            _near = _near * _near * (3f - 2f * _near);
            // With the floor on, the edge never drops below the scene's floor light, capped at the
            // full strength.
            _edge = _nearFloor ? Mathf.Max(strength * Mathf.Lerp(NearLeastAt, 1f, _near), Mathf.Min(strength, SceneLight.FloorNow))
                               : strength * Mathf.Lerp(NearLeastAt, 1f, _near);
            // The rim's own starting place, drawn in as the eye comes close.
            _from = Mathf.Lerp(From, Mathf.Lerp(NearFromAt, From, _near), Mathf.Clamp01(level));
            // The filter is weakened by the same share the edge lost, but never below the near
            // filter floor; at strength near zero it is left whole to avoid dividing by zero.
            float scale = strength > 1e-4f ? Mathf.Min(1f, Mathf.Max(_edge, Mathf.Min(strength, _nearFilterLeast)) / strength) : 1f;
            // Inside the sphere there is nothing to draw.
            if (rho <= 1f + 5e-4f)
            {
                for (int i = 0; i < _points.Length; i++) _points[i] = Vector3.zero;
                for (int i = 0; i < Rings; i++) _ringColour[i] = new Color32(0, 0, 0, 0);
                Lay(true);
                return;
            }

            // Axes facing the eye.
            Vector3 p = eye / rho;
            // Any axis not close to the eye direction will do; switching to right near the poles
            // keeps the cross product from vanishing.
            Vector3 n = Vector3.Cross(p, Mathf.Abs(p.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 o = Vector3.Cross(p, n);

            // Per ring: where it sits, its colour and alpha, and its filter tint.
            bool flat = _fillForTest.HasValue || Least > 0f || Power <= 0f || (_fresnel > 0f && _from <= 0f);
            float start = flat ? 0f : _from;
            float startFresnel = _fresnel > 0f && !flat ? Mathf.Pow(1f - Mathf.Sqrt(Mathf.Max(0f, 1f - start * start)), _fresnel) : 0f;
            // Fresnel shading only takes over by day and away from the sphere; at night or up
            // close the plain rise is used.
            float blend = Mathf.Clamp01(level) * _near;
            float alphaScale = Most * _edge * 255f;
            // The half added here rounds to nearest when the sum is cast to a byte.
            float alphaFloor = Least * scale * 255f + 0.5f;
            for (int i = 0; i < Rings; i++)
            {
                float t = i / (float)(Rings - 1);
                // A sine spacing crowds rings near the edge, where the Fresnel weight changes
                // fastest.
                float along = flat || _fresnel > 0f ? start + (1f - start) * Mathf.Sin(t * Mathf.PI * 0.5f) : Mathf.Lerp(start, 1f, t);
                float side = Mathf.Max(0f, 1f - along * along);
                // The ring's cosine from the sphere's centre for a ring whose cosine from the
                // eye's side is 'along', with side = 1 - along squared; at along = 1, side is 0
                // and cos is 1/rho, the silhouette seen from distance rho.
                float cos = Mathf.Clamp((Mathf.Sqrt(side * side + side * (rho * rho - 1f)) - side + 1f) / rho, -1f, 1f);
                float weight = _fresnel > 0f ? Mathf.Clamp01((Mathf.Pow(1f - Mathf.Sqrt(side), _fresnel) - startFresnel) / Mathf.Max(1e-4f, 1f - startFresnel)) : Rise(along, _from, Power);
                if (_fresnel > 0f && !flat) weight = Mathf.Lerp(Rise(along, _from, Power), weight, blend);
                Color tone = Color.Lerp(Color.Lerp(_nightFrom, _nightTo, weight), Color.Lerp(_dayFrom, _dayTo, weight), level);
                _ringColour[i] = new Color32((byte)(Mathf.Clamp01(tone.r) * 255f + 0.5f), (byte)(Mathf.Clamp01(tone.g) * 255f + 0.5f), (byte)(Mathf.Clamp01(tone.b) * 255f + 0.5f), (byte)Mathf.Min(255f, alphaFloor + alphaScale * weight));
                float filterWeight = Mathf.Clamp01((_fresnel > 0f ? (flat ? Mathf.Pow(weight, FilterPower) : Mathf.Lerp(Rise(along, _from, FilterPower), Mathf.Pow(weight, FilterPower), blend)) : Rise(along, _from, FilterPower)) * FilterMost);
                Color tint = Absorbing ? new Color(Mathf.Pow(Filter.r, filterWeight), Mathf.Pow(Filter.g, filterWeight), Mathf.Pow(Filter.b, filterWeight)) : Color.Lerp(Color.white, Filter, filterWeight);
                // The tint is pulled back towards white by the same scale as the edge, so a dimmed
                // rim also filters less.
                _ringFilter[i] = new Color(1f + (tint.r - 1f) * scale, 1f + (tint.g - 1f) * scale, 1f + (tint.b - 1f) * scale);
                _ringCos[i] = cos;
                _ringSin[i] = Mathf.Sqrt(Mathf.Max(0f, 1f - cos * cos));
            }

            Color fogColour = Linear ? RenderSettings.fogColor.linear : RenderSettings.fogColor; // where the fog fades to, in the colour space drawn in
            float lossy = transform.lossyScale.x;
            float density = RenderSettings.fogDensity, fogStart = RenderSettings.fogStartDistance, fogEnd = RenderSettings.fogEndDistance;
            FogMode mode = RenderSettings.fogMode;
            // Hoisted out of the loop: the fog distance per point is then dot products only.
            float depthScale = _clip.y / Mathf.Max(1e-3f, _clip.y - _clip.x), dotP = Vector3.Dot(p, forward), dotN = Vector3.Dot(n, forward), dotO = Vector3.Dot(o, forward), onto = Vector3.Dot(eye, forward);

            int index = 0;
            for (int i = 0; i < Rings; i++)
            {
                float co = _ringCos[i], si = _ringSin[i];
                Color32 colour = _ringColour[i];
                Color m = _ringFilter[i];
                for (int b = 0; b < Around; b++)
                {
                    float u = RoundCos[b] * si, v = RoundSin[b] * si;
                    // Positions are rebuilt only on a move; colours are written every lay because
                    // light and fog change them alone.
                    if (moved) _points[index] = new Vector3(p.x * co + n.x * u + o.x * v, p.y * co + n.y * u + o.y * v, p.z * co + n.z * u + o.z * v);
                    _colours[index] = colour;
                    if (_filtered != null) {
                        if (_fillForTest.HasValue) _filtered[index] = _fillForTest.Value;
                        else {
                            // The filter's tint, with the fog's share taken out and the rest scaled
                            // up by the fog factor, so the fogged result comes back to the tint.
                            float fc = 1f;
                            // Eye-space depth of each point is a dot product with the forward
                            // axis, less the near plane, scaled by far/(far - near); the floor of
                            // 1e-3 on fc keeps the later division by fc finite in thick fog.
                            if (fog != 0f) { float rEye = Mathf.Max(0f, (dotP * co + dotN * u + dotO * v - onto) * lossy - _clip.x) * depthScale; switch (mode) { case FogMode.ExponentialSquared: fc = Mathf.Exp(-(density * rEye) * (density * rEye)); break; case FogMode.Exponential: fc = Mathf.Exp(-density * rEye); break; default: fc = Mathf.Clamp01((fogEnd - rEye) / Mathf.Max(1e-3f, fogEnd - fogStart)); break; } fc = Mathf.Max(fc, 1e-3f); }
                            float energyHaze = 1f - fc;
                            // 85 is the neutral grey the filter material's triple colour lifts
                            // back to about one, so a fog factor of 0.5 doubles the stored value
                            // to 170 before the fog's own share is taken out.
                            float hazed = 85f / fc;
                            // Each channel is clamped to the byte range by hand below; a tint
                            // lighter than the fog can overshoot 255 and one darker can go
                            // negative.
                            float hazeR = (m.r - energyHaze * fogColour.r) * hazed + 0.5f, hazeG = (m.g - energyHaze * fogColour.g) * hazed + 0.5f, hazeB = (m.b - energyHaze * fogColour.b) * hazed + 0.5f;
                            _filtered[index] = new Color32((byte)(hazeR < 0f ? 0f : hazeR > 255f ? 255f : hazeR), (byte)(hazeG < 0f ? 0f : hazeG > 255f ? 255f : hazeG), (byte)(hazeB < 0f ? 0f : hazeB > 255f ? 255f : hazeB), 255);
                        }
                    }
                    index++;
                }
            }
            Lay(moved);
        }

        // The colours are laid out regardless, and only the positions wait for us to move.
        private void Lay(bool moved)
        {
            if (moved)
            {
                _mesh.vertices = _points;
                _mesh.bounds = Whole; // the points move about the origin, so Unity's would miss it
            }
            _mesh.colors32 = _colours;
            if (_filterMesh != null)
            {
                if (moved)
                {
                    _filterMesh.vertices = _points;
                    _filterMesh.bounds = Whole;
                }
                _filterMesh.colors32 = _filtered;
            }
        }

        private void OnDestroy()
        {
            // The meshes are this rim's own; the materials are shared.
            if (_mesh != null) Object.Destroy(_mesh);
            if (_filterMesh != null) Object.Destroy(_filterMesh);
        }

        // Two triangles per quad between neighbouring rings, all the way around; the index
        // buffer is the same for both passes.
        private static void Shape()
        {
            if (_triangles != null) return;
            for (int b = 0; b < Around; b++) { float a = b * 2f * Mathf.PI / Around; RoundCos[b] = Mathf.Cos(a); RoundSin[b] = Mathf.Sin(a); }
            var tri = new List<int>((Rings - 1) * Around * 2 * 3);
            for (int i = 0; i < Rings - 1; i++)
                for (int j = 0; j < Around; j++)
                {
                    // P(i,j) = ring i, point j; the next ring is exactly Around further on.
                    int a = i * Around + j, b = i * Around + (j + 1) % Around;
                    int c = a + Around, d = b + Around;
                    tri.AddRange(new[] { a, c, b, b, c, d });
                }
            _triangles = tri.ToArray();
        }
    }

    // The filter mesh's renderer lays the rim out too, for the camera it is drawn in.
    internal class FilterDrawn : MonoBehaviour
    {
        internal Rim Rim;

        private void OnWillRenderObject()
        {
            if (Rim != null) Rim.ForCamera();
        }
    }
}
