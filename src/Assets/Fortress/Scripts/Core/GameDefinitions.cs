/*
 * Top-level game states; Boot is zero, so it is the default.
 */
namespace Fortress.Core
{
    public enum GameState { Boot, Running, Paused, GameOver, Victory }
}
