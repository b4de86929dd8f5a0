/*
 * Tracks a hit-point pool with change and death events, and moves a homing projectile that
 * delivers damage to an enemy on arrival. Health starts uninitialized and counts as dead until
 * ResetHealth, RestoreCheckpoint or SetMaxHealth sets it, which Awake does with the serialized
 * maximum. Projectile must be given a target, damage and speed through Launch. SetElement switches
 * Hit from armor-based damage through DamageRules to the elemental impact routines, and SetWeapon
 * then selects the weapon-specific one. Plain hits go through DefenseDamageStatistics so the
 * landed damage is recorded.
 */
using System;
using Fortress.Voxel;
using UnityEngine;

namespace Fortress.Combat
{
    public class Health : MonoBehaviour, IDamageable
    {
        [SerializeField] private float maxHealth = 100f;
        [SerializeField] private ArmorType armorType;

        public event Action<float, float> HealthChanged;
        public event Action<Health> Died;

        private float currentHealth;
        private float incomingDamageMultiplier = 1f;
        private bool initialized;

        public float MaxHealth { get { return maxHealth; } }
        public float CurrentHealth { get { return currentHealth; } }
        public float Normalized { get { return maxHealth <= 0f ? 0f : Mathf.Clamp01(currentHealth / maxHealth); } }
        public ArmorType ArmorType { get { return armorType; } }
        /// <summary>
        /// Requires initialization, so a component not yet set up ignores damage and healing.
        /// </summary>
        public bool IsAlive { get { return initialized && currentHealth > 0f; } }
        public float IncomingDamageMultiplier { get { return incomingDamageMultiplier; } }

        private void Awake()
        {
            // Skipped when health was already set, so an earlier value is not overwritten with
            // full health.
            if (!initialized)
            {
                ResetHealth(maxHealth);
            }
        }

        public void ResetHealth(float newMaxHealth)
        {
            // The maximum never drops below 1, so a reset always starts the pool alive.
            maxHealth = Mathf.Max(1f, newMaxHealth);
            currentHealth = maxHealth;
            initialized = true;
            if (HealthChanged != null) HealthChanged(currentHealth, maxHealth);
        }

        /// <summary>Restores a recorded checkpoint without resetting to full health.</summary>
        public void RestoreCheckpoint(float value)
        {
            // A value of 0 or less leaves the component dead while still marked initialized.
            currentHealth = Mathf.Clamp(value, 0f, maxHealth);
            initialized = true;
            if (HealthChanged != null) HealthChanged(currentHealth, maxHealth);
        }

        public void SetArmorType(ArmorType type)
        {
            armorType = type;
        }

        public void SetMaxHealth(float newMaxHealth, bool healIncrease = true)
        {
            newMaxHealth = Mathf.Max(1f, newMaxHealth);
            if (!initialized)
            {
                ResetHealth(newMaxHealth);
                return;
            }

            float delta = newMaxHealth - maxHealth;
            maxHealth = newMaxHealth;
            // A raise heals by the same amount when the flag allows it and the holder is alive,
            // while a cut only clamps. Example: 60 of 100 raised to 150 becomes 110 of 150, and
            // lowered to 50 it becomes 50 of 50.
            if (currentHealth > 0f && healIncrease && delta > 0f)
            {
                currentHealth += delta;
            }
            currentHealth = Mathf.Min(currentHealth, maxHealth);
            if (HealthChanged != null) HealthChanged(currentHealth, maxHealth);
        }

        public void SetIncomingDamageMultiplier(float multiplier)
        {
            // Clamped to 0..1, so the multiplier can only reduce incoming damage; at 0 every hit
            // is ignored.
            incomingDamageMultiplier = Mathf.Clamp01(multiplier);
        }

        public void TakeDamage(float amount)
        {
            if (!IsAlive || amount <= 0f) return;
            float actual = amount * incomingDamageMultiplier;
            if (actual <= 0f) return;
            currentHealth = Mathf.Max(0f, currentHealth - actual);
            if (HealthChanged != null) HealthChanged(currentHealth, maxHealth);
            // Once health reaches 0, IsAlive turns false and later calls return early, so Died
            // fires once per life.
            if (currentHealth <= 0f) Died?.Invoke(this);
        }

        public void Heal(float amount)
        {
            if (!IsAlive || amount <= 0f) return;
            currentHealth = Mathf.Min(maxHealth, currentHealth + amount);
            if (HealthChanged != null) HealthChanged(currentHealth, maxHealth);
        }
    }

    public class Projectile : MonoBehaviour
    {
        [SerializeField] private float hitDistance = 0.35f;
        [SerializeField] private float maxLifetime = 4f;

        private Fortress.Enemies.Enemy target;
        private Vector3 lastKnownPosition;
        private float damage;
        public DamageType DamageType { get { return damageType; } }
        private DamageType damageType;
        private float speed;
        private float lifetime;
        private bool elemental;
        private CannonElement element;
        private bool weaponConfigured;
        private WeaponSpec weapon;

