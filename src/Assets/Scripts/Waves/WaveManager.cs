/*
 * Runs the wave cycle as a phase machine that Update advances only while the game is running.
 * Preparing counts down with the next plan already built, Spawning releases queued enemies at an
 * interval under an alive cap, and Clearing waits until no enemy is alive, pays the completion
 * reward, then either wins the run or prepares again. Plans are filled by spending a threat budget
 * on weighted random picks. Outside code can start a wave early for a reward, and checkpoints save
 * and restore the pending plan by enemy asset names.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Fortress.Core;
using Fortress.Enemies;
using Fortress.RNG;
using Fortress.Voxel;

namespace Fortress.Waves
{
    // Управляет циклом волн: подготовка между волнами, спавн врагов по очереди,
    // переход к следующей волне, когда все враги волны повержены.
    public class WaveManager : MonoBehaviour
    {
        [SerializeField] private WaveData data;
        [SerializeField] private GameManager gameManager;
        [SerializeField] private EnemySpawner spawner;
        [Tooltip("Нужен, чтобы сбрасывать цену reroll в начале волны (GDD, раздел 7).")]
        [SerializeField] private BuildingShop shop;

        private WavePhase phase;
        /// <summary>
        /// Number of the last started wave; 0 until the first wave starts.
        /// </summary>
        private int waveNumber;
        private float phaseTimer;
        private float spawnTimer;
        /// <summary>
        /// Built for waveNumber + 1 during preparation so listeners can preview the coming wave.
        /// </summary>
        private WavePlan nextPlan;
        /// <summary>
        /// Re-entry guard for StartWave, covering handlers of its events that try to start a wave
        /// again.
        /// </summary>
        private bool startingWave;
        private readonly Queue<EnemyData> spawnQueue = new Queue<EnemyData>();
        /// <summary>
        /// Reused buffer for PickEnemy, so each pick does not allocate a new list.
        /// </summary>
        private readonly List<EnemyData> candidates = new List<EnemyData>();

        public event Action<WavePlan, float> PrepareStarted;
        // Вызывается прямо перед началом волны.
        public event Action BeforeWaveStarted;
        public event Action<int> WaveStarted;
        public event Action<int> WaveCompleted;

        public WavePhase Phase => phase;
        public int WaveNumber => waveNumber;
        public WavePlan NextWavePlan => nextPlan;

        public float TimeUntilNextWave => phase == WavePhase.Preparing ? Mathf.Max(0f, phaseTimer) : 0f;

        /// <summary>
        /// Half the remaining prepare seconds, floored, with the remaining time capped at the
        /// prepare duration plus 6 after every fourth wave. E.g. base 12 after wave 4 with 15.3 s
        /// left: min(15.3, 18) × 0.5 = 7.65, giving 7. Zero before the first wave and outside
        /// preparation.
        /// </summary>
        public int EarlyStartReward => waveNumber > 0
            && phase == WavePhase.Preparing
                ? Mathf.FloorToInt(Mathf.Min(TimeUntilNextWave,
                    data != null ? data.PrepareDuration + (waveNumber % 4 == 0 ? 6f : 0f) : 0f) * 0.5f)
                : 0;

        public int LastEarlyStartReward { get; private set; }

        public bool CanStartNextWave => !startingWave && phase == WavePhase.Preparing
            && gameManager != null && gameManager.IsRunning;

        /// <summary>
        /// This is the only way wave 1 starts, because TickPrepare does not count down while
        /// waveNumber is 0.
        /// </summary>
        public bool StartNextWaveNow()
        {
            if (!CanStartNextWave)
                return false;

            StartWave(EarlyStartReward);
            return true;
        }

        /// <summary>
        /// Enemy asset names of the pending plan, in spawn order.
        /// </summary>
        public string[] CaptureCheckpointPlan()
        {
            var result = new string[nextPlan.Enemies.Count];

            for (int i = 0; i < result.Length; i++)
                result[i] = nextPlan.Enemies[i].name;

            return result;
        }

        /// <summary>
        /// Accepts only 1 to 500 names where each name matches exactly one spawner enemy type, so
        /// RestoreCheckpoint can map names back without ambiguity. Repeated names are allowed.
        /// </summary>
        public bool CanRestoreCheckpointPlan(string[] names)
        {
            if (names == null || names.Length == 0 || names.Length > 500 || spawner == null)
                return false;

            foreach (string name in names)
            {
                int count = 0;

                foreach (EnemyData enemy in spawner.EnemyTypes)
                    if (enemy != null && enemy.name == name)
                        count++;

                if (count != 1)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Expects names already checked by CanRestoreCheckpointPlan, and skips any name that
        /// matches no type. Rebuilds the plan for wave number + 1 in the saved order, works out its
        /// archetype again, and reports it with the saved timer.
        /// </summary>
        public void RestoreCheckpoint(int number, float timer, string[] names)
        {
            LastEarlyStartReward = 0;
            waveNumber = number;
            phase = WavePhase.Preparing;
            phaseTimer = timer;
            spawnTimer = 0f;
            spawnQueue.Clear();
            nextPlan = new WavePlan(number + 1);

            foreach (string name in names)
                foreach (EnemyData enemy in spawner.EnemyTypes)
                    if (enemy != null && enemy.name == name)
                        nextPlan.Add(enemy);

            nextPlan.ResolveArchetype();
            PrepareStarted?.Invoke(nextPlan, timer);
        }

        private void Start()
        {
            // Turns off the spawner's own spawning so that enemies appear only through the queue
            // here.
            if (spawner != null)
                spawner.SetAutoSpawn(false);

            BeginPrepare(data != null ? data.FirstWaveDelay : 5f);
        }

        private void Update()
        {
            if (data == null || spawner == null)
                return;
            // Phases and timers stay frozen while the game is paused or over.
            if (gameManager != null && !gameManager.IsRunning)
                return;

            switch (phase)
            {
                case WavePhase.Preparing:
                    TickPrepare();
                    break;
                case WavePhase.Spawning:
                    TickSpawning();
                    break;
                case WavePhase.Clearing:
                    TickClearing();
                    break;
            }
        }

        private void TickPrepare()
        {
            // Before the first wave the timer never runs down; wave 1 waits for StartNextWaveNow.
            if (waveNumber == 0)
                return;

            phaseTimer -= Time.deltaTime;
            if (phaseTimer <= 0f)
                StartWave();
        }

        private void TickSpawning()
        {
            // Once the queue is empty, the wave moves to Clearing and this frame spawns nothing.
            if (spawnQueue.Count == 0)
            {
                phase = WavePhase.Clearing;
                return;
            }

            spawnTimer -= Time.deltaTime;
            if (spawnTimer > 0f)
                return;
            // At the cap the timer is left at or below zero, so the next enemy spawns on the first
            // frame a slot frees up.
            if (spawner.AliveCount >= data.MaxAliveEnemies)
                return;

            spawnTimer = data.SpawnInterval;
            Enemy instance = spawner.Spawn(spawnQueue.Dequeue());
            // Scales spawned health by the wave multiplier from the balance settings when they
            // exist.
            if (instance != null && VoxelBalance.Current != null)
                instance.GetComponent<Combat.Health>().ResetHealth(instance.Data.Health
                    * VoxelBalance.Current.EnemyHealthMultiplier(waveNumber));
        }

        private void TickClearing()
        {
            if (spawner.AliveCount > 0)
                return;

            // The completion reward goes to a RunEconomy on this object, if there is one.
            if (VoxelBalance.Current != null)
                GetComponent<Core.RunEconomy>()?.Add(VoxelBalance.Current.CompletionReward(waveNumber));

            WaveCompleted?.Invoke(waveNumber);

            // Победа: бесконечный режим выключен и забег дошёл до финала.
            if (data.TotalWaves > 0 && waveNumber >= data.TotalWaves)
            {
                phase = WavePhase.Idle;
                gameManager?.WinRun();
                return;
            }

            // When balance settings exist, every fourth wave earns 6 extra seconds, e.g. a break
            // of 18 s after wave 8 with a 12 s base.
            BeginPrepare(data.PrepareDuration + (VoxelBalance.Current != null && waveNumber % 4 == 0 ? 6 : 0));
        }

        private void BeginPrepare(float duration)
        {
            phase = WavePhase.Preparing;
            phaseTimer = duration;
            nextPlan = BuildPlan(waveNumber + 1);
            PrepareStarted?.Invoke(nextPlan, duration);
        }

        /// <summary>
        /// The startingWave flag blocks nested calls made from event handlers, and the finally
        /// block clears it even if a handler throws.
        /// </summary>
        private void StartWave(int earlyReward = 0)
        {
            if (startingWave || phase != WavePhase.Preparing)
                return;

            startingWave = true;

            try
            {
                // Handlers still see the previous wave number here.
                BeforeWaveStarted?.Invoke();
                waveNumber++;
                // Rebuilds the plan if none exists or if it was built for another wave number.
                if (nextPlan == null || nextPlan.WaveNumber != waveNumber)
                    nextPlan = BuildPlan(waveNumber);

                spawnQueue.Clear();
                for (int i = 0; i < nextPlan.Enemies.Count; i++)
                    spawnQueue.Enqueue(nextPlan.Enemies[i]);

                spawnTimer = 0f; // первый враг появляется сразу
                phase = WavePhase.Spawning;
                phaseTimer = 0f;
                LastEarlyStartReward = earlyReward;

                // The early-start bonus is paid at wave start through the same RunEconomy lookup
                // as the completion reward.
                if (earlyReward > 0)
                    GetComponent<Core.RunEconomy>()?.Add(earlyReward);

                shop?.ResetRerollCost();
                WaveStarted?.Invoke(waveNumber);
            }
            finally
            {
                startingWave = false;
            }
        }

        // Собирает волну под бюджет угрозы: каждый следующий враг выбирается так,
        // чтобы не превышать остаток бюджета.
        private WavePlan BuildPlan(int number)
        {
            var plan = new WavePlan(number);
            // Uses the balance budget when it is present, and otherwise the exponential curve from
            // WaveData.
            float budget = VoxelBalance.Current != null ? VoxelBalance.Current.Budget(number) : data.GetThreatBudget(number);

            // На волнах 3–6 первым гарантированно добавляется опорный враг нужной роли.
            if (VoxelBalance.Current != null && number >= 3 && number <= 6)
                foreach (EnemyData anchor in spawner.EnemyTypes)
                    if (anchor != null && anchor.ThreatCost <= budget
                     && (number == 3 && anchor.Role == EnemyRole.Tank || number == 4 && anchor.Role == EnemyRole.Healer
                      || number == 5 && anchor.Role == EnemyRole.Raider && anchor.MoveSpeed > 2f
                      || number == 6 && anchor.Role == EnemyRole.Booster)) { plan.Add(anchor); budget -= Mathf.Max(.1f, anchor.ThreatCost); break; }

            // Each pick subtracts at least 0.1, so even zero-cost enemies drain the budget, and
            // 500 iterations cap the loop. E.g. budget 6 with picks costing 2, 2 and 1.5 leaves
            // 0.5, and the loop stops once nothing costs 0.5 or less.
            for (int safety = 0; safety < 500 && budget > 0f; safety++)
            {
                EnemyData chosen = PickEnemy(budget, number);
                if (chosen == null)
                    break;

                plan.Add(chosen);
                budget -= Mathf.Max(0.1f, chosen.ThreatCost);
            }

            plan.ResolveArchetype();
            return plan;
        }

        /// <summary>
        /// Filters the types by the wave gates, then makes a weighted random choice among those
        /// costing no more than the remaining budget.
        /// </summary>
        private EnemyData PickEnemy(float budget, int waveNumber)
        {
            IReadOnlyList<EnemyData> types = spawner.EnemyTypes;
            EnemyData smallest = null;
            float totalWeight = 0f;
            candidates.Clear();

            for (int i = 0; i < types.Count; i++)
            {
                EnemyData enemy = types[i];
                if (enemy == null)
                    continue;
                if (VoxelBalance.Current != null && waveNumber == 3 && enemy.Role == EnemyRole.Tank)
                    continue; // босс уже добавлен гарантированно первым
                // Gates that apply when balance settings exist: cost 3 or more from wave 3, speed
                // above 2 from wave 5, healers from wave 4, boosters from wave 6.
                if (VoxelBalance.Current != null && ((waveNumber < 3 && enemy.ThreatCost >= 3f)
                    || (waveNumber < 5 && enemy.MoveSpeed > 2f)
                    || (waveNumber < 4 && enemy.Role == EnemyRole.Healer)
                    || (waveNumber < 6 && enemy.Role == EnemyRole.Booster)))
                    continue;

                if (smallest == null || enemy.ThreatCost < smallest.ThreatCost)
                    smallest = enemy;

                if (enemy.ThreatCost <= budget)
                {
                    candidates.Add(enemy);
                    totalWeight += GetSpawnWeight(enemy, waveNumber);
                }
            }

            // A null result here ends the budget loop in BuildPlan.
            if (candidates.Count == 0)
                return smallest != null && smallest.ThreatCost <= budget ? smallest : null;

            // Roulette selection: e.g. with weights 2, 1, 1 and a roll of 2.5, the roll goes to
            // 0.5 and then -0.5, so the second candidate is picked. The final return covers float
            // rounding that leaves the roll slightly above zero.
            float roll = UnityEngine.Random.Range(0f, totalWeight);
            for (int i = 0; i < candidates.Count; i++)
            {
                roll -= GetSpawnWeight(candidates[i], waveNumber);
                if (roll <= 0f)
                    return candidates[i];
            }

            return candidates[candidates.Count - 1];
        }

        // На поздних волнах "дорогие" враги встречаются чаще.
        private static float GetSpawnWeight(EnemyData enemy, int waveNumber)
        {
            // Healers, boosters and tanks are weighted by role; other enemies favour high cost on
            // waves where n % 4 is 2, speed above 2 where it is 3, and cheap enemies otherwise, at
            // 2 against 0.7.
            if (VoxelBalance.Current != null)
            {
                if (enemy.Role == EnemyRole.Healer) return waveNumber >= 8 ? 2.2f : 1.5f;
                if (enemy.Role == EnemyRole.Booster) return waveNumber >= 10 ? 2f : 1.4f;
                if (enemy.Role == EnemyRole.Tank) return waveNumber % 4 == 2 ? 3f : 1.8f;
                if (waveNumber % 4 == 2) return enemy.ThreatCost >= 3f ? 3f : 1f;
                if (waveNumber % 4 == 3) return enemy.MoveSpeed > 2f ? 3f : 1f;

                return enemy.ThreatCost >= 3f ? 0.7f : 2f;
            }

            // Without balance settings, enemies costing 2 or more weigh 1 + 0.15 per wave after
            // the first, e.g. 2.5 against 1 on wave 11.
            float lateGameBias = 1f + (waveNumber - 1) * 0.15f;
            return enemy.ThreatCost >= 2f ? lateGameBias : 1f;
        }
    }
}
