/*
 * Captures a building's display stats as a value, either from a placed building's components or
 * from an offer and seed before placement. Describe formats them for the stats panel. Only rolled
 * cannons carry combat stats; other buildings get an upper-cased name, white accent and zero
 * damage. A default instance has Valid false and describes as an empty string.
 */
using System.Text;
using Fortress.Voxel;
using UnityEngine;

namespace Fortress.Buildings
{
/// <summary>
/// Снимок характеристик, не зависящий от того, стоит ли уже постройка в мире.
/// </summary>
public readonly struct BuildingSnapshot
{
    public readonly bool Valid;
    public readonly string Title;
    public readonly Color Accent;
    public readonly string Role;
    public readonly int Level;
    public readonly int Rank;
    public readonly float Damage;
    public readonly float Interval;
    public readonly float Range;
    public readonly float HeightMultiplier;
    public readonly int HeightLevel;
    public readonly int Price;

    /// <summary>
    /// Intervals of 0.01 s or less give 0 instead of dividing by a near-zero value. Example: 12
    /// damage every 0.5 s is 24 DPS.
    /// </summary>
    public float DamagePerSecond => Interval > 0.01f ? Damage / Interval : 0f;

    public BuildingSnapshot(string title, Color accent, string role, int level, int rank,
                            float damage, float interval, float range,
                            float heightMultiplier, int heightLevel, int price)
    {
        Valid = true;
        Title = title;
        Accent = accent;
        Role = role;
        Level = level;
        Rank = rank;
        Damage = damage;
        Interval = interval;
        Range = range;
        HeightMultiplier = heightMultiplier;
        HeightLevel = heightLevel;
        Price = price;
    }

    /// <summary>Текст для панели статистики.</summary>
    public string Describe()
    {
        if (!Valid) return string.Empty;
        StringBuilder sb = new StringBuilder();
        sb.Append(Title);
        if (Level > 1) sb.Append("  ур. ").Append(Level);
        if (Rank > 0) sb.Append("  ·  исследование +").Append(Rank);
        if (Damage > 0f)
        {
            sb.Append('\n').Append($"Урон {Damage:0.#} за {Interval:0.00} с  ·  {DamagePerSecond:0.#} DPS");
            sb.Append('\n').Append($"Радиус {Range:0.#} м");
            // A multiplier of 1.25 prints +25%; values within 0.001 of 1 print nothing.
            if (HeightMultiplier > 1.001f)
                sb.Append($"  (высота +{(HeightMultiplier - 1f) * 100f:0}%)");
        }
        else if (HeightLevel >= 0)
        {
            // The line break is appended even when the text is empty, which happens for Level 0.
            sb.Append('\n').Append(Level > 0 ? "Опора: держит постройку сверху" : string.Empty);
        }
        if (!string.IsNullOrEmpty(Role)) sb.Append('\n').Append(Role);
        return sb.ToString();
    }

    /// <summary>Статистика уже построенной башни; характеристики читаются из компонентов.</summary>
    public static BuildingSnapshot FromBuilding(Building building, float heightMultiplier, int heightLevel)
    {
        if (building == null || building.Data == null) return default;
        VoxelBuilding voxel = building.GetComponent<VoxelBuilding>();
        Tower tower = building.GetComponent<Tower>();
        // A seed of 0 means the cannon was never rolled, so plain building stats are used. A
        // Tower's EffectiveRange takes precedence over voxel range times the height multiplier.
        if (voxel != null && voxel.kind == VoxelBuildingKind.Cannon && voxel.Seed != 0)
        {
            CannonSpec spec = VoxelBalance.Current.Spec(voxel.Roll.Element);
            return new BuildingSnapshot(voxel.Weapon.Title, spec.color, voxel.Weapon.Description,
                voxel.Level, voxel.Rank, voxel.Damage, voxel.Interval,
                tower != null ? tower.EffectiveRange : voxel.Range * heightMultiplier,
                heightMultiplier, heightLevel, building.Data.Price);
        }
        return new BuildingSnapshot(building.Data.DisplayName.ToUpperInvariant(), Color.white, string.Empty,
            voxel != null ? voxel.Level : 1, 0, 0f, 0f, 0f, heightMultiplier, heightLevel, building.Data.Price);
    }

    /// <summary>Превью ролла башни до постройки.</summary>
    public static BuildingSnapshot FromOffer(BuildingData data, int seed, float heightMultiplier, int heightLevel)
    {
        if (data == null) return default;
        if (data.Category == BuildingCategory.Attack && seed != 0)
        {
            CannonRoll roll = new CannonRoll(seed);
            WeaponSpec weapon = WeaponCatalog.ForUnlocked(seed, roll.Element);
            CannonSpec spec = VoxelBalance.Current.Spec(roll.Element);
            int rank = ForgeResearch.Instance != null ? ForgeResearch.Instance.Rank(roll.Element) : 0;
            // Damage stacks multiplicatively, and missing singletons count as 1. Example: roll 10,
            // weapon 1.2, rank 2 at 0.1 per rank gives 10 × 1.2 × 1.2 = 14.4.
            float damage = roll.Damage * weapon.DamageMultiplier * (FortressPerkSystem.Instance != null ? FortressPerkSystem.Instance.DamageMultiplier : 1f) * (1f + rank * VoxelBalance.Current.damagePerRank);
            // Research haste divides the interval. Example: 1 s at rank 2 with 0.05 per rank gives
            // 1 / 1.1 ≈ 0.91 s, which is then divided by the attack speed multiplier.
            float interval = roll.Interval * weapon.IntervalMultiplier / (1f + rank * VoxelBalance.Current.hastePerRank);
            damage *= SurvivorUpgrades.Instance != null ? SurvivorUpgrades.Instance.DamageMultiplier : 1f;
            interval /= SurvivorUpgrades.Instance != null ? SurvivorUpgrades.Instance.AttackSpeedMultiplier : 1f;
            return new BuildingSnapshot(weapon.Title, spec.color, weapon.Description, 1, rank, damage, interval,
                roll.Range * weapon.RangeMultiplier * heightMultiplier, heightMultiplier, heightLevel, data.Price);
        }
        return new BuildingSnapshot(data.DisplayName.ToUpperInvariant(), Color.white, string.Empty, 1, 0,
            0f, 0f, 0f, heightMultiplier, heightLevel, data.Price);
    }
}
}
