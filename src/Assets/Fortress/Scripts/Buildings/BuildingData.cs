/*
 * Editor asset holding one building type's settings: shop price and weighting, durability, economy
 * bonuses, wall-stack rules, fortress defence bonuses, prefab and category, and weapon stats.
 * Fields are only read through properties, and a few properties clamp their raw values, so code
 * reading this asset gets the clamped numbers and not the stored ones.
 */
using Fortress.Combat;
using UnityEngine;

namespace Fortress.Buildings
{
    /// <summary>
    /// Immutable-ish definition of a building (SO). Created and tuned in the editor.
    /// </summary>
    [CreateAssetMenu(fileName = "BuildingData", menuName = "Fortress/Building Data", order = 1)]
    public class BuildingData : ScriptableObject
    {
        [Header("Identity")]
        [SerializeField] string displayName = "Cannon";

        [Header("Economy")]
        [SerializeField] int price = 50;

        [Header("Random / Shop")]
        [SerializeField] float weight = 1f;
        [SerializeField] int minimumLevel = 1;

        [Header("Durability")]
        [Tooltip("0 = постройка неразрушаема (пока нет урона по зданиям).")]
        [SerializeField] float health = 0f;
        [Header("Economy — GDD 5.2")]
        [Tooltip("+% к награде за убийство. Складывается аддитивно с другими постройками.")]
        [SerializeField] float killRewardBonusPercent = 0f;
        [Tooltip("+Scrap за каждый тик пассивного дохода.")]
        [SerializeField] float incomePerTick = 0f;

        [Header("Wall Stack — GDD 17.1")]
        [Tooltip("Постройка является несущим уровнем Wall и может держать следующий этаж.")]
        [SerializeField] bool canSupportBuilding;
        [Tooltip("Бонус радиуса оружию сверху. Для Wall стартовое значение 10%.")]
        [SerializeField] float supportedWeaponRangeBonusPercent = 0f;
        [Tooltip("Постройку разрешено устанавливать на непрерывную колонну Wall.")]
        [SerializeField] bool canBeMountedOnWall = true;

        [Header("Fortress Defense — GDD 17.1")]
        [Tooltip("Сколько максимального HP добавляет живая постройка крепости.")]
        [SerializeField] float fortressMaxHealthBonus = 0f;
        [Tooltip("Аддитивное снижение входящего урона крепости в процентах.")]
        [SerializeField] float fortressDamageReductionPercent = 0f;

        [SerializeField] GameObject prefab;
        [SerializeField] BuildingCategory category;

        [Header("Combat")]
        [SerializeField] DamageType damageType = DamageType.Piercing;
        [SerializeField] float damage = 10f;
        [SerializeField] float range = 8f;
        [SerializeField] float fireInterval = 0.8f;
        [SerializeField] float projectileSpeed = 14f;
        [SerializeField] Projectile projectilePrefab;

        public string DisplayName => displayName;
        public GameObject Prefab => prefab;
        public BuildingCategory Category => category;
        public int Price => price;
        public float Weight => weight;
        public int MinimumLevel => minimumLevel;
        public float Health => health;
        public float KillRewardBonusPercent => killRewardBonusPercent;
        public float IncomePerTick => incomePerTick;
        public bool CanSupportBuilding => canSupportBuilding;
        public bool CanBeMountedOnWall => canBeMountedOnWall;
        public float SupportedWeaponRangeBonusPercent => supportedWeaponRangeBonusPercent;
        /// <summary>
        /// Negative editor values become 0, so a living building can never lower the fortress's
        /// maximum health.
        /// </summary>
        public float FortressMaxHealthBonus => Mathf.Max(0f, fortressMaxHealthBonus);
        /// <summary>
        /// Clamped at 0 the same way, so a negative percentage cannot increase incoming damage.
        /// </summary>
        public float FortressDamageReductionPercent => Mathf.Max(0f, fortressDamageReductionPercent);
        public DamageType DamageType => damageType;
        public float Damage => damage;
        public float Range => range;
        /// <summary>
        /// Floors the interval at 0.05 seconds, so a value of 0 entered in the editor gives at most
        /// 20 shots per second and not an unbounded rate.
        /// </summary>
        public float FireInterval => Mathf.Max(0.05f, fireInterval);
        public float ProjectileSpeed => projectileSpeed;
        public Projectile ProjectilePrefab => projectilePrefab;
    }
}
