/*
 * Sends a lightning bolt between two points to every peer through a routed RPC and draws it
 * locally as a short-lived jagged line, adding a point light and the game's own hit effect when
 * the bubble crackles. Broadcast writes the two endpoints into a package and OnStrike reads them
 * back in the same order, so the two must stay in step. RegisterIfNeeded has to run on the current
 * ZRoutedRpc before any strike can be handled, and FlashBudget caps how many bolts Draw may spawn.
 * Bubble supplies the shared material, colours, radius and crackle state.
 */
using UnityEngine;

namespace BrasaVo.AccessibilityShield
{
    // The bolt is a routed RPC sent to everyone. It draws the bolt and the glow
    // only, and the spark comes out of the Borrowed prefab, so it is the game's
    // own lightning.
    internal static class Bolts
    {
        private const string RpcStrike = "AccessibilityShield_Strike";

        /// <summary>
        /// Remembers which RPC instance holds the handler, so a new ZRoutedRpc instance is
        /// registered again while repeated calls on the same one are skipped.
        /// </summary>
        private static ZRoutedRpc _registeredOn;

        /// <summary>
        /// Counts every strike read from the network, whether or not it is drawn.
        /// </summary>
        internal static int Received { get; private set; }

        // a dedicated server loads this and never draws anything
        private static bool Graphics =>
            SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

