/*
 * Spawns enemies around the fortress core and tracks those still alive. While auto spawn is on and
 * the game runs, Update picks a random enemy type each interval, up to a cap on live enemies;
 * Spawn can also be called directly. Each spawn point lies on a circle around the core and is
 * pushed outward past claimed territory before the enemy is created, initialized against the core
 * and tracked until its Died event removes it.
 */
using System;
using System.Collections.Generic;
using Fortress.Core;
using Fortress.Voxel;
using UnityEngine;

namespace Fortress.Enemies
{
    public class EnemySpawner : MonoBehaviour
    {
        [Header("Refs")]
        [SerializeField] private GameManager gameManager;
        [SerializeField] private FortressCore fortressCore;

        [Header("Spawn")]
        [Tooltip("Свободный поток врагов без волн. WaveManager выключает его при старте.")]
        [SerializeField] private bool autoSpawn = true;
        [SerializeField] private List<EnemyData> enemyTypes = new List<EnemyData>();
        [SerializeField] private Transform enemiesRoot;
        [SerializeField] private float spawnRadius = 18f;
        [SerializeField] private float spawnInterval = 1.5f;
        [SerializeField] private float startDelay = 2f;
        [SerializeField] private int maxAliveEnemies = 30;

        private readonly List<Enemy> aliveEnemies = new List<Enemy>();
        private float timer;

        public event Action<Enemy> EnemySpawned;

        public IReadOnlyList<Enemy> AliveEnemies => aliveEnemies;
        public IReadOnlyList<EnemyData> EnemyTypes => enemyTypes;
        public int AliveCount => aliveEnemies.Count;

        public void SetAutoSpawn(bool value)
        {
            autoSpawn = value;
        }

        private void Start()
        {
            // The first automatic spawn waits startDelay seconds instead of a full interval.
            timer = startDelay;
        }

        private void Update()
        {
            if (!autoSpawn) return;
            if (gameManager != null && !gameManager.IsRunning) return;
            if (fortressCore == null || enemyTypes.Count == 0) return;

            timer -= Time.deltaTime;
            if (timer > 0f) return;

            // Rearmed before the cap check, so while the cap is reached each interval is skipped
            // entirely rather than spawning as soon as a slot frees.
            timer = spawnInterval;

            if (aliveEnemies.Count >= maxAliveEnemies) return;

            Spawn(enemyTypes[UnityEngine.Random.Range(0, enemyTypes.Count)]);
        }

        public Enemy Spawn(EnemyData data)
        {
            if (data == null || data.Prefab == null || fortressCore == null) return null;

            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            // spawnRadius from the core anchor in a random direction, then flattened to ground
            // height.
            Vector3 spawnPosition = fortressCore.Anchor.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * spawnRadius;
            spawnPosition.y = 0f;

            ArsenalTerritory territory = ArsenalTerritory.Instance;
            if (territory != null)
            {
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // Steps outward 2 units at a time until the 3x3 block of 2-unit cells around the
                // position holds no territory cell. A position of (18,0,0) maps to cell (9,0) and
                // checks x 8 to 10 by y -1 to 1. If every attempt is blocked, the last position is
                // used.
                for (int attempt = 0; attempt < 4002; attempt++)
                {
                    Vector2Int cell = new Vector2Int(Mathf.RoundToInt(spawnPosition.x / 2f), Mathf.RoundToInt(spawnPosition.z / 2f));
                    bool blocked = false;
                    for (int i = -1; i <= 1; i++)
                        for (int j = -1; j <= 1; j++)
                            blocked |= territory.Contains(cell + new Vector2Int(i, j));

                    if (!blocked) break;
                    spawnPosition += outward * 2f;
                }

                FrontierGround frontier = territory.GetComponent<FrontierGround>();
                // Passes the final spawn position and a radius of 4 to the frontier ground
                // component, when the territory object has one.
                if (frontier != null) frontier.EnsureAround(spawnPosition, 4f);
            }

            Enemy enemy = Instantiate(data.Prefab, spawnPosition, Quaternion.identity, enemiesRoot);

            // Every enemy is aimed at the core anchor, its Health and its body radius; blocking
            // walls are picked later by the enemy itself.
            enemy.Initialize(data, fortressCore.Anchor, fortressCore.Health, fortressCore.BodyRadius);
            // Subscribed before the enemy is listed, so its Died event always reaches the handler
            // that removes it.
            enemy.Died += OnEnemyDied;
            aliveEnemies.Add(enemy);
            EnemySpawned?.Invoke(enemy);
            return enemy;
        }

        private void OnEnemyDied(Enemy enemy)
        {
            // Unsubscribing removes the spawner's handler from the dying enemy's event.
            enemy.Died -= OnEnemyDied;
            aliveEnemies.Remove(enemy);
        }
    }
}
