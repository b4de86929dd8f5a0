/*
 * Turns a tower's head toward the closest enemy found in range and fires projectiles once it is
 * aimed. Each frame, Update retargets and rotates the head in the horizontal plane. Only while the
 * aim is within tolerance does it count down and fire. Interval, damage, element and weapon come
 * from the VoxelBuilding when one is present, otherwise from BuildingData, and range is also
 * scaled by the stack multiplier. The checkpoint methods save and restore the timers and the head
 * rotation.
 */
using UnityEngine;
using Fortress.Combat;
using Fortress.Enemies;

namespace Fortress.Buildings
{
    /// <summary>Generic tower behaviour driven by <see cref="BuildingData"/>.</summary>
    [RequireComponent(typeof(Building))]
    public class Tower : MonoBehaviour
    {
        [SerializeField] Building building;
        [SerializeField] Transform head;
        [SerializeField] Transform muzzle;
        [SerializeField] float turnSpeed = 8f;
        [SerializeField] float retargetInterval = 0.25f;
        /// <summary>Пока ствол не довёрнут на цель в пределах этого угла, выстрела не будет.</summary>
        [Tooltip("Пока ствол не довёрнут на цель в пределах этого угла, выстрела не будет.")]
        [SerializeField] float aimToleranceDegrees = 6f;

        Enemy currentTarget;
        float fireTimer;
        float retargetTimer;
        BuildingData data;
        BuildingStackMember stackMember;
        Fortress.Voxel.VoxelBuilding voxel;

        public BuildingData Data => data;
        /// <summary>
        /// The voxel range is used only when the seed is non-zero. Example: a range of 10 with a
        /// multiplier of 1.2 gives 12.
        /// </summary>
        public float EffectiveRange => data == null ? 0 : (voxel != null && voxel.Seed != 0 ? voxel.Range : data.Range) * (stackMember != null ? stackMember.WeaponRangeMultiplier : 1f);

        void Awake()
        {
            if (building == null) building = GetComponent<Building>();
            // Data is read once here; a tower without it does nothing in Update.
            data = building != null ? building.Data : null;
            stackMember = GetComponent<BuildingStackMember>(); voxel = GetComponent<Fortress.Voxel.VoxelBuilding>();
        }

        public void CaptureCheckpoint(Fortress.Persistence.SavedBuilding s){ s.fireTimer=fireTimer;s.retargetTimer=retargetTimer;s.rotation=head!=null?head.rotation:Quaternion.identity;}
        /// <summary>
        /// The target is cleared so the next frame searches again.
        /// </summary>
        public void RestoreCheckpoint(Fortress.Persistence.SavedBuilding s){ fireTimer=s.fireTimer;retargetTimer=s.retargetTimer;currentTarget=null;if(head!=null)head.rotation=s.rotation;}

        public void ConfigureVisual(Transform newHead, Transform newMuzzle)
        {
            head = newHead;
            muzzle = newMuzzle;
        }

        void Update()
        {
            // Zero delta time, for example at timeScale 0, freezes targeting and firing.
            if (data == null || Time.deltaTime <= 0f) return;
            TickTargeting();
            if (currentTarget == null) return;

            AimAt(currentTarget.transform.position);
            if (IsAimedAt(currentTarget.transform.position)) TickFiring();
        }

        void TickTargeting()
        {
            // A valid target is kept until the timer runs out, while an invalid one is replaced at
            // once. The timer only limits how often a closer enemy can take over.
            bool invalid = currentTarget == null || !currentTarget.IsAlive ||
                           IsOutOfRange(currentTarget.transform.position);
            retargetTimer -= Time.deltaTime;
            if (!invalid && retargetTimer > 0f) return;

            retargetTimer = retargetInterval;
            // This may be null when no enemy is in range; Update then skips aiming.
            currentTarget = EnemyRegistry.FindClosest(transform.position, EffectiveRange);
        }

        bool IsOutOfRange(Vector3 position)
        {
            Vector3 delta = position - transform.position;
            // Height is ignored, so the range is a horizontal circle compared in squared form.
            delta.y = 0f;
            float range = EffectiveRange;
            return delta.sqrMagnitude > range * range;
        }

        void AimAt(Vector3 targetPosition)
        {
            if (head == null) return;

            Vector3 direction = targetPosition - head.position;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f) return;

            Quaternion desired = Quaternion.LookRotation(direction.normalized, Vector3.up);
            // Each frame covers turnSpeed*deltaTime of the remaining angle, about 0.13 at 60 fps,
            // so the turn eases out.
            head.rotation = Quaternion.Slerp(head.rotation, desired, turnSpeed * Time.deltaTime);
        }

        /// <summary>True once the barrel points at the target within aimToleranceDegrees.</summary>
        bool IsAimedAt(Vector3 targetPosition)
        {
            // Without a head, the tower counts as always aimed.
            if (head == null) return true;

            Vector3 direction = targetPosition - head.position;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f) return true;

            Vector3 forward = head.forward;
            forward.y = 0f;
            // The tolerance never drops below 0.5 degrees.
            return Vector3.Angle(forward, direction) <=
                   Mathf.Max(0.5f, aimToleranceDegrees);
        }

        void TickFiring()
        {
            // The countdown only runs while aimed, so turning delays the next shot. The initial
            // value of 0 fires on the first aimed frame.
            fireTimer -= Time.deltaTime;
            if (fireTimer > 0f || data.ProjectilePrefab == null) return;

            fireTimer = voxel != null ? voxel.Interval : data.FireInterval;
            // The spawn point falls back from muzzle to head to the tower itself.
            Transform spawn = muzzle != null ? muzzle : (head != null ? head : transform);
            // Uses the head's forward with world up, which drops any roll.
            Quaternion rotation = head != null
                ? Quaternion.LookRotation(head.forward, Vector3.up)
                : spawn.rotation;

            Projectile projectile = Instantiate(data.ProjectilePrefab, spawn.position, rotation);
            projectile.Launch(currentTarget, voxel != null ? voxel.Damage : data.Damage, data.DamageType,
                              data.ProjectileSpeed);
            if (voxel != null) { projectile.SetElement(voxel.Roll.Element); projectile.SetWeapon(voxel.Weapon); }

            // Towers without a voxel build play the shot sound for weapon id 0.
            Fortress.Audio.FortressAudio.Shot(voxel != null ? voxel.Weapon.Id : 0, spawn.position);
            var weapon = GetComponentInChildren<Fortress.Voxel.VoxelWeaponAnimator>(); if (weapon) weapon.Fire();
        }
    }
}
