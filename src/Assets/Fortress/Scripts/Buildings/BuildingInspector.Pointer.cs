using UnityEngine;
using UnityEngine.InputSystem;

namespace Fortress.Buildings
{
    public partial class BuildingInspector
    {
        bool TryGetPointerCell(out Vector2Int cell)
        {
            cell = default;
            Pointer pointer = Pointer.current;
            if (pointer == null || targetCamera == null || grid == null)
            {
                return false;
            }

            Ray ray = targetCamera.ScreenPointToRay(pointer.position.ReadValue());
            if (!groundPlane.Raycast(ray, out float enter))
            {
                return false;
            }

            cell = grid.WorldToCell(ray.GetPoint(enter));
            return true;
        }
    }
}
