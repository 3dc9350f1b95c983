using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrasaVo.AccessibilityShield
{
    /// <summary>The shield drawn around a player: a held blue bubble, with a few
    /// short crackling arcs and a glow that follows them.</summary>
    internal class Bubble : MonoBehaviour
    {
        public const float Radius = 1.1f;

        public const float RimFrom = 0.8f;
        public const float RimFresnel = 2.35f;
        public const float RimMost = 0.56f;
        public const float RimPower = 0.6f;
        public const float RimLeast = 0f;

        public const float NearClear = 2.4f;
        public const float NearGone = 1.25f;
        public const float NearLeast = 0.15f;
        public const float NearFrom = 0.85f;

        public const float NearFilterLeast = 0.43f;
        public const float RimFilterMost = 1f;
        public const float RimFilterPower = 0.5f;
        public const bool RimFilterAbsorbs = true;

        internal const float RimlessGloss = 0.25f;
        private const float GlassGloss = 0.9f;
        private const float GlassMetal = 1f;

        public static readonly Color Blue = new Color(0.25f, 0.55f, 1f);
        public static readonly Color RimBlue = new Color(0.1f, 0.4f, 0.9f, 1f);
        public static readonly Color RimInner = new Color(0.1f, 0.7f, 0.83f, 1f);
        public static readonly Color RimNightBlue = new Color(0.08f, 0.22f, 0.92f, 1f);
        public static readonly Color RimNightInner = new Color(0.1f, 0.3f, 0.9f, 1f);
        public static readonly Color RimFilter = new Color(0.03f, 0.3f, 1f);
        /// <summary>A sliver of blue on the otherwise clear glass.</summary>
        public static readonly Color GlassTint = new Color(0.6f, 0.8f, 1f, 0.01f);
        /// <summary>The glass's colour when there is no rim to carry the look.</summary>
        public static readonly Color RimlessTint = new Color(0.1f, 0.4f, 2f, 0.25f);
        public const float MostLight = 1.5f;
        private const float LightRange = 3f;
        private const int Arcs = 3;
        private const int Points = 8;

        public static readonly Color BoltColour = new Color(0.7f, 0.85f, 1f);
        public static bool Crackles =>
            (ShieldPlugin.Crackle == null || ShieldPlugin.Crackle.Value)
            && !GameSettings.Settings.ReduceFlashingLights;
        /// <summary>An additive white material for the arcs, or null when the
        /// shader can't be found.</summary>
        private static Material _additive;
        public static Material Additive
        {
            get
            {
                // Null forever once found empty: Find on every crackle isn't free.
                if (_additive == null && !_lookedForAdditive)
                {
                    _lookedForAdditive = true;
                    Shader shader = FindShader("Legacy Shaders/Particles/Additive");
                    if (shader != null)
                    {
                        _additive = new Material(shader) { mainTexture = Texture2D.whiteTexture };
                        _additive.name = "BrasaVo_shield_additive";
                    }
                }
                return _additive;
            }
        }
        private static bool _lookedForAdditive;

        /// <summary>A shader by name, also among those loaded but not findable.</summary>
        internal static Shader FindShader(string name)
        {
            // Resources.FindObjectsOfTypeAll also sees shaders that are loaded but not included in
            // Shader.Find's lookup.
            return Shader.Find(name)
                ?? Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name);
        }

        internal static bool NoStaffForTest, NoAlphaBlendedForTest;
        internal static bool NoParticlesForTest, NoFilterForTest;

        internal bool Shown => _shown;
        internal GameObject Body => _body;

        internal int ArcsAlive =>
            _arcs == null ? 0 : _arcs.Count(a => a != null && a.enabled);

        /// <summary>How many arcs have gone up in all.</summary>
        internal static int ArcsDrawn { get; private set; }

        internal void RebuildForTest()
        {
            if (_body != null)
            {
                // DestroyImmediate rather than Destroy, so the old body is gone before Show builds
                // a new one in the same frame.
                Object.DestroyImmediate(_body);
            }
            _body = null; _arcs = null; _glow = null;
            // _shown is cleared first, so Show(true) finds no body and builds a fresh one.
            bool shown = _shown;
            _shown = false;
            if (shown)
            {
                Show(true);
            }
        }

        private void Build()
        {
            _body = new GameObject("BrasaVo_shield_bubble");
            _body.transform.SetParent(transform, false);
            // The body sits on the player's centre point rather than on the feet origin, so the
            // bubble surrounds the whole body.
            _body.transform.position = _player.GetCenterPoint();
            Shader drawnIn = Rim.DrawnIn;
            // Rim.Make returns null when it can't draw a rim. The glass then takes the stronger
            // RimlessTint and is shown on its own, so the bubble stays visible.
            bool rim = Rim.Make(_body.transform, drawnIn) != null;
            if (rim)
            {
                Shine.Make(_body.transform, drawnIn);
            }
            // The "blue wall" is the staff's own blue bubble, just coloured our way.
            CopyStaffBubble(_body.transform, rim ? GlassTint : RimlessTint, rim ? GlassGloss : RimlessGloss,
                !rim);
            // Inactive children are included, so particles are found whatever state the copied
            // prefab was in.
            _sparks = _body.GetComponentsInChildren<ParticleSystem>(true);
            if (Additive != null && !NoParticlesForTest)
            {
                _arcs = new LineRenderer[Arcs];
                _until = new float[Arcs];
                _shape = new Vector3[Arcs][];
                for (int i = 0; i < Arcs; i++)
                {
                    GameObject holder = new GameObject("BrasaVo_shield_arc");
                    holder.transform.SetParent(_body.transform, false);
                    LineRenderer line = holder.AddComponent<LineRenderer>();
                    line.useWorldSpace = false;
                    line.positionCount = Points;
                    line.sharedMaterial = Additive;
                    line.numCapVertices = 2;
                    line.startColor = line.endColor = BoltColour;
                    // Arcs start hidden. Arc enables one at a time, and the update turns it off
                    // once its time is up.
                    line.enabled = false;
                    _arcs[i] = line;
                }
            }
            GameObject lightHolder = new GameObject("BrasaVo_shield_glow");
            lightHolder.transform.SetParent(_body.transform, false);
            _glow = lightHolder.AddComponent<Light>();
            _glow.type = LightType.Point;
            _glow.color = Blue;
            _glow.range = LightRange;
            _glow.intensity = 0f;   // lit only while an arc is up
        }

        /// <summary>Grafts the staff's blue shield bubble onto [into], tinted.
        /// False when it can't be found - then the rim on its own is all there is.</summary>
        private static bool CopyStaffBubble(Transform into, Color glass, float gloss, bool showGlass)
        {
            GameObject prefab = NoStaffForTest ? null : StaffBubble();
            if (prefab == null)
            {
                return false;
            }
            // The permanent copy mustn't sit in the ZDO system: an Instantiate'd
            // prefab with a ZNetView would register a network object of its own.
            ZNetView.m_forceDisableInit = true;
            // m_forceDisableInit is raised only around the Instantiate call, and the finally block
            // lowers it even if Instantiate throws, so no later spawn elsewhere in the game skips
            // its own network setup.
            GameObject copy;
            try
            {
                copy = Object.Instantiate(prefab, into, false);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            copy.name = "BrasaVo_shield_body";
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            // It's decoration: it must never be able to move anything or do any
            // of the staff's other work - syncing, timing out, shaking the
            // camera, colliding, its sounds, its flickering lights.
            foreach (ZSyncTransform sync in copy.GetComponentsInChildren<ZSyncTransform>(true))
            {
                // These are removed immediately rather than at frame end, so none of them runs
                // even once on the copy.
                Object.DestroyImmediate(sync);
            }
            foreach (TimedDestruction timed in copy.GetComponentsInChildren<TimedDestruction>(true))
            {
                Object.DestroyImmediate(timed);
            }
            foreach (CamShaker shaker in copy.GetComponentsInChildren<CamShaker>(true))
            {
                Object.DestroyImmediate(shaker);
            }
            foreach (Collider solid in copy.GetComponentsInChildren<Collider>(true))
            {
                Object.DestroyImmediate(solid);
            }
            foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true))
            {
                Object.DestroyImmediate(body);
            }
            foreach (ZSFX sound in copy.GetComponentsInChildren<ZSFX>(true))
            {
                Object.DestroyImmediate(sound);
            }
            foreach (AudioSource sound in copy.GetComponentsInChildren<AudioSource>(true))
            {
                Object.DestroyImmediate(sound);
            }
            foreach (LightFlicker flicker in copy.GetComponentsInChildren<LightFlicker>(true))
            {
                Object.DestroyImmediate(flicker);
            }
            foreach (Light l in copy.GetComponentsInChildren<Light>(true))
            {
                Object.DestroyImmediate(l);
            }
            MeshFilter[] parts = copy.GetComponentsInChildren<MeshFilter>(true)
                .Where(f => f.sharedMesh != null && f.GetComponent<MeshRenderer>() != null)
                .ToArray();
            // The widest mesh is taken to be the bubble itself; smaller parts such as rings or
            // flares are ignored when sizing.
            MeshFilter sphere = parts.OrderByDescending(Across).FirstOrDefault();
            // Below 0.05 the mesh is too small to scale from, since dividing by it would blow the
            // copy up enormously, so the copy keeps the staff's own size and place.
            if (sphere != null && Across(sphere) > 0.05f)
            {
                // One uniform factor, so the cast bubble isn't stretched on its way to ours.
                copy.transform.localScale *= (Bubble.Radius * 2f) / Across(sphere);
                // This shift runs after the scale, because TransformPoint reads the new scale. It
                // moves the mesh's bounds centre, not the prefab's pivot, onto the bubble's
                // centre.
                copy.transform.position += into.position
                    - sphere.transform.TransformPoint(sphere.sharedMesh.bounds.center);
            }
            Tint(copy, glass, gloss, showGlass);
            return true;
        }

        internal static float Across(MeshFilter f)
        {
            // lossyScale is the world scale, so a scaled parent in the prefab still counts. For
            // example, a 1 m mesh under a parent scaled by 2 measures 2 m across.
            Vector3 s = Vector3.Scale(f.sharedMesh.bounds.size, f.transform.lossyScale);
            return Mathf.Max(s.x, Mathf.Max(s.y, s.z));
        }

        /// <summary>Ours is that bubble: the staff's own StaffShield status effect,
        /// whose particles are the blue wall we watched them cast.</summary>
        internal static GameObject StaffBubble()
        {
            if (ObjectDB.instance == null)
            {
                return null;
            }
            // The staff's own shield first, else any shield effect that draws one.
            GameObject drawn = Drawn(StaffShield());
            // If the staff's effect has nothing to draw, any SE_Shield that draws a bubble is
            // used. The result is null only when none does.
            return drawn ?? ObjectDB.instance.m_StatusEffects.OfType<SE_Shield>().Select(Drawn)
                .FirstOrDefault(p => p != null);
        }

        /// <summary>The staff's own sphere shield, found where it is today.</summary>
        internal static SE_Shield StaffShield()
        {
            // The staff prefab, its ItemDrop and the ObjectDB may all be missing, so each step is
            // checked and null means there is no shield to copy.
            GameObject staff = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("StaffShield") : null;
            ItemDrop drop = staff != null ? staff.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return null;
            }
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            GameObject projectile = shared.m_attack != null ? shared.m_attack.m_attackProjectile : null;
            if (projectile != null)
            {
                // The effect the projectile's area applies comes first, because that is the one
                // that lands on the players it hits.
                foreach (Aoe aoe in projectile.GetComponentsInChildren<Aoe>(true))
                {
                    if (!string.IsNullOrEmpty(aoe.m_statusEffect))
                    {
                        StatusEffect found = ObjectDB.instance.GetStatusEffect(
                            aoe.m_statusEffect.GetStableHashCode());
                        if (found is SE_Shield shield)
                        {
                            return shield;
                        }
                    }
                }
            }
            // The effect the cast applies: where it gets the bubble on the player.
            return shared.m_attackStatusEffect as SE_Shield;
        }

        /// <summary>The bubble an effect puts up: the first enabled start effect
        /// that has anything to draw.</summary>
        private static GameObject Drawn(SE_Shield shield)
        {
            if (shield == null)
            {
                return null;
            }
            foreach (EffectList.EffectData entry in shield.m_startEffects.m_effectPrefabs)
            {
                // Disabled entries and prefabs with no renderer anywhere below them are skipped,
                // since copying them would show nothing.
                if (entry != null && entry.m_enabled && entry.m_prefab != null
                    && entry.m_prefab.GetComponentsInChildren<Renderer>(true).Any())
                {
                    return entry.m_prefab;
                }
            }
            return null;
        }

        /// <summary>A see-through material we own, per staff material and tint -
        /// shared, so a repaint every frame doesn't copy materials either.</summary>
        private static readonly Dictionary<string, Material> Glasses = new Dictionary<string, Material>();
        internal const string WaveSpeed = "_WaveVel";

        private static Material GlassFor(Material staff, Color colour, float gloss)
        {
            // The key covers the source material, the tint and the gloss. The rimmed and rimless
            // looks therefore get separate materials, while every player with the same look shares
            // one material.
            string key = staff.GetInstanceID() + " " + colour + " " + gloss;
            // A cached entry can still hold a destroyed material, and Unity's == null is true for
            // it, so in that case a new one is built in its place.
            if (!Glasses.TryGetValue(key, out Material glass) || glass == null)
            {
                glass = new Material(staff) { name = "BrasaVo_shield_glass" };
                // Our colour always, so the wall matches the rim instead of the staff's material.
                foreach (string p in new[] { "_Color", "_TintColor" })
                {
                    if (glass.HasProperty(p))
                    {
                        glass.SetColor(p, colour);
                    }
                }
                if (glass.HasProperty("_EmissionColor"))
                {
                    glass.SetColor("_EmissionColor", Blue * RimPower);
                }
                if (glass.HasProperty("_Metallic"))
                {
                    glass.SetFloat("_Metallic", GlassMetal);
                }
                if (glass.HasProperty("_Glossiness"))
                {
                    glass.SetFloat("_Glossiness", gloss);
                }
                if (glass.HasProperty("_RefractionIntensity"))
                {
                    glass.SetFloat("_RefractionIntensity", 0f);
                }
                if (glass.HasProperty(WaveSpeed))
                {
                    glass.SetFloat(WaveSpeed, 0f);
                }
                Glasses[key] = glass;
            }
            return glass;
        }

        /// <summary>Our own glass, in our own colour, on the staff's own mesh;
        /// its particles keep their own fade but take our blue.</summary>
        private static void Tint(GameObject copy, Color glassColour, float glassGloss, bool showGlass)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true))
            {
                Material m = r.sharedMaterial;
                if (m == null)
                {
                    continue;
                }
                if (!(r is ParticleSystemRenderer))
                {
                    // Mesh renderers take the shared glass material and are hidden when a rim is
                    // present. The rim then carries the look, with the particles over it.
                    r.enabled = showGlass;
                    r.sharedMaterial = GlassFor(m, glassColour, glassGloss);
                    continue;
                }
                // Particles get a property block rather than a new material, so only our colours
                // change on top of the staff's own shared material.
                r.GetPropertyBlock(block);
                foreach (string prop in new[] { "_Color", "_TintColor" })
                {
                    if (m.HasProperty(prop))
                    {
                        // Our colour, the staff's own fade.
                        block.SetColor(prop, new Color(Blue.r, Blue.g, Blue.b, m.GetColor(prop).a));
                    }
                }
                if (m.HasProperty("_EmissionColor"))
                {
                    block.SetColor("_EmissionColor", Blue * Bubble.RimPower);
                }
                if (m.HasProperty("_RefractionIntensity"))
                {
                    // No refraction: it's blue glass, not a distortion.
                    block.SetFloat("_RefractionIntensity", 0f);
                }
                if (m.HasProperty(WaveSpeed))
                {
                    block.SetFloat(WaveSpeed, 0f);
                }
                r.SetPropertyBlock(block);
                // The block is reused for every renderer, so it is cleared to stop one renderer's
                // values leaking into the next.
                block.Clear();
            }
            // And the particles - their own colour over a lifetime goes.
            foreach (ParticleSystem p in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = p.main;
                // Only the alpha of the start colour's .color is kept. Any gradient or random
                // colour mode is replaced by this single colour.
                main.startColor = new Color(Blue.r, Blue.g, Blue.b, main.startColor.color.a);
                ParticleSystem.ColorOverLifetimeModule fade = p.colorOverLifetime;
                fade.enabled = false;   // a gradient keeps the original colours
            }
        }

        // ---- Runtime ----

        private Player _player;
        private ZNetView _nview;
        private GameObject _body;
        /// <summary>The bubble's own particles: stopped while crackling is off.</summary>
        private ParticleSystem[] _sparks = new ParticleSystem[0];
        /// <summary>null = never applied - the first calm sets the staff's
        /// particles to their truth rather than assuming it.</summary>
        private bool? _calm;
        private LineRenderer[] _arcs;
        /// <summary>When each bolt should vanish.</summary>
        private float[] _until;
        /// <summary>Where the bolt jumps from and to.</summary>
        private Vector3[][] _shape;
        private Light _glow;
        private float _nextLook;
        private float _nextArc;
        private float _glowFrom;
        private float _glowUntil;
        private bool _shown;

        private void Awake()
        {
            _player = GetComponent<Player>();
            _nview = GetComponent<ZNetView>();
        }

        private void Update()
        {
            float now = Time.time;
            if (now >= _nextLook)
            {
                // The shield state is checked about five times a second, while arcs are still
                // updated every frame.
                _nextLook = now + 0.2f;   // no need to be every frame
                bool up = ShouldShow();
                if (up != _shown)
                {
                    Show(up);
                }
            }
            if (_shown)
            {
                Crackle(now);
            }
        }

        private bool ShouldShow()
        {
            if (_player == null || _nview == null || !_nview.IsValid() || _player.IsDead())
            {
                return false;
            }
            // The local player reads its own state directly. Other players' state comes from the
            // flag they sync in their ZDO, defaulting to down.
            if (_player == Player.m_localPlayer)
            {
                return Shield.Up;
            }
            return _nview.GetZDO().GetBool(Shield.UpKey, false);
        }

        private void Show(bool show)
        {
            _shown = show;
            if (show && _body == null)
            {
                Build();
            }
            if (_body != null)
            {
                _body.SetActive(show);
            }
            // Every show or hide makes the next crackle re-apply the particle state.
            _calm = null;   // the first look sets the sparks to it
            if (!show)
            {
                if (_arcs != null)
                {
                    foreach (LineRenderer line in _arcs)
                    {
                        // On hide, bolts and glow are cleared, so a bubble shown again doesn't
                        // start mid-flash.
                        line.enabled = false;
                    }
                }
                if (_glow != null)
                {
                    _glow.intensity = 0f;
                }
            }
        }

        /// <summary>Arcs and glow while shown; none while crackling is off.</summary>
        private void Crackle(float now)
        {
            bool crackles = Crackles;
            // _calm starts as null after every Show, so this test is true on the first crackle.
            // The particles are then set to match the current setting instead of being assumed to
            // be playing.
            if (_calm != !crackles)
            {
                Calm(!crackles);
            }
            // With no arcs built, because the additive shader is missing or was turned off by the
            // test flag, the particles are still calmed above. Only the bolts and the glow are
            // skipped here.
            if (_arcs == null || !crackles)
            {
                if (_arcs != null)
                {
                    foreach (LineRenderer line in _arcs)
                    {
                        line.enabled = false;
                    }
                }
                if (_glow != null)
                {
                    _glow.intensity = 0f;
                }
                return;
            }
            if (now >= _nextArc)
            {
                // The next try is scheduled even when FlashBudget refuses the flash. A refused arc
                // is skipped, not retried every frame.
                _nextArc = now + Random.Range(0.35f, 1.2f);
                if (FlashBudget.TryFlash())
                {
                    Arc(now);
                }
            }
            for (int i = 0; i < Arcs; i++)
            {
                if (!_arcs[i].enabled)
                {
                    continue;
                }
                if (now >= _until[i])
                {
                    _arcs[i].enabled = false;
                }
                else
                {
                    Jag(_arcs[i], _shape[i]);
                }
            }
            if (_glow != null)
            {
                // Brightening fast, fading slowly - the way a flash reads.
                float rise = Mathf.Clamp((_glowUntil - _glowFrom) * 0.4f, 0.06f, 0.1f);
                // The glow is zero outside [from, until). It ramps up linearly to MostLight, then
                // falls linearly back to zero at until. The Max(0.01) keeps the fade from dividing
                // by zero.
                _glow.intensity = now >= _glowUntil || now < _glowFrom
                    ? 0f
                    : now - _glowFrom < rise
                        ? Bubble.MostLight * (now - _glowFrom) / rise
                        : Bubble.MostLight * (_glowUntil - now)
                          / Mathf.Max(0.01f, _glowUntil - _glowFrom - rise);
            }
        }

        /// <summary>Stops the bubble's own particles while crackling is off,
        /// clearing those already out; play resumes them.</summary>
        private void Calm(bool calm)
        {
            _calm = calm;
            foreach (ParticleSystem p in _sparks)
            {
                if (p == null)
                {
                    continue;
                }
                if (calm)
                {
                    // StopEmittingAndClear also removes the particles already out, so nothing
                    // flashes after crackling is turned off.
                    p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                else if (!p.isPlaying)
                {
                    p.Play(true);
                }
            }
        }

        /// <summary>A new bolt on the wall: the two near-ends apart, the middle bowed.</summary>
        private void Arc(float now)
        {
            // If all three slots are busy, slot 0 is taken over, and its bolt is replaced early.
            int slot = 0;
            for (int i = 0; i < Arcs; i++)
            {
                if (!_arcs[i].enabled)
                {
                    slot = i;
                    break;
                }
            }
            Vector3 from = Random.onUnitSphere * Bubble.Radius;
            // The far end is only 15-35% of the way toward a second random point, so bolts stay
            // short on the wall.
            Vector3 to = Vector3.Slerp(from, Random.onUnitSphere * Bubble.Radius,
                Random.Range(0.15f, 0.35f));
            Vector3[] path = new Vector3[Points];
            for (int i = 0; i < Points; i++)
            {
                // t runs from 0 to 1 over the 8 points, so the first and last points sit exactly
                // on from and to.
                float t = i / (float)(Points - 1);
                Vector3 spot = Vector3.Slerp(from, to, t);
                // 1.13m, just outside the 1.1m wall, bowed out further in the middle
                path[i] = spot.normalized * (1.13f + 0.08f * Mathf.Sin(t * Mathf.PI));
            }
            _shape[slot] = path;
            LineRenderer line = _arcs[slot];
            float width = Random.Range(0.025f, 0.05f);
            line.startWidth = width;
            line.endWidth = width * 0.4f;
            Jag(line, path);
            line.enabled = true;
            // Counted, so a test can tell an arc went up even if it's gone before it looks.
            ArcsDrawn++;
            float life = Random.Range(0.07f, 0.25f);
            _until[slot] = now + life;
            if (_glow != null)
            {
                // The glow sits at the arc's middle.
                _glow.transform.localPosition = (from + to) * 0.5f;
                _glowFrom = now;
                // The glow lasts at least 0.16 s even for a 0.07 s bolt, so that the flash can
                // still be seen.
                _glowUntil = now + Mathf.Max(life, 0.16f);
            }
        }

        private static void Jag(LineRenderer line, Vector3[] path)
        {
            for (int i = 0; i < path.Length; i++)
            {
                // The ends stay fixed and only the inner points shake by up to 0.04 m. Re-running
                // this every frame makes the bolt flicker while its ends hold still.
                bool end = i == 0 || i == path.Length - 1;
                line.SetPosition(i, end ? path[i] : path[i] + Random.insideUnitSphere * 0.04f);
            }
        }
    }
}
