/*
 * Accumulates the health actually removed by defenses during the current wave, split across five
 * element slots plus a running total. Totals reset on each scene load and whenever the
 * WaveManager's wave number differs from the stored one, a check made lazily before every recorded
 * amount. Apply and ApplyDot deal the damage through Health and record the measured loss rather
 * than the requested amount.
 */
using System;
using Fortress.Voxel;
using Fortress.Waves;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Fortress.Combat
{
    public static class DefenseDamageStatistics
    {
        private static readonly double[] damage = new double[5];
        private static WaveManager waves;
        public static int Wave { get; private set; }
        public static double Total { get; private set; }
        /// <summary>
        /// Element values are clamped into slots 0 to 4, so any value above 4 shares the last slot.
        /// </summary>
        public static double For(CannonElement element) { return damage[Mathf.Clamp((int)element, 0, 4)]; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneLoaded += Loaded;
            Reset(0);
        }

        private static void Loaded(Scene scene, LoadSceneMode mode)
        {
            waves = UnityEngine.Object.FindAnyObjectByType<WaveManager>();
            Reset(0);
        }

        public static void Reset(int wave = 0)
        {
            Array.Clear(damage, 0, damage.Length);
            Total = 0d;
            Wave = wave;
        }

        public static void SyncWave()
        {
            if (waves == null) waves = UnityEngine.Object.FindAnyObjectByType<WaveManager>();
            if (waves != null && waves.WaveNumber != Wave) Reset(waves.WaveNumber);
        }

        public static void Record(CannonElement element, float actual)
        {
            if (actual <= 0f || float.IsNaN(actual) || float.IsInfinity(actual)) return;
            SyncWave();
            damage[Mathf.Clamp((int)element, 0, 4)] += actual;
            Total += actual;
        }

        public static void Apply(Health target, float amount, CannonElement element)
        {
            if (target == null || !target.IsAlive) return;
            float before = target.CurrentHealth;
            target.TakeDamage(amount);
            // Recording the drop in health counts only damage that landed: a 20-point hit on a
            // target with 5 health left records 5.
            Record(element, Mathf.Max(0f, before - target.CurrentHealth));
        }

        public static void ApplyDot(Health target, float fire, float poison)
        {
            float total = fire + poison;
            if (target == null || !target.IsAlive || total <= 0f) return;
            float before = target.CurrentHealth;
            target.TakeDamage(total);
            float actual = Mathf.Max(0f, before - target.CurrentHealth);
            // The measured loss is split in proportion to the inputs. Fire 3 and poison 1 against
            // a target with 2 health left records 1.5 fire and 0.5 poison.
            Record(CannonElement.Fire, actual * fire / total);
            Record(CannonElement.Poison, actual * poison / total);
        }
    }
}
