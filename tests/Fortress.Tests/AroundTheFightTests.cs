/*
 * Drives whole game runs through text commands and checks what happens around the fight:
 * checkpoints, profile progress, menu pages, the tutorial, the camera, sound, tooltips and focus.
 * Each test builds a run with GameRun.Started or new GameRun, often on a folder from
 * GameRun.NewFolder. It then sends command strings through Do and asserts either on engine state
 * or on the UI text that the "ui" command returns. When a second GameRun is given the same folder,
 * the test checks what survives a restart, because that folder is where the checkpoint file is
 * written and read. The finally blocks delete the folder.
 */
using System;
using System.IO;
using System.Linq;
using Fortress.Audio;
using Fortress.Buildings;
using Fortress.CameraSystem;
using Fortress.Core;
using Fortress.Persistence;
using Fortress.RNG;
using Fortress.UI;
using Fortress.Voxel;
using Fortress.Waves;
using UnityEngine;
using Xunit;

namespace Fortress.Tests
{
    public class AroundTheFightTests
    {
        /// <summary>
        /// The label of the menu button that begins a run; tests that start with new GameRun click
        /// it themselves once the menu has loaded.
        /// </summary>
        const string Start = "click Начать оборону";

        [Fact]
        public void PreparationIsSavedAndContinuedOnTheNextStartAndADamagedSaveIsRefused()
        {
            string folder = GameRun.NewFolder();
            try
            {
                // Scrap after the two purchases; it is compared after the restart to show that the
                // checkpoint brought the economy back.
                int scrap;
                using (var first = GameRun.Started(folder))
                {
                    // Both offers are placed at world (0,0,2), which is cell (0,1) with cells two
                    // units apart, so the second building goes on top of the first; the restart
                    // later counts two stack members on that cell.
                    first.Do("click offer-action-0", "tapworld 0 0 2", "wait 0.2",
                        "click offer-action-1", "tapworld 0 0 2", "wait 2");
                    scrap = GameRun.Find<RunEconomy>().Scrap;
                    first.Do("quit");
                }
                // This run is not started, so it waits at the menu and the test can click the
                // continue button there.
                using (var second = new GameRun(folder))
                {
                    second.Do("wait 0.5", "click Продолжить оборону", "wait 0.3");
                    Assert.Equal(scrap, GameRun.Find<RunEconomy>().Scrap);
                    Assert.Equal(2, BuildingRegistry.Buildings.Count(b => b.GetComponent<BuildingStackMember>()?.Cell == new Vector2Int(0, 1)));
                    Assert.NotNull(BuildingRegistry.Buildings.Single(b => b.GetComponent<Tower>() != null));
                }
                string save = Path.Combine(folder, "fortress-checkpoint-v1.gz");
                byte[] bytes = File.ReadAllBytes(save);
                // XOR with 0x5A changes bits of one byte in the middle of the compressed
                // checkpoint, which is enough for TryRead to refuse the file and report an error
                // message.
                bytes[bytes.Length / 2] ^= 0x5A;
                File.WriteAllBytes(save, bytes);
                using (var third = new GameRun(folder))
                {
                    // A refused checkpoint is not offered, so the continue label is missing from
                    // the menu dump.
                    Assert.DoesNotContain("Продолжить оборону", third.Do("wait 0.5", "ui"));
                    Assert.False(RunCheckpoint.Instance.TryRead(out _, out string error));
                    Assert.False(string.IsNullOrEmpty(error));
                    third.Do(Start, "wait 0.3");
                    // The new run starts with 140 scrap, and starting it deletes the damaged
                    // checkpoint file.
                    Assert.Equal(140, GameRun.Find<RunEconomy>().Scrap);
                    Assert.False(File.Exists(save));
                }
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void ClearedWavesRaiseTheProfileAndAFinishedRunEntersTheLeaderboard()
        {
            string folder = GameRun.NewFolder();
            try
            {
                using (new GameRun(folder))
                {
                    // The profile values are written and saved inside a first run on the folder,
                    // so the started run reads them as its stored progress.
                    PlayerPrefs.SetInt("fortress.progress.waves", 5);
                    PlayerPrefs.SetInt("fortress.progress.level", 2);
                    PlayerPrefs.Save();
                }
                using var game = GameRun.Started(folder);
                // Clearing one wave from level 2 raises the profile to level 3, and the shop's
                // PlayerLevel follows the profile.
                game.DefendFirstWave();
                Assert.Equal(3, FortressProgression.Instance.Level);
                Assert.Equal(10, FortressProgression.Instance.UnlockedWeapons);
                Assert.Equal(3, GameRun.Find<BuildingShop>().PlayerLevel);

                // After one second a checkpoint exists; overwhelming damage to the core ends the
                // run, which removes the checkpoint and records one cleared wave as the only
                // score.
                game.Do("wait 1");
                Assert.True(RunCheckpoint.Instance.HasSaved());
                GameManager.Instance.FortressCore.Health.TakeDamage(1e6f);
                game.Do("wait 0.2");
                Assert.False(RunCheckpoint.Instance.HasSaved());
                Assert.Equal(new[] { 1 }, FortressProgression.Scores.ToArray());
                // The restart screen shows the record built from that score.
                Assert.Contains("РЕКОРД 1 ВОЛН", game.Do("click restart-button", "wait 0.5", "ui"));
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void MenuPagesShowAndSettingsAreKeptAcrossStarts()
        {
            string folder = GameRun.NewFolder();
            try
            {
                using (var first = new GameRun(folder))
                {
                    Assert.Contains("Каждая волна — новое решение", first.Do("wait 0.5", "click Справка", "wait 0.1", "ui"));
                    Assert.Contains("Рейтинг цитаделей", first.Do("click Назад", "click Рейтинг", "wait 0.1", "ui"));
                    // Volume 0.3 and the 30 frame-rate choice are set here; the next run must
                    // restore both while only the menu has loaded.
                    first.Do("click Назад", "click Настройки", "wait 0.1", "set Громкость 0.3", "click 60 кадров/с · включить 30", "wait 0.1");
                    Assert.Contains(Application.version, first.Do("click Отчёт о тесте", "wait 0.1", "ui"));
                    first.Do("click Назад", "wait 0.1", "click Готово", "quit");
                }
                using (var second = new GameRun(folder))
                {
                    second.Do("wait 0.5");
                    Assert.Equal(0.3f, AudioListener.volume, 3);
                    Assert.Equal(30, Application.targetFrameRate);
                }
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void TutorialFollowsWhatThePlayerDoesAndSkippingEndsItForGood()
        {
            string folder = GameRun.NewFolder();
            try
            {
                using (var first = new GameRun(folder))
                {
                    // The tutorial has five steps and moves on when the player acts: placing a
                    // wall moves it from 1/5 to 2/5, and placing a cannon moves it to 3/5.
                    Assert.Contains("1/5", first.Do("wait 0.5", Start, "wait 0.3", "ui"));
                    first.Do("click Выбрать стену", "tapworld 0 0 2", "wait 0.3");
                    Assert.Contains("2/5", first.Do("ui"));
                    first.Do("click Выбрать пушку", "tapworld 0 0 2", "wait 0.3");
                    Assert.Contains("3/5", first.Do("ui"));
                    first.Do("click tutorial-skip", "wait 0.2");
                    Assert.False(FortressTutorial.Instance.IsActive);
                }
                using (var second = new GameRun(folder))
                {
                    // Skipping is remembered, so the next run starts without the tutorial; it
                    // turns on again only through the menu entry reached with escape.
                    Assert.DoesNotContain("tutorial-title", second.Do("wait 0.5", Start, "wait 0.3", "ui"));
                    second.Do("key escape", "wait 0.2", "click Обучение", "wait 0.3");
                    Assert.True(FortressTutorial.Instance.IsActive);
                }
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void CameraTurnsAroundTheCoreSuppressesBuildingAndWidensWithTheTerritory()
        {
            using var game = GameRun.Started();
            GameRun.Routine(CameraRotationAcceptance.Run(GameRun.Check));
            var camera = Camera.main.transform;
            Vector3 before = camera.forward;
            // Holding e for one second turns the camera by more than 30 degrees, and the tap made
            // right after must not build, so no wall visual exists.
            game.Do("click offer-action-0", "hold e 1", "tapworld 0 0 2", "wait 1.2");
            Assert.True(Vector3.Angle(before, camera.forward) > 30f);
            Assert.DoesNotContain(BuildingRegistry.Buildings, b => b.GetComponent<Fortress.Art.WallStackVisual>() != null);
            // A key command with no argument is rejected, and Do returns the error line.
            Assert.Equal("bad arguments: key" + Environment.NewLine, game.Do("key", "wait 0.1"));

            var zoom = GameRun.Find<DynamicFortressCamera>();
            float size = zoom.TargetSize;
            var territory = ArsenalTerritory.Instance;
            // A restored building is added before the territory grows. Expand is called
            // round-robin over directions 0 to 3 until nothing is pending, and the wider territory
            // must raise the camera's target size.
            var cannon = UnityEngine.Object.Instantiate(GameRun.Find<BuildingShop>().CheckpointBuildingData(2).Prefab, new Vector3(0, 0, -2), Quaternion.identity);
            cannon.GetComponent<VoxelBuilding>().RestoreCheckpoint(new SavedBuilding { seed = 5, level = 6, quality = 1, cadence = 1, range = 1, weaponId = -1 });
            BuildingRegistry.NotifyChanged();
            for (int direction = 0; territory.Pending > 0; direction = (direction + 1) % 4) territory.Expand(direction);
            Assert.True(zoom.TargetSize > size);
        }

        [Fact]
        public void SoundCuesAreMadeFromCodeAndPlayWithinTheVoiceLimits()
        {
            using var game = GameRun.Started();
            // Building a wall records both the build cue and the ui cue in AudioSource.Played.
            game.Do("click offer-action-0", "tapworld 0 0 2", "wait 0.3");
            Assert.Contains(AudioSource.Played, p => p.clip == "build");
            Assert.Contains(AudioSource.Played, p => p.clip == "ui");
            AudioAcceptance.Run(GameRun.Check);
            // With effects at volume 0, a cue adds nothing to Played, so the count stays the same.
            FortressAudio.SetEffectsVolume(0f);
            int played = AudioSource.Played.Count;
            FortressAudio.Cue("ui");
            Assert.Equal(played, AudioSource.Played.Count);
        }

        [Fact]
        public void HoveringShowsTheTooltipAndTheDamagePanelKeepsItsChoice()
        {
            string folder = GameRun.NewFolder();
            try
            {
                using (var first = GameRun.Started(folder))
                {
                    // Hovering the speed toggle puts its hint in the hud-hint label, and opening
                    // the damage statistics panel shows its first element.
                    Assert.Contains("[Label #hud-hint] Скорость симуляции", first.Do("hover speed-toggle", "wait 0.2", "ui"));
                    Assert.Contains("damage-statistics-element-0", first.Do("click damage-statistics-toggle", "wait 0.2", "ui"));
                }
                // The panel's open state is kept, so a new run on the same folder shows it without
                // clicking the toggle.
                using (var second = new GameRun(folder))
                    Assert.Contains("damage-statistics-element-0", second.Do("wait 0.5", Start, "wait 0.3", "ui"));
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void LosingFocusPausesTheRunAndRegainingItResumesAsItWas()
        {
            using var game = GameRun.Started();
            // Losing focus pauses both the game and the audio listener; regaining focus brings
            // back Running.
            game.Do("focus 0", "wait 0.1");
            Assert.Equal(GameState.Paused, GameManager.Instance.State);
            Assert.True(AudioListener.pause);
            game.Do("focus 1", "wait 0.1");
            Assert.Equal(GameState.Running, GameManager.Instance.State);
            // After the player pauses by hand, a suspend followed by a resume must leave the game
            // paused.
            game.Do("click skip-break", "wait 0.2", "click pause-button", "suspend 1", "wait 0.1", "suspend 0", "wait 0.1");
            Assert.Equal(GameState.Paused, GameManager.Instance.State);
        }
    }
}
