/*
 * Acceptance checks for frontier territory, plus a component that fills in ground chunks outside a
 * central disc. Run reports each result through the check callback as a pass flag and a message.
 * It saves the live territory checkpoint first and restores it in a finally block, so the
 * scenarios leave the running game's territory as it was even if a check throws. FrontierGround
 * creates each 16 by 16 cell chunk at most once, building voxel layers only where columns fall
 * outside a wavy radius around the origin.
 */
using System.Collections.Generic;
using Fortress.Combat;
using Fortress.Enemies;
using Fortress.Persistence;
using UnityEngine;

namespace Fortress.Voxel
{
    public static class FrontierAcceptance
    {
        public static void Run(System.Action<bool, string> check)
        {
            // Mass milestones: 3 gives no region, then 4, 8 and 16 give one, two and three.
            check(ArsenalTerritory.UnlockedRegions(3) == 0 && ArsenalTerritory.UnlockedRegions(4) == 1 &&
                  ArsenalTerritory.UnlockedRegions(8) == 2 && ArsenalTerritory.UnlockedRegions(16) == 3,
                "Frontier initial milestones remain 4, 8 and 16 mass");
            // Past the fourth region each further region costs eight more mass. For example, 64
            // mass gives 9 regions and 800 gives 101.
            check(ArsenalTerritory.UnlockedRegions(24) == 4 && ArsenalTerritory.UnlockedRegions(64) == 9 &&
                  ArsenalTerritory.UnlockedRegions(800) == 101,
                "Frontier continues every eight mass beyond the former fifth region");

            ArsenalTerritory territory = ArsenalTerritory.Instance;
            RunCheckpointData original = new RunCheckpointData();
            territory.CaptureCheckpoint(original);
            try
            {
                // The loops below fill x from -1 to 11 and z from -1 to 1, which is 13 by 3 = 39
                // cells.
                RunCheckpointData legacy = new RunCheckpointData{ cells = new Vector2Int[39], territoryMaximum = 64, territorySpent = 5 };
                int index = 0;
                for (int x = -1; x <= 11; x++)
                    for (int z = -1; z <= 1; z++) legacy.cells[index++] = new Vector2Int(x, z);
                territory.RestoreCheckpoint(legacy);
                // Pending 4 follows from 9 regions at 64 mass minus the 5 already spent.
                check(territory.OpenCells == 39 && territory.Pending == 4 && territory.RegionsOpened == 5,
                    "Legacy 64-mass save retains five claimed regions and gains four new claims");
                // One expansion in direction 0 adds six cells, so 39 becomes 45, and the corridor
                // cell (11, 0) must still be open.
                check(territory.Expand(0) && territory.OpenCells == 45 && territory.Contains(new Vector2Int(11, 0)),
                    "Legacy corridor expands into a district without losing existing cells");

                RunCheckpointData broad = new RunCheckpointData
                {
                    cells = new[] { new Vector2Int(-1, -1), new Vector2Int(-1, 0), new Vector2Int(-1, 1),
                                    new Vector2Int(0, -1), new Vector2Int(0, 0), new Vector2Int(0, 1),
                                    new Vector2Int(1, -1), new Vector2Int(1, 0), new Vector2Int(1, 1) },
                    territoryMaximum = 800, territorySpent = 0
                };
                // Starts from a 3 by 3 block with 800 mass (101 regions), so 32 expansions never
                // run out of claims.
                territory.RestoreCheckpoint(broad);
                bool unique = true, adjacent = true, saved = true;
                for (int i = 0; i < 32; i++)
                {
                    List<Vector2Int> preview = territory.Preview(0);
                    HashSet<Vector2Int> seen = new HashSet<Vector2Int>();
                    bool attached = false;
                    foreach (Vector2Int cell in preview)
                    {
                        // A preview cell counts only if it is not yet open and not repeated within
                        // the same preview.
                        unique &= !territory.Contains(cell) && seen.Add(cell);
                        // At least one preview cell must touch an open cell through one of its
                        // four edge neighbours.
                        attached |= territory.Contains(cell + Vector2Int.left) || territory.Contains(cell + Vector2Int.right) ||
                            territory.Contains(cell + Vector2Int.up) || territory.Contains(cell + Vector2Int.down);
                    }
                    adjacent &= attached;
                    // `&=` still evaluates the right side after an earlier failure, so expansion
                    // goes on. `&&` skips Expand when the preview does not have six cells.
                    saved &= preview.Count == 6 && territory.Expand(0);
                }
                // 9 starting cells plus 32 expansions of 6 cells gives 201.
                check(saved && unique && adjacent && territory.OpenCells == 201, "Thirty-two districts contain six distinct new cells each and remain connected");
                Bounds bounds = territory.WorldBounds;
                check(bounds.size.x < 50 && bounds.size.z > 12 && bounds.max.x > 13,
                    "Repeated eastward expansion fills broad districts instead of a thin corridor and crosses the former boundary");
                check(territory.GetComponent<FrontierGround>() != null && bounds.max.x > 13,
                    "Expanded districts provide ground generation and camera bounds");
                // Indices -1 and 4 must give empty previews.
                check(territory.Preview(-1).Count == 0 && territory.Preview(4).Count == 0, "Invalid frontier directions are rejected");
            }
            finally { territory.RestoreCheckpoint(original); }
        }
    }

