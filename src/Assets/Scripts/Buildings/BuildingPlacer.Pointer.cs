using UnityEngine;

namespace Fortress.Buildings
{
public partial class BuildingPlacer
{
    // Сначала луч попадает в коллайдеры построек (крыша стены выбирает свою колонну), затем в землю.
    public bool TryGetCellAtScreenPosition(Vector2 screenPosition, out Vector2Int cell)
    {
        cell = default;
        if (targetCamera == null || grid == null)
        {
            return false;
        }

        Ray ray = targetCamera.ScreenPointToRay(screenPosition);
        float nearest = float.PositiveInfinity;
        // Only the nearest hit distance is kept. The test uses each collider's axis-aligned
        // bounds, not its exact shape.
        foreach (Building building in BuildingRegistry.Buildings)
        {
            Collider hitBox = building != null ? building.GetComponent<Collider>() : null;
            if (hitBox != null && hitBox.bounds.IntersectRay(ray, out float distance) && distance < nearest)
            {
                nearest = distance;
            }
        }

        // The ground plane is used only when no building bounds were hit. It fails when the ray
        // never reaches the plane.
        if (float.IsPositiveInfinity(nearest) && !groundPlane.Raycast(ray, out nearest))
        {
            return false;
        }

        // When a building was hit, the point lies on its bounds box, so the cell under that box
        // face is returned.
        cell = grid.WorldToCell(ray.GetPoint(nearest));
        return true;
    }
}
}
