/*
 * Checks rules that need no running scene against fixed expectations: the balance asset's per-wave
 * budget, health multiplier and completion reward, the repeatability and bounds of a seeded cannon
 * roll, and how the damage matrix scales by damage and armour type.
 */
using Fortress.Combat;
using Fortress.Voxel;
using UnityEngine;
using Xunit;

namespace Fortress.Tests
{
    /// <summary>Rules that need no scene: the wave director's curves, cannon rolls and the damage matrix.</summary>
    public class RulesTests
    {
        [Fact]
        public void BalanceFollowsItsBudgetTableThenGrowsAndCaps()
        {
            var balance = VoxelBalance.Current;
            Assert.NotNull(balance);
            Assert.Equal(8, balance.Budget(1));
            Assert.Equal(13, balance.Budget(4));
            Assert.Equal(76, balance.Budget(12));
            // After wave 12 the budget is expected to grow 12% a wave, rounded up: wave 13 is
            // ceil(76 × 1.12) = ceil(85.12) = 86, and by wave 60 it must be held at 240.
            Assert.Equal(Mathf.CeilToInt(76 * 1.12f), balance.Budget(13));
            Assert.Equal(240, balance.Budget(60));
            Assert.Equal(1f, balance.EnemyHealthMultiplier(3), 4);
            // The multiplier stays 1 at wave 3 and then adds 0.09 a wave, so wave 12 expects 1.81;
            // wave 20 must be more than half again above wave 19.
            Assert.Equal(1f + 9 * 0.09f, balance.EnemyHealthMultiplier(12), 4);
            Assert.True(balance.EnemyHealthMultiplier(20) > balance.EnemyHealthMultiplier(19) * 1.5f);
            Assert.Equal(20, balance.CompletionReward(5));
        }

        [Fact]
        public void CannonRollRepeatsForOneSeedAndStaysInItsSpecBounds()
        {
            var first = new CannonRoll(12345);
            var again = new CannonRoll(12345);
            Assert.Equal(first.Element, again.Element);
            Assert.Equal(first.Damage, again.Damage);
            Assert.Equal(first.Range, again.Range);
            var spec = VoxelBalance.Current.Spec(first.Element);
            // Damage varies by two factors, ±10% and ±12%, so a spec damage of 10 allows 7.92 to
            // 12.32; range varies by only ±6%.
            Assert.InRange(first.Damage, spec.damage * 0.9f * 0.88f, spec.damage * 1.1f * 1.12f);
            Assert.InRange(first.Range, spec.range * 0.94f, spec.range * 1.06f);
        }

        [Fact]
        public void DamageMatrixScalesByArmourAndNeverDropsBelowOne()
        {
            // The matrix is static state shared by every caller, so finally sets it back to null
            // before other tests run.
            DamageRules.SetMatrix(ScriptableObject.CreateInstance<DamageMatrixData>());
            try
            {
                // With a fresh asset's values a base of 10 becomes 15 for the favoured pairs and 5
                // for Fire on Heavy; a base of 1 is not reduced below 1, yet 0 stays 0, so the
                // floor applies only to positive damage.
                Assert.Equal(15f, DamageRules.CalculateDamage(10f, DamageType.Piercing, ArmorType.Light));
                Assert.Equal(5f, DamageRules.CalculateDamage(10f, DamageType.Fire, ArmorType.Heavy));
                Assert.Equal(15f, DamageRules.CalculateDamage(10f, DamageType.Energy, ArmorType.Shield));
                Assert.Equal(1f, DamageRules.CalculateDamage(1f, DamageType.Fire, ArmorType.Shield));
                Assert.Equal(0f, DamageRules.CalculateDamage(0f, DamageType.Energy, ArmorType.Shield));
            }
            finally { DamageRules.SetMatrix(null); }
        }
    }
}
