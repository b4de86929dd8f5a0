/*
 * Tracks the open build territory as a set of grid cells, each 2 world units wide, starting from a
 * 3×3 block around the origin, and grows it in six-cell blocks as the total cannon mass rises.
 * Refresh runs on every BuildingRegistry change, sums cannon mass and keeps a high-water mark that
 * sets how many regions are unlocked. Expand spends one pending region by adding the block that
 * Preview chooses for a direction. Each change redraws the grid outline, recomputes the world
 * bounds and has FrontierGround cover the cells. Checkpoints capture and restore the cells and
 * both counters.
 */
using System.Collections.Generic;
using Fortress.Buildings;
using Fortress.Persistence;
using UnityEngine;

namespace Fortress.Voxel
{
    public sealed class ArsenalTerritory : MonoBehaviour
    {
        public static ArsenalTerritory Instance { get; private set; }
        public int Mass { get; private set; }
        public int OpenCells => cells.Count;

        static readonly int[] thresholds = { 4, 8, 16 };

        /// <summary>
        /// Three fixed thresholds, then one more region per full 8 mass beyond 16: mass 16 gives 3,
        /// mass 24 gives 4, and mass 33 gives 3 + 17 / 8 = 5.
        /// </summary>
        public static int UnlockedRegions(int mass)
        {
            var count = 0;
            foreach (var threshold in thresholds)
                if (mass >= threshold)
                    count++;
            return count + (mass > 16 ? (mass - 16) / 8 : 0);
        }

        /// <summary>
        /// The mass needed for the region with this zero-based index: 4, 8, 16, then 24, 32 and so
        /// on, matching UnlockedRegions; negative indexes clamp to the first threshold.
        /// </summary>
        public static int Milestone(int index) =>
            index < thresholds.Length ? thresholds[Mathf.Max(0, index)] : 16 + (index - 2) * 8;
        /// <summary>
        /// Based on the peak mass, so losing cannons never moves the goal back.
        /// </summary>
        public int NextThreshold => Milestone(UnlockedRegions(maximum));
        public int RegionsOpened => spent;
        /// <summary>
        /// Shows the new-area notice while a region is pending, otherwise the peak mass over the
        /// next threshold.
        /// </summary>
        public string ProgressText => Pending > 0
            ? "Новая область · +6 клеток"
            : $"Следующая область: {maximum}/{NextThreshold}";

        /// <summary>
        /// Regions earned by peak mass but not yet spent through Expand; never negative.
        /// </summary>
        public int Pending => Mathf.Max(0, UnlockedRegions(maximum) - spent);
        public Bounds WorldBounds => worldBounds;

        readonly HashSet<Vector2Int> cells = new();
        static readonly Vector2Int[] neighbours =
        {
            Vector2Int.right, Vector2Int.up, Vector2Int.left, Vector2Int.down
        };
        /// <summary>
        /// spent counts expansions done; maximum is the highest cannon mass seen.
        /// </summary>
        int spent, maximum;
        /// <summary>
        /// The default covers the initial 3×3 block; Draw grows it over every cell.
        /// </summary>
        Bounds worldBounds = new(Vector3.zero, new Vector3(6f, 1f, 6f));
        GameObject outline;

        public bool Contains(Vector2Int cell) => cells.Contains(cell);

        public void CaptureCheckpoint(RunCheckpointData s)
        {
            // Copies into a new array, so later expansions do not change the checkpoint.
            s.cells = new Vector2Int[cells.Count];
            cells.CopyTo(s.cells);
            s.territoryMaximum = maximum;
            s.territorySpent = spent;
        }

        public void RestoreCheckpoint(RunCheckpointData s)
        {
            // Replaces the initial block entirely, so a checkpoint must hold every open cell.
            cells.Clear();
            foreach (var cell in s.cells)
                cells.Add(cell);
            maximum = s.territoryMaximum;
            spent = s.territorySpent;
            // Refresh runs after maximum is restored, so the high-water mark also counts the
            // cannons present now.
            Refresh();
            Draw();
            EnsureGround();
        }

        void Awake()
        {
            Instance = this;
            // The initial territory is the nine cells from (-1, -1) to (1, 1).
            for (var x = -1; x <= 1; x++)
                for (var y = -1; y <= 1; y++)
                    cells.Add(new(x, y));
        }

        void Start()
        {
            Refresh();
            Draw();
        }

        void OnEnable() => BuildingRegistry.Changed += Refresh;
        void OnDisable() => BuildingRegistry.Changed -= Refresh;

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void Refresh()
        {
            Mass = 0;
            foreach (var building in BuildingRegistry.Buildings)
                if (building != null && building.TryGetComponent<VoxelBuilding>(out var voxel) &&
                    voxel.kind == VoxelBuildingKind.Cannon)
                    Mass += voxel.Mass;
            // Never decreases, so unlocked regions stay earned when cannons are lost.
            maximum = Mathf.Max(maximum, Mass);
        }

