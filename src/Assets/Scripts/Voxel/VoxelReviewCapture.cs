/*
 * Runs a scripted acceptance pass over the loaded voxel scene when a debug build is started with
 * the review flag, and writes PASS lines and screenshots to an output directory. Boot adds the
 * component, and Unity then runs Start as one long coroutine. Each step drives live scene objects,
 * such as the game manager, shop, placer, checkpoint service, debris and perks, and asserts the
 * result through Check. Later steps build on state left by earlier ones, so the order matters.
 * Checkpoint restores reset the fixtures between groups. The first failed check writes a FAIL file
 * and throws, which ends the coroutine before the final report and quit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Fortress.CameraSystem;
using Fortress.Combat;
using Fortress.Core;
using Fortress.Enemies;
using Fortress.Buildings;
using Fortress.Persistence;
using Fortress.RNG;
using Fortress.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Random = UnityEngine.Random;

namespace Fortress.Voxel
{
    /// <summary>
    /// Exists only on the GameObject that Boot creates; nothing else in the scene references it.
    /// </summary>
    public sealed class VoxelReviewCapture : MonoBehaviour
    {
        /// <summary>
        /// Holds one "PASS: label" line for each successful check, in order. It is written out as a
        /// whole only after the last check in Start passes.
        /// </summary>
        readonly List<string> checks = new List<string>();
        /// <summary>
        /// Set once at the start of Start, before any Check or Shot call; both of them combine
        /// paths with it.
        /// </summary>
        string directory;

        /// <summary>
        /// Runs once after the first scene loads. It does nothing unless this is a development
        /// build and the exact argument "--voxel-review" is present.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Debug.isDebugBuild && Array.IndexOf(Environment.GetCommandLineArgs(), "--voxel-review") >= 0)
                new GameObject("Voxel acceptance").AddComponent<VoxelReviewCapture>();
        }

        /// <summary>
        /// Passed as a delegate to the other acceptance runners, so their assertions share the same
        /// pass list and failure file.
        /// </summary>
        void Check(bool result, string label)
        {
            if (!result)
            {
                // On failure, acceptance.txt holds only the failing label, and earlier PASS lines
                // are not written. The exception then stops the coroutine, so the final
                // WriteAllLines and Application.Quit are never reached.
                File.WriteAllText(Path.Combine(directory, "acceptance.txt"), "FAIL: " + label);
                throw new Exception(label);
            }
            checks.Add("PASS: " + label);
            Debug.Log("[Voxel test] " + label);
        }

        /// <summary>
        /// Half-second waits on both sides of the capture use real time, so they still elapse while
        /// timeScale is 0. The frame settles before the capture is requested, and the request gets
        /// time to finish before the next scene change.
        /// </summary>
        IEnumerator Shot(string name)
        {
            yield return new WaitForSecondsRealtime(.5f);
            ScreenCapture.CaptureScreenshot(Path.Combine(directory, name + ".png"));
            yield return new WaitForSecondsRealtime(.5f);
        }

        IEnumerator Start()
        {
            // Keeps the coroutine and frame updates running when the window loses focus during an
            // unattended run.
            Application.runInBackground = true;
            // Automatic cannon merging stays suspended while the manual merge fixtures below run.
            // It is disposed explicitly just before AutoMergeAcceptance.
            using var mergeSuspension = AutoCannonMerge.Suspend();
            var arguments = Environment.GetCommandLineArgs();
            // Reads the argument that follows "--review-output" as the directory. Without the
            // flag, it uses a VoxelReview folder under persistent data.
            int outputArgument = Array.IndexOf(arguments, "--review-output");
            directory = outputArgument >= 0 ? arguments[outputArgument + 1] :
                Path.Combine(Application.persistentDataPath, "VoxelReview");
            Directory.CreateDirectory(directory);
            // Gives the loaded scene three unscaled seconds before the singletons and scene
            // components are looked up.
            yield return new WaitForSecondsRealtime(3);
            var game = GameManager.Instance;
            var economy = FindAnyObjectByType<RunEconomy>();
            var shop = FindAnyObjectByType<BuildingShop>();
            var placer = FindAnyObjectByType<BuildingPlacer>();
            var hud = FindAnyObjectByType<FortressHudView>();
            var forge = ForgeResearch.Instance;
            // Pause bookkeeping: one manual pause plus two named external pauses. Releasing
            // "test-focus" must leave the game paused with timeScale 0, because "test-sdk" is
            // still held.
            game.SetPaused(true);
            game.SetExternalPause("test-focus", true);
            game.SetExternalPause("test-sdk", true);
            game.SetExternalPause("test-focus", false);
            Check(game.State == GameState.Paused && Time.timeScale == 0,
                "Platform pause remains while another interruption is active");
            // With every external pause released, the earlier manual SetPaused(true) must still
            // hold the Paused state.
            game.SetExternalPause("test-sdk", false);
            Check(game.State == GameState.Paused, "Platform resume preserves manual pause");
            // Manual pause is cleared first, then an external pause is taken. A manual unpause
            // while that external pause is active must not resume the run.
            game.SetPaused(false);
            game.SetExternalPause("test-sdk", true);
            game.SetPaused(false);
            Check(game.State == GameState.Paused, "Play cannot bypass platform interruption");
            game.SetExternalPause("test-sdk", false);
            Check(game.IsRunning, "Platform resume restores previously running game");
            // Holds the game paused for the deterministic fixtures that follow; the HUD's own
            // pause state is set separately.
            game.SetPaused(true);
            hud.SetPaused(false);
            var preview = FindAnyObjectByType<PlacementPreview>();
            int buildingCount = BuildingRegistry.Buildings.Count;
            // Shows the slot 1 cannon offer with its current seed at a fixed position. The
            // registry count taken just before must not change.
            preview.Show(shop.GetOffer(1), shop.GetOfferSeed(1), new Vector3(0, 0, 2), 10, false, true);
            Check(BuildingRegistry.Buildings.Count == buildingCount,
                "Cannon placement preview cannot register as a real building");
            // Starts true and is ANDed with "not enabled" for every Building, Tower or
            // VoxelBuilding under the preview, inactive children included. A single enabled one
            // makes it false.
            bool previewIsDead = true;
            foreach (var behaviour in preview.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour is Building || behaviour is Tower || behaviour is VoxelBuilding)
                    previewIsDead &= !behaviour.enabled;
            }
            Check(previewIsDead, "Placement preview keeps all gameplay components disabled");
            preview.Hide();
            // Pins the economy constants: 140 starting scrap, and slot prices 18, 70 and 80. Later
            // steps treat slot 0 as a wall, slot 1 as a cannon and slot 2 as a forge.
            Check(economy.Settings.StartingScrap == 140 &&
                  shop.GetOffer(0).Price == 18 && shop.GetOffer(1).Price == 70 &&
                  shop.GetOffer(2).Price == 80,
                "Scene uses voxel economy and three fixed construction categories");
            var balance = VoxelBalance.Current;
            // The budget must grow from wave 19 to 20, and health must more than 1.5× over that
            // step. At wave 1000, the budget is capped at 240 and health must stay finite.
            Check(balance.Budget(20) > balance.Budget(19) &&
                  balance.EnemyHealthMultiplier(20) > balance.EnemyHealthMultiplier(19) * 1.5f,
                "Wave 20 introduces a sharp, fixed difficulty jump");
            Check(balance.Budget(1000) <= 240 &&
                  !float.IsInfinity(balance.EnemyHealthMultiplier(1000)),
                "Endless director bounds wave size and keeps health finite");
            // The health multiplier of wave 21 divided by that of wave 20 must be about 1.3. For
            // example, 10 at wave 20 means 13 at wave 21.
            Check(Mathf.Approximately(balance.EnemyHealthMultiplier(21) /
                  balance.EnemyHealthMultiplier(20), 1.3f),
                "Late enemy health escalates by 30 percent per wave");
            // One counter per element, indexed by the element's integer value 0..4.
            int[] frequencies = new int[5];
            for (int seed = 1; seed <= 10000; seed++)
            {
                // Two rolls from the same seed must agree on damage and element. That agreement is
                // what lets seeds be stored and replayed.
                CannonRoll roll = new CannonRoll(seed), repeated = new CannonRoll(seed);
                CannonSpec expected = VoxelBalance.Current.Spec(roll.Element);
                frequencies[(int)roll.Element]++;
                // Damage per second, Damage/Interval, must lie within 0.899–1.101 of the element
                // spec's damage/interval. With a spec of 10 damage every 0.5 s (20 DPS), the roll
                // must give between about 17.98 and 22.02.
                if (roll.Damage != repeated.Damage || roll.Element != repeated.Element ||
                    roll.Damage / roll.Interval < expected.damage / expected.interval * 0.899f ||
                    roll.Damage / roll.Interval > expected.damage / expected.interval * 1.101f)
                    Check(false, "Seed/DPS invariant failed");
            }
            // Across 10,000 seeds, the five counts average 2000 each. Every count must fall
            // strictly between 1800 and 2200.
            Check(Array.TrueForAll(frequencies, n => n > 1800 && n < 2200),
                "10,000 seeds: repeatable stats, DPS within ±10%, five balanced element frequencies");
            // No forge has been placed yet, so research must be refused.
            Check(!forge.Upgrade(CannonElement.Physical), "Research rejected before first forge");
            int scrap = economy.Scrap;
            // Scrap is recorded before locking slot 1. A reroll with the cannon slot locked must
            // fail and leave scrap untouched.
            shop.SetLocked(1, true);
            Check(!shop.TryReroll() && economy.Scrap == scrap, "Locked cannon prevents charged no-op reroll");
            shop.SetLocked(1, false);
            // The cost is read before the reroll, because the charge is compared against this
            // value. The slot 1 seed must also differ afterwards.
            int rerollCost = shop.CurrentRerollCost;
            int offerSeed = shop.GetOfferSeed(1);
            Check(shop.TryReroll() && economy.Scrap == scrap - rerollCost &&
                  shop.GetOfferSeed(1) != offerSeed,
                "Reroll spends exact cost and changes seed");
            // Adds 600 scrap so that the walls, cannons and forge bought below are affordable.
            economy.Add(600);
            shop.SelectSlot(0);
            // The same cell (0,1) is built twice from slot 0. The second placement stacks a wall
            // on the first instead of failing as occupied.
            Check(placer.TryPlaceAt(new Vector2Int(0, 1)), "Random wall can be built adjacent to core");
            shop.SelectSlot(0);
            Check(placer.TryPlaceAt(new Vector2Int(0, 1)), "Voxel wall stacks on wall");
            // Pushes the new transforms into the physics scene before the collider bounds are read
            // and screen rays are cast.
            Physics.SyncTransforms();
            // Reads the wall at height index 1 of column (0,1).
            var bottomWall = FindAnyObjectByType<BuildingGrid>().GetBuilding(new Vector2Int(0, 1), 1);
            Bounds wallBounds = bottomWall.GetComponent<Collider>().bounds;
            // Samples three points 0.05 below the collider's top, at x offsets -0.4, 0 and +0.4
            // from its centre. Each point is projected to the screen and must resolve back to cell
            // (0,1).
            foreach (float offset in new[] { -.4f, 0f, .4f })
            {
                Vector3 topPoint = new Vector3(wallBounds.center.x + offset,
                    wallBounds.max.y - .05f, wallBounds.center.z);
                Vector3 topScreen = Camera.main.WorldToScreenPoint(topPoint);
                Check(placer.TryGetCellAtScreenPosition(topScreen, out Vector2Int topCell) &&
                      topCell == new Vector2Int(0, 1),
                    "Visible stacked wall selects its own column at roof offset " + offset);
            }
            shop.SelectSlot(1);
            int cannonSeed = shop.GetOfferSeed(1);
            // A third placement at (0,1) puts the cannon at height index 2, on top of the two
            // walls.
            Check(placer.TryPlaceAt(new Vector2Int(0, 1)), "Cannon can mount on voxel column");
            var grid = FindAnyObjectByType<BuildingGrid>();
            // The seed the shop showed must be the seed that was built. Standing on walls must
            // also make the tower's effective range exceed the cannon's base range.
            var voxel = grid.GetBuilding(new Vector2Int(0, 1), 2).GetComponent<VoxelBuilding>();
            Check(voxel.Seed == cannonSeed &&
                  voxel.GetComponent<Tower>().EffectiveRange > voxel.Range,
                "Built cannon preserves preview seed and receives wall range bonus");
            shop.SelectSlot(2);
            Check(placer.TryPlaceAt(new Vector2Int(-1, 0)), "Forge placement succeeds");
            // One frame passes after the forge is placed, before research is attempted.
            yield return null;

            var element = voxel.Roll.Element;
            float oldDamage = voxel.Damage;
            // Cost and scrap are read before upgrading. One upgrade must deduct exactly that cost
            // and multiply the existing cannon's damage by 1.2, for example 50 to 60.
            int upgradeCost = forge.Cost(element);
            scrap = economy.Scrap;
            Check(forge.Upgrade(element) && economy.Scrap == scrap - upgradeCost &&
                  Mathf.Approximately(voxel.Damage, oldDamage * 1.2f),
                "Research charges once and updates existing cannon damage");
            var checkpoint = RunCheckpoint.Instance;
            Check(checkpoint != null, "Checkpoint service starts with the scene");
            // This snapshot of the clean preparation state is reused several times below as the
            // reset point.
            bool initialCaptured = checkpoint.CaptureSnapshot(out RunCheckpointData initialSnapshot,
                out string snapshotError);
            // A rejected snapshot is dumped as indented JSON for inspection before the check fails
            // with its error text.
            if (!initialCaptured && initialSnapshot != null)
                File.WriteAllText(Path.Combine(directory, "rejected-snapshot.json"),
                    JsonUtility.ToJson(initialSnapshot, true));
            Check(initialCaptured,
                "Legal preparation can be captured as a checkpoint: " + snapshotError);
            // Index 0 is the mounted cannon, and indexes 1–3 are cannons bought at three ground
            // cells. Each is regenerated with the same seed so that all four are identical level 1
            // cannons.
            var fixture = new List<VoxelBuilding> { voxel };
            foreach (Vector2Int cell in new[]
                { new Vector2Int(1, 1), new Vector2Int(0, -1), new Vector2Int(-1, 1) })
            {
                shop.SelectSlot(1);
                Check(placer.TryPlaceAt(cell),
                    "Checkpoint fixture purchases a legal cannon at " + cell);
                var building = grid.GetBuilding(cell, 0)
                    .GetComponent<VoxelBuilding>();
                building.Generate(voxel.Seed);
                fixture.Add(building);
            }

            // Merges 0+1 give level 2 and 2+3 give level 2, then 0+2 gives level 3. Only the
            // cannon on the wall column remains, which the restore check later reads at (0,1)
            // height 2.
            Check(voxel.Merge(fixture[1]) && fixture[2].Merge(fixture[3]) &&
                  voxel.Merge(fixture[2]),
                "Checkpoint fixture reaches level 3 by real merges");
            // Territory is refreshed after the merges, before expansion. The perk offer must be
            // available because a level 3 cannon now exists.
            ArsenalTerritory.Instance.Refresh();
            Check(ArsenalTerritory.Instance.Expand(2) &&
                  FortressPerkSystem.Instance.Offer(out _, out _),
                "Checkpoint includes expanded territory and a pending perk choice");

            // Puts one fragment in flight and one settled remnant on the ground. The snapshot must
            // later report exactly one of each.
            VoxelDebris.Emit(new Vector3(2, 2, 2), Color.cyan, Vector3.up,
                .14f, 2, true);
            // Leave a persistent battlefield footprint alongside a fragment
            // still in flight, proving both are replayed by the same snapshot.
            FindAnyObjectByType<VoxelRemains>().Add(new Vector3(2, 0, 2), Color.green, .12f);
            Check(checkpoint.CaptureSnapshot(out RunCheckpointData data, out snapshotError),
                "Checkpoint captures flying and settled persistent fragments");
            // The snapshot goes through a JSON string round trip. Scrap and core health are then
            // changed on purpose, so that a successful restore has something measurable to undo.
            string json = JsonUtility.ToJson(data);
            var parsed = JsonUtility.FromJson<RunCheckpointData>(json);
            economy.Add(17);
            game.FortressCore.Health.TakeDamage(1);
            Check(checkpoint.RestoreSnapshot(parsed, out snapshotError),
                "Serialized checkpoint restores successfully: " + snapshotError);
            Check(checkpoint.CaptureSnapshot(out RunCheckpointData restored,
                    out snapshotError),
                "Restored state remains valid");
            // The random state is compared as serialized JSON text, since the struct is only
            // checked field by field through its JSON form.
            Check(restored.scrap == data.scrap &&
                  Mathf.Approximately(restored.coreHealth, data.coreHealth) &&
                  JsonUtility.ToJson(restored.random) == JsonUtility.ToJson(data.random),
                "Restore preserves money, core health and random generator state");
            // Research rank is compared only for the element upgraded at the forge step.
            Check(restored.buildings.Length == data.buildings.Length &&
                  restored.settled.Length == 1 && restored.flying.Length == 1 &&
                  restored.ranks[(int)element] == data.ranks[(int)element],
                "Restore preserves buildings, research and both kinds of persistent debris");
            var restoredVoxel = grid.GetBuilding(new Vector2Int(0, 1),
                2).GetComponent<VoxelBuilding>();
            // 15 open cells is the count after the Expand(2) above. The perk offered before
            // capture must still be unclaimed.
            Check(restoredVoxel.Level == 3 &&
                  ArsenalTerritory.Instance.OpenCells == 15 &&
                  FortressPerkSystem.Instance.ChoicePending,
                "Restore preserves merged level, expanded cells and an unclaimed perk");
            // A fresh parse of the same JSON, with the first building's seed set to -1. The
            // restore must fail, and scrap must equal its value just before the attempt.
            var rejected = JsonUtility.FromJson<RunCheckpointData>(json);
            rejected.buildings[0].seed = -1;
            int scrapBeforeRejection = economy.Scrap;
            Check(!checkpoint.RestoreSnapshot(rejected, out _) &&
                  economy.Scrap == scrapBeforeRejection,
                "Invalid checkpoint is rejected without changing the run");
            // Saves to disk, reads it back and compares scrap. The saved checkpoint is then
            // deleted.
            Check(checkpoint.SaveNow() &&
                  checkpoint.TryRead(out RunCheckpointData persisted, out _) &&
                  persisted.scrap == data.scrap,
                "Compressed checkpoint survives disk round trip in isolated audit storage");
            checkpoint.DeleteSaved();

            // Every group below starts from the legal preparation snapshot taken before the
            // fixtures.
            Check(checkpoint.RestoreSnapshot(initialSnapshot, out snapshotError),
                "Review restores clean state after checkpoint tests");
            // The JSON round trip gives a separate copy, so setting wave 12 leaves initialSnapshot
            // unchanged for the reset two steps later.
            var committedWave = JsonUtility.FromJson<RunCheckpointData>(
                JsonUtility.ToJson(initialSnapshot));
            committedWave.wave = 12;
            Check(checkpoint.RestoreSnapshot(committedWave, out _) &&
                  hud.GetComponent<UIDocument>().rootVisualElement.Q<Label>("wave-text")
                      .text.Contains("12"),
                "Restoring preparation updates the displayed completed wave immediately");
            Check(checkpoint.RestoreSnapshot(initialSnapshot, out snapshotError),
                "Review resets resumed wave fixture");
            // External runners receive Check directly, so a failure inside them stops this
            // coroutine in the same way.
            CombatCheckpointAcceptance.Run(Check);
            Check(checkpoint.CaptureSnapshot(out RunCheckpointData wreckSnapshot,
                    out snapshotError),
                "Wreck visual fixture starts from valid checkpoint");
            // The mounted cannon takes overwhelming damage for the wreck and repair screenshots.
            // The snapshot taken just before is then restored.
            grid.GetBuilding(new Vector2Int(0, 1), 2)
                .Health.TakeDamage(1000000);
            yield return Shot("smoking-cannon");
            FindAnyObjectByType<ArsenalHud>().Open(false);
            yield return Shot("repair-arsenal");
            FindAnyObjectByType<ArsenalHud>().Close();
            Check(checkpoint.RestoreSnapshot(wreckSnapshot, out snapshotError),
                "Wreck visual fixture restores preparation");
            SurvivorUpgradeAcceptance.Run(Check);
            yield return SurvivorShopLayoutAcceptance.Run(Check, directory);
            yield return TutorialAcceptance.Run(Check, directory);
            // The cannon is looked up again from the grid after the restores, rather than reusing
            // the earlier reference.
            voxel = grid.GetBuilding(new Vector2Int(0, 1),
                2).GetComponent<VoxelBuilding>();
            // For each element 0..4, the smallest seed that rolls it is found by counting up from
            // 1. A showcase clone is placed at x = -4 + 2·type, that is -4, -2, 0, 2 and 4, with z
            // = -2.
            for (int type = 0; type < 5; type++)
            {
                int seed = 1;
                while ((int)new CannonRoll(seed).Element != type) seed++;
                var clone = Instantiate(shop.GetOffer(1).Prefab,
                    new Vector3(-4 + type * 2, 0, -2), Quaternion.identity);
                clone.name = "Review " + (CannonElement)type;
                clone.GetComponent<VoxelBuilding>().Generate(seed);
            }
            // Only the two walls stacked at (0,1) are present, and together they must give exactly
            // 80 bonus health and 4% reduction.
            Check(game.FortressCore.DamageReductionPercent == 4 &&
                  game.FortressCore.MaxHealthBonus == 80,
                "Two walls grant 80 HP and 4% damage reduction");
            Screen.SetResolution(1600, 1000, FullScreenMode.Windowed);
            yield return Shot("overview");

            var document = hud.GetComponent<UIDocument>();
            Rect forgeButton = document.rootVisualElement.Q<Button>("forge-open").worldBound;
            Vector2 forgePoint = forgeButton.center;
            // Converts the button centre from UI Toolkit panel space (origin top-left) to screen
            // pixels (origin bottom-left). It scales by screen size over panel size and flips y.
            // With a 800×500 panel on a 1600×1000 screen, (100,50) becomes (200,900).
            Check(hud.IsScreenPositionOverUi(new Vector2(forgePoint.x / document.rootVisualElement.layout.width * Screen.width,
                    Screen.height - forgePoint.y / document.rootVisualElement.layout.height * Screen.height)),
                "Forge toolbar intercepts world placement input");
            Rect offers = document.rootVisualElement.Q(null, "offers-panel").worldBound;
            Vector2 offersPoint = offers.center;
            Vector2 coveredPoint = new Vector2(offersPoint.x / document.rootVisualElement.layout.width * Screen.width,
                Screen.height - offersPoint.y / document.rootVisualElement.layout.height * Screen.height);
            Check(UiPointerGuard.IsOverUi(coveredPoint), "Global pointer guard blocks the visible command dock");
            // Same world-ray position in toolkit space, flipped into IMGUI.
            Vector2 openPoint = new Vector2(coveredPoint.x, Screen.height - coveredPoint.y);
            // The mirrored point must be free for both the HUD test and the global guard, so that
            // the guard does not block the whole screen.
            Check(!hud.IsScreenPositionOverUi(openPoint) && !UiPointerGuard.IsOverUi(openPoint),
                "Empty field mirrored above command dock remains buildable");

            FindAnyObjectByType<VoxelHud>().OpenForge();
            yield return Shot("forge");
            FindAnyObjectByType<VoxelHud>().CloseForge();
            hud.SetPaused(false);
            // Portrait 900×1400 exercises the narrow layout. The resolution then returns to
            // 1600×1000, with one real second for the layout to settle.
            Screen.SetResolution(900, 1400, FullScreenMode.Windowed);
            yield return Shot("portrait");
            yield return HudLayoutAcceptance.Run(Check, directory);
            Screen.SetResolution(1600, 1000, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(1);

            var spawner = FindAnyObjectByType<EnemySpawner>();
            Enemy target = spawner.Spawn(spawner.EnemyTypes[0]);
            target.transform.position = new Vector3(3, 0, -5);
            // Health is reset to 1000, so that the status impacts of 1 damage below cannot kill
            // the target.
            target.GetComponent<Health>().ResetHealth(1000);
            ElementStatus.Impact(target, CannonElement.Ice, 1, Vector3.forward, true);
            // Ice gives a 0.6 move multiplier. Five poison impacts must clamp to 3 stacks, and
            // healing must be halved while poisoned.
            Check(target.GetComponent<ElementStatus>().MoveMultiplier == .6f, "Ice slows by 40%");
            for (int i = 0; i < 5; i++)
                ElementStatus.Impact(target, CannonElement.Poison, 1, Vector3.forward, true);
            Check(target.GetComponent<ElementStatus>().PoisonStacks == 3, "Poison stacks capped at three");
            Check(target.GetComponent<ElementStatus>().HealingMultiplier == .5f,
                "Poison halves incoming healing while active");

            scrap = economy.Scrap;
            int fragmentsBefore = VoxelDebris.ActiveCount;
            // 10000 physical damage kills the 1000-health target. It must add exactly 33 active
            // fragments (28 + 5) and 2 scrap.
            ElementStatus.Impact(target, CannonElement.Physical, 10000,
                Vector3.right, true);
            Check(!target.IsAlive && VoxelDebris.ActiveCount == fragmentsBefore + 33,
                "Lethal impact creates 28 body fragments plus 5 impact sparks");
            Check(economy.Scrap == scrap + 2, "Lethal impact awards exactly one kill reward");
            // A second lethal impact on the dead target must change neither scrap nor the fragment
            // count.
            ElementStatus.Impact(target, CannonElement.Physical, 10000,
                Vector3.right, true);
            Check(economy.Scrap == scrap + 2 &&
                  VoxelDebris.ActiveCount == fragmentsBefore + 33,
                "Repeated impact on dead enemy cannot duplicate rewards or debris");

            // After one frame the destroyed enemy compares equal to null, through Unity's
            // overloaded equality operator.
            yield return null;
            Check(target == null, "Dead enemy model is removed from the scene");
            yield return Shot("shatter");
            // timeScale is set to 1 so that the fragments simulate. After 4 real seconds, all 28
            // body fragments must have settled and none may still be flying.
            Time.timeScale = 1;
            yield return new WaitForSecondsRealtime(4);
            Check(VoxelDebris.SettledCount == 28 && VoxelDebris.ActiveCount == 0,
                "28 body fragments persist in static batches after flying particles expire");
            // 600 emissions spread across 10 x positions, 0.08 apart from x = 3. The flying count
            // must never exceed the pool capacity.
            for (int i = 0; i < 600; i++)
                VoxelDebris.Emit(new Vector3(3 + (i % 10) * .08f, 1, -5),
                    Color.green, Vector3.up, .14f, .2f, true);
            Check(VoxelDebris.ActiveCount <= VoxelDebris.Capacity,
                "Flying debris pool remains bounded under burst load");
            // After 3 seconds, settled fragments must total 28 + 600 = 628. That includes
            // emissions beyond the flying capacity, drawn with fewer than 12 batches.
            yield return new WaitForSecondsRealtime(3);
            Check(VoxelDebris.SettledCount == 628 && VoxelDebris.ActiveCount == 0,
                "All burst fragments persist, including overflow beyond flying pool capacity");
            Check(VoxelDebris.SettledBatchCount < 12,
                "Hundreds of settled fragments use only a few mesh renderers");
            // The game is paused and the HUD unpaused for the screenshot, then toggled off and
            // back on, so that the merge fixtures start paused.
            game.SetPaused(true);
            hud.SetPaused(false);
            yield return Shot("persistent-remains");
            game.SetPaused(false);
            game.SetPaused(true);

            // Four identical level 1 cannons from seed 1001 are placed at x = -8, -6, -4 and -2.
            var mergeBase = SpawnMergeFixture(shop, 1001, -8);
            var mergeExtra = SpawnMergeFixture(shop, 1001, -6);
            var mergeThree = SpawnMergeFixture(shop, 1001, -4);
            var mergeFour = SpawnMergeFixture(shop, 1001, -2);
            var territory = ArsenalTerritory.Instance;
            territory.Refresh();
            // Mass is recorded before merging and must be unchanged after the merges.
            int mass = territory.Mass;
            float level1MergeDamage = mergeBase.Damage;
            // With level 1 damage D, level 2 must deal 3D. A level 2 cannon must refuse a level 1
            // cannon. Two level 2 cannons then make level 3 with 9D; for example, D = 10 gives 30,
            // then 90.
            Check(mergeBase.Merge(mergeExtra) && mergeBase.Level == 2 &&
                  Mathf.Approximately(mergeBase.Damage, level1MergeDamage * 3),
                "Two identical cannons merge into level 2 with triple damage");
            Check(!mergeBase.Merge(mergeThree),
                "Different levels cannot merge");
            Check(mergeThree.Merge(mergeFour) && mergeBase.Merge(mergeThree) &&
                  mergeBase.Level == 3 &&
                  Mathf.Approximately(mergeBase.Damage, level1MergeDamage * 9),
                "Four level 1 cannons produce level 3 with ninefold damage");
            var perks = FortressPerkSystem.Instance;
            // The level 3 milestone offers two different perks. Choosing ForgeEfficiency clears
            // the pending choice, and a second claim must be refused.
            Check(perks.Offer(out FortressPerk firstPerk, out FortressPerk secondPerk) &&
                  firstPerk != secondPerk,
                "Level 3 merge immediately unlocks two distinct perks");
            Check(perks.Choose(FortressPerk.ForgeEfficiency) && !perks.ChoicePending,
                "First milestone grants the selected perk once");
            Check(!perks.Choose(FortressPerk.ForgeEfficiency),
                "Claimed milestone cannot be claimed again");
            territory.Refresh();
            Check(territory.Mass == mass, "Merge preserves arsenal mass");
            int openCells = territory.OpenCells;
            // Expanding in direction 2 adds exactly 6 open cells and makes (-2,0) part of the
            // grid. An out-of-range direction of 9 must fail.
            Check(territory.Expand(2) && territory.OpenCells == openCells + 6 &&
                  grid.IsInside(new Vector2Int(-2, 0)),
                "Mass unlock opens six western cells for construction");
            Check(!territory.Expand(9), "Invalid expansion cannot consume an unlock");
            var arsenalHud = FindAnyObjectByType<ArsenalHud>();
            arsenalHud.Open(false);
            yield return Shot("merge-menu");
            arsenalHud.Close();
            arsenalHud.Open(true);
            yield return Shot("territory-menu");
            arsenalHud.Close();
            FrontierAcceptance.Run(Check);
            DirectorAcceptance.Run(Check);

            // Scrap, game state and the global Random state are recorded before the report is
            // built, and must be identical afterwards.
            int reportScrap = economy.Scrap;
            GameState reportState = game.State;
            Random.State reportRandom = Random.state;
            var reportSnapshot = PlaytestReport.Capture(true);
            string report = PlaytestReport.Build(reportSnapshot);
            // The report text must contain the application version and the fixed prompt string.
            Check(reportSnapshot.Cannons > 0 && reportSnapshot.Walls > 0 &&
                  reportSnapshot.HighestLevel >= 3 &&
                  report.Contains(Application.version) &&
                  report.Contains("Допиши отдельно"),
                "Playtest report includes live buildings, merged level, version and reproduction prompt");
            Check(economy.Scrap == reportScrap && game.State == reportState &&
                  Random.state.Equals(reportRandom),
                "Capturing a playtest report preserves economy, pause and random state");

            // JsonUtility.FromJsonOverwrite writes the serialized level field on the existing
            // component, setting it to 5 without any merges. Refresh then re-evaluates the perk
            // milestones.
            JsonUtility.FromJsonOverwrite("{\"level\":5}", mergeBase);
            perks.Refresh();
            Check(perks.Offer(out FortressPerk firstAlternative, out FortressPerk secondAlternative) &&
                  firstAlternative != secondAlternative && !perks.Has(firstAlternative) && !perks.Has(secondAlternative),
                "Level 5 replaces owned perks with unowned alternatives");
            Check(perks.Choose(FortressPerk.Overcharge),
                "Second milestone grants overcharge");
            // A second level 5 cannon from the same seed. The damage previewed by MergeDamage is
            // taken with Overcharge owned, and must equal the damage after the real merge.
            var mergeAhead = SpawnMergeFixture(shop, 1001, -10);
            JsonUtility.FromJsonOverwrite("{\"level\":5}", mergeAhead);
            float overMergeDamage = mergeBase.MergeDamage(mergeAhead);
            Check(mergeBase.Merge(mergeAhead) &&
                  Mathf.Approximately(mergeBase.Damage, overMergeDamage),
                "Merge preview includes active overcharge bonus");
            // At level 7, only BlueprintReserve remains unowned, so both offer slots return it.
            // Claiming it leaves all three perks owned and nothing pending.
            JsonUtility.FromJsonOverwrite("{\"level\":7}", mergeBase);
            perks.Refresh();
            Check(perks.Offer(out FortressPerk uniquePerk, out FortressPerk uniqueAgain) &&
                  uniquePerk == FortressPerk.BlueprintReserve && uniqueAgain == uniquePerk,
                "Level 7 offers only the remaining unique perk");
            Check(perks.Choose(uniquePerk) && !perks.ChoicePending &&
                  perks.BlueprintReserve && perks.ForgeEfficiency && perks.Overcharge,
                "Three milestones grant all three unique perks without repeat rewards");
            HealerAcceptance.Run(Check);
            WeaponAcceptance.Run(Check);
            EnemyModularityAcceptance.Run(Check);
            WeaponAnimationAcceptance.Run(Check);
            yield return CameraRotationAcceptance.Run(Check);
            DamageStatisticsAcceptance.Run(Check);
            TimeControlsAcceptance.Run(Check);
            AudioAcceptance.Run(Check);
            AudioAcceptance.Export(directory);
            SiegeAcceptance.Run(Check);
            VariantGallery.Capture(directory);
            // Ends the merge suspension taken at the top of Start, so that AutoMergeAcceptance
            // runs with merging enabled.
            mergeSuspension.Dispose();
            AutoMergeAcceptance.Run(Check);

            game.SetPaused(false);
            // The run is unpaused before WinRun. The Victory state must then set timeScale back to
            // 0.
            game.WinRun();
            yield return Shot("victory");
            Check(game.State == GameState.Victory && Time.timeScale == 0,
                "Victory pauses the run");
            // Reached only when every check passed; the full PASS list replaces any earlier file.
            File.WriteAllLines(Path.Combine(directory, "acceptance.txt"), checks);
            Application.Quit();
        }

        /// <summary>
        /// Clones the slot 1 cannon prefab at (x, 0, 0) instead of buying it through the placer.
        /// Generate with the same seed gives identical rolls, so fixtures built from one seed can
        /// merge.
        /// </summary>
        VoxelBuilding SpawnMergeFixture(BuildingShop shop, int seed, float x)
        {
            var clone = Instantiate(shop.GetOffer(1).Prefab,
                new Vector3(x, 0, 0), Quaternion.identity);
            var building = clone.GetComponent<VoxelBuilding>();
            building.Generate(seed);
            return building;
        }
    }
}
