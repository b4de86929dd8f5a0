/*
 * Creates one lifecycle object in each loaded scene that has a GameManager. It turns window focus
 * loss, application suspension and platform SDK pause messages into GameManager external-pause
 * flags and a global audio pause. Boot runs after the first scene loads and hooks sceneLoaded, so
 * later scenes get the same install check. Start reads command-line flags: in a debug build
 * started with the review or balance flag, audit mode leaves pause and audio untouched. Every
 * change to one of the three flags recomputes all outputs in ApplyInterruptions.
 */
using System;
using Fortress.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Fortress.Platform
{
    /// <summary>
    /// Потеря фокуса, сворачивание и пауза SDK платформы ставят игру на внешнюю паузу и глушат звук.
    /// Паузу SDK выставляет только внешний вызов PlatformPause. Проверочный профиль не вмешивается.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class PlatformLifecycle : MonoBehaviour
    {
        private GameManager manager;
        private bool focused = true;
        private bool suspended;
        private bool sdkPaused;
        private bool audit;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Removing the handler before adding it keeps a repeated Boot from registering
            // SceneLoaded twice.
            SceneManager.sceneLoaded -= SceneLoaded;
            SceneManager.sceneLoaded += SceneLoaded;
            Install();
        }

        private static void SceneLoaded(Scene scene, LoadSceneMode mode) => Install();

        private static void Install()
        {
            // Scenes without a GameManager get nothing, and a scene that already holds a
            // PlatformLifecycle does not get a second one.
            if (FindAnyObjectByType<GameManager>() == null || FindAnyObjectByType<PlatformLifecycle>() != null)
                return;
            new GameObject("FortressPlatform").AddComponent<PlatformLifecycle>();
        }

        /// <summary>
        /// Start runs as a coroutine. Interruptions are applied at once, and the current state is
        /// pushed one frame later.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            string[] args = Environment.GetCommandLineArgs();
            audit = Debug.isDebugBuild &&
                    (Array.IndexOf(args, "--voxel-review") >= 0 ||
                     Array.IndexOf(args, "--voxel-balance") >= 0);
            manager = GameManager.Instance;
            // With no GameManager nothing is subscribed, and ApplyInterruptions keeps returning
            // early because manager stays null.
            if (manager == null) yield break;
            manager.StateChanged += StateChanged;
            if (!audit) ApplyInterruptions();
            yield return null;
            StateChanged(manager.State);
        }

        private void StateChanged(GameState state)
        {
        }

        private void OnApplicationFocus(bool value)
        {
            focused = value;
            ApplyInterruptions();
        }

        private void OnApplicationPause(bool value)
        {
            suspended = value;
            ApplyInterruptions();
        }

        /// <summary>
        /// Only the exact string "1" pauses. Any other value, including null, clears the SDK pause.
        /// </summary>
        public void PlatformPause(string value)
        {
            sdkPaused = value == "1";
            ApplyInterruptions();
        }

        private void ApplyInterruptions()
        {
            if (manager == null || audit) return;
            // Application and SDK pauses use separate keys, so each can be lifted on its own while
            // the other holds.
            manager.SetExternalPause("application", !focused || suspended);
            manager.SetExternalPause("platform-sdk", sdkPaused);
            // Audio stays muted while any of the three conditions holds.
            AudioListener.pause = !focused || suspended || sdkPaused;
        }

        private void OnDestroy()
        {
            if (manager != null) manager.StateChanged -= StateChanged;
            // Audio is unpaused on destroy, so a muted listener does not outlive this object.
            AudioListener.pause = false;
        }
    }
}
