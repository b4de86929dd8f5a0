/*
 * Four building categories; Attack is zero and therefore the default value.
 */
namespace Fortress.Buildings
{
    public enum BuildingCategory { Attack, Defense, Support, Expansion }
}
