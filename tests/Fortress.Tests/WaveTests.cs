/*
 * Plays started games through the console to check waves, enemies and time controls. Several tests
 * pass GameRun.Check to the game's own acceptance routines, which then report through xUnit
 * assertions. Loops that wait for a phase or for game over advance one second of game time per try
 * and stop after 120 tries, then assert the state they were waiting for.
 */
using System.Linq;
using Fortress.Combat;
using Fortress.Core;
using Fortress.Enemies;
using Fortress.UI;
using Fortress.Voxel;
using Fortress.Waves;
using UnityEngine;
using Xunit;

namespace Fortress.Tests
{
    public class WaveTests
    {
        [Fact]
        public void DefendedFirstWaveIsShotDownPaysItsRewardsAndTheNextBreakCountsDown()
        {
            using var game = GameRun.Started();
            var economy = GameRun.Find<RunEconomy>();
            var waves = GameRun.Find<WaveManager>();
            var spawner = GameRun.Find<EnemySpawner>();
            // The expected floor starts from the current scrap, adds DefendFirstWave's grant of 70
            // and subtracts the expected build costs of 18, 70 and 70.
            int planned = waves.NextWavePlan.Count, scrap = economy.Scrap + 70 - 18 - 70 - 70 /* DefendFirstWave's grant and three builds */, kills = 0, spawned = 0;
            spawner.EnemySpawned += enemy =>
            {
                spawned++;
                // Each enemy must appear more than 15 units from the origin, and its Health death
                // is counted.
                Assert.True(Vector3.Distance(enemy.transform.position, Vector3.zero) > 15f);
                enemy.GetComponent<Health>().Died += _ => kills++;
            };

            game.DefendFirstWave();
            Assert.Equal(1, waves.WaveNumber);
            Assert.Equal(WavePhase.Preparing, waves.Phase);
            Assert.Equal(planned, spawned);
            Assert.Equal(planned, kills);
            // At least 2 scrap per planned enemy plus wave 1's completion reward must be paid;
            // more is allowed.
            Assert.True(economy.Scrap >= scrap + 2 * planned + VoxelBalance.Current.CompletionReward(1));
            string ui = game.Do("wait 1", "ui");
            // One second into the break the timer must read 00:10 or 00:11.
            Assert.Matches(@"warning-timer\] 00:1[01]", ui);
            Assert.Contains("Начать раньше", ui);
            Assert.True(GameRun.Find<FortressCore>().Health.CurrentHealth > 0f);
        }

        [Fact]
        public void DirectorIntroducesRolesAtTheirWavesWithinBudget()
        {
            using var game = GameRun.Started();
            DirectorAcceptance.Run(GameRun.Check);
        }

        [Fact]
        public void HealersPickTheMostWoundedAllyAndTanksTakeLessDamage()
        {
            using var game = GameRun.Started();
            HealerAcceptance.Run(GameRun.Check);
            var spawner = GameRun.Find<EnemySpawner>();
            var tank = spawner.Spawn(spawner.EnemyTypes.First(e => e.Role == EnemyRole.Tank));
            var raider = spawner.Spawn(spawner.EnemyTypes.First(e => e.Role == EnemyRole.Raider));
            tank.GetComponent<Health>().TakeDamage(10f);
            raider.GetComponent<Health>().TakeDamage(10f);
            // 10 damage must take 5.8 health, 58%, from the tank but the full 10 from the raider,
            // compared to three decimal places.
            Assert.Equal(tank.GetComponent<Health>().MaxHealth - 5.8f, tank.GetComponent<Health>().CurrentHealth, 3);
            Assert.Equal(raider.GetComponent<Health>().MaxHealth - 10f, raider.GetComponent<Health>().CurrentHealth, 3);
        }

