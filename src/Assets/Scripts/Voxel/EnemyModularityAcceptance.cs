/*
 * Verifies the modular enemy voxel builder on several points. Selection per seed must be
 * repeatable and reach every variant, and every head/body/legs/arms index tuple must map to a
 * distinct combination value. Each module must also build distinct, face-connected geometry that
 * carries a role badge where expected. Signature reduces a mesh to an order-independent 64-bit
 * hash for comparisons, and Connected flood-fills cells to detect detached parts. Unity's global
 * Random state is recorded at the start and compared at the end to show generation leaves it
 * untouched.
 */
using System;
using System.Collections.Generic;
using Fortress.Enemies;
using UnityEngine;

namespace Fortress.Voxel
{
    /// <summary>Deterministic acceptance for independently selectable enemy voxel modules.</summary>
    public static class EnemyModularityAcceptance
    {
        public static void Run(Action<bool, string> check)
        {
            check(VoxelEnemyParts.CombinationCount == 10000, "Enemy modules: 10 heads × 10 bodies × 10 legs × 10 arms = 10,000 combinations");

            UnityEngine.Random.State previous = UnityEngine.Random.state;
            bool[,] uniqueSlots = new bool[4, VoxelEnemyParts.VariantsPerPart];
            // Each seed is selected twice, and a mismatch throws rather than reporting, so
            // nondeterminism aborts the whole run. Between them, the 1000 seeds must hit every
            // index in each of the four slots.
            for (int seed = 0; seed < 1000; seed++)
            {
                VoxelEnemyParts.Selection first = VoxelEnemyParts.Select(seed);
                VoxelEnemyParts.Selection second = VoxelEnemyParts.Select(seed);
                if (first.Combination != second.Combination)
                    throw new InvalidOperationException("Enemy seed is not deterministic.");
                uniqueSlots[0, first.Head] = uniqueSlots[1, first.Body] = uniqueSlots[2, first.Legs] = uniqueSlots[3, first.Arms] = true;
            }
            bool coversEverySlot = true;
            for (int slot = 0; slot < 4; slot++)
                for (int item = 0; item < VoxelEnemyParts.VariantsPerPart; item++)
                    coversEverySlot &= uniqueSlots[slot, item];
            check(coversEverySlot, "Enemy seeds reach all 10 choices in each of four module slots");

            bool modulesDistinct = true, connected = true, badgesPresent = true;
            HashSet<int> observedCombinations = new HashSet<int>();
            // All index tuples are enumerated; if two tuples shared a Combination value, the set
            // would end up smaller than CombinationCount.
            for (int head = 0; head < VoxelEnemyParts.VariantsPerPart; head++)
                for (int body = 0; body < VoxelEnemyParts.VariantsPerPart; body++)
                    for (int legs = 0; legs < VoxelEnemyParts.VariantsPerPart; legs++)
                        for (int arms = 0; arms < VoxelEnemyParts.VariantsPerPart; arms++)
                            observedCombinations.Add(new VoxelEnemyParts.Selection(head, body, legs, arms).Combination);
            check(observedCombinations.Count == VoxelEnemyParts.CombinationCount, "Enemy selection supports every independent module combination");

            foreach (EnemyRole role in Enum.GetValues(typeof(EnemyRole)))
            {
                for (int slot = 0; slot < 4; slot++)
                {
                    HashSet<ulong> signatures = new HashSet<ulong>();
                    for (int item = 0; item < VoxelEnemyParts.VariantsPerPart; item++)
                    {
                        // Only the slot under test varies while the other three stay at variant 0,
                        // so a duplicate signature points to that slot. Tanks are built with the
                        // heavy flag so their overlay is part of the comparison.
                        var selection = new VoxelEnemyParts.Selection(slot == 0 ? item : 0, slot == 1 ? item : 0, slot == 2 ? item : 0, slot == 3 ? item : 0);
                        VoxelMesh mesh = VoxelEnemyParts.Build(selection, role == EnemyRole.Tank, false, role);
                        ulong signature = Signature(mesh);
                        signatures.Add(signature);
                        connected &= Connected(mesh);
                        // Every role except Raider must have a cell at (0, 17, 0) whose alpha
                        // exceeds 1, the marker of an emissive colour.
                        if (role != EnemyRole.Raider) badgesPresent &= mesh.Cells.TryGetValue(new Vector3Int(0, 17, 0), out Color badge) && badge.a > 1f;
                    }
                    modulesDistinct &= signatures.Count == VoxelEnemyParts.VariantsPerPart;
                }
            }
            check(modulesDistinct, "All 40 enemy modules produce distinct voxel geometry/colours, including tank overlays");
            check(connected, "Enemy modules connect without floating body parts (160 role/module fixtures)");
            check(badgesPresent, "Healer, tank and booster retain an elevated emissive role badge across all modules");

            // The same seed built twice must give the same signature. The heavy Raider build must
            // contain the cell (-6, 8, -2), and the Healer build with the third flag set must
            // contain (0, 14, -3).
            VoxelMesh orderA = VoxelEnemyParts.Build(9137, false, true, EnemyRole.Healer);
            VoxelMesh orderB = VoxelEnemyParts.Build(9137, false, true, EnemyRole.Healer);
            check(Signature(orderA) == Signature(orderB), "Enemy seed reproduces identical complete voxel mesh");
            VoxelMesh heavy = VoxelEnemyParts.Build(9137, true, false, EnemyRole.Raider);
            check(heavy.Cells.ContainsKey(new Vector3Int(-6, 8, -2)) && orderA.Cells.ContainsKey(new Vector3Int(0, 14, -3)),
                "Heavy shoulders and runner crest survive random module assembly");
            // Comparing the JSON of the two Random.State values checks that nothing above consumed
            // or reseeded the global Random.
            check(JsonUtility.ToJson(previous) == JsonUtility.ToJson(UnityEngine.Random.state), "Enemy module selection and mesh generation do not mutate global gameplay RNG");
        }

