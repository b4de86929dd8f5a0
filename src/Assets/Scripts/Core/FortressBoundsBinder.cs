/*
 * Keeps the camera bounds in step with the building registry. On enable it subscribes to the
 * registry's change event and syncs once at once, so buildings that already exist are covered
 * before any change fires; each sync registers every non-null building's transform and then
 * recalculates.
 */
using System.Collections.Generic;
using Fortress.Buildings;
using Fortress.CameraSystem;
using UnityEngine;

namespace Fortress.Core
{
    /// Подключает реестр построек к границам камеры.
    public class FortressBoundsBinder : MonoBehaviour
    {
        [SerializeField] private FortressBounds bounds;

        private void OnEnable()
        {
            BuildingRegistry.Changed += SyncBuildings;
            SyncBuildings();
        }

        private void OnDisable()
        {
            BuildingRegistry.Changed -= SyncBuildings;
        }

        private void SyncBuildings()
        {
            if (bounds == null) return;
            IReadOnlyList<Building> buildings = BuildingRegistry.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                if (buildings[i] != null) bounds.Register(buildings[i].transform);
            }
            // Recalculate runs once after the whole list rather than per building, and it still
            // runs when the list is empty.
            bounds.Recalculate();
        }
    }
}
