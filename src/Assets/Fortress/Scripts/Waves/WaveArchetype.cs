/*
 * Six wave styles; Mixed is zero and therefore the default value.
 */
namespace Fortress.Waves
{
    public enum WaveArchetype { Mixed, Swarm, Fast, Heavy, Ranged, Air }
}
