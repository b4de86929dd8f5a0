/*
 * Runs in-scene checks of pause, game speed and early wave start against the live GameManager,
 * WaveManager and RunEconomy, and reports each result with its message through check. The steps
 * depend on their order. Speed changes are tested first against manual pause and then against a
 * named external pause. Wave checkpoints at wave 4 with 10 or 4 seconds left then set up the
 * reward and launch cases. If every check passes, the run ends unpaused at speed 1 with wave 5
 * spawning.
 */
using Fortress.Core;
using UnityEngine;

namespace Fortress.Voxel
{
    /// <summary>Scene acceptance checks for pause, x2 speed, and early-wave reward state.</summary>
    public static class TimeControlsAcceptance
    {
        public static void Run(System.Action<bool, string> check)
        {
            GameManager gameManager = GameManager.Instance;
            Fortress.Waves.WaveManager waves = Object.FindAnyObjectByType<Fortress.Waves.WaveManager>();
            RunEconomy runEconomy = Object.FindAnyObjectByType<RunEconomy>();

            // Pause is cleared first so the x2 check measures speed alone.
            gameManager.SetPaused(false);
            gameManager.SetSpeed(2);
            check(Time.timeScale == 2f && gameManager.SpeedMultiplier == 2,
                "Speed toggle applies x2 to simulation");
            // While manually paused, speed changes must leave timeScale at 0.
            gameManager.SetPaused(true);
            gameManager.SetSpeed(1);
            gameManager.SetSpeed(2);
            check(Time.timeScale == 0f, "Changing speed never bypasses manual pause");
            gameManager.SetPaused(false);
            // The external pause is keyed by name and is separate from the manual pause; the two
            // toggles return the selected speed to 2.
            gameManager.SetExternalPause("speed-test", true);
            gameManager.ToggleSpeed();
            gameManager.ToggleSpeed();
            check(Time.timeScale == 0f, "Changing speed never bypasses external pause");
            gameManager.SetExternalPause("speed-test", false);
            check(Time.timeScale == 2f, "Resume restores selected x2 speed");

            // The current plan is reused, so each restore changes only the wave index and the time
            // left.
            string[] plan = waves.CaptureCheckpointPlan();
            waves.RestoreCheckpoint(4, 10f, plan);
            int tenSeconds = waves.EarlyStartReward;
            waves.RestoreCheckpoint(4, 4f, plan);
            int fourSeconds = waves.EarlyStartReward;
            // The expected values follow one scrap per two seconds skipped: 10 s gives 5 and 4 s
            // gives 2.
            check(tenSeconds == 5 && fourSeconds == 2 && tenSeconds > fourSeconds,
                "Early reward is one scrap per two skipped game seconds and grows with remaining break");
            waves.RestoreCheckpoint(0, 10f, plan);
            check(waves.EarlyStartReward == 0, "First-wave launch does not grant intermission bonus");

            waves.RestoreCheckpoint(4, 10f, plan);
            gameManager.SetPaused(true);
            check(!waves.StartNextWaveNow(), "Early wave start is blocked during pause");
            gameManager.SetPaused(false);

            int preCheckpointScrap = runEconomy.Scrap;
            int checkpointScrap = -1;
            float checkpointTimer = -1f;
            bool recursionBlocked = false;
            // Runs inside BeforeWaveStarted: it records scrap and the timer at that moment and
            // tries a nested start, which must be refused.
            System.Action capture = () =>
            {
                checkpointScrap = runEconomy.Scrap;
                checkpointTimer = waves.TimeUntilNextWave;
                recursionBlocked = !waves.StartNextWaveNow();
            };
            waves.BeforeWaveStarted += capture;
            bool launched;
            // The finally block unsubscribes even if the start throws, so later code never
            // triggers capture.
            try { launched = waves.StartNextWaveNow(); }
            finally { waves.BeforeWaveStarted -= capture; }
            // Wave 5 confirms a single step from wave 4, and +5 scrap is the 10-second reward.
            check(launched && waves.WaveNumber == 5 && waves.Phase == Fortress.Waves.WavePhase.Spawning &&
                  runEconomy.Scrap == preCheckpointScrap + 5,
                "Skipping a later break launches exactly one wave and pays displayed bonus");
            check(checkpointScrap == preCheckpointScrap && checkpointTimer == 10f && recursionBlocked,
                "Checkpoint event runs before reward with unskipped timer; recursive start is blocked");
            check(!waves.StartNextWaveNow() && runEconomy.Scrap == preCheckpointScrap + 5,
                "Repeated skip during combat cannot duplicate reward");
            // Restores normal speed for later tests.
            gameManager.SetSpeed(1);
        }
    }
}
