/*
 * Builds the voxel visual for a wall, forge, core or cannon from a seed, and for cannons derives
 * combat stats from a seeded CannonRoll, the chosen weapon, the level and global multipliers.
 * Start generates once unless Generate or RestoreCheckpoint already ran, and Generate swaps any
 * existing "Voxel Visual" child for a new one. Stats come from the roll until RestoreCheckpoint or
 * Merge sets inherited, after which the stored quality, cadence and range factor are used. Merge
 * needs CanMerge to pass; it averages both cannons' stats, raises the level by one, destroys the
 * donor and regenerates with the same seed.
 */
using Fortress.Persistence;
using UnityEngine;

namespace Fortress.Voxel
{
    /// <summary> Adds authored voxel art to a logical building and keeps the build deterministic. </summary>
    public sealed class VoxelBuilding : MonoBehaviour
    {
        public VoxelBuildingKind kind;
        [SerializeField] int seed;
        /// <summary>
        /// Seed for which weaponId was chosen; Generate picks a new weapon when the seed differs,
        /// so a restored cannon keeps its saved weapon.
        /// </summary>
        int weaponSeed;

        /// <summary>
        /// Stored unclamped; every reader goes through Level, which clamps to 1..10.
        /// </summary>
        [SerializeField] int level = 1;
        [SerializeField] int weaponId = -1;
        /// <summary>
        /// While false, Quality, Cadence and RangeFactor ignore the serialized fields and read the
        /// roll.
        /// </summary>
        [SerializeField] bool inherited;
        [SerializeField] float quality = 1f, cadence = 1f, rangeFactor = 1f;
        /// <summary>
        /// Set by Generate, so Start does not rebuild a building that was already generated or
        /// restored.
        /// </summary>
        bool built;
        /// <summary>
        /// Only assigned for walls; SetWallTop toggles it.
        /// </summary>
        Transform cap;
        public int Level => Mathf.Clamp(level, 1, 10);
        /// <summary>
        /// Doubles per level: level 1 gives 1, level 4 gives 8, level 10 gives 512.
        /// </summary>
        public int Mass => 1 << (Level - 1);
        public float Quality => inherited ? quality : Roll.Quality;
        /// <summary>
        /// Rolled interval relative to the element's base, e.g. rolled 0.9 over base 1.2 gives
        /// 0.75.
        /// </summary>
        public float Cadence => inherited ? cadence : Roll.Interval / VoxelBalance.Current.Spec(Roll.Element).interval;
        public float RangeFactor => inherited ? rangeFactor : Roll.Range / VoxelBalance.Current.Spec(Roll.Element).range;
        /// <summary>
        /// A negative weaponId falls back to the weapon picked from seed and element.
        /// </summary>
        public WeaponSpec Weapon => weaponId < 0 ? WeaponCatalog.ForUnlocked(seed, Roll.Element) : WeaponCatalog.Get(weaponId);
        public float Range => VoxelBalance.Current.Spec(Roll.Element).range * RangeFactor * Weapon.RangeMultiplier;
        public CannonRoll Roll { get; private set; }
        public int Seed => seed;
        /// <summary>
        /// Level adds a factor of 3 per step (level 3 is 9x); a rank adds damagePerRank each, and
        /// absent perk or upgrade singletons count as 1. Non-cannons deal 0.
        /// </summary>
        public float Damage => kind == VoxelBuildingKind.Cannon
            ? VoxelBalance.Current.Spec(Roll.Element).damage * Quality * Cadence * Weapon.DamageMultiplier * Mathf.Pow(3f, Level - 1) * (1f + Rank * VoxelBalance.Current.damagePerRank) * (FortressPerkSystem.Instance != null ? FortressPerkSystem.Instance.DamageMultiplier : 1f) * (SurvivorUpgrades.Instance != null ? SurvivorUpgrades.Instance.DamageMultiplier : 1f)
                : 0f;

