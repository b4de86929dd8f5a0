/*
 * Tracks elemental status effects on one enemy and resolves the hit effects of elemental cannon
 * shots. Impact applies the direct hit, resets slow, burn and poison timers on the target's
 * ElementStatus, and adds fire splash or lightning chains. Update then drains those timers each
 * frame and passes burn and poison damage to DefenseDamageStatistics.ApplyDot. All damage goes
 * through DefenseDamageStatistics, while MoveMultiplier and HealingMultiplier expose the slow and
 * poison penalties to other code.
 */
using System.Collections.Generic;
using Fortress.Combat;
using Fortress.Enemies;
using UnityEngine;
using UnityEngine.Pool;

namespace Fortress.Voxel
{
    [RequireComponent(typeof(Health))]
    public sealed class ElementStatus : MonoBehaviour
    {
        private Health health;
        /// <summary>
        /// These hold the seconds remaining for each effect; burnDps and poisonDps are per-second
        /// rates, and poison is scaled by poisonStacks (0 to 3).
        /// </summary>
        private float slowTime, burnTime, poisonTime, burnDps;
        private float poisonDps;
        private float dotTimer;
        private int poisonStacks;

        /// <summary>
        /// Effects are on or off: any remaining slow gives 0.6 speed, and any remaining poison
        /// halves healing regardless of stacks.
        /// </summary>
        public float MoveMultiplier => slowTime > 0 ? .6f : 1f;
        public float HealingMultiplier => poisonTime > 0 ? .5f : 1f;
        /// <summary>Currently active Poison stacks.</summary>
        public int PoisonStacks => poisonTime > 0 ? poisonStacks : 0;
        public float BurnDps => burnDps;
        public float PoisonDps => poisonDps;

        private void Awake() { health = GetComponent<Health>(); }

        private void Update()
        {
            if (Time.deltaTime <= 0 || !health.IsAlive) return;
            float dt = Time.deltaTime;
            // Damage is limited to the time left on each effect, so a frame that passes expiry
            // only counts the remainder: burnDps 5 with 0.01 s left and dt 0.02 deals 0.05. Poison
            // multiplies by stacks, for example 4.2 dps × 3 stacks × 0.02 s = 0.252.
            float fireDamage = burnDps * Mathf.Min(dt, Mathf.Max(0f, burnTime));
            float poisonDamage = poisonDps * poisonStacks * Mathf.Min(dt, Mathf.Max(0f, poisonTime));
            slowTime = Mathf.Max(0, slowTime - dt);
            burnTime = Mathf.Max(0, burnTime - dt);
            poisonTime = Mathf.Max(0, poisonTime - dt);
            // Rates and stacks are cleared on expiry, so the next application starts from its own
            // damage instead of the larger old rate that Impact's Max would otherwise keep.
            if (burnTime <= 0) burnDps = 0f;
            if (poisonTime <= 0) { poisonStacks = 0; poisonDps = 0f; }
            // The frame's fire and poison go in one ApplyDot call, which the ledger fixture shows
            // splitting lethal damage between them by share.
            DefenseDamageStatistics.ApplyDot(health, fireDamage, poisonDamage); dotTimer -= dt;
            // While any effect lasts, a spark appears every 0.35 s, coloured poison first, then
            // ice, then fire.
            if (dotTimer <= 0 && (burnTime > 0 || poisonTime > 0 || slowTime > 0))
            {
                dotTimer = .35f;
                Color color = VoxelBalance.Current.Spec(poisonTime > 0 ? CannonElement.Poison : slowTime > 0 ? CannonElement.Ice : CannonElement.Fire).color;
                VoxelDebris.Spark(transform.position + Vector3.up, color, 2);
            }
        }