        /// <summary>
        /// Sorts cells by x, then y, then z, so dictionary enumeration order cannot change the
        /// result. Each coordinate and the packed RGBA bytes are then folded in by
        /// XOR-then-multiply, the 64-bit FNV-1a scheme. Colours pass through Color32, so each
        /// channel is quantised to a byte before hashing.
        /// </summary>
        private static ulong Signature(VoxelMesh mesh)
        {
            List<Vector3Int> keys = new List<Vector3Int>(mesh.Cells.Keys);
            keys.Sort((a, b) => a.x == b.x ? a.y == b.y ? a.z.CompareTo(b.z) : a.y.CompareTo(b.y) : a.x.CompareTo(b.x));
            ulong hash = 14695981039346656037UL;
            foreach (Vector3Int key in keys)
            {
                Color32 color = mesh.Cells[key];
                hash = (hash ^ (uint)key.x) * 1099511628211UL;
                hash = (hash ^ (uint)key.y) * 1099511628211UL;
                hash = (hash ^ (uint)key.z) * 1099511628211UL;
                uint colour = color.r | ((uint)color.g << 8) | ((uint)color.b << 16) | ((uint)color.a << 24);
                hash = (hash ^ colour) * 1099511628211UL;
            }
            return hash;
        }

        /// <summary>
        /// Runs a breadth-first flood fill from an arbitrary cell over the six face neighbours. The
        /// mesh counts as connected only if every cell is reached, so parts touching only at an
        /// edge or corner count as detached, and an empty mesh returns false.
        /// </summary>
        private static bool Connected(VoxelMesh mesh)
        {
            if (mesh.Cells.Count == 0) return false;
            Queue<Vector3Int> queue = new Queue<Vector3Int>();
            HashSet<Vector3Int> reached = new HashSet<Vector3Int>();
            foreach (Vector3Int cell in mesh.Cells.Keys) { queue.Enqueue(cell); reached.Add(cell); break; }
            Vector3Int[] directions = { Vector3Int.left, Vector3Int.right, Vector3Int.up, Vector3Int.down, Vector3Int.forward, Vector3Int.back };
            while (queue.Count > 0)
            {
                Vector3Int cell = queue.Dequeue();
                foreach (Vector3Int direction in directions)
                {
                    Vector3Int neighbour = cell + direction;
                    if (mesh.Cells.ContainsKey(neighbour) && reached.Add(neighbour)) queue.Enqueue(neighbour);
                }
            }
            return reached.Count == mesh.Cells.Count;
        }
    }
}
