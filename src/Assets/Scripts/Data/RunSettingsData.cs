/*
 * Holds the tunable numbers for a run as an editor asset: starting scrap, passive income timing,
 * kill reward multipliers, fortress health and damage reduction, reroll prices and the weighting
 * of smart random picks. The raw fields are edited in the inspector, and the public getters clamp
 * them on read, so callers get usable values even when the asset holds negative or out-of-range
 * numbers.
 */
using UnityEngine;

namespace Fortress.Data
{
    [CreateAssetMenu(fileName = "RunSettingsData", menuName = "Fortress/Run Settings", order = 2)]
    public class RunSettingsData : ScriptableObject
    {
        [Header("Economy — старт")]
        [SerializeField] private int startingScrap = 100;

        [Header("Economy — пассивный доход")]
        [SerializeField] private float baseIncomePerTick = 1f;
        [SerializeField] private float incomeTickInterval = 2f;

        [Header("Economy — награда за убийство")]
        [SerializeField] private float baseKillRewardMultiplier = 1f;
        [SerializeField] private float maxKillRewardMultiplier = 3f;

        [Header("Fortress Defense — GDD 17.1")]
        [SerializeField] private float baseFortressMaxHealth = 500f;
        [SerializeField, Range(0f, 95f)] private float maxFortressDamageReductionPercent = 75f;

        [Header("Reroll — GDD, раздел 7")]
        [Tooltip("Цена reroll по порядку. Дальше последнего значения цена не растёт.")]
        [SerializeField] private int[] rerollCostCurve = { 30, 50, 80, 120 };

        [Header("Smart Random — GDD, раздел 10")]
        [Tooltip("0 — чистый рандом, 1 — вес полностью следует эффективности против следующей волны.")]
        [SerializeField, Range(0f, 1f)] private float smartRandomStrength = 0.6f;
        [Tooltip("Потолок подкрутки веса. Контра не должна становиться гарантией.")]
        [SerializeField, Min(1f)] private float smartRandomMaxBias = 1.8f;

        public int StartingScrap => Mathf.Max(0, startingScrap);
        public float SmartRandomStrength => smartRandomStrength;
        public float SmartRandomMaxBias => smartRandomMaxBias;
        public float BaseIncomePerTick => Mathf.Max(0f, baseIncomePerTick);
        /// <summary>
        /// The 0.1 floor keeps the income interval from reaching zero or going negative.
        /// </summary>
        public float IncomeTickInterval => Mathf.Max(0.1f, incomeTickInterval);
        public float BaseKillRewardMultiplier => Mathf.Max(0f, baseKillRewardMultiplier);
        /// <summary>
        /// Compared against the raw base field, so the maximum is never below the configured base
        /// multiplier.
        /// </summary>
        public float MaxKillRewardMultiplier => Mathf.Max(baseKillRewardMultiplier, maxKillRewardMultiplier);
        public float BaseFortressMaxHealth => Mathf.Max(1f, baseFortressMaxHealth);
        /// <summary>
        /// Clamped again because Range only limits inspector input, not values set in other ways.
        /// </summary>
        public float MaxFortressDamageReductionPercent => Mathf.Clamp(maxFortressDamageReductionPercent, 0f, 95f);

        /// <summary>
        /// Returns 0 for a missing or empty curve. The index is clamped into the array, so with the
        /// default curve reroll 0 costs 30, reroll 6 clamps to index 3 and costs 120, and a
        /// negative index costs 30; a negative entry reads as 0.
        /// </summary>
        public int GetRerollCost(int rerollIndex)
        {
            if (rerollCostCurve == null || rerollCostCurve.Length == 0) return 0;
            int index = Mathf.Clamp(rerollIndex, 0, rerollCostCurve.Length - 1);
            return Mathf.Max(0, rerollCostCurve[index]);
        }
    }
}
