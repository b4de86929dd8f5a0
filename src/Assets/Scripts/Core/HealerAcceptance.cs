/*
 * Acceptance checks for how EnemyRegistry.FindMostWoundedAlly picks a healing target. Run builds
 * five enemies with 100 health in a row along +X from a far-off origin, wounds them by set
 * amounts, and then changes health and position step by step so each check isolates one rule. The
 * fixture root is deactivated and destroyed in a finally block.
 */
using Fortress.Combat;
using Fortress.Enemies;
using UnityEngine;

namespace Fortress.Voxel
{
    public static class HealerAcceptance
    {
        public static void Run(System.Action<bool, string> check)
        {
            GameObject root = new GameObject("Healer acceptance fixture");
            // Places the fixture far from the scene origin so that a 5-unit search around the
            // healer sees only fixture enemies.
            Vector3 origin = new Vector3(10000f, 0f, 10000f);
            try
            {
                Enemy healer = Create(root.transform, "Healer", origin);
                Enemy healthy = Create(root.transform, "Healthy", origin + Vector3.right * 0.5f);
                Enemy nearby = Create(root.transform, "Nearby wounded", origin + Vector3.right);
                Enemy most = Create(root.transform, "Most wounded", origin + Vector3.right * 3f);
                Enemy outside = Create(root.transform, "Outside radius", origin + Vector3.right * 10f);
                // Fractions left: healer 1%, nearby 80% at distance 1, most 40% at distance 3,
                // outside 5% at distance 10 (beyond the radius), healthy 100%.
                healer.GetComponent<Health>().TakeDamage(99f);
                nearby.GetComponent<Health>().TakeDamage(20f);
                most.GetComponent<Health>().TakeDamage(60f);
                outside.GetComponent<Health>().TakeDamage(95f);

                check(EnemyRegistry.FindMostWoundedAlly(healer, 5f) == most,
                    "Healer selects most wounded ally, excluding self, full health, and outside radius");
                // Now most has 120 of 200, which is 60%. It is still below nearby's 80% even
                // though 120 HP is more than 80.
                most.GetComponent<Health>().ResetHealth(200f);
                most.GetComponent<Health>().TakeDamage(80f);
                check(EnemyRegistry.FindMostWoundedAlly(healer, 5f) == most,
                    "Healer compares health fractions rather than absolute remaining HP");
                // Both are now at 80%, so the tie goes to nearby at distance 1 rather than most at
                // distance 3.
                most.GetComponent<Health>().ResetHealth(100f);
                most.GetComponent<Health>().TakeDamage(20f);
                check(EnemyRegistry.FindMostWoundedAlly(healer, 5f) == nearby,
                    "Healer breaks equal health fractions by nearest distance");
                nearby.GetComponent<Health>().Heal(100f);
                // The XZ offset is exactly 5, equal to the radius, and the 100-unit height
                // difference must not count.
                most.transform.position = origin + new Vector3(5f, 100f, 0f);
                check(EnemyRegistry.FindMostWoundedAlly(healer, 5f) == most,
                    "Healer radius includes boundary and uses XZ distance");
                most.GetComponent<Health>().Heal(100f);
                check(EnemyRegistry.FindMostWoundedAlly(healer, 5f) == null,
                    "Healer has no target when only self and out-of-range allies are wounded");
                check(healthy.IsAlive && healer.IsAlive && outside.IsAlive,
                    "Healer fixture never invokes enemy death");
            }
            finally { root.SetActive(false); Object.Destroy(root); }
        }

        private static Enemy Create(Transform parent, string name, Vector3 position)
        {
            GameObject host = new GameObject(name);
            host.transform.SetParent(parent);
            host.transform.position = position;
            // Health is added and set to a maximum of 100 before the Enemy component.
            host.AddComponent<Health>().ResetHealth(100f);
            return host.AddComponent<Enemy>();
        }
    }
}
