/*
 * Acceptance checks for siege behaviour: checkpoint migration of weapon identity, walls that block
 * enemy paths, cannons that collapse into wrecks, repair rules and the wave count used for the
 * leaderboard. Run decodes two JSON snapshots, then builds a wall with a cannon stacked on the
 * same cell far from the play area and drives it through destruction. Both objects are deactivated
 * and destroyed in a finally block.
 */
using Fortress.RNG;
using Fortress.Buildings;
using Fortress.Combat;
using Fortress.Core;
using Fortress.Enemies;
using Fortress.Persistence;
using Fortress.UI;
using Fortress.Waves;
using UnityEngine;

namespace Fortress.Voxel
{
    public static class SiegeAcceptance
    {
        public static void Run(System.Action<bool, string> check)
        {
            BuildingShop shop = Object.FindAnyObjectByType<BuildingShop>();
            RunCheckpointData legacy = RunCheckpoint.DecodeSnapshot("{\"buildings\":[{\"kind\":2,\"seed\":12}]} ");
            // The first snapshot has no weaponId field, so decoding must give -1.
            check(legacy.buildings[0].weaponId == -1, "Legacy checkpoint migrates absent weapon identity to the seed fallback");
            RunCheckpointData exact = RunCheckpoint.DecodeSnapshot("{\"buildings\":[{\"kind\":2,\"seed\":12,\"weaponId\":16}]} ");
            check(exact.buildings[0].weaponId == 16, "Current checkpoint retains its explicit weapon identity");

            Vector2Int cell = new Vector2Int(50, 50);
            // Wall and cannon use the same stack cell (50, 50). The cannon is placed 1.65 units up
            // and configured one level above the wall.
            GameObject support = Object.Instantiate(shop.CheckpointBuildingData((int)VoxelBuildingKind.Wall).Prefab,
                new Vector3(100f, 0f, 100f), Quaternion.identity);
            GameObject cannon = Object.Instantiate(shop.CheckpointBuildingData((int)VoxelBuildingKind.Cannon).Prefab,
                new Vector3(100f, 1.65f, 100f), Quaternion.identity);
            try
            {
                support.GetComponent<BuildingStackMember>().Configure(cell, 0, 0, 1f);
                cannon.GetComponent<BuildingStackMember>().Configure(cell, 1, 1, 1.1f);
                Vector3 start = new Vector3(100f, 0f, 110f), target = new Vector3(100f, 0f, 90f);
                // A route from z = 110 to z = 90 at x = 100 passes through the wall's position.
                bool blocked = Enemy.TryFindBlockingWall(start, target, out Building blocker);
                check(blocked && blocker == support.GetComponent<Building>(), "Live remote wall intercepts the path to the core");
                // The same route shifted 4 units along x must miss the wall.
                check(!Enemy.TryFindBlockingWall(new Vector3(104f, 0f, 110f), new Vector3(104f, 0f, 90f), out _),
                    "Clear route beside the wall remains traversable");

                VoxelBuilding attached = cannon.GetComponent<VoxelBuilding>();
                int attachmentSeed = 1;
                while (new CannonRoll(attachmentSeed).Element != CannonElement.Lightning) attachmentSeed++;
                // Level 2 is a lower tier than weapon 16 would need; the check confirms the saved
                // id is kept anyway.
                attached.RestoreCheckpoint(new SavedBuilding
                {
                    seed = attachmentSeed, level = 2, quality = 1f, cadence = 1f, range = 1f, weaponId = 16
                });
                check(attached.Weapon.Id == 16, "Saved unlocked weapon identity survives a lower profile tier");
                // Rebuilding from the seed alone must not replace the restored weapon.
                attached.Generate(attachmentSeed);
                check(attached.Weapon.Id == 16, "Rebuilding a cannon preserves its weapon identity");

                // Damage far above any health pool destroys the wall in one hit.
                support.GetComponent<Building>().Health.TakeDamage(1000000f);
                check(!support.activeSelf && cannon.activeSelf && cannon.GetComponent<CannonWreck>() != null &&
                    cannon.GetComponent<CannonWreck>().IsBroken, "Destroyed support leaves a repairable cannon wreck");
                // The cannon is expected to drop from 1.65 to 0, the height of the remaining
                // support with no wall under it.
                check(cannon.transform.position.y == 0f && cannon.GetComponent<BuildingStackMember>().HeightLevel == 0,
                    "Collapsed cannon falls to the remaining support level");
                check(!cannon.GetComponent<Tower>().enabled && !cannon.GetComponent<Building>().Health.IsAlive, "Wreck cannot fire and remains dead");
                check(!Enemy.TryFindBlockingWall(start, target, out _), "Destroyed wall releases the route");

                RunEconomy economy = Object.FindFirstObjectByType<RunEconomy>();
                int scrapBeforeRepair = economy.Scrap;
                // The check confirms the repair fails and that scrap stays the same.
                check(!cannon.GetComponent<CannonWreck>().TryRepair() && economy.Scrap == scrapBeforeRepair,
                    "Repair during combat is rejected without spending scrap");
                // Wave 12 counts as 11 while its attack is still being cleared and as 12 once
                // preparation for the next wave starts.
                check(FortressProgression.CompletedWaveCount(12, WavePhase.Clearing) == 11 &&
                    FortressProgression.CompletedWaveCount(12, WavePhase.Preparing) == 12,
                    "Leaderboard counts completed waves, excluding the failed attack");
            }
            finally
            {
                // The null checks skip objects Unity already reports as destroyed; each survivor
                // is deactivated before its deferred Destroy.
                if (support != null)
                {
                    support.SetActive(false);
                    Object.Destroy(support);
                }
                if (cannon != null)
                {
                    cannon.SetActive(false);
                    Object.Destroy(cannon);
                }
            }
        }
    }
}