        [Fact]
        public void ElementsSlowAndPoisonAKillPaysOnceAndItsDebrisSettles()
        {
            using var game = GameRun.Started();
            var spawner = GameRun.Find<EnemySpawner>();
            var economy = GameRun.Find<RunEconomy>();
            Enemy target = spawner.Spawn(spawner.EnemyTypes[0]);
            // Health of 1000 keeps the target alive through the element impacts that come before
            // the lethal ones.
            target.GetComponent<Health>().ResetHealth(1000);
            var status = target.GetComponent<ElementStatus>();
            ElementStatus.Impact(target, CannonElement.Ice, 1, Vector3.forward, true);
            Assert.Equal(0.6f, status.MoveMultiplier);
            // Five poison impacts must stack only to 3.
            for (int i = 0; i < 5; i++) ElementStatus.Impact(target, CannonElement.Poison, 1, Vector3.forward, true);
            Assert.Equal(3, status.PoisonStacks);
            Assert.Equal(0.5f, status.HealingMultiplier);

            int scrap = economy.Scrap, flying = VoxelDebris.ActiveCount, settled = VoxelDebris.SettledCount;
            // The second impact follows the kill; scrap must rise by only 2, so the kill pays
            // once, and 33 debris pieces must be flying.
            ElementStatus.Impact(target, CannonElement.Physical, 10000, Vector3.right, true);
            ElementStatus.Impact(target, CannonElement.Physical, 10000, Vector3.right, true);
            Assert.Equal(scrap + 2, economy.Scrap);
            Assert.Equal(flying + 33, VoxelDebris.ActiveCount);
            game.Do("wait 4");
            // Unity's equality reports a destroyed object as null; after four seconds no debris
            // may still be flying and 28 more pieces must count as settled.
            Assert.True(target == null);
            Assert.Equal(settled + 28, VoxelDebris.SettledCount);
            Assert.Equal(0, VoxelDebris.ActiveCount);
        }

        [Fact]
        public void EveryWeaponPatternHitsItsTargets()
        {
            using var game = GameRun.Started();
            WeaponAcceptance.Run(GameRun.Check);
        }

        [Fact]
        public void BrokenSupportDropsItsCannonAsAWreckAndDamageIsCountedByElement()
        {
            using var game = GameRun.Started();
            // Skipping the break starts a wave before the siege and damage-statistics routines
            // run.
            game.Do("click skip-break", "wait 0.2");
            SiegeAcceptance.Run(GameRun.Check);
            DamageStatisticsAcceptance.Run(GameRun.Check);
        }

        [Fact]
        public void UndefendedCoreFallsShowsGameOverAndRestartGivesAFreshRun()
        {
            using var game = GameRun.Started();
            game.Do("click skip-break");
            for (int i = 0; i < 120 && GameManager.Instance.State != GameState.GameOver; i++) game.Do("wait 1");
            Assert.Equal(GameState.GameOver, GameManager.Instance.State);
            Assert.Equal(0f, Time.timeScale);
            Assert.Contains("Крепость пала", game.Do("ui"));

            // After restart the start button must give a running game with 140 scrap and wave 0
            // again.
            game.Do("click restart-button", "wait 0.5", "click Начать оборону", "wait 0.5");
            Assert.Equal(GameState.Running, GameManager.Instance.State);
            Assert.Equal(140, GameRun.Find<RunEconomy>().Scrap);
            Assert.Equal(0, GameRun.Find<WaveManager>().WaveNumber);
            Assert.DoesNotContain("Крепость пала", game.Do("ui"));
        }

        [Fact]
        public void PauseStopsTheEnemiesAndDoubleSpeedDoublesTheirPace()
        {
            using var game = GameRun.Started();
            // Two seconds after the break is skipped an enemy exists to track, and its distance
            // over one second at normal speed is the baseline.
            game.Do("click skip-break", "wait 2");
            Enemy enemy = EnemyRegistry.Enemies.First();
            Vector3 start = enemy.transform.position;
            game.Do("wait 1");
            float normal = Vector3.Distance(start, enemy.transform.position);
            game.Do("click pause-button");
            start = enemy.transform.position;
            game.Do("wait 1");
            Assert.Equal(start, enemy.transform.position);
            game.Do("click pause-button", "click speed-toggle");
            start = enemy.transform.position;
            game.Do("wait 1");
            // With pause toggled off and double speed on, one second must cover twice the
            // baseline, compared to one decimal place.
            Assert.Equal(normal * 2f, Vector3.Distance(start, enemy.transform.position), 1);
            TimeControlsAcceptance.Run(GameRun.Check);
        }
    }
}
