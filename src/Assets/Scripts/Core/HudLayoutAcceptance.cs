/*
 * Coroutine that checks the HUD layout at several window sizes and saves a screenshot for each.
 * Before the loop it disables VoxelHud, sets a fixed test text on the warning title and shows
 * every role chip with sample text. For each size it changes the resolution, waits in real time
 * for layout, checks containment and overlap between named elements, expands the damage statistics
 * panel, checks again and captures the screen. The finally block puts back the title text, the
 * VoxelHud enabled state and a 1600x1000 window.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Fortress.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fortress.Voxel
{
    public static class HudLayoutAcceptance
    {
        public static IEnumerator Run(System.Action<bool, string> check, string directory)
        {
            FortressHudView view = Object.FindAnyObjectByType<FortressHudView>();
            VisualElement root = view.GetComponent<UIDocument>().rootVisualElement;
            VoxelHud voxel = view.GetComponent<VoxelHud>();
            // Saved so the finally block can put back the enabled state it found.
            bool voxelWasEnabled = voxel.enabled;
            voxel.enabled = false;
            Label title = root.Q<Label>("warning-title");
            string previousTitle = title.text;
            title.text = "ВОЛНА 20 · РЕЗКИЙ РОСТ УГРОЗЫ";
            UQueryBuilder<Label> chipQuery = root.Query<Label>(className: "role-chip");
            List<Label> chips = chipQuery.ToList();
            foreach (Label chip in chips)
            {
                // Every chip is forced visible with text so the warning panel is measured with all
                // its content shown.
                chip.style.display = DisplayStyle.Flex;
                chip.text = "✦ 12";
            }
            try
            {
                (int width, int height)[] sizes =
                {
                    (1440, 900), (1920, 1080), (1280, 720), (390, 844), (844, 390)
                };
                foreach ((int width, int height) in sizes)
                {
                    Screen.SetResolution(width, height, FullScreenMode.Windowed);
                    // Real-time waits still advance while Time.timeScale is 0, which gives the new
                    // resolution time to lay out.
                    yield return new WaitForSecondsRealtime(1f);
                    VisualElement warning = root.Q(className: "warning-panel");
                    VisualElement controls = root.Q(className: "wave-controls");
                    VisualElement offers = root.Q(className: "offers-panel");
                    VisualElement hud = root.Q("hud-root");
                    bool chipsContained = true;
                    foreach (Label chip in chips)
                        if (chip.parent.resolvedStyle.display != DisplayStyle.None)
                            chipsContained &= Contains(warning.worldBound, chip.worldBound);
                    chipsContained &= Contains(warning.worldBound, title.worldBound);
                    // Checks the vertical order warning, then controls, then offers, allowing 1
                    // unit of overlap at each edge.
                    check(chipsContained && warning.worldBound.yMax <= controls.worldBound.yMin + 1f &&
                        controls.worldBound.yMax <= offers.worldBound.yMin + 1f,
                        $"HUD {width}x{height}: wave indicator contains its text and stays clear of controls and command dock");
                    bool contained = true;
                    UQueryBuilder<VisualElement> cardQuery = root.Query<VisualElement>(className: "offer-card");
                    foreach (VisualElement card in cardQuery.ToList())
                        foreach (VisualElement item in card.Query<VisualElement>().ToList())
                            if (item.resolvedStyle.display != DisplayStyle.None && item.worldBound.width > 0f && item.worldBound.height > 0f)
                                contained &= Contains(card.worldBound, item.worldBound);
                    check(contained &&
                          Contains(hud.worldBound, root.Q(className: "bottom-stack").worldBound) &&
                          !root.Q(className: "top-row").worldBound.Overlaps(offers.worldBound),
                        $"HUD {width}x{height}: card contents and bottom panels fit without covering the top HUD");
                    // The dock may take up to 26% of HUD height in portrait and 25% in landscape.
                    check(offers.worldBound.height <= hud.worldBound.height * (height > width ? 0.26f : 0.25f),
                        $"HUD {width}x{height}: compact command dock leaves at least 74% of screen height unobstructed");
                    VisualElement stats = root.Q("damage-statistics");
                    VisualElement upgrade = root.Q("survivor-open");
                    check(stats != null && !stats.worldBound.Overlaps(upgrade.worldBound),
                        $"HUD {width}x{height}: damage statistics stays clear of upgrades");
                    DefenseDamageHud damageHud = view.GetComponent<DefenseDamageHud>();
                    bool wasExpanded = damageHud.Expanded;
                    damageHud.SetExpanded(true);
                    // Waits for the expanded panel to lay out before measuring it.
                    yield return new WaitForSecondsRealtime(.3f);
                    check(Contains(hud.worldBound, stats.worldBound) && !stats.worldBound.Overlaps(upgrade.worldBound) &&
                        !stats.worldBound.Overlaps(root.Q(className: "top-row").worldBound),
                        $"HUD {width}x{height}: expanded statistics fits and avoids top HUD and upgrades");
                    ScreenCapture.CaptureScreenshot(Path.Combine(directory, $"layout-{width}x{height}.png"));
                    // The wait lets the screenshot be captured before the panel is collapsed
                    // again.
                    yield return new WaitForSecondsRealtime(.2f);
                    // Puts back the expanded state found before this size was tested.
                    damageHud.SetExpanded(wasExpanded);
                    yield return new WaitForSecondsRealtime(.5f);
                }
            }
            finally
            {
                // This runs when the coroutine finishes or is stopped through disposal of its
                // enumerator.
                title.text = previousTitle;
                voxel.enabled = voxelWasEnabled;
                Screen.SetResolution(1600, 1000, FullScreenMode.Windowed);
            }
        }

        /// <summary>
        /// Containment allows 1 unit of slack on each side, so subpixel rounding does not fail a
        /// check.
        /// </summary>
        private static bool Contains(Rect parent, Rect child) =>
            child.xMin >= parent.xMin - 1f && child.yMin >= parent.yMin - 1f &&
            child.xMax <= parent.xMax + 1f && child.yMax <= parent.yMax + 1f;
    }
}
