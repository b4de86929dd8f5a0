/*
 * Describes one enemy type as an editor asset: prefab, combat stats, rewards, colors and role
 * settings. Enemy.Initialize copies these into the live enemy and the spawner instantiates Prefab.
 * Getters return the fields unchanged apart from AttackInterval.
 */
using Fortress.Combat;
using UnityEngine;

namespace Fortress.Enemies
{
    [CreateAssetMenu(fileName = "EnemyData", menuName = "Fortress/Enemy Data")]
    public class EnemyData : ScriptableObject
    {
        [Header("Identity")]
        [SerializeField] private string displayName = "Grunt";
        [SerializeField] private Enemy prefab;

        [Header("Stats")]
        [SerializeField] private float health = 30f;
        [SerializeField] private float moveSpeed = 1.8f;
        [SerializeField] private ArmorType armorType;

        [Header("Attack")]
        [SerializeField] private float damage = 8f;
        [SerializeField] private DamageType damageType;
        [SerializeField] private float attackInterval = 1f;
        [SerializeField] private float attackRange = 0.8f;

        [Header("Reward / Threat")]
        [SerializeField] private int scrapReward = 5;
        [SerializeField] private int xpReward = 3;
        [SerializeField] private float threatCost = 1f;

        [Header("Visual")]
        [SerializeField] private Color bodyColor = new Color(0.78f, 0.42f, 0.38f);
        /// <summary>
        /// Applied as a uniform local scale when the enemy is initialized.
        /// </summary>
        [SerializeField] private float bodyScale = 1f;
        [Header("Role")]
        [SerializeField] private EnemyRole role;
        /// <summary>
        /// For healers, the fraction of an ally's maximum health restored per heal.
        /// </summary>
        [SerializeField] private float rolePower = 0.12f;
        /// <summary>
        /// Healers heal allies within this radius, and boosters speed up enemies within it.
        /// </summary>
        [SerializeField] private float roleRadius = 4.5f;

        public string DisplayName => displayName;
        public Enemy Prefab => prefab;
        public float Health => health;
        public float MoveSpeed => moveSpeed;
        public ArmorType ArmorType => armorType;
        public float Damage => damage;
        public DamageType DamageType => damageType;
        /// <summary>
        /// Floored at 0.05 so the attack timer always rearms to a positive interval, even when the
        /// asset holds zero.
        /// </summary>
        public float AttackInterval => Mathf.Max(0.05f, attackInterval);
        public float AttackRange => attackRange;
        public int ScrapReward => scrapReward;
        public int XpReward => xpReward;
        public float ThreatCost => threatCost;
        public Color BodyColor => bodyColor;
        public float BodyScale => bodyScale;
        public EnemyRole Role => role;
        public float RolePower => rolePower;
        public float RoleRadius => roleRadius;
    }
}