    public sealed class FrontierGround : MonoBehaviour
    {
        /// <summary>
        /// Chunk coordinates already processed, including chunks that produced no voxels.
        /// </summary>
        private readonly HashSet<Vector2Int> chunks = new HashSet<Vector2Int>();

        public void EnsureAround(Vector3 position, float margin)
        {
            // Chunk coordinates come from world position divided by 8. For example, x = 20 with a
            // margin of 10 covers chunks floor(10/8) = 1 to floor(30/8) = 3.
            int minX = Mathf.FloorToInt((position.x - margin) / 8f);
            int maxX = Mathf.FloorToInt((position.x + margin) / 8f);
            int minZ = Mathf.FloorToInt((position.z - margin) / 8f);
            int maxZ = Mathf.FloorToInt((position.z + margin) / 8f);
            for (int x = minX; x <= maxX; x++)
                for (int z = minZ; z <= maxZ; z++) Generate(new Vector2Int(x, z));
        }

        private void Generate(Vector2Int chunk)
        {
            // Skips chunks already in the set, so calling EnsureAround again over the same area
            // builds nothing new.
            if (!chunks.Add(chunk)) return;
            VoxelMesh mesh = new VoxelMesh(0.5f);
            for (int x = chunk.x * 16; x < (chunk.x + 1) * 16; x++)
                for (int z = chunk.y * 16; z < (chunk.y + 1) * 16; z++)
                {
                    float radius = Mathf.Sqrt(x * (float)x + z * (float)z);
                    // Columns inside a disc of radius 49, bent by up to 3 by a sine-cosine ripple,
                    // are left empty.
                    if (radius <= 49f + 3f * Mathf.Sin(x * 0.21f) * Mathf.Cos(z * 0.19f)) continue;
                    // PerlinNoise gives about 0 to 1, so the colour factor lies near 0.94 to 1.06.
                    float variation = .94f + Mathf.PerlinNoise(x * .31f, z * .31f) * .12f;
                    // Fills four layers, y from -4 to -1: grass on top at -1, one colour at -2 and
                    // another below it.
                    for (int y = -4; y < 0; y++)
                        mesh.Set(x, y, z, (y == -1 ? VoxelPalette.Grass :
                            VoxelPalette.Hex(y == -2 ? "718D87" : "526F80")) * variation);
                }
            // A mesh object is attached only if at least one column fell outside the disc.
            if (mesh.Cells.Count > 0) mesh.Attach(transform, $"Frontier ground {chunk.x}, {chunk.y}");
        }
    }
}