        public static void RegisterIfNeeded()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _registeredOn) return;
            rpc.Register<ZPackage>(RpcStrike, OnStrike);
            _registeredOn = rpc;
        }

        public static void Broadcast(Vector3 from, Vector3 to)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(from);
            pkg.Write(to);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcStrike, pkg);
        }

        private static void OnStrike(long sender, ZPackage pkg)
        {
            if (pkg == null) return;
            // Read in the order Broadcast wrote them: from, then to.
            Vector3 from = pkg.ReadVector3();
            Vector3 to = pkg.ReadVector3();
            Received++;
            if (Graphics) Draw(from, to);
        }

        // shared with the self-test
        public static void Draw(Vector3 from, Vector3 to)
        {
            // Without the shared material nothing is drawn, and a refused budget slot drops the
            // bolt outright rather than delaying it.
            if (Bubble.Additive == null || !FlashBudget.TryFlash()) return;
            bool crackle = Bubble.Crackles;

            Vector3 span = to - from;
            // Endpoints closer than 0.1 m give no usable direction to normalise, so such a bolt is
            // skipped.
            if (span.sqrMagnitude < 0.01f) return;

            // start at the bubble's skin, otherwise the bolt passes through it
            Vector3 start = from + span.normalized * Mathf.Min(Bubble.Radius, span.magnitude * 0.5f);

            // With a radius of 2 and a 10 m span the bolt starts 2 m out, but with a 3 m span it
            // starts at 1.5 m, because the offset never passes the midpoint. The Bolt component
            // then owns the object and destroys it itself.
            new GameObject("BrasaVo_shield_bolt") { transform = { position = start } }
                .AddComponent<Bolt>().Set(start, to, crackle);

            if (crackle) Borrowed.Play(to);
        }
    }

    /// <summary>
    /// Animates one bolt for Life seconds and then destroys its own object. Set must follow
    /// AddComponent at once, since Update relies on the fields it fills.
    /// </summary>
    internal class Bolt : MonoBehaviour
    {
        private LineRenderer _line;
        private Light _light;
        private Vector3 _from, _to;
        private float _born;
        private bool _crackle;

        private const int Points = 10;
        private const float Life = 0.25f;

        public void Set(Vector3 from, Vector3 to, bool crackle)
        {
            _from = from; _to = to; _crackle = crackle;
            _born = Time.time;

            _line = gameObject.AddComponent<LineRenderer>();
            _line.useWorldSpace = true;
            _line.positionCount = Points;
            _line.sharedMaterial = Bubble.Additive;
            _line.numCapVertices = 2;
            _line.startColor = _line.endColor = Bubble.BoltColour;
            // Crackling bolts are drawn thicker, and Jag also gives them a larger wobble.
            _line.startWidth = crackle ? 0.09f : 0.03f;
            _line.endWidth = crackle ? 0.04f : 0.02f;

            if (crackle)
            {
                GameObject lightGo = new GameObject("BrasaVo_shield_bolt_light");
                // Parented to the bolt so the light is destroyed with it. The intensity starts at
                // zero and is driven by Update.
                lightGo.transform.SetParent(transform, false);
                lightGo.transform.position = to;
                _light = lightGo.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.color = Bubble.Blue;
                _light.range = 3f;
                _light.intensity = 0f;
            }

            Jag();
        }

        private void Update()
        {
            float age = Time.time - _born;
            // A missing LineRenderer means Set never ran, so the object is removed instead of
            // letting Jag fail.
            if (age >= Life || _line == null) { Destroy(gameObject); return; }

            Jag();

            if (_light != null)
            {
                // flash up, then fall
                const float attack = 0.07f;
                // Rises linearly to 1.5 over the first 0.07 s, then falls to 0 at 0.25 s. At age
                // 0.035 it is 0.75, and at 0.16 it is 1.5 × (1 − 0.09/0.18) = 0.75.
                _light.intensity = 1.5f * (age < attack ? age / attack : 1f - (age - attack) / (Life - attack));
            }
        }

        // re-roll every frame so it reads as one dying spark, not a frozen scrap
        private void Jag()
        {
            // The sideways axis is perpendicular to both the bolt and world up. A nearly vertical
            // bolt makes that cross product close to zero, so world right is used instead.
            Vector3 across = Vector3.Cross((_to - _from).normalized, Vector3.up);
            if (across.sqrMagnitude < 0.01f) across = Vector3.right;
            float wobble = _crackle ? 0.18f : 0.05f;

            for (int i = 0; i < Points; i++)
            {
                float t = i / (float)(Points - 1);
                // The endpoints stay fixed so the bolt stays attached to both ends, while the
                // eight inner points each move up to ±wobble sideways and vertically.
                bool end = i == 0 || i == Points - 1;
                Vector3 p = Vector3.Lerp(_from, _to, t);
                _line.SetPosition(i, end ? p : p + across * Random.Range(-wobble, wobble)
                    + Vector3.up * Random.Range(-wobble, wobble));
            }
        }
    }

    /// <summary>
    /// Allows at most Most flashes in any sliding Window of real time. Timestamps are queued in
    /// arrival order, so expired ones are always at the head.
    /// </summary>
    internal static class FlashBudget
    {
        public const int Most = 3;
        public const float Window = 1f;

        private static readonly System.Collections.Generic.Queue<float> Recent =
            new System.Collections.Generic.Queue<float>();

        /// <summary>
        /// Uses real time, so the cap is unaffected by the game's time scale.
        /// </summary>
        public static bool TryFlash() => TryFlash(Time.realtimeSinceStartup);

        internal static bool TryFlash(float now)
        {
            while (Recent.Count > 0 && now - Recent.Peek() >= Window) Recent.Dequeue();
            // Flashes at 0.0, 0.3 and 0.6 fill the budget, so one at 0.9 is refused and not
            // recorded. One at 1.0 succeeds because the 0.0 entry is then exactly Window old and
            // has been dropped.
            if (Recent.Count >= Most) return false;
            Recent.Enqueue(now);
            return true;
        }

        /// <summary>
        /// Counts without dequeuing, so calling it does not change what TryFlash will allow.
        /// </summary>
        internal static int InWindow(float now)
        {
            int n = 0;
            foreach (float t in Recent) if (now - t < Window) n++;
            return n;
        }

        internal static void ResetForTest() => Recent.Clear();
    }

    // Borrows the game's own lightning hit effect for the spark.
    internal static class Borrowed
    {
        /// <summary>
        /// Tried in order, and the first prefab the scene knows is kept.
        /// </summary>
        private static readonly string[] Candidates =
        {
            "fx_chainlightning_hit",
            "fx_lightningweapon_hit",
            "sfx_weapons_lightning_impact",
        };

        private static GameObject _prefab;
        /// <summary>
        /// Set only once the scene exists, so the lookup runs a single time. If no candidate is
        /// found, the null result stays and every later spark is skipped.
        /// </summary>
        private static bool _looked;

        internal static GameObject Prefab
        {
            get
            {
                // the first spark can land before the scene is ready
                if (!_looked && ZNetScene.instance != null)
                {
                    _looked = true;
                    foreach (string name in Candidates)
                        if ((_prefab = ZNetScene.instance.GetPrefab(name)) != null) break;
                }
                return _prefab;
            }
        }

        public static void Play(Vector3 at)
        {
            GameObject prefab = Prefab;
            if (prefab == null) return;

            // instantiate without letting the network view initialise, so the
            // copy stays local and is never registered with the scene
            ZNetView.m_forceDisableInit = true;
            GameObject go;
            try
            {
                go = Object.Instantiate(prefab, at, Quaternion.identity);
            }
            finally
            {
                // Reset in finally so that a throwing Instantiate does not leave later network
                // views uninitialised.
                ZNetView.m_forceDisableInit = false;
            }

            // no camera shake
            foreach (CamShaker shaker in go.GetComponentsInChildren<CamShaker>(true))
                Object.DestroyImmediate(shaker);

            // no light flash from the borrowed effect
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
                l.enabled = false;

            // dropped once the bubble stops crackling, and after 4s at the latest
            go.AddComponent<GoesWhenCalm>();
            Object.Destroy(go, 4f);
        }
    }

    /// <summary>
    /// Removes its object on the first frame the bubble no longer crackles, which can be well
    /// before the 4 s timer set in Play.
    /// </summary>
    internal class GoesWhenCalm : MonoBehaviour
    {
        private void Update()
        {
            if (!Bubble.Crackles) Destroy(gameObject);
        }
    }
}
