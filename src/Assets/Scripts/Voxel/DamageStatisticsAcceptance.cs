/*
 * Checks the defence-damage ledger against a throwaway GameObject with its own Health, so no
 * battle or scene object is involved. Each scenario resets the ledger and syncs the wave before
 * setting health and the incoming damage multiplier. It then compares per-element and total
 * figures to hand-worked numbers, and the finally block clears the ledger and destroys the object.
 */
using System;
using Fortress.Combat;
using UnityEngine;

namespace Fortress.Voxel
{
    /// <summary>Focused, isolated defence-damage ledger checks. They do not start a battle or touch the production scene.</summary>
    public static class DamageStatisticsAcceptance
    {
        public static void Run(Action<bool, string> check)
        {
            GameObject target = new GameObject("Damage statistics acceptance");
            Health health = target.AddComponent<Health>();
            try
            {
                DefenseDamageStatistics.Reset();
                DefenseDamageStatistics.SyncWave();
                health.ResetHealth(100f);
                health.SetIncomingDamageMultiplier(.25f);
                // With 100 HP and a 0.25 multiplier, the 80 nominal damage removes 20 HP, so both
                // the ledger total (20) and the remaining health (80) reflect the mitigated
                // amount.
                DefenseDamageStatistics.Apply(health, 80f, CannonElement.Physical);
                check(Math.Abs(DefenseDamageStatistics.Total - 20d) < .001 && health.CurrentHealth == 80f,
                    "Damage statistics records actual HP after mitigation, not nominal projectile damage");

                // The first hit can only remove the remaining 80 HP and the second lands on a dead
                // target, so Fire gains 80 and the total reaches 20 + 80 = 100.
                DefenseDamageStatistics.Apply(health, 10000f, CannonElement.Fire);
                DefenseDamageStatistics.Apply(health, 10000f, CannonElement.Fire);
                check(Math.Abs(DefenseDamageStatistics.Total - 100d) < .001 &&
                      Math.Abs(DefenseDamageStatistics.For(CannonElement.Fire) - 80d) < .001,
                    "Damage statistics excludes overkill and repeated hits on dead enemies");

                DefenseDamageStatistics.Reset();
                DefenseDamageStatistics.SyncWave();
                health.ResetHealth(12f);
                health.SetIncomingDamageMultiplier(1f);
                // This applies 40 points of DOT against 12 HP: the 12 actually removed is split by
                // share, Fire 12 × 10/40 = 3 and Poison 12 × 30/40 = 9.
                DefenseDamageStatistics.ApplyDot(health, 10f, 30f);
                check(Math.Abs(DefenseDamageStatistics.For(CannonElement.Fire) - 3d) < .001 &&
                      Math.Abs(DefenseDamageStatistics.For(CannonElement.Poison) - 9d) < .001,
                    "Simultaneous fire and poison split actual lethal DOT proportionally without changing damage ordering");

                DefenseDamageStatistics.Reset();
                check(DefenseDamageStatistics.Total == 0d && DefenseDamageStatistics.For(CannonElement.Poison) == 0d,
                    "Damage statistics reset clears all elemental totals");
            }
            finally
            {
                DefenseDamageStatistics.Reset();
                UnityEngine.Object.Destroy(target);
            }
        }
    }
}
