/*
 * Maps world positions to square cells on the XZ plane and height levels on Y, and answers
 * placement questions from a lookup rebuilt from BuildingRegistry. The lookup is rebuilt only when
 * registry changes have marked it dirty and a query runs, so calls between changes reuse it.
 * Stacked buildings are found by cell and level; ground-level queries use level 0. The playable
 * area comes from ArsenalTerritory when one exists, otherwise from a square of radiusInCells
 * around the origin.
 */
using System.Collections.Generic;
using Fortress.Voxel;
using UnityEngine;

namespace Fortress.Buildings
{
    /// <summary>
    /// Building placement grid around the fortress core.
    /// </summary>
    public class BuildingGrid : MonoBehaviour
    {
        [SerializeField] float cellSize = 2f;
        [SerializeField] int radiusInCells = 6;
        [SerializeField] float wallLevelHeight = 1.65f;
        [SerializeField] int maxWallStackLevels = 4;
        // (cell, level) → building lookup, rebuilt when the registry changes.
        readonly Dictionary<StackSlot, Building> occupied = new Dictionary<StackSlot, Building>();
        /// <summary>
        /// Starts dirty so the first query builds the lookup even if no registry change has
        /// happened yet.
        /// </summary>
        bool occupancyDirty = true;

        public float CellSize => cellSize;
        public int RadiusInCells => radiusInCells;
        /// <summary>
        /// Floored at 0.1 so level-to-height conversion and the reverse division in the rebuild
        /// never use zero.
        /// </summary>
        public float WallLevelHeight => Mathf.Max(0.1f, wallLevelHeight);
        public int MaxWallStackLevels => Mathf.Max(1, maxWallStackLevels);

        void OnEnable()
        {
            BuildingRegistry.Changed += MarkDirty;
            // Marked again on enable because registry changes made while the grid was disabled
            // were not heard.
            MarkDirty();
        }

        void OnDisable()
        {
            BuildingRegistry.Changed -= MarkDirty;
        }

        public Vector2Int WorldToCell(Vector3 worldPosition)
        {
            // Rounds to the nearest cell centre: with cellSize 2, x = 3.1 gives 1.55, which rounds
            // to cell 2.
            return new Vector2Int(
                Mathf.RoundToInt(worldPosition.x / cellSize),
                Mathf.RoundToInt(worldPosition.z / cellSize));
        }

        public Vector3 CellToWorld(Vector2Int cell)
        {
            return CellToWorld(cell, 0);
        }

        public Vector3 CellToWorld(Vector2Int cell, int heightLevel)
        {
            return new Vector3(
                cell.x * cellSize,
                Mathf.Max(0, heightLevel) * WallLevelHeight,
                cell.y * cellSize);
        }

        public bool IsInside(Vector2Int cell)
        {
            if (ArsenalTerritory.Instance != null)
            {
                return ArsenalTerritory.Instance.Contains(cell);
            }

            // The fallback area is a square, so with radius 6 the cells from -6 to 6 on each axis
            // are inside, 169 in total.
            return Mathf.Abs(cell.x) <= radiusInCells
                && Mathf.Abs(cell.y) <= radiusInCells;
        }

        public bool IsConnectedToFortress(Vector2Int cell)
        {
            // Only the four orthogonal neighbours at level 0 count; a diagonal building does not
            // connect.
            return GetBuilding(cell + Vector2Int.up) != null
                || GetBuilding(cell + Vector2Int.down) != null
                || GetBuilding(cell + Vector2Int.left) != null
                || GetBuilding(cell + Vector2Int.right) != null;
        }

        public bool IsFree(Vector2Int cell)
        {
            return IsInside(cell) && GetBuilding(cell) == null;
        }

        public Building GetBuilding(Vector2Int cell)
        {
            return GetBuilding(cell, 0);
        }

        public Building GetBuilding(Vector2Int cell, int heightLevel)
        {
            RebuildOccupancyIfNeeded();
            return occupied.TryGetValue(new StackSlot(cell, heightLevel), out Building building) ? building : null;
        }

        public bool TryGetTopBuilding(Vector2Int cell, out Building building, out int heightLevel)
        {
            RebuildOccupancyIfNeeded();
            // Scans from the highest allowed level down to 0, which covers MaxWallStackLevels + 1
            // levels, so the first hit is the top of the stack.
            for (int level = MaxWallStackLevels; level >= 0; level--)
            {
                if (occupied.TryGetValue(new StackSlot(cell, level), out building) && building != null)
                {
                    heightLevel = level;
                    return true;
                }
            }

            building = null;
            heightLevel = -1;
            return false;
        }

