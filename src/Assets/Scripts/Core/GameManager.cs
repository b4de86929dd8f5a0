/*
 * Holds the run state and drives Time.timeScale from three inputs: the player's pause request, a
 * set of named external pause sources and the 1x or 2x speed. ApplyPause recomputes the time scale
 * and the Running or Paused state from all three, so the game stays frozen until every pause
 * source is released. Start begins the run at once. Core death moves the run to GameOver and
 * WinRun moves it to Victory; WinRun always stops time, while game over does so only when
 * pauseOnGameOver is set. SetState raises StateChanged only on real transitions, and RestartRun
 * reloads the active scene.
 */
using System.Collections.Generic;
using Fortress.Combat;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Fortress.Core
{
    /// <summary>Состояние забега, пауза и скорость; симуляция начинается сразу.</summary>
    public class GameManager : MonoBehaviour
    {
        [SerializeField] private FortressCore fortressCore;
        [SerializeField] private bool pauseOnGameOver=true;
        private GameState state;
        private bool requestedPause;
        private int speedMultiplier = 1;
        /// <summary>
        /// Named sources let several systems pause independently; adding the same name twice counts
        /// once, and one removal clears it.
        /// </summary>
        private readonly HashSet<string> externalPauses=new HashSet<string>();

        public int SpeedMultiplier => speedMultiplier;
        public void ToggleSpeed() => SetSpeed(speedMultiplier == 1 ? 2 : 1);
        public void SetSpeed(int speed)
        {
            // After GameOver or Victory, speed requests are ignored.
            if (state != GameState.Running && state != GameState.Paused) return;
            // Any value of 2 or more becomes 2, and anything else becomes 1.
            speedMultiplier = speed >= 2 ? 2 : 1;
            ApplyPause();
        }
        public static GameManager Instance { get; private set; }
        public event System.Action<GameState> StateChanged;
        public GameState State => state;
        public bool IsRunning => state == GameState.Running;
        public FortressCore FortressCore => fortressCore;

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
        }
        private void OnEnable()
        {
            // Requires fortressCore to be assigned; without it, the run never reaches GameOver
            // through core death.
            if (fortressCore != null) fortressCore.Health.Died += OnCoreDied;
        }
        private void OnDisable()
        {
            if (fortressCore != null) fortressCore.Health.Died -= OnCoreDied;
        }
        private void Start()
        {
            StartRun();
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }
        public void StartRun()
        {
            // Clears only the player's pause; active external pauses still keep time stopped.
            requestedPause=false;
            ApplyPause();
        }

        public void SetPaused(bool paused)
        {
            if (state != GameState.Running && state != GameState.Paused) return;
            requestedPause = paused;
            ApplyPause();
        }

        public void SetExternalPause(string source, bool paused)
        {
            if (string.IsNullOrEmpty(source)) return;
            if (paused) externalPauses.Add(source); else externalPauses.Remove(source);
            // After the run ends, sources are still recorded, but the time scale and the state are
            // left alone.
            if (state == GameState.Running || state == GameState.Paused) ApplyPause();
        }

        private void ApplyPause()
        {
            bool paused = requestedPause || externalPauses.Count > 0;
            // Example: at speed 2 with no pauses the time scale is 2; one external source sets it
            // to 0, while speedMultiplier stays 2 for the resume.
            Time.timeScale = paused ? 0f : speedMultiplier;
            SetState(paused ? GameState.Paused : GameState.Running);
        }

        public void RestartRun()
        {
            // The time scale survives a scene load, so it is reset before reloading.
            Time.timeScale = 1f;
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        public void WinRun()
        {
            if (state != GameState.Running) return;
            SetState(GameState.Victory);
            Time.timeScale = 0f;
        }

        private void OnCoreDied(Health coreHealth)
        {
            // Stops a repeated death event from raising StateChanged or touching the time scale
            // again.
            if (state == GameState.GameOver) return;
            SetState(GameState.GameOver);
            if (pauseOnGameOver) Time.timeScale = 0f;
        }

        private void SetState(GameState newState)
        {
            if (state == newState) return;
            state = newState;
            StateChanged?.Invoke(state);
        }
    }
}
