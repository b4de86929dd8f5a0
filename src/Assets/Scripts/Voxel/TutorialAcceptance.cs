/*
 * A coroutine that drives the interactive tutorial through its first steps in a live scene and
 * reports each expectation through check. It first snapshots the run checkpoint, the tutorial
 * preference key, pause state and screen mode, and the finally block restores all of them. The
 * fixtures it builds (empty field, no scrap, intermission) therefore do not outlive the test.
 * Waits use real time, which keeps running while game time is paused. At three resolutions it
 * checks the instruction card's placement and writes a screenshot into directory.
 */
using System.Collections;
using System.IO;
using Fortress.RNG;
using Fortress.Buildings;
using Fortress.Core;
using Fortress.Persistence;
using Fortress.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fortress.Voxel
{
    public static class TutorialAcceptance
    {
        public static IEnumerator Run(System.Action<bool, string> check, string directory)
        {
            FortressTutorial tutorial = FortressTutorial.Instance;
            RunCheckpoint checkpoint = RunCheckpoint.Instance;
            check(tutorial != null, "Interactive tutorial is installed");
            // Later steps dereference the tutorial, so the run stops here without it.
            if (tutorial == null) yield break;
            RunCheckpointData original;
            string error;
            bool captured = checkpoint.CaptureSnapshot(out original, out error);
            check(captured, "Tutorial fixture starts from valid preparation: " + error);
            if (!captured) yield break;
            bool hadPreference = PlayerPrefs.HasKey("fortress.tutorial.v1");
            // GetInt returns 0 when the key is absent; hadPreference decides whether the value is
            // written back or the key is deleted.
            int seenPreference = PlayerPrefs.GetInt("fortress.tutorial.v1");
            bool wasPaused = GameManager.Instance.State == GameState.Paused;
            Vector2Int originalResolution = new Vector2Int(Screen.width, Screen.height);
            FullScreenMode originalMode = Screen.fullScreenMode;
            try
            {
                // The JSON round trip gives an independent copy, so editing it leaves the original
                // intact for the final restore.
                RunCheckpointData content = JsonUtility.FromJson<RunCheckpointData>(JsonUtility.ToJson(original));
                content.buildings = new SavedBuilding[0];
                content.scrap = 140;
                content.wave = 0;
                content.coreHealth = 300f;
                check(checkpoint.RestoreSnapshot(content, out error), "Tutorial can start from an empty building fixture: " + error);
                GameManager.Instance.SetPaused(false);
                tutorial.BeginFromMenu();
                yield return new WaitForSecondsRealtime(0.2f);
                check(tutorial.IsActive && tutorial.Step == 0, "Tutorial waits for an actual wall");
                var shop = Object.FindAnyObjectByType<BuildingShop>();
                var placer = Object.FindAnyObjectByType<BuildingPlacer>();
                shop.SelectSlot(0);
                // Cell (0, 1) takes the wall; the cannon later goes onto the same cell to mount it
                // on that wall.
                bool wall = placer.TryPlaceAt(new Vector2Int(0, 1));
                yield return new WaitForSecondsRealtime(0.2f);
                check(wall && tutorial.Step == 1, "Placing a wall advances to mounting a cannon");
                // One wide, one tall and one short landscape window size.
                foreach (Vector2Int resolution in new[] { new Vector2Int(1280, 720), new Vector2Int(390, 844), new Vector2Int(844, 390) })
                {
                    Screen.SetResolution(resolution.x, resolution.y, FullScreenMode.Windowed);
                    yield return new WaitForSecondsRealtime(0.5f);
                    VisualElement root = tutorial.GetComponent<UIDocument>().rootVisualElement;
                    VisualElement card = root.Q("tutorial-card");
                    Rect bounds = root.worldBound, cardBounds = card.worldBound;
                    // The right and bottom edges get 1 pixel of tolerance for rounding.
                    check(cardBounds.xMin >= bounds.xMin && cardBounds.yMin >= bounds.yMin &&
                          cardBounds.xMax <= bounds.xMax + 1f && cardBounds.yMax <= bounds.yMax + 1f,
                        $"Tutorial {resolution.x}x{resolution.y}: instruction card stays in viewport");
                    // These controls are found by USS class name rather than element name.
                    VisualElement waveControls = root.Q(null, "wave-controls"), offers = root.Q(null, "offers-panel");
                    check(!cardBounds.Overlaps(waveControls.worldBound) && !cardBounds.Overlaps(offers.worldBound),
                        $"Tutorial {resolution.x}x{resolution.y}: wave and building controls stay clear");
                    ScreenCapture.CaptureScreenshot(Path.Combine(directory, $"tutorial-{resolution.x}x{resolution.y}.png"));
                    yield return new WaitForSecondsRealtime(0.2f);
                }
                shop.SelectSlot(1);
                bool cannon = placer.TryPlaceAt(new Vector2Int(0, 1));
                yield return new WaitForSecondsRealtime(0.2f);
                check(cannon && tutorial.Step == 2, "An actual cannon on a wall unlocks the wave instruction");
                // A manual pause should switch the tutorial's action button to the resume text.
                GameManager.Instance.SetPaused(true);
                yield return new WaitForSecondsRealtime(0.2f);
                check(tutorial.GetComponent<UIDocument>().rootVisualElement.Q<Button>("tutorial-action").text == "Продолжить игру",
                    "Tutorial explains how to resume a manual pause");
                tutorial.Skip();
                // Skipping must leave the manual pause set just before it in place.
                check(!tutorial.IsActive && GameManager.Instance.State == GameState.Paused,
                    "Skipping tutorial never cancels the player's pause");
                tutorial.BeginFirstRun();
                check(!tutorial.IsActive, "Skipped tutorial does not reopen automatically");
                tutorial.BeginFromMenu();
                check(tutorial.IsActive, "Tutorial can be replayed explicitly");
                RunCheckpointData disposable;
                checkpoint.CaptureSnapshot(out disposable, out error);
                // The current snapshot is reused with only the cannon placed earlier, set to
                // height 0 and with no scrap, so the tutorial cannot ask for another purchase.
                SavedBuilding cannonData = System.Array.Find(disposable.buildings, b => b.kind == (int)VoxelBuildingKind.Cannon);
                cannonData.height = 0;
                disposable.buildings = new[] { cannonData };
                disposable.coreHealth = 300f;
                disposable.scrap = 0;
                check(checkpoint.RestoreSnapshot(disposable, out error), "Tutorial low-resource fixture restores");
                tutorial.BeginFromMenu();
                check(tutorial.Step == 2, "Existing ground cannon and empty wallet never trap the tutorial before wave one");
                // Wave 1 with the same buildings models an intermission after the first wave.
                disposable.wave = 1;
                check(checkpoint.RestoreSnapshot(disposable, out error), "Tutorial intermission fixture restores");
                tutorial.BeginFromMenu();
                check(tutorial.Step == 2, "Replaying during an intermission offers starting a wave instead of waiting for combat");
            }
            finally
            {
                // Skip runs before the preference is restored, so whatever the tutorial stored
                // ends up as it was before the test.
                tutorial.Skip();
                if (hadPreference) PlayerPrefs.SetInt("fortress.tutorial.v1", seenPreference);
                else PlayerPrefs.DeleteKey("fortress.tutorial.v1");
                PlayerPrefs.Save();
                string ignored;
                // Cleanup ignores restore errors so the remaining state is still reset.
                checkpoint.RestoreSnapshot(original, out ignored);
                GameManager.Instance.SetPaused(wasPaused);
                Screen.SetResolution(originalResolution.x, originalResolution.y, originalMode);
            }
        }
    }
}
