/*
 * Lifecycle of one placed building on the grid: Awake sets starting health from its data, OnEnable
 * and OnDisable add and remove the building from BuildingRegistry and the Health death handler,
 * and the death handler decides what collapses. A dying cannon becomes a wreck. A dying core, or a
 * building with no VoxelBuilding, only leaves the registry and stays in the scene. Any other
 * building also takes down everything registered above it on the same stack cell. Cannons above
 * are dropped to its level and wrecked; other buildings are disabled and destroyed.
 */
using System.Collections.Generic;
using Fortress.Combat;
using Fortress.Voxel;
using UnityEngine;

namespace Fortress.Buildings
{
    /// <summary>
    /// Placed building instance. Registers itself while enabled and collapses
    /// the stack above it when its health runs out.
    /// </summary>
    public class Building : MonoBehaviour
    {
        [SerializeField] BuildingData data;
        [SerializeField] Health health;
        /// <summary>
        /// Guards Register and Unregister so the building is added to BuildingRegistry at most once
        /// and removed only if it was added.
        /// </summary>
        bool registered;

        public BuildingData Data => data;
        public Health Health => health;

        public void SetData(BuildingData newData)
        {
            data = newData;
        }

        void Awake()
        {
            if (health == null)
            {
                health = GetComponent<Health>();
            }

            // A data health of 0 or less leaves the Health component at whatever it already holds.
            if (health != null && data != null && data.Health > 0f)
            {
                health.ResetHealth(data.Health);
            }
        }

        void OnEnable()
        {
            if (health != null)
            {
                health.Died += OnHealthDied;
            }
            Register();
        }

        void OnDisable()
        {
            if (health != null)
            {
                health.Died -= OnHealthDied;
            }
            Unregister();
        }

        void OnHealthDied(Health source)
        {
            // A cannon hands its whole collapse to CannonWreck and skips the stack handling below.
            if (TryGetComponent(out VoxelBuilding voxel) && voxel.kind == VoxelBuildingKind.Cannon)
            {
                CannonWreck.Break(this);
                return;
            }

            Unregister();
            // Unregistering comes before this check, so a dying core drops out of the registry but
            // is not disabled or destroyed here.
            if (!TryGetComponent(out VoxelBuilding ownVoxel) || ownVoxel.kind == VoxelBuildingKind.Core)
            {
                return;
            }

            // Collected into a list first because disabling a building runs its OnDisable, which
            // unregisters it, and that must not happen while the registry is being enumerated.
            List<Building> stackedAbove = new List<Building>();
            if (TryGetComponent(out BuildingStackMember member) && member.IsConfigured)
            {
                foreach (Building other in BuildingRegistry.Buildings)
                {
                    if (other != this
                        && other.TryGetComponent(out BuildingStackMember otherMember)
                        && otherMember.IsConfigured
                        && otherMember.Cell == member.Cell
                        && otherMember.HeightLevel > member.HeightLevel)
                    {
                        stackedAbove.Add(other);
                    }
                }
            }

            foreach (Building other in stackedAbove)
            {
                if (other.TryGetComponent(out VoxelBuilding otherVoxel) && otherVoxel.kind == VoxelBuildingKind.Cannon)
                {
                    BuildingStackMember otherMember = other.GetComponent<BuildingStackMember>();
                    // A cannon above falls to the dying building's level, for example from level 3
                    // onto level 1, and its range multiplier is recomputed from the wall levels
                    // below that new position.
                    int level = member.HeightLevel;
                    BuildingGrid grid = FindFirstObjectByType<BuildingGrid>();
                    otherMember.Configure(member.Cell, level, level, grid.GetSupportRangeMultiplier(member.Cell, level));
                    other.transform.position = grid.CellToWorld(member.Cell, level);
                    CannonWreck.Break(other);
                }
                else
                {
                    // Deactivating first runs OnDisable at once, so the building leaves the
                    // registry and its Died handler before the deferred Destroy.
                    other.gameObject.SetActive(false);
                    Destroy(other.gameObject);
                }
            }

            // One change notification after all removals lets listeners such as the grid rebuild
            // their occupancy a single time.
            BuildingRegistry.NotifyChanged();
            gameObject.SetActive(false);
            Destroy(gameObject);
        }

        void Register()
        {
            // A building without data never joins the registry, so the grid and other registry
            // readers do not see it.
            if (registered || data == null)
            {
                return;
            }

            BuildingRegistry.Register(this);
            registered = true;
        }

        void Unregister()
        {
            if (!registered)
            {
                return;
            }

            BuildingRegistry.Unregister(this);
            registered = false;
        }
    }
}
