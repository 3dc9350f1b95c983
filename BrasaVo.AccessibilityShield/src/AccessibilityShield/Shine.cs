/*
 * Puts a small white square just outside the bubble's wall, high on the glass and turned to face
 * away from the centre, and draws it with the material Rim.For gives for the shader; with no
 * material it makes nothing and returns null.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace BrasaVo.AccessibilityShield
{
    // A soft white glint high on the glass, drawn with the rim's shader.
    internal static class Shine
    {
        private static readonly Color Glint = new Color(1f, 1f, 1f, 0.35f);

        internal static GameObject Make(Transform into, Shader shader)
        {
            Material m = Rim.For(shader);
            if (m == null) return null;
            GameObject go = new GameObject("BrasaVo_shield_shine");
            go.transform.SetParent(into, false);
            // Up and to the left, just outside the wall, facing out.
            Vector3 at = new Vector3(-0.45f, 0.6f, -0.45f).normalized * (Bubble.Radius + 0.01f);
            go.transform.localPosition = at;
            // LookRotation(at) turns the quad's local +Z, its normal, along the line from the
            // centre, so the square lies flat against the wall.
            go.transform.localRotation = Quaternion.LookRotation(at);
            Mesh mesh = new Mesh { name = "BrasaVo_shield_shine" };
            const float h = 0.12f;
            mesh.vertices = new[] { new Vector3(-h, -h, 0f), new Vector3(h, -h, 0f), new Vector3(-h, h, 0f), new Vector3(h, h, 0f) };
            // Two triangles over the four corners make a square 0.24 units across, since h is half
            // its side.
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            // The colour goes in through the vertex colours, and the alpha of 0.35 becomes 89 of
            // 255 in Color32.
            mesh.colors32 = new Color32[] { Glint, Glint, Glint, Glint };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.sharedMaterial = m;
            return go;
        }
    }
}
