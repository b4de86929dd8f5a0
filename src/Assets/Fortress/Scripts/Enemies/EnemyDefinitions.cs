/*
 * Four enemy roles; Raider is zero and therefore the default value.
 */
namespace Fortress.Enemies
{
    public enum EnemyRole { Raider, Healer, Tank, Booster }
}