        /// <summary>
        /// Multiplies the existing scale by a shape chosen from the weapon Id; Ids not listed leave
        /// the scale unchanged.
        /// </summary>
        public void SetWeapon(WeaponSpec value)
        {
            weapon = value; weaponConfigured = true;
            Vector3 scale = Vector3.one;
            switch (value.Id)
            {
                case 5: scale = new Vector3(.55f, .55f, 1.4f); break;
                case 6: case 11: scale = new Vector3(.55f, .55f, 2.6f); break;
                case 7: case 9: case 13: scale = Vector3.one * 1.45f; break;
                case 8: case 12: scale = new Vector3(1.3f, .65f, .75f); break;
                case 10: scale = new Vector3(1.8f, .45f, .9f); break;
                case 14: case 15: scale = new Vector3(.7f, 1.3f, .7f); break;
                case 16: scale = Vector3.one * 1.65f; break;
            }
            transform.localScale = Vector3.Scale(transform.localScale, scale);
        }

        public void SetElement(CannonElement value)
        {
            elemental = true;
            element = value;
            Color color = Fortress.Voxel.VoxelBalance.Current.Spec(value).color;
            Renderer renderer = GetComponent<Renderer>();
            if (renderer != null)
            {
                // A property block colors this renderer without editing the shared material.
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                block.SetColor("_BaseColor", color);
                renderer.SetPropertyBlock(block);
            }
            TrailRenderer trail = GetComponent<TrailRenderer>();
            if (trail != null)
            {
                trail.startColor = color;
                // The trail keeps the hue but fades to fully transparent at its end.
                color.a = 0f;
                trail.endColor = color;
            }
        }

        public void Launch(Fortress.Enemies.Enemy newTarget, float newDamage, DamageType newDamageType, float newSpeed)
        {
            target = newTarget;
            damage = newDamage;
            damageType = newDamageType;
            speed = newSpeed;
            lifetime = maxLifetime;
            // Without a target, the projectile heads for a point one unit along its forward
            // direction.
            lastKnownPosition = target != null ? AimPoint(target) : transform.position + transform.forward;
        }

        private void Update()
        {
            // A zero delta, as when time scale is 0, freezes both the flight and the lifetime
            // countdown.
            if (Time.deltaTime <= 0f) return;
            lifetime -= Time.deltaTime;
            if (lifetime <= 0f)
            {
                Destroy(gameObject);
                return;
            }

            bool alive = target != null && target.IsAlive;
            if (alive)
            {
                // Follows a live target. Once the target dies or is destroyed, flight continues to
                // the last aim point and the projectile is removed there without a hit.
                lastKnownPosition = AimPoint(target);
            }

            Vector3 toTarget = lastKnownPosition - transform.position;
            float step = speed * Time.deltaTime;
            // Arrival is accepted within one frame's travel as well as within the hit radius, so a
            // fast projectile cannot step past its target.
            if (toTarget.magnitude <= Mathf.Max(step, hitDistance))
            {
                if (alive) Hit();
                Destroy(gameObject);
                return;
            }

            Vector3 direction = toTarget.normalized;
            transform.position += direction * step;
            transform.forward = direction;
        }

        private void Hit()
        {
            if (target == null || !target.IsAlive) return;
            Vector3 point = AimPoint(target);
            if (elemental)
            {
                // A configured weapon routes the impact through WeaponCombat; otherwise the
                // element alone decides it.
                if (weaponConfigured) WeaponCombat.Impact(target, element, weapon, damage, transform.forward);
                else ElementStatus.Impact(target, element, damage, transform.forward, true);
                Fortress.Audio.FortressAudio.Impact(element, point);
                return;
            }
            Health health = target.GetComponent<Health>();
            if (health == null) return;
            // Non-elemental damage uses the armor table. It is then recorded under an element
            // mapped from the damage type: Fire to Fire, Energy to Lightning and anything else to
            // Physical.
            float actual = DamageRules.CalculateDamage(damage, damageType, health.ArmorType);
            DefenseDamageStatistics.Apply(
                health,
                actual,
                damageType == DamageType.Fire ? CannonElement.Fire
                    : damageType == DamageType.Energy ? CannonElement.Lightning
                    : CannonElement.Physical);
            Fortress.Audio.FortressAudio.Impact(
                damageType == DamageType.Fire ? CannonElement.Fire
                    : damageType == DamageType.Energy ? CannonElement.Lightning
                    : CannonElement.Physical,
                point);
        }

        private static Vector3 AimPoint(Fortress.Enemies.Enemy enemy)
        {
            // Aims 0.8 units above the enemy's pivot.
            return enemy.transform.position + Vector3.up * 0.8f;
        }
    }
}
