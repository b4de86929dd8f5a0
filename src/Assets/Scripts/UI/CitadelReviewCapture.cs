/*
 * Drives a scripted visual acceptance pass for a debug build started with --citadel-review. A
 * bootstrap hook spawns a host object, and its Start coroutine walks the running game through
 * portrait and landscape screenshots, pause and game-over overlays, then checks UI picking,
 * layout, pause-time income, a shop reroll with a locked offer, affordability, rescue state and
 * the wave countdown. Any failed check throws, which ends the coroutine before the pass file is
 * written or the application quits. Timed waits use real time because the game stays paused for
 * most of the sequence.
 */
using System.Collections;
using System.IO;
using Fortress.Buildings;
using Fortress.Core;
using Fortress.RNG;
using Fortress.Waves;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fortress.UI
{
    /// <summary>
    /// Active only for development smoke launch with --citadel-review; captures a real launch in both orientations.
    /// </summary>
    public sealed class CitadelReviewCapture : MonoBehaviour
    {
        /// <summary>
        /// Runs once after the first scene loads; the component is added only in a debug build and
        /// only when the exact flag appears among the command-line arguments.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (!Debug.isDebugBuild || System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "--citadel-review") < 0)
                return;
            new GameObject("Visual acceptance").AddComponent<CitadelReviewCapture>();
        }

        private IEnumerator Start()
        {
            Application.runInBackground = true;
            // Output defaults to a VisualReview folder under persistent data; --review-output
            // replaces it only when a value follows the flag.
            string dir = Path.Combine(Application.persistentDataPath, "VisualReview");
            string[] args = System.Environment.GetCommandLineArgs();
            int argIndex = System.Array.IndexOf(args, "--review-output");
            if (argIndex >= 0 && argIndex + 1 < args.Length)
                dir = args[argIndex + 1];
            Directory.CreateDirectory(dir);
            // Lets the scene settle before the lookups below, which assume the HUD, game manager
            // and other components already exist.
            yield return new WaitForSecondsRealtime(3f);
            FortressHudView hud = FindAnyObjectByType<FortressHudView>();
            GameManager manager = GameManager.Instance;
            VisualElement root = hud.GetComponent<UIDocument>().rootVisualElement;
            // Pauses the simulation while telling the HUD it is not paused, so the orientation
            // shots show the normal HUD without the pause overlay.
            manager.SetPaused(true);
            hud.SetPaused(false);
            Screen.SetResolution(1080, 1920, FullScreenMode.Windowed);
            // Two seconds lets the resized window and its layout apply; CaptureScreenshot writes
            // at the end of a frame, so each shot is followed by a one-second wait before the view
            // changes.
            yield return new WaitForSecondsRealtime(2f);
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, "portrait.png"));
            yield return new WaitForSecondsRealtime(1f);
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(2f);
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, "landscape.png"));
            yield return new WaitForSecondsRealtime(1f);
            hud.SetPaused(true);
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, "pause.png"));
            yield return new WaitForSecondsRealtime(1f);
            hud.SetPaused(false);
            hud.SetGameOver(true);
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, "game-over.png"));
            yield return new WaitForSecondsRealtime(1f);
            hud.SetGameOver(false);
            Button button = root.Q<Button>("offer-action-0");
            Vector2 worldCenter = button.worldBound.center;
            // Panel coordinates grow downward and are scaled to the root's layout size, while
            // screen coordinates grow upward: in a 1920x1080 landscape root, a button centred at
            // (960, 900) maps to screen point (960, 180).
            Vector2 picked = new Vector2(worldCenter.x / root.layout.width * Screen.width,
                Screen.height - worldCenter.y / root.layout.height * Screen.height);
            if (!hud.IsScreenPositionOverUi(picked))
                throw new System.Exception("UI button picking failed");
            // A point at half width and 62% of screen height from the bottom stands for open
            // battlefield and must not be claimed by the UI.
            Vector2 battlefield = new Vector2(Screen.width * .5f, Screen.height * .62f);
            if (hud.IsScreenPositionOverUi(battlefield))
                throw new System.Exception("Battlefield is blocked by UI");
            if (button.worldBound.width < 60f || button.worldBound.height < 20f)
                throw new System.Exception("Build button is too small");
            if (!root.Q("hud-root").ClassListContains("hud-root--landscape"))
                throw new System.Exception("Landscape layout missing");
            // With the simulation paused, scrap must stay the same across 2.2 seconds of real
            // time.
            RunEconomy economy = FindAnyObjectByType<RunEconomy>();
            int pausedScrap = economy.Scrap;
            yield return new WaitForSecondsRealtime(2.2f);
            if (economy.Scrap != pausedScrap)
                throw new System.Exception("Economy advanced on pause");
            BuildingShop shop = FindAnyObjectByType<BuildingShop>();
            // With slot 0 locked, a paid reroll must succeed, leave that offer unchanged and take
            // exactly the cost read before the call.
            shop.SetLocked(0, true);
            BuildingData before = shop.GetOffer(0);
            int cost = shop.CurrentRerollCost;
            if (!shop.TryReroll() || shop.GetOffer(0) != before || economy.Scrap != pausedScrap - cost)
                throw new System.Exception("Reroll/lock/economy regression");
            // Feeding the HUD zero scrap must disable the first offer button; real scrap and
            // rescue availability are restored afterwards.
            hud.SetScrap(0);
            if (button.enabledSelf)
                throw new System.Exception("Unaffordable offer remained enabled");
            hud.SetRescueAvailable(false);
            if (root.Q<Button>("rescue-button").enabledSelf)
                throw new System.Exception("Used rescue remained enabled");
            hud.SetRescueAvailable(true);
            hud.SetScrap(economy.Scrap);
            manager.SetPaused(false);
            WaveManager wave = FindAnyObjectByType<WaveManager>();
            // Waits one frame after unpausing before reading the wave phase.
            yield return null;
            if (wave.Phase == WavePhase.Preparing)
            {
                string timer = root.Q<Label>("warning-timer").text;
                yield return new WaitForSecondsRealtime(1.2f);
                // The countdown label must change within 1.2 seconds unless the preparing phase
                // has already ended.
                if (wave.Phase == WavePhase.Preparing && root.Q<Label>("warning-timer").text == timer)
                    throw new System.Exception("Wave timer did not update");
            }
            yield return new WaitForSecondsRealtime(7f);
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, "battle.png"));
            yield return new WaitForSecondsRealtime(1f);
            // Reached only when no check threw; the pass file and log line come before the quit.
            File.WriteAllText(Path.Combine(dir, "acceptance.txt"),
                "PASS: portrait/landscape rendering, responsive class, build button geometry, affordability, used rescue state, paused income, paid reroll with locked offer, wave countdown and battle smoke run.\n");
            Debug.Log("[Citadel] Visual acceptance PASS");
            Application.Quit();
        }
    }
}
