/*
 * Merges matching live cannons automatically. A dirty flag, set by Request or by any
 * BuildingRegistry change, makes LateUpdate call ResolvePending while the game is running and no
 * suspension is active. ResolvePending sorts the eligible cannons so that preferred receivers come
 * first, then merges same-element, same-level pairs one at a time, rescanning after each merge, up
 * to 16 merges per call. Suspend hands out counted handles that block merging until they are
 * disposed.
 */
using System.Collections.Generic;
using Fortress.Buildings;
using Fortress.Core;
using Fortress.RNG;
using UnityEngine;

namespace Fortress.Voxel
{
    public sealed class AutoCannonMerge : MonoBehaviour
    {
        /// <summary>
        /// A single component on the GameManager object; Request finds it or adds it.
        /// </summary>
        static AutoCannonMerge instance;
        public int TotalMerges { get; private set; }

        readonly List<VoxelBuilding> cannons = new();
        readonly Dictionary<int, VoxelBuilding> candidates = new();
        /// <summary>
        /// Starts true, so the first running frame does a pass.
        /// </summary>
        bool dirty = true;
        int suspensions;

        public static void Request()
        {
            if (instance == null)
            {
                var manager = GameManager.Instance;
                if (manager == null) return;
                instance = manager.GetComponent<AutoCannonMerge>();
                if (instance == null) instance = manager.gameObject.AddComponent<AutoCannonMerge>();
            }
            // Only marks work; merging waits for LateUpdate or a direct ResolvePending call.
            instance.dirty = true;
        }

        void Awake() => instance = this;
        void OnEnable() => BuildingRegistry.Changed += Request;
        void OnDisable() => BuildingRegistry.Changed -= Request;
        void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        void LateUpdate()
        {
            if (!dirty || suspensions > 0 || GameManager.Instance == null ||
                !GameManager.Instance.IsRunning) return;
            ResolvePending();
        }

        /// <summary>
        /// Suspends automatic merging until every returned handle is disposed.
        /// </summary>
        public static System.IDisposable Suspend()
        {
            Request();
            // If no manager exists, instance is null and the handle does nothing.
            return new Suspension(instance);
        }

        sealed class Suspension : System.IDisposable
        {
            AutoCannonMerge owner;

            public Suspension(AutoCannonMerge value)
            {
                owner = value;
                if (owner != null) owner.suspensions++;
            }

            public void Dispose()
            {
                // owner is cleared on the first dispose, so disposing twice decrements only once.
                if (owner == null) return;
                owner.suspensions--;
                // Changes made while suspended are picked up by the next pass.
                owner.dirty = true;
                owner = null;
            }
        }

        public int ResolvePending()
        {
            if (suspensions > 0 || GameManager.Instance == null || !GameManager.Instance.IsRunning)
                return 0;
            // Cleared before the scan, so a Request raised during merging sets it again.
            dirty = false;
            cannons.Clear();
            // Eligible cannons are alive, active and enabled, and not a broken wreck.
            foreach (var building in BuildingRegistry.Buildings)
                if (building != null && building.Health != null && building.Health.IsAlive &&
                    building.TryGetComponent<VoxelBuilding>(out var cannon) &&
                    cannon.kind == VoxelBuildingKind.Cannon && cannon.isActiveAndEnabled &&
                    !(cannon.GetComponent<Fortress.Buildings.CannonWreck>()?.IsBroken ?? false))
                    cannons.Add(cannon);
            cannons.Sort(CompareReceiver);

            var merges = 0;
            while (merges < 16)
            {
                candidates.Clear();
                var merged = false;
                foreach (var cannon in cannons)
                {
                    if (cannon == null || !cannon.isActiveAndEnabled ||
                        cannon.Level >= 10) continue;
                    // Levels reaching this line are below 10, so element times 10 plus level is
                    // unique per pair; element 2 at level 3 gives 23.
                    var key = (int)cannon.Roll.Element * 10 + cannon.Level;
                    // The first cannon per key in sorted order is the receiver; when CanMerge
                    // fails, the later cannon takes over the key.
                    if (candidates.TryGetValue(key, out var receiver) && receiver.CanMerge(cannon))
                    {
                        // A failed Merge leaves the existing receiver in place for the key.
                        if (!receiver.Merge(cannon)) continue;
                        merges++;
                        merged = true;
                        // Levels have changed, so the scan starts over with a fresh candidate map.
                        break;
                    }
                    candidates[key] = cannon;
                }
                if (!merged) break;
            }
            TotalMerges += merges;
            if (merges > 0)
                Object.FindAnyObjectByType<Fortress.UI.FortressHudView>()?.ShowStatusMessage(
                    $"Автослияние: {merges} · уровень и урон повышены", 2.5f);
            // Reaching the cap leaves the rest of the work for the next LateUpdate.
            if (merges >= 16) dirty = true;
            return merges;
        }

        static int CompareReceiver(VoxelBuilding a, VoxelBuilding b)
        {
            // Highest cannon first, then smaller x, smaller z and smaller seed, so receivers are
            // chosen deterministically.
            var height = b.transform.position.y.CompareTo(a.transform.position.y);
            if (height != 0) return height;
            var x = a.transform.position.x.CompareTo(b.transform.position.x);
            if (x != 0) return x;
            var z = a.transform.position.z.CompareTo(b.transform.position.z);
            return z != 0 ? z : a.Seed.CompareTo(b.Seed);
        }
    }
}
