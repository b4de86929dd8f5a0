/*
 * Derives the fortress's maximum health and incoming-damage multiplier from the buildings
 * currently in BuildingRegistry. RefreshDefense runs once in Start and again on each
 * BuildingRegistry.Changed while the component is enabled. It sums the bonuses of every building
 * that has data and is not dead, clamps the totals, writes them into Health and raises
 * DefenseChanged with the bonus and the reduction percent. Settings come from the serialized field
 * or, lazily, from a RunEconomy in the scene; without either, the max health captured in Awake and
 * a 75 percent cap are used.
 */
using Fortress.Buildings;
using Fortress.Combat;
using UnityEngine;
using Fortress.Data;

namespace Fortress.Core
{
    /// <summary>
    /// Ядро крепости: бонус к здоровью и снижение входящего урона
    /// от живых построек.
    /// </summary>
    [RequireComponent(typeof(Health))]
    public class FortressCore : MonoBehaviour
    {
        [SerializeField] private RunSettingsData settings;
        [SerializeField] private float bodyRadius = 1f;
        private Health health;
        /// <summary>
        /// Max health as configured on Health before any bonus, so repeated refreshes add the bonus
        /// to this value rather than stacking it on an already raised maximum.
        /// </summary>
        private float fallbackBaseMaxHealth;
        private float maxHealthBonus;
        private float damageReductionPercent;

        public Health Health => health != null ? health : health = GetComponent<Health>();
        public float BodyRadius => bodyRadius;
        public Transform Anchor => transform;
        public float MaxHealthBonus => maxHealthBonus;
        public float DamageReductionPercent => damageReductionPercent;
        public event System.Action<float, float> DefenseChanged;

        private void Awake()
        {
            health = GetComponent<Health>();
            // Must be read before the first RefreshDefense raises MaxHealth, otherwise a bonus
            // would be folded into the fallback base.
            fallbackBaseMaxHealth = health.MaxHealth;
            ResolveSettings();
        }

        private void OnEnable()
        {
            BuildingRegistry.Changed += RefreshDefense;
        }

        private void Start()
        {
            RefreshDefense();
        }

        private void OnDisable()
        {
            BuildingRegistry.Changed -= RefreshDefense;
            // Restores a neutral multiplier, because a disabled core no longer hears registry
            // changes and would otherwise keep a stale reduction.
            if (health != null) health.SetIncomingDamageMultiplier(1f);
        }

        public void RefreshDefense()
        {
            ResolveSettings();
            float rawHealthBonus = 0f;
            float rawReduction = 0f;

            var buildings = BuildingRegistry.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                var building = buildings[i];
                var data = building != null ? building.Data : null;
                if (data == null) continue;
                // Buildings without a Health component still count; only those whose Health
                // reports dead are skipped.
                if (building.Health != null && !building.Health.IsAlive) continue;

                rawHealthBonus += data.FortressMaxHealthBonus;
                rawReduction += data.FortressDamageReductionPercent;
            }

            float baseMaxHealth = settings != null
                ? settings.BaseFortressMaxHealth
                : fallbackBaseMaxHealth;
            float reductionLimit = settings != null
                ? settings.MaxFortressDamageReductionPercent
                : 75f;

            maxHealthBonus = Mathf.Max(0f, rawHealthBonus);
            // Example: three buildings at 30 percent sum to 90, clamp to the default cap of 75,
            // and the damage multiplier becomes 1 - 0.75 = 0.25; a negative sum clamps to 0.
            damageReductionPercent = Mathf.Clamp(rawReduction, 0f, reductionLimit);
            health.SetMaxHealth(baseMaxHealth + maxHealthBonus, true);
            health.SetIncomingDamageMultiplier(1f - damageReductionPercent / 100f);
            DefenseChanged?.Invoke(maxHealthBonus, damageReductionPercent);
        }

        private void ResolveSettings()
        {
            // Once settings are found they are kept, so the scene search repeats on each refresh
            // only while none has been found.
            if (settings != null) return;
            var economy = FindAnyObjectByType<RunEconomy>();
            if (economy != null) settings = economy.Settings;
        }

    }
}
