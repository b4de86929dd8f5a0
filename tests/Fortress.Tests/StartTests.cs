using Fortress.Core;
using UnityEngine;
using Xunit;

namespace Fortress.Tests
{
    public class StartTests
    {
        [Fact]
        public void MenuOpensWithTheRunPausedAndStartingTheDefenceUnpausesIt()
        {
            using var game = new GameRun();
            string menu = game.Do("wait 1", "ui");
            Assert.Contains("VOXEL FRONTIER", menu);
            Assert.Contains("Начать оборону", menu);
            Assert.Equal(0f, Time.timeScale);
            Assert.False(GameManager.Instance.IsRunning);
            Assert.NotNull(GameRun.Find<Fortress.UI.FortressMainMenu>());
            Assert.NotNull(GameRun.Find<Fortress.UI.FortressTutorial>());
            Assert.NotNull(GameRun.Find<Fortress.Voxel.SurvivorUpgrades>());
            Assert.NotNull(GameRun.Find<Fortress.Persistence.RunCheckpoint>());
            Assert.NotNull(GameRun.Find<FortressProgression>());
            Assert.NotNull(GameRun.Find<Fortress.Audio.FortressAudio>());
            Assert.NotNull(GameRun.Find<Fortress.Platform.PlatformLifecycle>());

            string hud = game.Do("click Начать оборону", "wait 1", "ui");
            Assert.DoesNotContain("VOXEL FRONTIER", hud);
            Assert.Contains("140 ЛОМ", hud);
            Assert.True(GameManager.Instance.IsRunning);
            Assert.Equal(140, GameRun.Find<RunEconomy>().Scrap);
        }
    }
}
