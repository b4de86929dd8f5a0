/*
 * Resolves damage multipliers from a table of damage type against armor type stored as an asset. A
 * static holder applies the active table to raw damage, and treats any missing table, row or armor
 * case as a multiplier of 1.
 */
using UnityEngine;

namespace Fortress.Combat
{
    [CreateAssetMenu(fileName = "DamageMatrixData", menuName = "Fortress/Damage Matrix", order = 4)]
    public class DamageMatrixData : ScriptableObject
    {
        /// <summary>
        /// Default rows used until serialized asset values replace them.
        /// </summary>
        [SerializeField]
        private Row[] rows = new Row[]
        {
            new Row { damageType = DamageType.Piercing, unarmored = 1.0f, light = 1.5f, heavy = 0.5f, shield = 0.8f },
            new Row { damageType = DamageType.Explosive, unarmored = 1.25f, light = 1.0f, heavy = 1.5f, shield = 0.7f },
            new Row { damageType = DamageType.Fire, unarmored = 1.5f, light = 1.0f, heavy = 0.5f, shield = 0.5f },
            new Row { damageType = DamageType.Energy, unarmored = 1.0f, light = 1.0f, heavy = 1.0f, shield = 1.5f }
        };

        public float GetMultiplier(DamageType damageType, ArmorType armorType)
        {
            // The first row whose type matches wins, and a type with no row falls through to 1.
            // Example: Piercing against Heavy returns 0.5.
            for (int i = 0; i < rows.Length; i++)
            {
                if (rows[i].damageType != damageType)
                {
                    continue;
                }
                switch (armorType)
                {
                    case ArmorType.Unarmored: return rows[i].unarmored;
                    case ArmorType.Light: return rows[i].light;
                    case ArmorType.Heavy: return rows[i].heavy;
                    case ArmorType.Shield: return rows[i].shield;
                    default: return 1f;
                }
            }
            return 1f;
        }

        [System.Serializable]
        private struct Row
        {
            public DamageType damageType;
            public float unarmored;
            public float light;
            public float heavy;
            public float shield;
        }
    }

    public static class DamageRules
    {
        /// <summary>
        /// Shared by all callers until it is replaced through SetMatrix; null makes every
        /// multiplier 1.
        /// </summary>
        private static DamageMatrixData matrix;

        public static bool HasMatrix { get { return matrix != null; } }

        public static void SetMatrix(DamageMatrixData value)
        {
            matrix = value;
        }

        public static float GetMultiplier(DamageType damageType, ArmorType armorType)
        {
            return matrix == null ? 1f : matrix.GetMultiplier(damageType, armorType);
        }

        public static float CalculateDamage(float baseDamage, DamageType damageType, ArmorType armorType)
        {
            // Zero or negative damage stays at 0, while any positive hit deals at least 1 after
            // scaling. For example, base 1 Piercing on Heavy gives 0.5, which is raised to 1, and
            // base 10 gives 5.
            if (baseDamage <= 0f)
            {
                return 0f;
            }
            float adjusted = baseDamage * GetMultiplier(damageType, armorType);
            return Mathf.Max(1f, adjusted);
        }
    }
}