        public bool HasContinuousWallSupport(Vector2Int cell, int levelCount)
        {
            // Zero or negative level counts need no support, which lets a ground-level placement
            // pass.
            if (levelCount <= 0)
            {
                return true;
            }

            RebuildOccupancyIfNeeded();
            // Every level from 0 to levelCount - 1 must hold a supporting building; one gap or
            // non-wall level fails the whole column.
            for (int level = 0; level < levelCount; level++)
            {
                Building building = GetBuilding(cell, level);
                if (building == null || building.Data == null || !building.Data.CanSupportBuilding)
                {
                    return false;
                }
            }

            return true;
        }

        public float GetSupportRangeMultiplier(Vector2Int cell, int levelCount)
        {
            float bonus = 0f;
            // Unsupported or empty levels add nothing instead of failing, unlike
            // HasContinuousWallSupport.
            for (int level = 0; level < levelCount; level++)
            {
                Building building = GetBuilding(cell, level);
                if (building != null && building.Data != null && building.Data.CanSupportBuilding)
                {
                    bonus += building.Data.SupportedWeaponRangeBonusPercent;
                }
            }

            // Negative totals are floored at 0, so the multiplier is never below 1.
            return 1f + Mathf.Max(0f, bonus) / 100f;
        }

        public bool TryFindFreeCellNear(Vector2Int origin, out Vector2Int result)
        {
            if (IsFree(origin))
            {
                result = origin;
                return true;
            }

            // Checks square rings of growing size out to twice the radius; the continue keeps only
            // cells on the ring's border, and the first free cell found starts from the corner at
            // (-ring, -ring).
            for (int ring = 1; ring <= radiusInCells * 2; ring++)
            {
                for (int x = -ring; x <= ring; x++)
                {
                    for (int y = -ring; y <= ring; y++)
                    {
                        if (Mathf.Abs(x) != ring && Mathf.Abs(y) != ring)
                        {
                            continue;
                        }

                        Vector2Int candidate = new Vector2Int(origin.x + x, origin.y + y);
                        if (IsFree(candidate))
                        {
                            result = candidate;
                            return true;
                        }
                    }
                }
            }

            // On failure the origin is still written to result, so callers must rely on the return
            // value.
            result = origin;
            return false;
        }

        void MarkDirty()
        {
            occupancyDirty = true;
        }

        void RebuildOccupancyIfNeeded()
        {
            if (!occupancyDirty)
            {
                return;
            }

            occupied.Clear();
            IReadOnlyList<Building> buildings = BuildingRegistry.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                Building building = buildings[i];
                if (building == null)
                {
                    continue;
                }

                BuildingStackMember member = building.GetComponent<BuildingStackMember>();
                // Configured stack members report their own cell and level; other buildings are
                // placed from their transform, with the level taken from height and floored at 0.
                Vector2Int cell = member != null && member.IsConfigured
                    ? member.Cell
                    : WorldToCell(building.transform.position);
                int level = member != null && member.IsConfigured
                    ? member.HeightLevel
                    : Mathf.Max(0, Mathf.RoundToInt(building.transform.position.y / WallLevelHeight));
                // If two buildings map to the same slot, the one later in the registry wins.
                occupied[new StackSlot(cell, level)] = building;
            }

            occupancyDirty = false;
        }

        void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(1f, 1f, 1f, 0.15f);
            // Lines sit on cell edges, half a cell off the centres: with radius 6 and cellSize 2
            // they run from -13 to 13 in steps of 2.
            float extent = (radiusInCells + 0.5f) * cellSize;
            for (int i = -radiusInCells; i <= radiusInCells + 1; i++)
            {
                float offset = (i - 0.5f) * cellSize;
                Gizmos.DrawLine(new Vector3(offset, 0f, -extent), new Vector3(offset, 0f, extent));
                Gizmos.DrawLine(new Vector3(-extent, 0f, offset), new Vector3(extent, 0f, offset));
            }
        }

        readonly struct StackSlot
        {
            readonly Vector2Int cell;
            readonly int level;

            public StackSlot(Vector2Int cell, int level)
            {
                this.cell = cell;
                // Negative levels fold into level 0, so a lookup at -1 finds the ground building.
                this.level = Mathf.Max(0, level);
            }

            public override bool Equals(object obj)
            {
                return obj is StackSlot slot && cell == slot.cell && level == slot.level;
            }
        }
    }
}
