/*
 * Holds the game's tuning numbers as a single asset that is loaded lazily from Resources, and
 * derives per-wave values from them: upgrade prices, threat budgets, enemy health scaling, stage
 * labels and completion rewards. `CannonRoll` turns an integer seed into a cannon's element and
 * stats by drawing from a seeded `System.Random` and scaling the base spec that `Current` returns
 * for that element.
 */
using System;
using UnityEngine;

namespace Fortress.Voxel
{
    [CreateAssetMenu(menuName = "Fortress/Voxel Balance")]
    public sealed class VoxelBalance : ScriptableObject
    {
        static VoxelBalance instance;
        /// <summary>
        /// The asset is found by its type name in a Resources folder; the check goes through
        /// Unity's overloaded bool, so a destroyed asset counts as missing and is loaded again.
        /// </summary>
        public static VoxelBalance Current =>
            instance ? instance : instance = Resources.Load<VoxelBalance>(nameof(VoxelBalance));
        /// <summary>
        /// Runs before the first scene loads, so a play session that skips domain reload does not
        /// keep an asset cached by the previous session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetCache()
        {
            instance = null;
        }

        public int startingScrap = 140;
        public int cannonCost = 70, wallCost = 18, forgeCost = 80, upgradeBaseCost = 55;
        public int maxUpgradeRank = 4;
        public float upgradeCostGrowth = 1.65f;
        public float damagePerRank = 0.2f, hastePerRank = 0.04f;
        public float baseIncome = 2, incomeInterval = 3, forgeIncome = 1f;
        public int[] threatBudgets = { 8, 12, 16, 13, 22, 28, 34, 26, 42, 50, 60, 76 };
        public float enemyHealthPerWave = 0.09f;
        public CannonSpec[] cannons =
        {
            new() { element = CannonElement.Physical, title = "БОМБАРДА", damage = 20, interval = 1.15f, range = 10, color = new Color(.94f, .75f, .38f),
                role = "Точный тяжёлый выстрел. Стабильный урон по одной цели." },
            new() { element = CannonElement.Fire, title = "ЖАРОВНЯ", damage = 10, interval = 1.2f, range = 8.5f, color = new Color(1, .35f, .15f),
                role = "Поджигает на 3 с. Взрыв задевает врагов в радиусе 1,8 м." },
            new() { element = CannonElement.Ice, title = "ЛЕДОКОЛ", damage = 11, interval = 1.15f, range = 10.5f, color = new Color(.35f, .87f, 1),
                role = "Замедляет на 40% на 2 с. Даёт остальным пушкам время." },
            new() { element = CannonElement.Poison, title = "ТОКСИН", damage = 6, interval = 1, range = 9.5f, color = new Color(.58f, .9f, .25f),
                role = "Яд на 4 с, до 3 зарядов. Снижает лечение на 50%." },
            new() { element = CannonElement.Lightning, title = "ГРОМОВИК", damage = 12, interval = 1.45f, range = 9, color = new Color(.72f, .53f, 1),
                role = "Цепь до 3 целей. Каждый скачок сохраняет 65% урона." }
        };

        /// <summary>
        /// Indexes by the enum's numeric value, so the `cannons` array must stay in the order of
        /// `CannonElement`'s values.
        /// </summary>
        public CannonSpec Spec(CannonElement element) => cannons[(int)element];
        /// <summary>
        /// Base cost grows geometrically with rank, and forges beyond the first cut it by 5% each,
        /// capped at 20%. Example: rank 2 with 3 forges gives 55 × 1.65² ≈ 149.74, then × 0.9 ≈
        /// 134.76, rounded up to 135. Zero or one forge gives no discount.
        /// </summary>
        public int UpgradeCost(int rank, int forgeCount) =>
            Mathf.CeilToInt(upgradeBaseCost * Mathf.Pow(upgradeCostGrowth, rank) *
                            (1f - Mathf.Min(0.2f, Mathf.Max(0, forgeCount - 1) * .05f)));
        /// <summary>
        /// Waves up to the table length read the table, and wave 0 or below clamps to the first
        /// entry. Later waves grow the last entry by 12% per wave, with the exponent capped at 30,
        /// apply × 1.35 from wave 20 on, and cap the result at 240. Example: wave 19 gives 76 ×
        /// 1.12⁷ ≈ 168.01, rounded up to 169, while wave 20 gives about 254, which the cap brings
        /// down to 240.
        /// </summary>
        public int Budget(int wave)
        {
            if (wave <= threatBudgets.Length) return threatBudgets[Mathf.Clamp(wave - 1, 0, threatBudgets.Length - 1)];
            float growth = Mathf.Pow(1.12f, Mathf.Min(30, wave - threatBudgets.Length));
            return Mathf.Min(240, Mathf.CeilToInt(threatBudgets[threatBudgets.Length - 1] * growth *
                (wave >= 20 ? 1.35f : 1f)));
        }
        /// <summary>
        /// Three factors multiply. There is a linear rise from wave 4 to wave 12, then compounding
        /// of 7% per wave up to wave 19, then from wave 20 a jump of 1.55 × 1.30 per wave, with
        /// that exponent capped at 160. Example: wave 20 gives 1.81 × 1.606 × 1.55 ≈ 4.51.
        /// </summary>
        public float EnemyHealthMultiplier(int wave)
        {
            float early = 1f + Mathf.Max(0, Mathf.Min(wave, 12) - 3) * enemyHealthPerWave;
            float mid = Mathf.Pow(1.07f, Mathf.Clamp(wave - 12, 0, 7));
            float late = wave >= 20 ? 1.55f * Mathf.Pow(1.30f, Mathf.Min(160, wave - 20)) : 1f;
            return early * mid * late;
        }
        public string Stage(int wave) =>
            wave >= 20 ? "КРИТИЧЕСКИЙ НАТИСК" : wave >= 13 ? "ЭСКАЛАЦИЯ" : "ОБОРОНА РУБЕЖА";
        public int CompletionReward(int wave) => 10 + 2 * wave;
    }

    /// <summary>
    /// The same seed always gives the same roll as long as the spec table is unchanged. The order
    /// of the random draws is fixed, so reordering them would change every existing seed's result.
    /// </summary>
    public readonly struct CannonRoll
    {
        public readonly int Seed;
        public readonly CannonElement Element;
        public readonly float Damage, Interval, Range, Quality;

        public CannonRoll(int seed)
        {
            Seed = seed;
            var r = new System.Random(seed);
            Element = (CannonElement)r.Next(5);
            Quality = Mathf.Lerp(.9f, 1.1f, (float)r.NextDouble());
            // A single jitter value scales both damage and interval, so a stronger roll also fires
            // more slowly; quality affects damage only.
            float jitter = Mathf.Lerp(.88f, 1.12f, (float)r.NextDouble());
            var spec = VoxelBalance.Current.Spec(Element);
            Damage = spec.damage * Quality * jitter;
            Interval = spec.interval * jitter;
            Range = spec.range * Mathf.Lerp(.94f, 1.06f, (float)r.NextDouble());
        }
    }
}
