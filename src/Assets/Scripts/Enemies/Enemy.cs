/*
 * Drives one enemy from spawn to death. Initialize copies stats from an EnemyData asset and points
 * the enemy at the fortress; each frame Update walks it toward that target, switching to the
 * nearest live wall that blocks the straight path, and attacks once in range. Role behavior runs
 * on its own timer: healers heal the most wounded nearby ally, and boosters near an enemy speed up
 * both its movement and its attacks. Death through Health fires Killed and then Died, while a
 * direct Kill fires only Died before the object is destroyed.
 */
using System;
using Fortress.Audio;
using Fortress.Buildings;
using Fortress.Combat;
using Fortress.Voxel;
using UnityEngine;

namespace Fortress.Enemies
{
    [RequireComponent(typeof(Health))]
    public class Enemy : MonoBehaviour
    {
        [SerializeField] private float turnSpeed = 10f;
        [SerializeField] private Health health;
        [SerializeField] private Renderer bodyRenderer;

        /// <summary>
        /// Null until Initialize runs; Update returns early while target is unset, which keeps it
        /// from reading data before then.
        /// </summary>
        private EnemyData data;
        private Transform target;
        private IDamageable targetDamageable;
        /// <summary>
        /// The active target fields are reset to the fortress each frame and replaced only when a
        /// blocking wall is found, so a wall choice never carries over between frames.
        /// </summary>
        private IDamageable activeTargetDamageable;
        private Transform activeTarget;
        private float activeTargetRadius;
        private float targetRadius;
        private float attackTimer;
        private float roleTimer;
        private bool isDead;
        private ElementStatus elements;

        public event Action<Enemy> Died;
        public event Action<Enemy> Killed;
        public EnemyData Data => data;
        internal Health HealthComponent => health;
        /// <summary>
        /// Alive only while Kill has not run and the Health component reports alive.
        /// </summary>
        public bool IsAlive => !isDead && health != null && health.IsAlive;
        public EnemyRole Role => data != null ? data.Role : EnemyRole.Raider;

        private void Reset()
        {
            health = GetComponent<Health>();
            bodyRenderer = GetComponentInChildren<Renderer>();
        }

        private void Awake()
        {
            if (health == null) health = GetComponent<Health>();
        }

        private void OnEnable()
        {
            health.Died += OnHealthDied;
            EnemyRegistry.Register(this);
        }

        private void OnDisable()
        {
            health.Died -= OnHealthDied;
            EnemyRegistry.Unregister(this);
        }

        public void Initialize(EnemyData enemyData, Transform newTarget, IDamageable newTargetDamageable, float newTargetRadius)
        {
            data = enemyData;
            target = newTarget;
            targetDamageable = newTargetDamageable;
            activeTarget = target;
            activeTargetDamageable = targetDamageable;
            targetRadius = newTargetRadius;
            activeTargetRadius = targetRadius;
            isDead = false;
            attackTimer = 0f;
            // A random start between 0 and 0.8 seconds staggers role ticks, so enemies spawned
            // together do not act on the same frame.
            roleTimer = UnityEngine.Random.Range(0f, 0.8f);

            health.ResetHealth(data.Health);
            health.SetArmorType(data.ArmorType);
            // Tanks take 0.58 of incoming damage; every other role takes full damage.
            health.SetIncomingDamageMultiplier(data.Role == EnemyRole.Tank ? 0.58f : 1f);
            transform.localScale = Vector3.one * data.BodyScale;
            ApplyColor(data.BodyColor);
            elements = GetComponent<ElementStatus>();
            GetComponent<VoxelEnemy>()?.Build(data);
            FortressAudio.Monster(data.Role.ToString(), transform.position);
        }

        private void Update()
        {
            // Frames with zero delta time are skipped, so a paused game neither moves nor attacks.
            if (isDead || target == null || Time.deltaTime <= 0f) return;

            activeTarget = target;
            activeTargetDamageable = targetDamageable;
            activeTargetRadius = targetRadius;
            if (TryFindBlockingWall(transform.position, target.position, out Building wall))
            {
                activeTarget = wall.transform;
                activeTargetDamageable = wall.Health;
                // Walls use a fixed radius of 1.15 in place of the fortress radius given to
                // Initialize.
                activeTargetRadius = 1.15f;
            }

            Vector3 direction = activeTarget.position - transform.position;
            direction.y = 0f;
            float attackDistance = activeTargetRadius + data.AttackRange;
            float distance = direction.magnitude;
            FaceDirection(direction);
            if (distance > attackDistance)
            {
                float speed = data.MoveSpeed * (elements != null ? elements.MoveMultiplier : 1f) * SupportMoveMultiplier();
                float move = speed * Time.deltaTime;
                // Clamps the step so the enemy stops exactly at attack distance. With distance 5,
                // attack distance 2 and a raw step of 3.6, the step is cut to 3 and the enemy
                // lands on the edge of range.
                move = Mathf.Min(move, Mathf.Max(0f, distance - attackDistance));
                Vector3 step = direction.normalized * move;
                transform.position += step;
                // Role ticks run while moving as well as while attacking; only attacks need the
                // target in range.
                TickRole();
            }
            else
            {
                TickRole();
                TickAttack();
            }
        }

        private void TickRole()
        {
            if (data == null) return;
            roleTimer -= Time.deltaTime;
            if (roleTimer > 0f) return;
            // Healers act every 1.6 seconds; other roles only rearm a 0.35 second timer and
            // return, since healing is the only role action here.
            roleTimer = data.Role == EnemyRole.Healer ? 1.6f : 0.35f;
            if (data.Role != EnemyRole.Healer) return;
            Enemy ally = EnemyRegistry.FindMostWoundedAlly(this, data.RoleRadius);
            if (ally == null) return;
            float healingMultiplier = ally.TryGetComponent(out ElementStatus allyStatus)
                ? allyStatus.HealingMultiplier : 1f;
            // Heals a share of the ally's maximum health: with 30 max health, power 0.12 and no
            // element status the ally gains 3.6.
            ally.health.Heal(ally.health.MaxHealth * data.RolePower * healingMultiplier);
        }