        /// <summary>
        /// Rank haste and attack speed divide the interval, so they shorten it: rank 2 with
        /// hastePerRank 0.1 divides by 1.2. Non-cannons report 1.
        /// </summary>
        public float Interval => kind == VoxelBuildingKind.Cannon
            ? VoxelBalance.Current.Spec(Roll.Element).interval * Cadence * Weapon.IntervalMultiplier / ((1f + Rank * VoxelBalance.Current.hastePerRank) * (SurvivorUpgrades.Instance != null ? SurvivorUpgrades.Instance.AttackSpeedMultiplier : 1f)) : 1f;
        /// <summary>
        /// Research rank for this cannon's element, or 0 without ForgeResearch.
        /// </summary>
        public int Rank => ForgeResearch.Instance != null ? ForgeResearch.Instance.Rank(Roll.Element) : 0;
        void Start()
        {
            // Seed 0 means unset; the drawn seed is at least 1, so it is never treated as unset
            // again.
            if (!built) Generate(seed == 0 ? Random.Range(1, int.MaxValue) : seed);
        }

        public void Generate(int newSeed)
        {
            seed = newSeed;
            built = true;

            // Replace rather than layering another coordinate system over an
            // older static cube so saved checkpoints remain unambiguous.
            Transform old = transform.Find("Voxel Visual");
            if (old != null)
            {
                // Destroy is deferred in play mode, so the old child is renamed and hidden first
                // to keep later lookups of "Voxel Visual" from finding it.
                old.name = "Retired Voxel Visual";
                old.gameObject.SetActive(false);
                if (Application.isPlaying) Destroy(old.gameObject);
                else DestroyImmediate(old.gameObject);
            }

            Transform visual = new GameObject("Voxel Visual").transform;
            visual.SetParent(transform, false);

            switch (kind)
            {
                case VoxelBuildingKind.Wall:
                    VoxelModels.Wall(seed, false).Attach(visual, "Masonry");
                    cap = VoxelModels.Wall(seed, true).Attach(visual, "Crenellations").transform;
                    break;
                case VoxelBuildingKind.Forge: VoxelModels.Forge().Attach(visual, "Kiln"); break;
                case VoxelBuildingKind.Core: VoxelModels.Core().Attach(visual, "Keep"); break;
                case VoxelBuildingKind.Cannon:
                    // Rebuilt from the seed, so the same seed always yields the same element and
                    // rolls.
                    Roll = new CannonRoll(seed);
                    // Keeps a saved weaponId only when weaponSeed already matches this seed.
                    if (weaponId < 0 || weaponSeed != seed) weaponId = WeaponCatalog.ForUnlocked(seed, Roll.Element).Id;
                    weaponSeed = seed;
                    VoxelModels.CannonBase(seed).Attach(visual, "Foundation");
                    Transform head = new GameObject("Head").transform;
                    head.SetParent(visual, false);
                    head.localPosition = Vector3.up * 0.8f;
                    Transform muzzle = new GameObject("Muzzle").transform;
                    muzzle.SetParent(head, false);
                    // The muzzle offset depends on the weapon model, and Tower receives both
                    // transforms below.
                    muzzle.localPosition = VoxelWeaponModels.MuzzlePosition(Weapon.Id);
                    VoxelWeaponAnimator.Attach(head, Weapon.Id, Roll.Element);
                    ApplyLevelVisuals(visual, head);
                    GetComponent<Fortress.Buildings.Tower>()?.ConfigureVisual(head, muzzle);
                    // One mark per level in rows of five: level 7 fills x -4..0 at height 1, then
                    // x -4..-3 at height 2.
                    if (Level > 1)
                    {
                        VoxelMesh marks = new VoxelMesh(0.2f);
                        for (int i = 0; i < Level; i++)
                            marks.Set(-4 + i % 5, 1 + i / 5, -6, VoxelBalance.Current.Spec(Roll.Element).color);
                        marks.Attach(visual, "Level marks");
                    }
                    break;
            }
            // Only in play mode, so edit-time generation does not trigger merging.
            if (Application.isPlaying && kind == VoxelBuildingKind.Cannon) AutoCannonMerge.Request();
        }

