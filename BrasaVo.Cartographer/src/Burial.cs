/*
 * Decides whether a buried object's collider geometry rises above the terrain, for the whole
 * object and for each of its collider pieces. ShapeOf turns a prefab's solid colliders into points
 * and triangles in the prefab's local space, built from readable mesh data or from bounding-box
 * corners, and caches the result per prefab. Place moves those points into the world with the
 * object's position, rotation and scale. A Grid samples terrain heights around them, and RiseOver
 * measures how far the geometry stands above that surface. Verdicts are cached per object and
 * reused only while the prefab, placement, data revision and terrain revisions of the covered
 * zones all still match.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using BrasaVo.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using TMPro;

namespace BrasaVo.Cartographer
{
    static class Burial
    {
        /// <summary>
        /// Rise in world units that counts as showing; it is both the threshold a measured rise
        /// must exceed and the level at which the measurement may stop early.
        /// </summary>
        public const float Showing = 0.1f;

        public static void Clear()
        {
            // Empties all four caches; shapes are rebuilt from the prefabs on the next lookup.
            Shapes.Clear();
            Verdicts.Clear();
            PieceVerdicts.Clear();
            Lefts.Clear();
        }

        public static bool Exposed(ZDO zdo)
        {
            // Invalid objects count as hidden, and prefabs that Kinds does not mark as buried
            // count as always exposed without measuring anything.
            if (zdo == null || !zdo.IsValid()) return false;
            int prefab = zdo.GetPrefab();
            if (!Kinds.IsBuried(prefab)) return true;
            Ground.CheckWorld();

            // A held verdict is reused only if the data revision, prefab and exact position match
            // and no terrain zone it covered has a new revision.
            if (Verdicts.TryGetValue(zdo.m_uid, out Verdict held) &&
                held.Data == zdo.DataRevision && held.Prefab == prefab && held.Pos == zdo.GetPosition() && Same(held))
            {
                return held.Exposed;
            }

            Verdict verdict = Judge(zdo, prefab);
            // The whole cache is dropped once it passes 20000 entries, which bounds memory and
            // lets stale object ids fall out.
            if (Verdicts.Count > 20000) Verdicts.Clear();
            Verdicts[zdo.m_uid] = verdict;
            return verdict.Exposed;
        }

        internal static System.Collections.Generic.List<Collider> GameAreas(GameObject prefab)
        {
            System.Collections.Generic.List<Collider> areas = new System.Collections.Generic.List<Collider>();
            // Triggers are included here, and the position of a collider in this list is its piece
            // index, which the stored health entries are matched against.
            foreach (Collider here in prefab.GetComponentsInChildren<Collider>(true))
            {
                bool kept = true;
                // A collider is kept only if it and every ancestor below the prefab root are
                // active; the root's own flag is not checked.
                for (Transform ancestor = here.transform; ancestor != null && ancestor != prefab.transform; ancestor = ancestor.parent)
                {
                    kept &= ancestor.gameObject.activeSelf;
                }
                if (kept) areas.Add(here);
            }
            return areas;
        }

        internal static int AreasOf(int prefab) => ShapeOf(prefab).Areas;

        /// <summary>
        /// Returns one flag per piece, set when any solid part belonging to that piece rises above
        /// Showing. Parts whose collider is not among the pieces carry -1 and are ignored.
        /// </summary>
        internal static bool[] PiecesShowing(ZDO zdo)
        {
            int prefab = zdo.GetPrefab();
            Ground.CheckWorld();
            Vector3 pos = zdo.GetPosition();
            Quaternion rot = zdo.GetRotation();
            // This cache is keyed by placement, including rotation, and by terrain revisions, but
            // not by the data revision.
            if (PieceVerdicts.TryGetValue(zdo.m_uid, out PieceVerdict held) &&
                held.Prefab == prefab && held.Pos == pos && held.Rot == rot && Same(held.Zones, held.Revisions))
            {
                return held.Showing;
            }

            Shape shape = ShapeOf(prefab);
            Vector3[] w = Place(zdo, shape);
            bool[] showing = new bool[shape.Areas];
            System.Collections.Generic.List<Vector2s> zones = new System.Collections.Generic.List<Vector2s>();
            if (w.Length > 0)
            {
                Grid grid = new Grid(w, zones);
                foreach ((int p0, int p1, int t0, int t1, int area) in shape.Parts)
                {
                    // After one part shows a piece, the remaining parts of that piece are skipped.
                    if (area >= 0 && !showing[area]) showing[area] = RiseOver(grid, w, shape.Triangles, p0, p1, t0, t1, Showing) > Showing;
                }
            }
            held = new PieceVerdict
            {
                Showing = showing, Prefab = prefab, Pos = pos, Rot = rot,
                Zones = zones.ToArray(), Revisions = new uint[zones.Count],
            };
            for (int i = 0; i < zones.Count; i++) held.Revisions[i] = Ground.TerrainRevision(zones[i]);
            if (PieceVerdicts.Count > 5000) PieceVerdicts.Clear();
            PieceVerdicts[zdo.m_uid] = held;
            return showing;
        }

        /// <summary>
        /// Returns which of the areas pieces still remain, from the base64 health record. Every
        /// piece defaults to remaining, so an empty record means all of it is drawn.
        /// </summary>
        internal static bool[] Left(ZDO zdo, int areas)
        {
            if (Lefts.TryGetValue(zdo.m_uid, out (uint Data, bool[] Left) held) &&
                held.Data == zdo.DataRevision && held.Left.Length == areas) return held.Left;

            bool[] left = new bool[areas];
            for (int i = 0; i < areas; i++) left[i] = true;
            string encoded = zdo.GetString(ZDOVars.s_health, "");
            if (!string.IsNullOrEmpty(encoded))
            {
                try
                {
                    ZPackage package = new ZPackage(Convert.FromBase64String(encoded));
                    int entries = package.ReadInt();
                    // Entries beyond the area count are still read so the package stays in step,
                    // but they are discarded; a health of zero or less means the piece is gone.
                    for (int i = 0; i < entries; i++)
                    {
                        float health = package.ReadSingle();
                        if (i < areas) left[i] = health > 0f;
                    }
                }
                catch (Exception e)
                {
                    Plugin.LogOnce($"a broken deposit's record of its pieces could not be read, so all of it is drawn ({e.Message})");
                    // Resets every flag because a read that fails partway may already have cleared
                    // some of them.
                    for (int i = 0; i < areas; i++) left[i] = true;
                }
            }
            if (Lefts.Count > 5000) Lefts.Clear();
            Lefts[zdo.m_uid] = (zdo.DataRevision, left);
            return left;
        }

        /// <summary>
        /// Full maximum rise with no early stop and no zone recording; float.MinValue means the
        /// prefab yielded no geometry.
        /// </summary>
        internal static float Highest(ZDO zdo)
        {
            Ground.CheckWorld();
            return Rise(zdo, float.PositiveInfinity, null);
        }

        internal static Vector3[] Placed(ZDO zdo) => Place(zdo, ShapeOf(zdo.GetPrefab()));

        /// <summary>
        /// Measures with early stop at Showing and records the zones the height grid covered, so
        /// the verdict can later be checked against terrain revisions.
        /// </summary>
        static Verdict Judge(ZDO zdo, int prefab)
        {
            System.Collections.Generic.List<Vector2s> zones = new System.Collections.Generic.List<Vector2s>();
            bool exposed = Rise(zdo, Showing, zones) > Showing;
            Verdict verdict = new Verdict { Exposed = exposed, Prefab = prefab, Pos = zdo.GetPosition(), Zones = zones.ToArray(), Revisions = new uint[zones.Count], Data = zdo.DataRevision };
            for (int i = 0; i < zones.Count; i++) verdict.Revisions[i] = Ground.TerrainRevision(zones[i]);
            return verdict;
        }

        static bool Same(Verdict v) => Same(v.Zones, v.Revisions);

        /// <summary>
        /// True only if every recorded zone still has the terrain revision that was seen when the
        /// verdict was made.
        /// </summary>
        static bool Same(Vector2s[] zones, uint[] revisions)
        {
            for (int i = 0; i < zones.Length; i++) if (Ground.TerrainRevision(zones[i]) != revisions[i]) return false;
            return true;
        }

        static float Rise(ZDO zdo, float stopAbove, System.Collections.Generic.List<Vector2s> zones)
        {
            Shape shape = ShapeOf(zdo.GetPrefab());
            Vector3[] w = Place(zdo, shape);
            if (w.Length == 0) return float.MinValue;
            return RiseOver(new Grid(w, zones), w, shape.Triangles, 0, w.Length, 0, shape.Triangles.Length, stopAbove);
        }

        /// <summary>
        /// Returns the largest height of the geometry above the ground, or a value already above
        /// stopAbove once that is certain. Ground heights between grid points are linear over each
        /// triangle of the grid, so over a face the rise is greatest at a corner, where an edge
        /// crosses a grid line or diagonal, or at a grid point inside the face. The three sampling
        /// steps below cover exactly these places.
        /// </summary>
        static float RiseOver(Grid grid, Vector3[] w, int[] t, int p0, int p1, int t0, int t1, float stopAbove)
        {
            float sampled = float.MinValue;
            // Corner samples use the interpolated ground, since corners rarely sit on grid points.
            for (int i = p0; i < p1; i++) sampled = Mathf.Max(sampled, w[i].y - grid.G(w[i].x, w[i].z));
            if (sampled > stopAbove) return sampled;
            for (int i = t0; i + 2 < t1; i += 3)
            {
                Vector3 p = w[t[i]], q = w[t[i + 1]], r = w[t[i + 2]];
                float x0 = Mathf.Min(p.x, Mathf.Min(q.x, r.x));
                float x1 = Mathf.Max(p.x, Mathf.Max(q.x, r.x));
                float z0 = Mathf.Min(p.z, Mathf.Min(q.z, r.z));
                float z1 = Mathf.Max(p.z, Mathf.Max(q.z, r.z));

                // A face whose highest corner minus the lowest ground beneath its box cannot beat
                // the current maximum, or the threshold when one is set, is skipped unsampled.
                float margin = float.IsPositiveInfinity(stopAbove) ? sampled : Mathf.Max(sampled, stopAbove);
                if (Mathf.Max(p.y, Mathf.Max(q.y, r.y)) - grid.Lowest(x0, x1, z0, z1) <= margin) continue;
                // Twice the signed area of the face seen from above; a face with near zero area,
                // such as a vertical wall, has no interior to sample, but its edges are still
                // checked.
                float d = (q.x - p.x) * (r.z - p.z) - (r.x - p.x) * (q.z - p.z);
                if (Mathf.Abs(d) > 1e-6f)
                {
                    for (int z = Mathf.CeilToInt(z0); z <= Mathf.FloorToInt(z1); z++)
                    {
                        for (int x = Mathf.CeilToInt(x0); x <= Mathf.FloorToInt(x1); x++)
                        {
                            // Barycentric weights of grid point (x, z); the point lies inside the
                            // face when both weights and their sum fall within [0, 1], with a
                            // small tolerance for rounding.
                            float a = ((x - p.x) * (r.z - p.z) - (r.x - p.x) * (z - p.z)) / d;
                            float b = ((q.x - p.x) * (z - p.z) - (x - p.x) * (q.z - p.z)) / d;
                            if (a < -1e-5f || b < -1e-5f || a + b > 1.00001f) continue;
                            float y = p.y + a * (q.y - p.y) + b * (r.y - p.y);
                            sampled = Mathf.Max(sampled, y - grid.At(x, z));
                        }
                    }
                }

                sampled = Mathf.Max(sampled, Mathf.Max(EdgeRise(p, q),
                                      Mathf.Max(EdgeRise(q, r), EdgeRise(r, p))));
                if (sampled > stopAbove) return sampled;
            }
            return sampled;

            // Samples the edge where it crosses integer x lines, integer z lines and the lines x +
            // z = k. These are the cell borders and cell diagonals of the ground grid, so between
            // samples the edge stays over one flat ground triangle.
            float EdgeRise(Vector3 from, Vector3 to)
            {
                float rise = float.MinValue;
                float dx = to.x - from.x;
                float dz = to.z - from.z;
                // For the diagonal family, x + z moves by dd along the edge, starting at start;
                // for example an edge from (0.5, 0.2) to (2.5, 1.2) has dd = 3 and crosses k = 1,
                // 2 and 3.
                float dd = dx + dz;
                float start = from.x + from.z;
                if (Mathf.Abs(dx) > 1e-6f)
                {
                    for (int x = Mathf.CeilToInt(Mathf.Min(from.x, to.x)); x <= Mathf.FloorToInt(Mathf.Max(from.x, to.x)); x++) Cross((x - from.x) / dx);
                }
                if (Mathf.Abs(dz) > 1e-6f)
                {
                    for (int z = Mathf.CeilToInt(Mathf.Min(from.z, to.z)); z <= Mathf.FloorToInt(Mathf.Max(from.z, to.z)); z++) Cross((z - from.z) / dz);
                }
                if (Mathf.Abs(dd) > 1e-6f)
                {
                    for (int k = Mathf.CeilToInt(Mathf.Min(start, start + dd)); k <= Mathf.FloorToInt(Mathf.Max(start, start + dd)); k++) Cross((k - start) / dd);
                }
                return rise;

                void Cross(float s)
                {
                    // The ends are left out because they are face corners and were already
                    // sampled.
                    if (s <= 0f || s >= 1f) return;
                    Vector3 c = Vector3.LerpUnclamped(from, to, s);
                    rise = Mathf.Max(rise, c.y - grid.G(c.x, c.z));
                }
            }
        }

        /// <summary>
        /// Returns one world point per shape point: scaled per axis first, then rotated, then moved
        /// to the object's position.
        /// </summary>
        static Vector3[] Place(ZDO zdo, Shape shape)
        {
            Vector3 pos = zdo.GetPosition();
            Quaternion rot = zdo.GetRotation();
            Vector3 scale = ScaleOf(zdo);
            Vector3[] world = new Vector3[shape.Points.Length];
            for (int i = 0; i < world.Length; i++) world[i] = pos + rot * Vector3.Scale(shape.Points[i], scale);
            return world;
        }

        /// <summary>
        /// Starts from the prefab's own scale, which is used unless the network view syncs its
        /// initial scale. When it does, a stored non-zero vector wins, then a stored scalar that
        /// differs from the prefab's x scale.
        /// </summary>
        static Vector3 ScaleOf(ZDO zdo)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            Vector3 scale = prefab != null ? prefab.transform.localScale : Vector3.one;
            ZNetView view = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            if (view == null || !view.m_syncInitialScale) return scale;
            Vector3 stored = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            if (stored != Vector3.zero) return stored;
            float scalar = zdo.GetFloat(ZDOVars.s_scaleScalarHash, scale.x);
            if (!scalar.Equals(scale.x)) return new Vector3(scalar, scalar, scalar);
            return scale;
        }

        /// <summary>
        /// Built once per prefab and cached; a prefab that cannot be found yields an empty shape
        /// that is stored like any other.
        /// </summary>
        static Shape ShapeOf(int prefab)
        {
            if (Shapes.TryGetValue(prefab, out Shape shape)) return shape;

            System.Collections.Generic.List<Vector3> points = new System.Collections.Generic.List<Vector3>();
            System.Collections.Generic.List<int> triangles = new System.Collections.Generic.List<int>();
            System.Collections.Generic.List<(int, int, int, int, int)> parts = new System.Collections.Generic.List<(int, int, int, int, int)>();
            int areas = 0;
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (go != null)
            {
                // Each collider's transform is taken relative to the prefab root, so shape points
                // exclude the root's own placement, which Place applies later.
                Matrix4x4 toPrefab = go.transform.worldToLocalMatrix;
                System.Collections.Generic.List<Collider> gameAreas = GameAreas(go);
                areas = gameAreas.Count;
                foreach (Collider collider in go.GetComponentsInChildren<Collider>(true))
                {
                    if (collider.isTrigger) continue;
                    Matrix4x4 matrix = toPrefab * collider.transform.localToWorldMatrix;
                    int firstPoint = points.Count;
                    int firstTriangle = triangles.Count;
                    MeshCollider mesh = collider as MeshCollider;
                    // Only readable meshes expose their vertices and triangles; other meshes fall
                    // back to their bounding box below.
                    if (mesh != null && mesh.sharedMesh != null && mesh.sharedMesh.isReadable)
                    {
                        foreach (Vector3 vertex in mesh.sharedMesh.vertices) points.Add(matrix.MultiplyPoint3x4(vertex));
                        foreach (int index in mesh.sharedMesh.triangles) triangles.Add(firstPoint + index);
                        parts.Add((firstPoint, points.Count, firstTriangle, triangles.Count, gameAreas.IndexOf(collider)));
                        continue;
                    }

                    Bounds bounds;
                    switch (collider)
                    {
                        case MeshCollider unreadable when unreadable.sharedMesh != null:
                            bounds = unreadable.sharedMesh.bounds;
                            break;
                        case BoxCollider box:
                            bounds = new Bounds(box.center, box.size);
                            break;
                        case SphereCollider sphere:
                            bounds = new Bounds(sphere.center, Vector3.one * sphere.radius * 2f);
                            break;
                        case CapsuleCollider capsule:
                            Vector3 size = Vector3.one * capsule.radius * 2f;
                            // The capsule's long axis spans its height, but never less than its
                            // diameter.
                            size[capsule.direction] = Mathf.Max(capsule.height, capsule.radius * 2f);
                            bounds = new Bounds(capsule.center, size);
                            break;
                        default:
                            continue;
                    }
                    // Bits 0, 1 and 2 of the corner number choose max over min for x, y and z, so
                    // corner 0 is the minimum corner and corner 7 the maximum; BoxTriangles is
                    // indexed in this order.
                    for (int corner = 0; corner < 8; corner++)
                    {
                        points.Add(matrix.MultiplyPoint3x4(new Vector3(
                            (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                            (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
                            (corner & 4) == 0 ? bounds.min.z : bounds.max.z)));
                    }
                    // Box corners are added after firstPoint, so the index offset maps the shared
                    // table onto them.
                    foreach (int index in BoxTriangles) triangles.Add(firstPoint + index);
                    parts.Add((firstPoint, points.Count, firstTriangle, triangles.Count, gameAreas.IndexOf(collider)));
                }
            }
            shape = new Shape { Points = points.ToArray(), Triangles = triangles.ToArray(), Parts = parts.ToArray(), Areas = areas };
            Shapes[prefab] = shape;
            return shape;
        }

        /// <summary>
        /// Builds a one-line diagnostic listing the solid colliders, mesh point counts and
        /// readability, and the resulting shape size.
        /// </summary>
        internal static string Describe(int prefab)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (go == null) return "no prefab";
            System.Collections.Generic.List<string> colliders = new System.Collections.Generic.List<string>();
            foreach (Collider collider in go.GetComponentsInChildren<Collider>(true))
            {
                if (collider.isTrigger) continue;
                MeshCollider mesh = collider as MeshCollider;
                colliders.Add(mesh != null && mesh.sharedMesh != null
                    ? $"mesh {mesh.sharedMesh.vertexCount} points, readable {mesh.sharedMesh.isReadable}"
                    : collider.GetType().Name);
            }
            Shape shape = ShapeOf(prefab);
            return $"{go.name}: {string.Join("; ", colliders)}; {shape.Points.Length} points, {shape.Triangles.Length / 3} faces";
        }

        /// <summary>
        /// Per-object caches hold the per-piece flags and the decoded health; both are cleared
        /// whole past 5000 entries.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<ZDOID, PieceVerdict> PieceVerdicts = new System.Collections.Generic.Dictionary<ZDOID, PieceVerdict>();
        static readonly System.Collections.Generic.Dictionary<ZDOID, (uint Data, bool[] Left)> Lefts = new System.Collections.Generic.Dictionary<ZDOID, (uint Data, bool[] Left)>();
        static readonly System.Collections.Generic.Dictionary<int, Shape> Shapes = new System.Collections.Generic.Dictionary<int, Shape>();
        static readonly System.Collections.Generic.Dictionary<ZDOID, Verdict> Verdicts = new System.Collections.Generic.Dictionary<ZDOID, Verdict>();
        /// <summary>
        /// Twelve triangles, two per face, over the eight corners numbered as in ShapeOf.
        /// </summary>
        static readonly int[] BoxTriangles = { 0, 2, 6, 0, 6, 4, 1, 5, 7, 1, 7, 3, 0, 4, 5, 0, 5, 1, 2, 3, 7, 2, 7, 6, 0, 1, 3, 0, 3, 2, 4, 6, 7, 4, 7, 5 };

        /// <summary>
        /// Cached per-piece result with the placement and terrain revisions it was computed under.
        /// </summary>
        struct PieceVerdict
        {
            public bool[] Showing;
            public int Prefab;
            public Vector3 Pos;
            public Quaternion Rot;
            public Vector2s[] Zones;
            public uint[] Revisions;
        }

        /// <summary>
        /// Cached whole-object result; Data holds the object's data revision when it was judged.
        /// </summary>
        struct Verdict
        {
            public bool Exposed;
            public int Prefab;
            public Vector3 Pos;
            public Vector2s[] Zones;
            public uint[] Revisions;
            public uint Data;
        }

        /// <summary>
        /// Parts give, for each collider, its point range, its triangle index range and its piece
        /// index, or -1 when it is not a piece.
        /// </summary>
        sealed class Shape
        {
            public Vector3[] Points;
            public int[] Triangles;
            public (int P0, int P1, int T0, int T1, int Area)[] Parts;
            public int Areas;
        }

        /// <summary>
        /// Ground heights at integer world coordinates covering the points' footprint with at least
        /// one spare cell on every side.
        /// </summary>
        sealed class Grid
        {
            readonly int _ox, _oz, _nx, _nz;
            readonly float[] _g;

            public Grid(Vector3[] w, System.Collections.Generic.List<Vector2s> zones)
            {
                float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
                foreach (Vector3 p in w)
                {
                    x0 = Mathf.Min(x0, p.x);
                    x1 = Mathf.Max(x1, p.x);
                    z0 = Mathf.Min(z0, p.z);
                    z1 = Mathf.Max(z1, p.z);
                }
                // For example, x from 10.3 to 12.7 gives origin 9 and width 13 - 9 + 2 = 6,
                // covering x = 9 to 14.
                _ox = Mathf.FloorToInt(x0) - 1;
                _oz = Mathf.FloorToInt(z0) - 1;
                _nx = (Mathf.CeilToInt(x1) - _ox) + 2;
                _nz = (Mathf.CeilToInt(z1) - _oz) + 2;
                _g = new float[_nx * _nz];
                for (int z = 0; z < _nz; z++)
                {
                    for (int x = 0; x < _nx; x++) _g[(z * _nx) + x] = Ground.HeightAt(_ox + x, _oz + z);
                }
                // Records every zone spanned by the grid's corner points, so any terrain change
                // under the sampled area invalidates the verdicts built from it.
                if (zones != null)
                {
                    Vector2s a = ZoneSystem.GetZone(new Vector3(_ox, 0f, _oz));
                    Vector2s b = ZoneSystem.GetZone(new Vector3(_ox + _nx - 1, 0f, _oz + _nz - 1));
                    for (int x = a.x; x <= b.x; x++)
                    {
                        for (int z = a.y; z <= b.y; z++) zones.Add(new Vector2s(x, z));
                    }
                }
            }

            /// <summary>
            /// Exact stored height at a grid point; the point must lie inside the grid, which holds
            /// for points inside a face because the grid covers all points with margin.
            /// </summary>
            public float At(int gx, int gz) => _g[((gz - _oz) * _nx) + (gx - _ox)];

            /// <summary>
            /// Interpolates within the cell's two triangles split along ux + uz = 1. For example,
            /// ux = 0.25 and uz = 0.5 sum to 0.75, giving a + 0.25(b - a) + 0.5(c - a). Cells are
            /// clamped so points at the far edge still use the last cell.
            /// </summary>
            public float G(float x, float z)
            {
                float fx = x - _ox;
                float fz = z - _oz;
                int gx = Mathf.Clamp(Mathf.FloorToInt(fx), 0, _nx - 2);
                int gz = Mathf.Clamp(Mathf.FloorToInt(fz), 0, _nz - 2);
                float ux = fx - gx;
                float uz = fz - gz;
                float a = _g[(gz * _nx) + gx];
                float b = _g[(gz * _nx) + gx + 1];
                float c = _g[((gz + 1) * _nx) + gx];
                float d = _g[((gz + 1) * _nx) + gx + 1];

                if (ux + uz <= 1f) return a + (ux * (b - a)) + (uz * (c - a));
                return d + ((1f - ux) * (c - d)) + ((1f - uz) * (b - d));
            }

            /// <summary>
            /// Lowest stored height over the grid points spanning the box, widened outward to whole
            /// cells and clamped to the grid.
            /// </summary>
            public float Lowest(float x0, float x1, float z0, float z1)
            {
                int ax = Mathf.Clamp(Mathf.FloorToInt(x0) - _ox, 0, _nx - 1);
                int bx = Mathf.Clamp(Mathf.CeilToInt(x1) - _ox, 0, _nx - 1);
                int az = Mathf.Clamp(Mathf.FloorToInt(z0) - _oz, 0, _nz - 1);
                int bz = Mathf.Clamp(Mathf.CeilToInt(z1) - _oz, 0, _nz - 1);
                float low = float.MaxValue;
                for (int z = az; z <= bz; z++)
                {
                    for (int x = ax; x <= bx; x++) low = Mathf.Min(low, _g[(z * _nx) + x]);
                }
                return low;
            }
        }
    }
}
