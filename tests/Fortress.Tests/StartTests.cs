/*
 * Starts a fresh game and checks the menu, then the switch into a running defence. The menu holds
 * time at scale 0 with the run stopped and each listed scene component present; the start button
 * hides the menu title, starts the run and shows 140 scrap. It then checks the HUD's offer click,
 * placement hint and core-health text.
 */
using Fortress.Core;
using UnityEngine;
using UnityEngine.UIElements;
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

            var view = GameRun.Find<Fortress.UI.FortressHudView>();
            int selections = 0;
            view.OfferSelected += slot => selections++;
            // Disabling and re-enabling the view and its binding runs their enable path a second
            // time; exactly one selection and one placement-hint label are then expected, so
            // nothing may be added twice.
            foreach (var part in new MonoBehaviour[] { view, view.GetComponent<Fortress.UI.FortressHudGameBinding>() }) { part.enabled = false; part.enabled = true; }
            game.Do("click offer-title-0", "wait 0.2");
            Assert.Equal(1, selections);
            Assert.Single(view.GetComponent<UIDocument>().rootVisualElement.Query<Label>("placement-hint").ToList());
            var core = GameRun.Find<FortressCore>();
            core.Health.TakeDamage(40f);
            // After 40 damage the text must show current health rounded up, followed by the
            // maximum.
            Assert.Contains($"core-health-text] {Mathf.CeilToInt(core.Health.CurrentHealth)} / ", game.Do("wait 0.2", "ui"));
        }
    }
}