        public List<Vector2Int> Preview(int direction)
        {
            // Directions 0 to 3 push the block toward +x, +y, -x and -y; even directions use a 2
            // by 3 block, odd ones a 3 by 2 block.
            if (direction is < 0 or > 3) return new();
            var width = direction % 2 == 0 ? 2 : 3;
            var height = direction % 2 == 0 ? 3 : 2;
            var candidates = new HashSet<Vector2Int>();
            // Every empty neighbour of an open cell yields each origin whose block would cover
            // that neighbour, so every candidate touches the territory.
            foreach (var cell in cells)
                foreach (var delta in neighbours)
                {
                    var origin = cell + delta;
                    if (cells.Contains(origin)) continue;
                    for (var x = 0; x < width; x++)
                        for (var y = 0; y < height; y++)
                            candidates.Add(origin - new Vector2Int(x, y));
                }

            var best = default(Vector2Int);
            var score = long.MaxValue;
            foreach (var candidate in candidates)
            {
                var valid = true;
                long farthest = 0, total = 0;
                var adjacent = 0;
                for (var x = 0; x < width && valid; x++)
                    for (var y = 0; y < height; y++)
                    {
                        var cell = candidate + new Vector2Int(x, y);
                        // Depth is the cell's coordinate along the direction; every block cell
                        // must lie strictly on that side of the axis, within 4000 of the origin on
                        // each axis and outside the open set.
                        var depth = (direction % 2 == 0 ? cell.x : cell.y) * (direction < 2 ? 1 : -1);
                        if (depth <= 0 || Mathf.Abs(cell.x) > 4000 ||
                            Mathf.Abs(cell.y) > 4000 || cells.Contains(cell))
                        {
                            valid = false;
                            break;
                        }
                        // Squared distances use long; at the 4000 limit the weighted score stays
                        // far below long.MaxValue.
                        var distance = (long)cell.x * cell.x + (long)cell.y * cell.y;
                        farthest = System.Math.Max(farthest, distance);
                        total += distance;
                        foreach (var delta in neighbours)
                            if (cells.Contains(cell + delta)) adjacent++;
                    }
                if (!valid || adjacent == 0) continue;
                // Farthest distance dominates, then total distance, then contact count as a small
                // bonus. From the start block toward +x, origin (2, -1) covers x 2 to 3 and y -1
                // to 1: farthest 10, total 43, 3 contacts, score 10000427. This beats (2, 0),
                // whose farthest distance is 13.
                var result = farthest * 1_000_000L + total * 10L - adjacent;
                // Equal scores prefer the smaller x, then the smaller y, so the choice does not
                // depend on hash set order.
                if (result < score || (result == score && (candidate.x < best.x || (candidate.x == best.x && candidate.y < best.y))))
                {
                    score = result;
                    best = candidate;
                }
            }

            var selected = new List<Vector2Int>();
            // With no valid placement the score keeps its start value, so the list is empty.
            if (score == long.MaxValue) return selected;
            for (var x = 0; x < width; x++)
                for (var y = 0; y < height; y++)
                    selected.Add(best + new Vector2Int(x, y));
            return selected;
        }

        public bool Expand(int direction)
        {
            if (direction is < 0 or > 3 || Pending <= 0) return false;
            var selected = Preview(direction);
            // Preview returns either 0 or 6 cells, so this rejects a direction with no valid
            // block.
            if (selected.Count != 6) return false;
            foreach (var cell in selected) cells.Add(cell);
            spent++;
            Draw();
            EnsureGround();
            return true;
        }

        void EnsureGround()
        {
            var ground = GetComponent<FrontierGround>();
            if (ground == null) ground = gameObject.AddComponent<FrontierGround>();
            foreach (var cell in cells)
                ground.EnsureAround(new Vector3(cell.x * 2, 0, cell.y * 2), 6f);
        }

        void Draw()
        {
            worldBounds = new(Vector3.zero, new(6f, 1f, 6f));
            if (outline != null)
            {
                // Deactivated at once because Destroy is deferred to the end of the frame.
                outline.SetActive(false);
                Object.Destroy(outline);
            }

            var mesh = new VoxelMesh(0.05f);
            var line = VoxelPalette.Trim;
            const int thickness = 1;
            foreach (var cell in cells)
            {
                worldBounds.Encapsulate(new Bounds(new Vector3(cell.x * 2, 0, cell.y * 2), new Vector3(2, 1, 2)));
                // Each cell spans 40 mesh units centred on cell times 40. It always draws its low
                // x and low y edges and adds its high edges only where the neighbour is not open,
                // so each shared edge is drawn once.
                var minX = cell.x * 40 - 20;
                var minY = cell.y * 40 - 20;
                mesh.Box(minX, 0, minY, 40, thickness, thickness, line);
                mesh.Box(minX, 0, minY, thickness, thickness, 40, line);
                if (!cells.Contains(cell + Vector2Int.right))
                    mesh.Box(minX + 39, 0, minY, thickness, thickness, 40, line);
                if (!cells.Contains(cell + Vector2Int.up))
                    mesh.Box(minX, 0, minY + 39, 40, thickness, thickness, line);
            }
            outline = mesh.Attach(transform, "Open territory grid");
        }
    }
}
