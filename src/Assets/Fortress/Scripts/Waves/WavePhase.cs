/*
 * Wave phases; Idle is zero, so it is the default value.
 */
namespace Fortress.Waves
{
    public enum WavePhase { Idle, Preparing, Spawning, Clearing }
}
