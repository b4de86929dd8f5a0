/*
 * Drives an enemy model's Animator from the enemy it sits under. Each LateUpdate picks Run or
 * Attack from horizontal movement, and the enemy's Died event detaches the model, plays Death and
 * destroys the model after deathDuration. Play ignores requests for the state already playing, so
 * cross-fades are not restarted every frame.
 */
using UnityEngine;

namespace Fortress.Art
{
    public sealed class EnemyVisualAnimator : MonoBehaviour
    {
        [SerializeField] private Animator animator;
        /// <summary>
        /// Speed in units per second; LateUpdate scales it by the frame time, e.g. 0.015 at 0.02 s
        /// allows 0.0003 units per frame.
        /// </summary>
        [SerializeField] private float movementThreshold = 0.015f;
        [SerializeField] private float crossFadeDuration = 0.12f;
        [SerializeField] private float deathDuration = 1.25f;
        private Fortress.Enemies.Enemy enemy;
        private Transform motionRoot;
        private Vector3 previousPosition;
        private string currentState;
        private bool dying;

        private void Awake()
        {
            if (animator == null) animator = GetComponentInChildren<Animator>(true);
            enemy = GetComponentInParent<Fortress.Enemies.Enemy>();
            motionRoot = enemy != null ? enemy.transform : transform;
            if (animator != null) animator.applyRootMotion = false;
        }

        private void OnEnable()
        {
            previousPosition = motionRoot != null ? motionRoot.position : transform.position;
            if (enemy != null) enemy.Died += OnEnemyDied;
            Play("Idle", 0);
        }

        private void OnDisable()
        {
            if (enemy != null) enemy.Died -= OnEnemyDied;
        }

        private void LateUpdate()
        {
            // Also stops updating while time is paused, when deltaTime is zero.
            if (dying || animator == null || motionRoot == null || Time.deltaTime <= 0) return;
            Vector3 position = motionRoot.position;
            // Only horizontal movement counts, so vertical bobbing or falling does not trigger
            // Run.
            Vector3 delta = position - previousPosition; delta.y = 0; previousPosition = position;
            if (enemy != null && !enemy.IsAlive) { Play("Death"); return; }
            float threshold = movementThreshold * Time.deltaTime;
            Play(delta.sqrMagnitude > threshold * threshold ? "Run" : "Attack");
        }

        private void OnEnemyDied(Fortress.Enemies.Enemy unused)
        {
            if (dying) return;
            dying = true;
            // Unparents while keeping the world pose, so the model outlives the enemy object for
            // the length of the death clip.
            transform.SetParent(null, true);
            Play("Death", 0.04f);
            Destroy(gameObject, deathDuration);
        }

        private void Play(string state, float? fade = null)
        {
            if (animator == null || currentState == state) return;
            currentState = state;
            // An unspecified fade uses the configured cross-fade duration.
            animator.CrossFade(state, fade ?? crossFadeDuration, 0, 0f);
        }
    }
}
