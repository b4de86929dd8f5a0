/*
 * Stores a building's stack position (cell, height level, supporting wall count) and its weapon
 * range multiplier, written through Configure. Values are clamped on write and on read, so levels
 * and counts never drop below 0 and the multiplier never below 1, even if edited in the inspector.
 */
using UnityEngine;

namespace Fortress.Buildings
{
public sealed class BuildingStackMember : MonoBehaviour
{
    [SerializeField] private float weaponRangeMultiplier = 1f;
    [SerializeField] private Vector2Int cell;
    [SerializeField] private int heightLevel;
    [SerializeField] private int supportingWallCount;
    [SerializeField] private bool configured;

    public Vector2Int Cell => cell;
    public int HeightLevel => Mathf.Max(0, heightLevel);
    public int SupportingWallCount => Mathf.Max(0, supportingWallCount);
    public float WeaponRangeMultiplier => Mathf.Max(1f, weaponRangeMultiplier);
    public bool IsConfigured => configured;

    public void Configure(Vector2Int gridCell, int level, int wallCount, float rangeMultiplier)
    {
        cell = gridCell;
        heightLevel = Mathf.Max(0, level);
        supportingWallCount = Mathf.Max(0, wallCount);
        weaponRangeMultiplier = Mathf.Max(1f, rangeMultiplier);
        configured = true;
    }
}
}
