/*
 * Serialized wave tuning asset holding the first delay, the pause between waves, spawn pacing,
 * threat budget growth, the alive-enemy cap and the run length, each read through a clamped
 * property.
 */
using UnityEngine;

namespace Fortress.Waves
{
    // Глобальные настройки волн. Состав каждой волны собирается кодом из бюджета угрозы.
    [CreateAssetMenu(fileName = "WaveData", menuName = "Fortress/Wave Data", order = 3)]
    public class WaveData : ScriptableObject
    {
        [Header("Тайминги")]
        [Tooltip("Пауза перед первой волной.")]
        [SerializeField] private float firstWaveDelay = 5f;
        [Tooltip("Пауза между волнами: время на постройку и reroll.")]
        [SerializeField] private float prepareDuration = 12f;
        [SerializeField] private float spawnInterval = 1.2f;

        [Header("Бюджет угрозы")]
        [SerializeField] private float baseThreatBudget = 6f;
        [Tooltip("Во сколько раз бюджет растёт с каждой волной.")]
        [SerializeField] private float budgetGrowth = 1.25f;

        [Header("Ограничения")]
        [SerializeField] private int maxAliveEnemies = 40;

        [Tooltip("Волн в забеге до победы. 0 — бесконечный режим.")]
        [SerializeField] private int totalWaves = 20;

        /// <summary>
        /// The getters clamp inspector values, so negative delays become zero and the spawn
        /// interval never drops below 0.05 s.
        /// </summary>
        public float FirstWaveDelay => Mathf.Max(0f, firstWaveDelay);
        public float PrepareDuration => Mathf.Max(0f, prepareDuration);
        public float SpawnInterval => Mathf.Max(0.05f, spawnInterval);
        /// <summary>
        /// Always allows at least one live enemy.
        /// </summary>
        public int MaxAliveEnemies => Mathf.Max(1, maxAliveEnemies);
        public int TotalWaves => Mathf.Max(0, totalWaves);

        /// <summary>
        /// Wave 1 gets the base budget, and each later wave multiplies it by the growth factor,
        /// which is clamped to at least 1. With the defaults, wave 3 gets 6 × 1.25² = 9.375.
        /// Numbers below 1 count as wave 1.
        /// </summary>
        public float GetThreatBudget(int waveNumber)
        {
            int index = Mathf.Max(0, waveNumber - 1);
            return baseThreatBudget * Mathf.Pow(Mathf.Max(1f, budgetGrowth), index);
        }
    }
}
