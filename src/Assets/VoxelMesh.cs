/*
 * Builds coloured voxel models for walls, cannons, a forge, a core and enemies, and turns them
 * into Unity meshes. A VoxelMesh collects cells in a dictionary keyed by integer position, and
 * later writes overwrite earlier ones. Bake converts those cells into one mesh that keeps only the
 * faces not touching another cell, and Attach wraps that mesh in a new GameObject that destroys it
 * with itself. VoxelRemains works separately: it copies a cube mesh once per settled fragment into
 * batches grouped by ground area, and rebuilds each changed batch once per frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Fortress.Voxel
{
    /// <summary>
    /// Callers fill cells with Set and Box, then call Bake or Attach once the shape is complete,
    /// since baking reads the cells as they stand at that moment.
    /// </summary>
    public sealed class VoxelMesh
    {
        /// <summary>
        /// World size of one cell edge, so a cell's integer coordinates are multiplied by this when
        /// baked.
        /// </summary>
        public readonly float Step;
        /// <summary>
        /// Each key is the lower corner of a unit cell; a key holds one colour, so painting a cell
        /// again replaces it.
        /// </summary>
        public readonly Dictionary<Vector3Int, Color> Cells = new Dictionary<Vector3Int, Color>();
        public VoxelMesh(float step = .2f) { Step = step; }
        public void Set(int x, int y, int z, Color color) { Cells[new Vector3Int(x, y, z)] = color; }
        /// <summary>
        /// Fills every cell from (x,y,z) up to but not including (x+w,y+h,z+d); a zero or negative
        /// size adds nothing. For example, Box(-1,2,0,2,1,1) sets only (-1,2,0) and (0,2,0).
        /// </summary>
        public void Box(int x, int y, int z, int w, int h, int d, Color color)
        {
            for (int a = x; a < x + w; a++)
                for (int b = y; b < y + h; b++)
                    for (int c = z; c < z + d; c++)
                        Set(a, b, c, color);
        }
        /// <summary>
        /// Neighbours[i] is both the offset tested for a covering cell and the normal of face i, so
        /// its order must match Faces.
        /// </summary>
        static readonly Vector3Int[] Neighbours =
        {
            Vector3Int.right, Vector3Int.left, Vector3Int.up, Vector3Int.down, Vector3Int.forward, Vector3Int.back
        };
        /// <summary>
        /// Corner offsets of the quad on each side, listed so that the two triangles built in Bake
        /// face outward along the matching Neighbours entry.
        /// </summary>
        static readonly Vector3[][] Faces =
        {
            new[] { new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(1, 1, 1), new Vector3(1, 0, 1) },
            new[] { new Vector3(0, 0, 1), new Vector3(0, 1, 1), new Vector3(0, 1, 0), new Vector3(0, 0, 0) },
            new[] { new Vector3(0, 1, 1), new Vector3(1, 1, 1), new Vector3(1, 1, 0), new Vector3(0, 1, 0) },
            new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 0, 1), new Vector3(0, 0, 1) },
            new[] { new Vector3(1, 0, 1), new Vector3(1, 1, 1), new Vector3(0, 1, 1), new Vector3(0, 0, 1) },
            new[] { new Vector3(0, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0), new Vector3(1, 0, 0) }
        };
        /// <summary>
        /// A face is emitted only when the adjacent cell in that direction is empty, so shared
        /// interior faces disappear. Two cells at (0,0,0) and (1,0,0) give 10 faces rather than 12:
        /// 40 vertices and 60 triangle indices.
        /// </summary>
        public Mesh Bake(string name)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var colors = new List<Color>();
            var triangles = new List<int>();
            foreach (var cell in Cells)
                for (int side = 0; side < 6; side++)
                    if (!Cells.ContainsKey(cell.Key + Neighbours[side]))
                    {
                        // Index of this quad's first vertex, since the triangles below refer to
                        // the four vertices added next.
                        int first = vertices.Count;
                        for (int corner = 0; corner < 4; corner++)
                        {
                            // Example: cell (2,0,-1) with corner (1,1,0) and Step .2 gives the
                            // vertex (0.6,0.2,-0.2).
                            vertices.Add((cell.Key + Faces[side][corner]) * Step);
                            normals.Add(Neighbours[side]);
                            // Vertex colours are stored converted to linear space; Color.linear
                            // changes only red, green and blue, so any alpha above 1 set by the
                            // models passes through unchanged.
                            colors.Add(cell.Value.linear);
                        }
                        // Corners 0-1-2 and 0-2-3 split the quad along its diagonal from corner 0
                        // to corner 2.
                        triangles.Add(first); triangles.Add(first + 1); triangles.Add(first + 2);
                        triangles.Add(first); triangles.Add(first + 2); triangles.Add(first + 3);
                    }
            // 32-bit indices let large models exceed the 65535-vertex limit of the default 16-bit
            // format.
            var mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>
        /// The new object is parented without keeping world position, so it sits at the parent's
        /// local origin. Its VoxelMeshOwner destroys the baked mesh when the object is destroyed.
        /// </summary>
        public GameObject Attach(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = Bake(name);
            go.AddComponent<MeshRenderer>().sharedMaterial = VoxelPalette.Material;
            go.AddComponent<VoxelMeshOwner>().ownsMesh = true;
            return go;
        }
    }
    public static class VoxelPalette
    {
        /// <summary>
        /// The return value of TryParseHtmlString is ignored, so a string that fails to parse still
        /// yields whatever colour the call leaves in its output.
        /// </summary>
        public static Color Hex(string value) { ColorUtility.TryParseHtmlString("#" + value, out var color); return color; }
        /// <summary>
        /// These properties parse their hex string again on every access.
        /// </summary>
        public static Color Stone => Hex("98B5BA");
        public static Color Dark => Hex("314B63");
        public static Color Trim => Hex("DFB96D");
        public static Color Wood => Hex("836457");
        public static Color Grass => Hex("5B977B");
        /// <summary>
        /// Loaded through Resources on each access rather than cached here.
        /// </summary>
        public static Material Material => Resources.Load<Material>("VoxelSurface");
    }
    public sealed class VoxelMeshOwner : MonoBehaviour
    {
        [System.NonSerialized] public bool ownsMesh;
        /// <summary>
        /// Only meshes marked as owned are destroyed, and only in play mode.
        /// </summary>
        void OnDestroy()
        {
            if (!ownsMesh) return;
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh != null && Application.isPlaying) Destroy(mesh);
        }
    }
    public static class VoxelModels
    {
        /// <summary>
        /// The same seed always gives the same wall, because every random draw happens in a fixed
        /// order.
        /// </summary>
        public static VoxelMesh Wall(int seed, bool cap = false)
        {
            var v = new VoxelMesh();
            var random = new System.Random(seed);
            if (cap)
            {
                // A crenellated cap that sits on top of the existing solid wall.
                int alternate = random.Next(3);
                // Keeps only the outer two-cell ring of the 10×10 footprint. The +20 makes x+z
                // non-negative (its minimum is -10), so the remainder is 0 to 2 and matches
                // alternate for about one cell in three, leaving the gaps. Merlons are two cells
                // tall, at y 8 and 9.
                for (int x = -5; x < 5; x++)
                    for (int z = -5; z < 5; z++)
                        if (Mathf.Abs(x) >= 4 || Mathf.Abs(z) >= 4)
                            if ((x + z + 20) % 3 != alternate) v.Box(x, 8, z, 1, 2, 1, VoxelPalette.Stone);
                return v;
            }
            v.Box(-5, 0, -5, 10, 1, 10, VoxelPalette.Dark);
            for (int x = -5; x < 5; x++)
                for (int y = 1; y < 8; y++)
                    for (int z = -5; z < 5; z++)
                    {
                        // Brightness factor from 0.85 up to, but not including, 1.05.
                        float variation = .85f + (float)random.NextDouble() * .2f;
                        var color = VoxelPalette.Stone * variation;
                        // Scaling the colour also scaled its alpha, so alpha is reset to 1 here.
                        color.a = 1;
                        // A dark band at height 4 around the outer faces only.
                        if (y == 4 && (x == -5 || z == -5 || x == 4 || z == 4)) color = VoxelPalette.Dark;
                        v.Set(x, y, z, color);
                    }
            // Next(-2,2) yields -2 to 1, so the two-cell-wide trim slit, set one cell outside the
            // z=-5 face, spans x from -2 to 2.
            int arrowX = random.Next(-2, 2);
            v.Box(arrowX, 5, -6, 2, 2, 1, VoxelPalette.Trim);
            // Overwrites the whole top layer with plain stone, replacing the per-cell variation at
            // y 7.
            v.Box(-5, 7, -5, 10, 1, 10, VoxelPalette.Stone);
            return v;
        }
        public static VoxelMesh CannonBase(int seed)
        {
            var v = new VoxelMesh();
            v.Box(-5, 0, -5, 10, 1, 10, VoxelPalette.Dark);
            v.Box(-4, 1, -4, 8, 2, 8, VoxelPalette.Stone);
            v.Box(-3, 3, -3, 6, 1, 6, VoxelPalette.Trim);
            // x and z each take only -4 and 3, giving four corner posts that replace stone cells
            // at height 2.
            for (int x = -4; x <= 3; x += 7)
                for (int z = -4; z <= 3; z += 7)
                    v.Box(x, 2, z, 1, 2, 1, VoxelPalette.Dark);
            return v;
        }
        public static VoxelMesh CannonHead(CannonRoll roll)
        {
            var v = new VoxelMesh();
            // Main colour comes from the balance spec for the element. The accent is the same
            // colour with alpha 2, which Bake keeps in the vertex colours.
            var color = VoxelBalance.Current.Spec(roll.Element).color;
            var accent = color; accent.a = 2;
            var random = new System.Random(roll.Seed);
            // Barrel length is 5, 6 or 7 cells.
            int barrel = 5 + random.Next(3);
            v.Box(-3, 0, -3, 6, 3, 6, VoxelPalette.Dark);
            v.Box(-4, 0, -2, 1, 3, 4, color);
            v.Box(3, 0, -2, 1, 3, 4, color);
            // Boxes within each case are drawn in order, so a later box repaints any cells shared
            // with an earlier one.
            switch (roll.Element)
            {
                case CannonElement.Physical:
                    v.Box(-2, 2, 0, 4, 3, barrel, VoxelPalette.Stone);
                    v.Box(-2, 2, barrel - 1, 4, 3, 1, color);
                    v.Box(-1, 3, barrel, 2, 1, 1, VoxelPalette.Dark);
                    v.Box(-2, 4, -3, 4, 1, 2, color);
                    break;
                case CannonElement.Fire:
                    // x takes -3, 0 and 3, giving three parallel barrels, each with an accent band
                    // one cell before its end.
                    for (int x = -3; x <= 3; x += 3) { v.Box(x - 1, 2, 0, 2, 2, barrel - 1, VoxelPalette.Dark); v.Box(x - 1, 2, barrel - 2, 2, 2, 1, accent); }
                    v.Box(-2, 3, -3, 4, 2, 3, color);
                    v.Box(-1, 5, -2, 2, 1, 2, accent);
                    break;
                case CannonElement.Ice:
                    for (int x = -3; x <= 3; x += 6)
                    {
                        v.Box(x - 1, 2, -1, 2, 5, 3, color);
                        v.Box(x - 1, 7, 0, 2, 2, 1, accent);
                    }
                    v.Box(-1, 2, 1, 2, 2, barrel, VoxelPalette.Stone);
                    v.Box(-1, 3, barrel, 2, 1, 1, accent);
                    break;
                case CannonElement.Poison:
                    for (int x = -3; x <= 3; x += 6) { v.Box(x - 1, 1, -3, 2, 5, 3, color); v.Box(x - 1, 6, -3, 2, 1, 3, VoxelPalette.Trim); }
                    v.Box(-1, 3, 0, 2, 2, barrel, VoxelPalette.Dark);
                    v.Box(-1, 3, barrel - 1, 2, 2, 1, accent);
                    v.Box(-1, 3, -2, 2, 2, 2, accent);
                    break;
                case CannonElement.Lightning:
                    v.Box(-1, 2, -1, 2, 6, 2, color);
                    v.Box(-2, 7, -2, 4, 1, 4, accent);
                    for (int x = -3; x <= 3; x += 6) { v.Box(x, 2, 1, 1, 5, 1, VoxelPalette.Trim); v.Box(x, 6, 2, 1, 1, 3, accent); }
                    v.Box(-1, 3, 1, 2, 2, 4, VoxelPalette.Dark);
                    break;
            }
            // Three trim cells are placed at x from -2 to 2 on the back face. This happens after
            // the element switch, so the first draw for the barrel stays the same for every
            // element, and a repeated x simply repaints one cell.
            for (int i = 0; i < 3; i++) v.Set(random.Next(-2, 3), 1, -4, VoxelPalette.Trim);
            return v;
        }
        public static VoxelMesh Forge()
        {
            var v = new VoxelMesh();
            var brick = VoxelPalette.Hex("A77562");
            var glowColor = VoxelPalette.Hex("FFAA4A");
            // Alpha is raised to 2.5, above the 2 used by the other accents.
            var glow = glowColor; glow.a = 2.5f;
            v.Box(-5, 0, -5, 10, 1, 10, VoxelPalette.Dark);
            v.Box(-4, 1, -3, 8, 7, 7, brick);
            v.Box(-2, 2, 3, 4, 3, 1, VoxelPalette.Dark);
            v.Box(-1, 2, 4, 2, 2, 1, glow);
            v.Box(-5, 8, -4, 10, 1, 9, VoxelPalette.Dark);
            v.Box(-4, 9, -3, 8, 1, 7, VoxelPalette.Stone);
            v.Box(-3, 10, -2, 6, 1, 5, VoxelPalette.Dark);
            v.Box(1, 10, -2, 2, 5, 2, brick);
            v.Box(0, 15, -3, 4, 1, 4, VoxelPalette.Trim);
            v.Box(-4, 2, -4, 2, 1, 1, VoxelPalette.Trim);
            v.Box(-4, 3, -4, 1, 3, 1, VoxelPalette.Dark);
            return v;
        }
        public static VoxelMesh Core()
        {
            var v = new VoxelMesh();
            var glow = VoxelPalette.Trim; glow.a = 2;
            v.Box(-5, 0, -5, 10, 2, 10, VoxelPalette.Dark);
            v.Box(-4, 2, -4, 8, 10, 8, VoxelPalette.Stone);
            // Four dark corner pillars running from y 1 to 13, replacing stone cells along their
            // height.
            for (int x = -4; x <= 3; x += 7)
                for (int z = -4; z <= 3; z += 7) v.Box(x, 1, z, 1, 13, 1, VoxelPalette.Dark);
            v.Box(-5, 12, -5, 10, 1, 10, VoxelPalette.Trim);
            v.Box(-3, 13, -3, 6, 4, 6, VoxelPalette.Dark);
            v.Box(-1, 14, 3, 2, 2, 1, glow);
            v.Box(3, 14, -1, 1, 2, 2, glow);
            v.Box(-4, 17, -4, 8, 1, 8, VoxelPalette.Trim);
            // x takes -4, -1 and 2, giving three two-wide blocks along each of the front and back
            // edges.
            for (int x = -4; x < 4; x += 3) { v.Box(x, 18, -4, 2, 2, 2, VoxelPalette.Stone); v.Box(x, 18, 2, 2, 2, 2, VoxelPalette.Stone); }
            v.Box(0, 18, 0, 1, 7, 1, VoxelPalette.Wood);
            v.Box(1, 22, 0, 4, 3, 1, VoxelPalette.Hex("DF775B"));
            return v;
        }
        public static VoxelMesh Enemy(bool heavy, bool runner, Fortress.Enemies.EnemyRole role = Fortress.Enemies.EnemyRole.Raider)
        {
            // A smaller Step makes enemies finer-grained than buildings.
            var v = new VoxelMesh(.14f);
            var body = heavy ? VoxelPalette.Hex("997B9F") : VoxelPalette.Hex("87AD68");
            var eye = VoxelPalette.Hex("FFE7A0"); eye.a = 2;
            // heavy is checked first, so when both flags are set the width is 8.
            int width = heavy ? 8 : runner ? 4 : 6;
            // With an even width the body spans -width/2 to width/2-1; for width 6 that is x from
            // -3 to 2, and the arms below attach just outside that range.
            v.Box(-width / 2, 3, -2, width, 6, 4, body);
            v.Box(-3, 9, -3, 6, 4, 5, body);
            v.Box(-4, 11, -1, 1, 1, 2, body); v.Box(3, 11, -1, 1, 1, 2, body);
            v.Box(-3, 0, -1, 2, 4, 2, VoxelPalette.Dark); v.Box(1, 0, -1, 2, 4, 2, VoxelPalette.Dark);
            v.Box(-width / 2 - 2, 4, -1, 2, 5, 3, body); v.Box(width / 2, 4, -1, 2, 5, 3, body);
            v.Box(-width / 2, 6, 2, width, 2, 1, VoxelPalette.Dark);
            v.Box(-2, 10, 2, 1, 1, 1, eye); v.Box(1, 10, 2, 1, 1, 1, eye);
            v.Box(-1, 9, 2, 2, 1, 1, VoxelPalette.Dark);
            if (heavy) { v.Box(-6, 8, -2, 3, 2, 5, VoxelPalette.Dark); v.Box(3, 8, -2, 3, 2, 5, VoxelPalette.Dark); v.Box(-4, 13, -1, 1, 2, 1, VoxelPalette.Trim); v.Box(3, 13, -1, 1, 2, 1, VoxelPalette.Trim); }
            if (runner) { v.Box(-3, 13, -2, 6, 1, 4, VoxelPalette.Hex("D99B56")); }

            Color badge = role switch
            {
                Fortress.Enemies.EnemyRole.Booster => VoxelPalette.Hex("F2C866"),
                Fortress.Enemies.EnemyRole.Tank => VoxelPalette.Hex("7B93B3"),
                Fortress.Enemies.EnemyRole.Healer => VoxelPalette.Hex("DDA7E8"),
                _ => Color.clear
            };
            // Raiders get no badge, so the clear colour from the switch is never painted for them.
            if (role != Fortress.Enemies.EnemyRole.Raider)
            {
                v.Box(-1, 14, -1, 2, 2, 2, badge);
                v.Box(-2, 15, -1, 1, 1, 1, badge);
                v.Box(1, 15, -1, 1, 1, 1, badge);
            }
            return v;
        }
    }
    /// <summary>
    /// Initialize must run before Add, because Add copies the cube arrays stored there.
    /// </summary>
    public sealed class VoxelRemains : MonoBehaviour
    {
        /// <summary>
        /// At 24 vertices per cube, a full batch holds 24576 vertices, within the default 16-bit
        /// index range of its mesh.
        /// </summary>
        const int BatchSize = 1024;
        sealed class Batch
        {
            public Mesh mesh;
            public int count;
            /// <summary>
            /// Capacities assume 24 vertices and 36 indices per fragment.
            /// </summary>
            public readonly List<Vector3> vertices = new List<Vector3>(24 * BatchSize);
            public readonly List<Vector3> normals = new List<Vector3>(24 * BatchSize);
            public readonly List<Color> colors = new List<Color>(24 * BatchSize);
            public readonly List<int> triangles = new List<int>(36 * BatchSize);
        }
        /// <summary>
        /// Batches still taking fragments, keyed by 8×8-unit ground cell.
        /// </summary>
        readonly Dictionary<Vector2Int, Batch> open = new Dictionary<Vector2Int, Batch>();
        /// <summary>
        /// Batches changed since the last LateUpdate, so several Adds in one frame cost only one
        /// rebuild per batch.
        /// </summary>
        readonly HashSet<Batch> dirty = new HashSet<Batch>();
        /// <summary>
        /// Every batch mesh ever created, including full ones no longer in open, so each can be
        /// destroyed.
        /// </summary>
        readonly List<Mesh> owned = new List<Mesh>();
        Vector3[] vertices; Vector3[] normals; int[] triangles;
        public int Count { get; private set; }
        public int BatchCount => owned.Count;
        public void Initialize(Mesh cube)
        {
            vertices = cube.vertices;
            normals = cube.normals;
            triangles = cube.triangles;
        }
        public void Add(Vector3 position, Color color, float size)
        {
            // Height is flattened before recording, so saved fragments also carry the flattened
            // height.
            position.y = .02f;
            records.Add(new Fortress.Persistence.SavedFragment { position = position, color = color, size = size });
            // Example: position (-3, _, 17) gives key (-1, 2).
            var key = new Vector2Int(Mathf.FloorToInt(position.x / 8f), Mathf.FloorToInt(position.z / 8f));
            Batch batch;
            if (!open.TryGetValue(key, out batch))
            {
                batch = new Batch { mesh = new Mesh { name = "Settled voxel batch" } };
                var go = new GameObject("Settled fragments");
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = batch.mesh;
                var renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = VoxelPalette.Material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.lightProbeUsage = LightProbeUsage.Off;
                renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                owned.Add(batch.mesh); open.Add(key, batch);
            }
            // Offset added to the cube's indices so they point at this fragment's copy of the
            // vertices.
            int first = batch.vertices.Count;
            for (int i = 0; i < vertices.Length; i++)
            {
                batch.vertices.Add(position + vertices[i] * size);
                batch.normals.Add(normals[i]);
                batch.colors.Add(color.linear);
            }
            foreach (var index in triangles) batch.triangles.Add(first + index);
            batch.count++; Count++; dirty.Add(batch);
            // A full batch leaves open, so the next fragment in the same ground cell starts a new
            // batch and object; the full one keeps rendering.
            if (batch.count == BatchSize) open.Remove(key);
        }
        void LateUpdate()
        {
            foreach (var batch in dirty)
            {
                batch.mesh.SetVertices(batch.vertices);
                batch.mesh.SetNormals(batch.normals);
                batch.mesh.SetColors(batch.colors);
                batch.mesh.SetTriangles(batch.triangles, 0);
                batch.mesh.RecalculateBounds();
                // A full batch never receives more fragments, so its CPU-side copy is released
                // after this last upload, making the mesh no longer readable from script.
                if (batch.count == BatchSize) batch.mesh.UploadMeshData(true);
            }
            dirty.Clear();
        }
        void OnDestroy()
        {
            // Only meshes are destroyed here; the batch objects are children of this one.
            foreach (var mesh in owned) if (mesh != null) Destroy(mesh);
        }

        /// <summary>
        /// One entry per Add, in call order; CaptureCheckpoint returns them as a new array.
        /// </summary>
        readonly List<Fortress.Persistence.SavedFragment> records = new List<Fortress.Persistence.SavedFragment>();
        public Fortress.Persistence.SavedFragment[] CaptureCheckpoint() => records.ToArray();
    }
}