        public static void Impact(Enemy target, CannonElement element, float damage, Vector3 direction, bool secondaryEffects = true)
        {
            // A hit on a missing or already dead enemy does nothing, with no effects or debris.
            if (target == null || !target.IsAlive) return;
            Health health = target.GetComponent<Health>(); ElementStatus status = target.GetComponent<ElementStatus>();
            Vector3 middle = target.transform.position + Vector3.up * .8f;
            VoxelEnemy voxelEnemy = target.GetComponent<VoxelEnemy>(); if (voxelEnemy != null) voxelEnemy.ImpactDirection = direction;
            Color color = VoxelBalance.Current.Spec(element).color;
            VoxelVfxPlayer.Play(element, middle, direction);
            VoxelDebris.Spark(middle, color, 5);
            // The pooled list is returned in the finally block below. It is filled only for fire
            // and lightning with secondary effects on, and it excludes the target so splash and
            // chains never hit it again. Each entry is re-checked with IsAlive before use.
            List<Enemy> near = CollectionPool<List<Enemy>, Enemy>.Get();
            try
            {
                if (secondaryEffects && (element == CannonElement.Fire || element == CannonElement.Lightning))
                    foreach (Enemy other in EnemyRegistry.Enemies)
                        if (other != null && other != target && other.IsAlive) near.Add(other);

                // Fire maps to Fire damage, Physical to Piercing and every other element to
                // Energy, before armour is applied by CalculateDamage.
                DamageType type = element == CannonElement.Fire ? DamageType.Fire : element == CannonElement.Physical ? DamageType.Piercing : DamageType.Energy;
                // Without an ElementStatus the hit still deals damage but leaves no lingering
                // effect. Timers are reset rather than extended, and DOT rates keep the stronger
                // of old and new, using raw damage before armour: a 10-damage poison shot gives
                // 4.2 dps per stack, up to 3 stacks.
                if (status != null)
                {
                    if (element == CannonElement.Ice) status.slowTime = 2f;
                    if (element == CannonElement.Fire) { status.burnTime = 3f; status.burnDps = Mathf.Max(status.burnDps, damage * .22f); }
                    if (element == CannonElement.Poison)
                    {
                        status.poisonTime = 4f;
                        status.poisonStacks = Mathf.Min(3, status.poisonStacks + 1);
                        status.poisonDps = Mathf.Max(status.poisonDps, damage * .42f);
                    }
                }
                DefenseDamageStatistics.Apply(health, DamageRules.CalculateDamage(damage, type, health.ArmorType), element);

                // Fire splashes 40% of the shot's damage, as Fire against each enemy's own armour,
                // to other living enemies whose body centre is within 1.8 units of the target's.
                if (secondaryEffects && element == CannonElement.Fire)
                    foreach (Enemy other in near)
                    {
                        if (!other.IsAlive || Vector3.Distance(other.transform.position + Vector3.up * .8f, middle) > 1.8f) continue;
                        Health otherHealth = other.GetComponent<Health>();
                        DefenseDamageStatistics.Apply(otherHealth, DamageRules.CalculateDamage(damage * .4f, DamageType.Fire, otherHealth.ArmorType), CannonElement.Fire);
                    }
                // Lightning jumps at most twice, each time to the nearest living enemy within 3.5
                // units of the last point hit (compared squared, against 12.25), and loses 35% per
                // jump: 100 becomes 65, then 42.25. Each enemy hit is removed from the list, so a
                // chain cannot return to it.
                if (secondaryEffects && element == CannonElement.Lightning)
                    for (int chain = 0; chain < 2; chain++)
                    {
                        Enemy next = null;
                        float range = 3.5f * 3.5f;
                        foreach (Enemy other in near)
                        {
                            float distance = (other.transform.position + Vector3.up * .8f - middle).sqrMagnitude;
                            if (other.IsAlive && distance < range) { range = distance; next = other; }
                        }
                        if (next == null) break;
                        Vector3 nextMiddle = next.transform.position + Vector3.up * .8f;
                        VoxelVfxPlayer.Play(CannonElement.Lightning, nextMiddle, nextMiddle - middle); VoxelDebris.Beam(middle, nextMiddle, color);
                        damage *= .65f;
                        Health nextHealth = next.GetComponent<Health>();
                        DefenseDamageStatistics.Apply(nextHealth, DamageRules.CalculateDamage(damage, DamageType.Energy, nextHealth.ArmorType), CannonElement.Lightning);
                        middle = nextMiddle; near.Remove(next);
                    }
            }
            finally { CollectionPool<List<Enemy>, Enemy>.Release(near); }
        }
    }
}
