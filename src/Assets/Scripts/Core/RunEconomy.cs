/*
 * Tracks the run's scrap: passive income on a fixed tick plus a reward for each killed enemy. Both
 * are scaled by the buildings in BuildingRegistry and by SurvivorUpgrades when one exists.
 * Building sums are cached and recomputed only after the registry has changed. Income ticks only
 * after the first wave has started and while GameManager reports running. Kill rewards come from
 * subscribing to each spawned enemy's Killed event and detaching on the first call. Add, TrySpend
 * and RestoreCheckpoint raise ScrapChanged.
 */
using System;
using Fortress.Buildings;
using Fortress.Data;
using Fortress.Enemies;
using Fortress.Voxel;
using Fortress.Waves;
using UnityEngine;

namespace Fortress.Core
{
    /// <summary>Пассивный доход + награда за убийство, с бонусами от построек.</summary>
    public class RunEconomy : MonoBehaviour
    {
        [SerializeField] private RunSettingsData settings;
        [SerializeField] private GameManager gameManager;
        [SerializeField] private EnemySpawner spawner;
        private WaveManager waves;

        private int scrap;
        private float tickTimer;
        private float cachedKillMultiplier=1f;
        /// <summary>
        /// Raw sum of building income; it can be fractional and is floored only together with the
        /// base income.
        /// </summary>
        private float cachedIncomePerTick;
        // Dirty‑flag решает, нужно ли пересчитывать множители. Любое изменение
        // реестра (BuildingRegistry.Changed) выставляет флаг в true; следующая
        // выдача награды или тик дохода читает его и пересчитывает в
        // RecalculateBonusesIfNeeded.
        private bool bonusesDirty=true;

        public event Action<int> ScrapChanged;
        public event Action<int> IncomeTicked;

        public int Scrap => scrap;
        public RunSettingsData Settings => settings;
        public float TickInterval => settings != null
            ? settings.IncomeTickInterval
            : 2f;
        public int IncomePerTick
        {
            get
            {
                int bonus=SurvivorUpgrades.Instance!=null
                    ?SurvivorUpgrades.Instance.IncomeBonus:0;
                // Example: a base of 2.5 plus 1.2 from buildings floors from 3.7 to 3, and an
                // upgrade bonus of 2 then gives 5; the upgrade bonus is added after flooring.
                return Mathf.FloorToInt(BaseIncome+CurrentIncomeBonus())
                    +bonus;
            }
        }

        public float KillRewardMultiplier => CurrentKillMultiplier();
        private float BaseIncome => settings != null
            ? settings.BaseIncomePerTick
            : 0f;
        public float CheckpointTimer => tickTimer;
        public void RestoreCheckpoint(int value, float timer)
        {
            // Marking the bonuses dirty makes the next read rebuild them from the current
            // registry.
            scrap=value; tickTimer=timer; bonusesDirty=true;
            ScrapChanged?.Invoke(scrap);
        }

        private void Awake()
        {
            scrap = settings != null ? settings.StartingScrap : 0;
        }

        private void OnEnable()
        {
            if (spawner != null) spawner.EnemySpawned += OnEnemySpawned;
            BuildingRegistry.Changed += InvalidateBonuses;
        }

        private void OnDisable()
        {
            if (spawner != null) spawner.EnemySpawned -= OnEnemySpawned;
            BuildingRegistry.Changed -= InvalidateBonuses;
        }

        private void Start()
        {
            waves = FindAnyObjectByType<WaveManager>();
            // The first tick arrives one full interval after Start.
            tickTimer = TickInterval;
            ScrapChanged?.Invoke(scrap);
        }

        private void Update()
        {
            // No income while the wave number is still 0, before the first wave.
            if (waves != null && waves.WaveNumber == 0) return;
            if (gameManager != null && !gameManager.IsRunning) return;
            tickTimer -= Time.deltaTime;
            if (tickTimer > 0f) return;
            // Adding the interval instead of resetting keeps the overshoot: with an interval of 2,
            // a timer at -0.1 becomes 1.9. At most one tick is paid per frame.
            tickTimer += TickInterval;

            int income = IncomePerTick;
            // Zero or negative income pays nothing and raises no IncomeTicked.
            if (income <= 0) return;
            Add(income);
            IncomeTicked?.Invoke(income);
        }

        public void Add(int amount)
        {
            if (amount <= 0) return;
            scrap += amount;
            ScrapChanged?.Invoke(scrap);
        }

        public bool CanAfford(int cost) => cost <= scrap;

        public bool TrySpend(int cost)
        {
            // Negative costs are rejected; a zero cost succeeds and still raises ScrapChanged.
            if (cost < 0 || !CanAfford(cost)) return false;
            scrap -= cost;
            ScrapChanged?.Invoke(scrap);
            return true;
        }

        private void OnEnemySpawned(Enemy enemy)
        {
            enemy.Killed += OnEnemyKilled;
        }

        private void OnEnemyKilled(Enemy enemy)
        {
            // Detaching first means a second Killed event from the same enemy pays nothing.
            enemy.Killed -= OnEnemyKilled;
            if (enemy.Data == null) return;

            int reward = Mathf.FloorToInt(enemy.Data.ScrapReward * CurrentKillMultiplier());
            // Example: a reward of 3 at a multiplier of 1.4 gives floor(4.2) = 4; a reward that
            // floors to 0 still pays 1.
            Add(Mathf.Max(1, reward));
        }

        private float CurrentKillMultiplier()
        {
            RecalculateBonusesIfNeeded();
            // The SurvivorUpgrades multiplier is applied after the building cap, so the final
            // multiplier can exceed MaxKillRewardMultiplier.
            return cachedKillMultiplier
                *(SurvivorUpgrades.Instance!=null
                    ?SurvivorUpgrades.Instance.BountyMultiplier:1f);
        }

        private float CurrentIncomeBonus()
        {
            RecalculateBonusesIfNeeded();
            return cachedIncomePerTick;
        }

        private void InvalidateBonuses() => bonusesDirty = true;

        private void RecalculateBonusesIfNeeded()
        {
            if (!bonusesDirty) return;

            float killBonusPercent=0f;
            float income=0f;
            var buildings = BuildingRegistry.Buildings;
            for(int i=0;i<buildings.Count;i++)
            {
                // No health check here: every registered building with data contributes, dead or
                // not.
                BuildingData d=buildings[i]!=null?buildings[i].Data:null;
                if(d==null)continue;
                killBonusPercent+=d.KillRewardBonusPercent;
                income+=d.IncomePerTick;
            }

            float baseKillMultiplier = settings != null
                ? settings.BaseKillRewardMultiplier
                : 1f;
            float maxKillMultiplier = settings != null
                ? settings.MaxKillRewardMultiplier
                : float.MaxValue;

            // Example: a base of 1 plus two 25 percent bonuses gives 1.5, then the cap applies;
            // without settings there is no cap.
            cachedKillMultiplier =
                Mathf.Min(baseKillMultiplier+killBonusPercent/100f,maxKillMultiplier);
            cachedIncomePerTick=income;
            bonusesDirty = false;
        }
    }
}
