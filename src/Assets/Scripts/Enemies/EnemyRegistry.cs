/*
 * Keeps a static list of enabled enemies that other code searches by position; each Enemy adds
 * itself on enable and removes itself on disable. Both queries scan the whole list, compare
 * distances on the flat XZ plane only, and skip null or dead entries.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fortress.Enemies
{
    public static class EnemyRegistry
    {
        /// <summary>
        /// Static, so entries stay until unregistered, independent of any scene object.
        /// </summary>
        private static readonly List<Enemy> enemies = new List<Enemy>();
        public static IReadOnlyList<Enemy> Enemies => enemies;

        public static void Register(Enemy enemy)
        {
            // The Contains check keeps each enemy in the list at most once.
            if (enemy != null && !enemies.Contains(enemy)) enemies.Add(enemy);
        }

        public static void Unregister(Enemy enemy)
        {
            enemies.Remove(enemy);
        }

        /// <summary>
        /// Returns the living ally in range with the lowest health fraction, skipping the healer
        /// and anyone at full health; a negative range or a dead healer gives null. Ties on health
        /// go to the closer ally: of two allies at 0.5, one 3 units away and one 2 units away, the
        /// one at 2 is chosen.
        /// </summary>
        public static Enemy FindMostWoundedAlly(Enemy healer, float range)
        {
            if (healer == null || !healer.IsAlive || range < 0f) return null;
            Enemy result = null;
            Vector3 origin = healer.transform.position;
            float sqrRange = range * range;
            float lowestHealth = 1f;
            float closest = float.PositiveInfinity;
            for (int i = 0; i < enemies.Count; i++)
            {
                Enemy candidate = enemies[i];
                if (candidate == null || candidate == healer || !candidate.IsAlive) continue;
                float normalized = candidate.HealthComponent.Normalized;
                if (normalized >= 1f) continue;
                if (normalized > lowestHealth) continue;
                Vector3 delta = candidate.transform.position - origin;
                delta.y = 0f;
                float sqrDistance = delta.sqrMagnitude;
                if (sqrDistance > sqrRange) continue;
                if (normalized == lowestHealth && sqrDistance >= closest) continue;
                result = candidate;
                lowestHealth = normalized;
                closest = sqrDistance;
            }
            return result;
        }

        /// <summary>
        /// The best distance starts at range squared, so only enemies within range qualify. The
        /// loop runs backward and accepts equal distances, so on a tie the enemy with the lower
        /// index wins.
        /// </summary>
        public static Enemy FindClosest(Vector3 origin, float range)
        {
            Enemy best = null;
            float bestSqr = range * range;
            for (int i = enemies.Count - 1; i >= 0; i--)
            {
                Enemy enemy = enemies[i];
                if (enemy == null || !enemy.IsAlive) continue;
                Vector3 delta = enemy.transform.position - origin;
                delta.y = 0f;
                float sqr = delta.sqrMagnitude;
                if (sqr <= bestSqr)
                {
                    bestSqr = sqr;
                    best = enemy;
                }
            }
            return best;
        }
    }
}
