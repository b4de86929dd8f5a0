/*
 * Switches a wall segment's visuals for its level and its position in a stack. If a VoxelBuilding
 * component is present, Refresh only tells it whether to show the wall top (top wall with nothing
 * mounted) and ignores the level. Otherwise it enables one WallLevel child under Visual, and
 * enables the MountedTop child when the top wall carries a building.
 */
using UnityEngine;
using Fortress.Voxel;

namespace Fortress.Art
{
    /// <summary>
    /// Shows the active stone-wall tier and the mounted-top part when a building
    /// is mounted on the top wall.
    /// </summary>
    public sealed class WallStackVisual : MonoBehaviour
    {
        private const string VisualRoot = "Visual";
        private static readonly string[] LevelNames =
        {
            "WallLevel1", "WallLevel2", "WallLevel3", "WallLevel4"
        };

        public void Refresh(int zeroBasedLevel, bool isTopWall, bool hasMountedBuilding)
        {
            VoxelBuilding block = GetComponent<VoxelBuilding>();
            if (block != null)
            {
                block.SetWallTop(isTopWall && !hasMountedBuilding);
                return;
            }

            Transform visual = transform.Find(VisualRoot);
            if (visual == null) return;

            // Out-of-range levels clamp, e.g. 7 shows WallLevel4 and -1 shows WallLevel1.
            int active = Mathf.Clamp(zeroBasedLevel, 0, LevelNames.Length - 1);
            for (int index = 0; index < LevelNames.Length; index++)
            {
                Transform level = visual.Find(LevelNames[index]);
                if (level != null) level.gameObject.SetActive(index == active);
            }

            Transform mountRegion = visual.Find("MountedTop");
            if (mountRegion != null)
                mountRegion.gameObject.SetActive(isTopWall && hasMountedBuilding);
        }
    }
}