        /// <summary>
        /// Returns 1.2 when any other live booster has this enemy within its own role radius,
        /// otherwise 1; several nearby boosters do not stack.
        /// </summary>
        private float SupportMoveMultiplier()
        {
            if (data == null) return 1f;
            float result = 1f;
            System.Collections.Generic.IReadOnlyList<Enemy> enemies = EnemyRegistry.Enemies;
            for (int i = 0; i < enemies.Count; i++)
            {
                Enemy other = enemies[i];
                if (other == null || other == this || !other.IsAlive || other.Role != EnemyRole.Booster) continue;
                Vector3 delta = other.transform.position - transform.position;
                delta.y = 0f;
                if (delta.sqrMagnitude <= other.Data.RoleRadius * other.Data.RoleRadius)
                {
                    result = Mathf.Max(result, 1.2f);
                }
            }
            return result;
        }

        private void TickAttack()
        {
            attackTimer -= Time.deltaTime;
            if (attackTimer > 0f) return;
            // Rearmed before the target check, so a dead or missing target still uses up the
            // cycle. Dividing by the booster multiplier shortens it: an interval of 1 becomes
            // about 0.83 seconds.
            attackTimer = data.AttackInterval / SupportMoveMultiplier();

            if (activeTargetDamageable == null || !activeTargetDamageable.IsAlive) return;

            float finalDamage = DamageRules.CalculateDamage(
                data.Damage,
                data.DamageType,
                activeTargetDamageable.ArmorType);

            SurvivorUpgrades upgrades = SurvivorUpgrades.Instance;
            // When the upgrades singleton exists it applies the damage; otherwise damage goes
            // straight to the target.
            if (upgrades != null) upgrades.ResolveAttack(this, activeTargetDamageable, finalDamage);
            else activeTargetDamageable.TakeDamage(finalDamage);
            if (elements == null) elements = GetComponent<ElementStatus>();
            FortressAudio.Impact(CannonElement.Physical, transform.position);
        }

        /// <summary>
        /// Finds the live ground-level building reached first along the flat segment from start to
        /// destination. Buildings without a VoxelBuilding, of the core kind, or above height 0.5
        /// are ignored. Each is projected onto the segment and counts only with t in [0,1) and
        /// within about 1.6 of the projected point. For a path from (0,0,0) to (10,0,0), a wall at
        /// (4,0,1) gives t = 0.4 and distance 1, so it blocks.
        /// </summary>
        internal static bool TryFindBlockingWall(Vector3 from, Vector3 destination, out Building result)
        {
            result = null;
            Vector3 segment = destination - from;
            segment.y = 0f;
            float sqrLength = segment.sqrMagnitude;
            // Points almost on top of each other give no usable segment, and dividing by its
            // near-zero length would be unstable.
            if (sqrLength < 0.001f) return false;
            float best = float.MaxValue;
            System.Collections.Generic.IReadOnlyList<Building> buildings = BuildingRegistry.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                Building building = buildings[i];
                if (building == null || building.Health == null || !building.Health.IsAlive) continue;
                if (!building.TryGetComponent(out VoxelBuilding voxel) || voxel.kind == VoxelBuildingKind.Core) continue;
                if (building.transform.position.y > 0.5f) continue;
                Vector3 local = building.transform.position - from;
                local.y = 0f;
                float t = Vector3.Dot(local, segment) / sqrLength;
                if (t < 0f || t >= 1f) continue;
                Vector3 nearest = from + segment * t;
                const float blockRadius = 1.5999999f;
                Vector3 delta = building.transform.position - nearest;
                delta.y = 0f;
                if (delta.sqrMagnitude > blockRadius * blockRadius) continue;
                // Keeping the smallest t picks the wall the enemy would meet first.
                if (t < best)
                {
                    best = t;
                    result = building;
                }
            }
            return result != null;
        }

        private void FaceDirection(Vector3 direction)
        {
            // LookRotation needs a non-zero direction, so a target straight above or on the same
            // spot leaves the rotation unchanged.
            if (direction.sqrMagnitude < 0.0001f) return;
            Quaternion facing = Quaternion.LookRotation(direction.normalized, Vector3.up);
            // Slerping by turnSpeed times delta time turns a fraction of the way each frame, so
            // turns ease in rather than snap.
            transform.rotation = Quaternion.Slerp(transform.rotation, facing, turnSpeed * Time.deltaTime);
        }

        private void ApplyColor(Color color)
        {
            if (bodyRenderer == null) return;
            // A property block sets the color on this renderer only, leaving the shared material
            // unchanged for other enemies.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            bodyRenderer.GetPropertyBlock(block);
            block.SetColor("_BaseColor", color);
            bodyRenderer.SetPropertyBlock(block);
        }

        private void OnHealthDied(Health _)
        {
            // Ignores a Health death that arrives after Kill, so Killed never fires for an enemy
            // already removed.
            if (isDead) return;
            FortressAudio.Death(transform.position);
            Killed?.Invoke(this);
            Kill();
        }

        /// <summary>
        /// Repeated calls do nothing once isDead is set; Died fires before Destroy so listeners
        /// such as the spawner can still read the enemy.
        /// </summary>
        public void Kill()
        {
            if (isDead) return;
            isDead = true;
            GetComponent<VoxelEnemy>()?.Shatter();
            Died?.Invoke(this);
            Destroy(gameObject);
        }
    }
}
