/*
 * Damage and armor categories with fixed integer values, plus the contract for anything that takes
 * damage.
 */
namespace Fortress.Combat
{
    public enum DamageType { Piercing = 0, Explosive = 1, Fire = 2, Energy = 3 }
    public enum ArmorType { Unarmored = 0, Light = 1, Heavy = 2, Shield = 3 }

    public interface IDamageable
    {
        bool IsAlive { get; }
        ArmorType ArmorType { get; }
        void TakeDamage(float amount);
    }
}
