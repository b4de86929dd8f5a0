/*
 * Enums for voxel building kinds, cannon elements, fortress perks, survivor upgrades and weapon
 * patterns, plus a serializable per-cannon spec whose role text gets a multi-line Inspector field.
 */
using System;
using UnityEngine;

namespace Fortress.Voxel
{
    public enum VoxelBuildingKind { Wall, Forge, Cannon, Core }

    public enum CannonElement { Physical, Fire, Ice, Poison, Lightning }
    /// <summary>
    /// None is explicitly -1, while the other perks take 0 to 2.
    /// </summary>
    public enum FortressPerk { BlueprintReserve, ForgeEfficiency, Overcharge, None = -1 }
    public enum SurvivorUpgrade { Thorns, Plating, Regeneration, PoisonShell, FrostShell, LeechShell, Income, Bounty, Power, Haste }
    public enum WeaponPattern { Elemental, Splash, Chain, Pierce, MultiTarget }

    /// <summary>Serializable display, role, damage, and cadence data for one cannon.</summary>
    [Serializable]
    public struct CannonSpec
    {
        public CannonElement element;
        public string title;
        public float damage, interval, range;
        public Color color;
        [TextArea] public string role;
    }
}
