/*
 * Checks automatic cannon merging in a running scene by spawning cannon fixtures from a shop
 * offer, pausing and unpausing the game, and asserting merge counts, levels, damage and visuals
 * through the check callback. Territory and perk state are checkpointed before the test, and the
 * finally block restores them. It also destroys the fixtures and resets the pause state, whatever
 * a check does.
 */
using System;
using System.Collections.Generic;
using Fortress.Buildings;
using Fortress.Core;
using Fortress.Persistence;
using Fortress.RNG;
using UnityEngine;

namespace Fortress.Voxel
{
    public static class AutoMergeAcceptance
    {
        public static void Run(Action<bool, string> check)
        {
            var manager = GameManager.Instance;
            // Remembered so the finally block returns the game to the same pause state.
            var wasPaused = !manager.IsRunning;
            var original = new RunCheckpointData();
            ArsenalTerritory.Instance.CaptureCheckpoint(original);
            FortressPerkSystem.Instance.CaptureCheckpoint(original);

            // Disable the live cannons so only the test fixtures take part in merging;
            // they are enabled again after the test.
            var frozen = new List<VoxelBuilding>();
            // Every spawned fixture, destroyed in the finally block even if a check throws.
            var fixtures = new List<GameObject>();
            foreach (var building in BuildingRegistry.Buildings)
                if (building != null && building.TryGetComponent(out VoxelBuilding cannon) &&
                    cannon.kind == VoxelBuildingKind.Cannon && cannon.enabled)
                {
                    frozen.Add(cannon);
                    cannon.enabled = false;
                }
            try
            {
            var prefab = UnityEngine.Object.FindAnyObjectByType<BuildingShop>().GetOffer(1).Prefab;
            // Fixtures share one saved seed and stats and differ only in level; they sit 2 units
            // apart in x, and index 3 is raised to y = 2 so the receiver sort puts it first.
            VoxelBuilding Create(int index, int level = 1)
            {
                var position = new Vector3(20 + index * 2, index == 3 ? 2 : 0, 20);
                var go = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
                fixtures.Add(go);
                var voxel = go.GetComponent<VoxelBuilding>();
                voxel.RestoreCheckpoint(new SavedBuilding
                    { seed = 1001, level = level, quality = 1, cadence = 1, range = 1, weaponId = -1 });
                return voxel;
            }

            var a = Create(0);
            var b = Create(1);
            var c = Create(2);
            var receiver = Create(3);
            var receiverDamage = receiver.Damage;
            var weaponId = receiver.Weapon.Id;
            manager.SetPaused(true);
            var autoMerge = manager.GetComponent<AutoCannonMerge>();
            // ResolvePending returns 0 while the game is paused, so nothing merges.
            check(autoMerge.ResolvePending() == 0 && receiver.Level == 1, "Automatic merging waits while the game is paused");
            manager.SetPaused(false);
            // The expected cascade has 3 merges: receiver takes a and reaches level 2, b takes c
            // and reaches level 2, then receiver takes b and reaches level 3.
            check(autoMerge.ResolvePending() == 3 && receiver.Level == 3 && Mathf.Approximately(receiver.Damage, receiverDamage * 9),
                "Automatic cascade combines four equal cannons into level 3 with ninefold damage");
            check(!a.gameObject.activeSelf && !b.gameObject.activeSelf && !c.gameObject.activeSelf &&
                  receiver.Weapon.Id == weaponId,
                "Automatic merge preserves the elevated receiver and its weapon");
            check(receiver.transform.Find("Voxel Visual/Tier armour") != null &&
                  receiver.transform.Find("Voxel Visual/Head").localScale.x > 1,
                "Merged cannon gains baked tier armour and a larger weapon silhouette");

            // Deactivating the receiver keeps it out of later passes, so it cannot absorb the new
            // fixtures.
            receiver.gameObject.SetActive(false);
            var level9 = Create(4, 9);
            Create(5, 9);
            check(autoMerge.ResolvePending() == 1 && level9.Level == 10,
                "Automatic merging reaches level 10");
            // Both level 10 cannons are skipped by the cap, so no merge is expected.
            var atCap = Create(6, 10);
            check(autoMerge.ResolvePending() == 0 && atCap.gameObject.activeSelf && !level9.CanMerge(atCap),
                "Level 10 cannons remain separate at the level cap");

            // A broken cannon must not be merged.
            var repairedA = Create(7);
            var broken = Create(8);
            // After Break, the fixture is expected to be left out of merging, so repairedA has no
            // partner and stays at level 1.
            CannonWreck.Break(broken.GetComponent<Building>());
            check(autoMerge.ResolvePending() == 0 && repairedA.Level == 1 && !repairedA.CanMerge(broken),
                "Broken cannons cannot be consumed by automatic or manual merging");
            }
            finally
            {
                foreach (var go in fixtures)
                    if (go != null)
                    {
                        // Deactivated first because Unity defers Destroy, so the fixtures drop out
                        // of any merge pass in between.
                        go.SetActive(false);
                        UnityEngine.Object.Destroy(go);
                    }
                foreach (var cannon in frozen)
                    if (cannon != null) cannon.enabled = true;
                manager.SetPaused(wasPaused);
                // Queues a merge pass for the re-enabled live cannons.
                AutoCannonMerge.Request();
                // Puts back the cells, territory counters and perks captured before the test.
                ArsenalTerritory.Instance.RestoreCheckpoint(original);
                FortressPerkSystem.Instance.RestoreCheckpoint(original);
            }
        }
    }
}
