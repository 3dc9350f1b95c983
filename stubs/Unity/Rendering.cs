// Stand-in for the Unity engine (UnityEngine and UnityEngine.Rendering): renderers, meshes, lights, cameras,
// colliders, audio, particles and render settings, all plain data. Mesh keeps its arrays and its bounds.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    public enum GradientMode { Blend = 0, Fixed = 1 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int vertexCount => verts.Length;
        /// <summary>
        /// The array is stored as given and is not checked against vertexCount. Unity copies the
        /// array and rejects indices that point past the last vertex.
        /// </summary>
        public int[] triangles { get; set; } = new int[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true in this stub. In Unity this depends on the mesh's read/write import setting.
        /// </summary>
        public bool isReadable => true;
        public void MarkDynamic() { }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        Bounds? given;
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.values.Clear(); foreach (var kv in block.values) properties.values[kv.Key] = kv.Value; }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = new MaterialPropertyBlock(); if (properties != null) foreach (var kv in properties.values) block.values[kv.Key] = kv.Value; }
        // The world box of the mesh beside it (or the one set); with neither, a point at the transform.
        public Bounds bounds
        {
            get
            {
                if (given != null) return given.Value;
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds m = mesh.bounds, b = new Bounds(transform.TransformPoint(m.min), Vector3.zero);
                for (var i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? m.min.x : m.max.x, (i & 2) == 0 ? m.min.y : m.max.y, (i & 4) == 0 ? m.min.z : m.max.z)));
                return b;
            }
            set => given = value;
        }
    }
    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class TrailRenderer : Renderer { public Gradient colorGradient { get; set; } = new Gradient(); }
    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
    }
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }
    public class BoxCollider : Collider { public Vector3 center { get; set; } public Vector3 size { get; set; } = Vector3.one; }
    public class SphereCollider : Collider { public Vector3 center { get; set; } public float radius { get; set; } = 0.5f; }
    public class CapsuleCollider : Collider { public Vector3 center { get; set; } public float radius { get; set; } = 0.5f; public float height { get; set; } = 2f; public int direction { get; set; } = 1; }
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } }
    public class Rigidbody : Component { public bool isKinematic { get; set; } }

    public class AudioSource : Behaviour { public bool mute { get; set; } }
    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }
    public class Camera : Behaviour
    {
        /// <summary>
        /// Settable in this stub. Unity's Camera.current is read-only and is set by the engine
        /// while a camera renders.
        /// </summary>
        public static Camera current { get; set; }
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
    }
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }
    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.white;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }
    public static class QualitySettings { public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Gamma; }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }
        /// <summary>
        /// The arrays are kept by reference, so later changes to them show through. Unity copies
        /// the keys, and its colorKeys and alphaKeys getters return copies.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }
    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }
    public struct GradientAlphaKey
    {
        public float alpha; public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class ParticleSystemForceField : Behaviour { public float endRange { get; set; } = 5f; }

    // The modules are views that write through to their particle system, as Unity's are.
    public class ParticleSystem : Component
    {
        MinMaxGradient startColor = Color.white, overLifetime = Color.white;
        MinMaxCurve startLifetime = 5f, rateOverTime = 10f;
        bool overLifetimeOn;
        public bool isPlaying { get; private set; } = true;
        public void Play(bool withChildren) { foreach (var p in Family(withChildren)) p.isPlaying = true; }
        /// <summary>
        /// stopBehavior is ignored here, and only isPlaying is cleared. In Unity,
        /// StopEmittingAndClear also removes the particles that are alive.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { foreach (var p in Family(withChildren)) p.isPlaying = false; }
        /// <summary>
        /// The body is empty in this stub, so nothing advances and isPlaying is unchanged. Unity
        /// simulates the system forward by t seconds.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart) { }
        IEnumerable<ParticleSystem> Family(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public MainModule main => new MainModule { ps = this };
        public EmissionModule emission => new EmissionModule { ps = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { ps = this };

        public struct MainModule
        {
            internal ParticleSystem ps;
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
        }
        public struct EmissionModule
        {
            internal ParticleSystem ps;
            public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value; }
        }
        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps.overLifetimeOn; set => ps.overLifetimeOn = value; }
            public MinMaxGradient color { get => ps.overLifetime; set => ps.overLifetime = value; }
        }
        public struct MinMaxCurve
        {
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMin = gradientMax = value; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }
}