        /// <summary>
        /// Level 1 gets no armour; head scale grows 2% per level (1.18 at level 10) and plate
        /// height grows by (Level-1)/3, so 1 at level 4 and 3 at level 10.
        /// </summary>
        void ApplyLevelVisuals(Transform visual, Transform head)
        {
            if (Level <= 1) return;
            head.localScale = Vector3.one * (1f + (Level - 1) * 0.02f);
            VoxelMesh m = new VoxelMesh(0.1f); Color c = VoxelBalance.Current.Spec(Roll.Element).color; int mass = (Level - 1) / 3;
            for (int side = -1; side <= 1; side += 2)
            {
                int x = side < 0 ? -10 : 8;
                m.Box(x, 2, -5, 2, 2 + mass, 10, VoxelPalette.Dark);
                // One stripe per level above 1 along each side plate, every third in trim colour.
                for (int i = 0; i < Level - 1; i++) m.Box(x, 4 + mass, -4 + i, 2, 1, 1, i % 3 == 2 ? VoxelPalette.Trim : c);
                if (Level >= 4) m.Box(x, 5, -5, 2, 2 + mass, 2, VoxelPalette.Stone);
                if (Level >= 7) m.Box(x, 5, 3, 2, 3, 2, VoxelPalette.Trim);
            }
            if (Level == 10) m.Box(-3, 2, -7, 6, 3, 2, VoxelPalette.Trim);
            m.Attach(visual, "Tier armour");
        }

        public void RestoreCheckpoint(SavedBuilding s)
        {
            // weaponSeed is set to the saved seed before Generate so the saved weaponId is kept
            // rather than re-picked.
            level = s.level; inherited = true; quality = s.quality; cadence = s.cadence; rangeFactor = s.range; weaponId = s.weaponId; weaponSeed = s.seed;
            Generate(s.seed);
        }
        public void SetWallTop(bool exposed) { if (cap != null) cap.gameObject.SetActive(exposed); }
        /// <summary>
        /// Both built, neither a broken wreck, distinct and active, both cannons of the same
        /// element and level, and that level below 10.
        /// </summary>
        public bool CanMerge(VoxelBuilding donor) => built && donor != null && donor.built && !(GetComponent<Fortress.Buildings.CannonWreck>()?.IsBroken ?? false) && !(donor.GetComponent<Fortress.Buildings.CannonWreck>()?.IsBroken ?? false) && donor != this && isActiveAndEnabled && donor.isActiveAndEnabled && kind == VoxelBuildingKind.Cannon && donor.kind == kind && Level < 10 && Level == donor.Level && Roll.Element == donor.Roll.Element;
        /// <summary>
        /// Predicts post-merge damage: averaged quality and cadence with 3^Level, the factor of the
        /// next level.
        /// </summary>
        public float MergeDamage(VoxelBuilding donor) => VoxelBalance.Current.Spec(Roll.Element).damage * Weapon.DamageMultiplier * (Quality + donor.Quality) * .5f * (Cadence + donor.Cadence) * .5f * Mathf.Pow(3f, Level) * (1f + Rank * VoxelBalance.Current.damagePerRank) * (FortressPerkSystem.Instance != null ? FortressPerkSystem.Instance.DamageMultiplier : 1f) * (SurvivorUpgrades.Instance != null ? SurvivorUpgrades.Instance.DamageMultiplier : 1f);
        public bool Merge(VoxelBuilding donor)
        {
            // Merging is refused unless a GameManager exists and the game is running or paused.
            if (!CanMerge(donor) || Fortress.Core.GameManager.Instance == null || (Fortress.Core.GameManager.Instance.State != Fortress.Core.GameState.Paused && !Fortress.Core.GameManager.Instance.IsRunning)) return false;
            // Reads through the properties, so a side not yet inherited contributes its rolled
            // values.
            quality = (Quality + donor.Quality) * .5f; cadence = (Cadence + donor.Cadence) * .5f;
            rangeFactor = (RangeFactor + donor.RangeFactor) * .5f; inherited = true;
            level = Level + 1; // two same-type qualities are meaningfully combined, never adopted from one side
            // World position halved and rounded to a grid column, e.g. x 6.1 gives column 3.
            Vector2Int donorCell = new Vector2Int(Mathf.RoundToInt(donor.transform.position.x / 2f), Mathf.RoundToInt(donor.transform.position.z / 2f));
            // Destroy the consumed asset before rebuilding this one, so a saved
            // checkpoint cannot contain two cannons occupying the same column
            // merely because the donor's delayed cleanup had not yet run.
            donor.gameObject.SetActive(false); Destroy(donor.gameObject);
            // Same seed keeps the roll, and since weaponSeed already equals it, the weapon too.
            Generate(seed);
            FindAnyObjectByType<Fortress.Buildings.BuildingPlacer>()?.RefreshColumnVisuals(donorCell);
            FortressPerkSystem.Instance?.Refresh(); ArsenalTerritory.Instance?.Refresh(); AutoCannonMerge.Request();
            Fortress.Audio.FortressAudio.Cue("merge");
            return true;
        }
    }
}
