/*
 * Opens the survivor upgrade HUD at three window sizes, waits for layout to settle, and checks
 * that the shop pauses the game and that its panel, eight offer cards and their text stay inside
 * their containers, saving a screenshot for each size. Run is a coroutine, so the caller must
 * drive it as one. The finally block closes the shop and restores the previous resolution and
 * screen mode, and the pause state is checked only after closing.
 */
using Fortress.Combat;
using System;
using System.Collections;
using System.IO;
using Fortress.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fortress.Voxel
{
    /// <summary>Verifies key shop geometry across several resolutions.</summary>
    public static class SurvivorShopLayoutAcceptance
    {
        public static IEnumerator Run(Action<bool, string> check, string directory)
        {
            var ui = UnityEngine.Object.FindAnyObjectByType<SurvivorUpgradeHud>();
            check(ui != null, "Survivor shop interface installs with the game scene");
            if (ui == null) yield break;

            var root = ui.GetComponent<UIDocument>().rootVisualElement;
            // Size, mode and pause state are saved up front so they can be restored and compared
            // after the loop.
            var oldSize = new Vector2Int(Screen.width, Screen.height);
            var oldMode = Screen.fullScreenMode;
            bool wasPaused = GameManager.Instance.State == GameState.Paused;
            // A landscape desktop size, a tall portrait phone size, and that phone size turned to
            // landscape.
            Vector2Int[] sizes =
            {
                new Vector2Int(1280, 720),
                new Vector2Int(390, 844),
                new Vector2Int(844, 390)
            };
            try
            {
                ui.Open();
                foreach (var size in sizes)
                {
                    Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                    // Realtime waits are used because the open shop pauses the game; 0.75 s gives
                    // the resize and layout time to settle.
                    yield return new WaitForSecondsRealtime(0.75f);

                    var panel = root.Q("survivor-shop-panel");
                    var overlay = root.Q("survivor-overlay");
                    check(panel != null && overlay != null && overlay.resolvedStyle.display == DisplayStyle.Flex
                          && GameManager.Instance.State == GameState.Paused,
                        $"Survivor shop {size.x}x{size.y}: opening pauses combat");
                    var panelBound = panel.worldBound;
                    var rootBound = root.worldBound;
                    // Every bound check allows 1 unit of slack, so a panel edge at 1280.5 against
                    // a 1280-wide root still passes.
                    check(panelBound.width > 0 && panelBound.height > 0
                          && panelBound.xMin >= rootBound.xMin - 1
                          && panelBound.yMin >= rootBound.yMin - 1
                          && panelBound.xMax <= rootBound.xMax + 1
                          && panelBound.yMax <= rootBound.yMax + 1,
                        $"Survivor shop {size.x}x{size.y}: panel fits the viewport");

                    bool cardsFit = true;
                    bool contentFits = true;
                    // Cards are checked against the panel horizontally only, since the offer list
                    // may extend downward and scroll.
                    for (int slot = 0; slot < 8; slot++)
                    {
                        var card = root.Q("survivor-offer-" + slot);
                        foreach (var part in new[] { "title", "description", "price" })
                        {
                            var element = root.Q($"survivor-offer-{part}-{slot}");
                            contentFits &= element != null && card != null
                                && element.worldBound.xMin >= card.worldBound.xMin - 1
                                && element.worldBound.xMax <= card.worldBound.xMax + 1
                                && element.worldBound.yMin >= card.worldBound.yMin - 1
                                && element.worldBound.yMax <= card.worldBound.yMax + 1;
                        }
                        cardsFit &= card != null && card.worldBound.width > 0
                            && card.worldBound.xMin >= panelBound.xMin - 1
                            && card.worldBound.xMax <= panelBound.xMax + 1;
                    }
                    check(cardsFit, $"Survivor shop {size.x}x{size.y}: eight offers fit horizontally and scroll vertically");
                    check(contentFits, $"Survivor shop {size.x}x{size.y}: titles, descriptions and prices remain inside cards");
                    // The screenshot is written after the frame renders, hence the short wait
                    // before the next resize.
                    ScreenCapture.CaptureScreenshot(Path.Combine(directory,
                        $"survivor-shop-{size.x}x{size.y}.png"));
                    yield return new WaitForSecondsRealtime(0.3f);
                }
            }
            finally
            {
                ui.Close();
                Screen.SetResolution(oldSize.x, oldSize.y, oldMode);
            }
            // Only matters when the game was already paused: closing the shop must not unpause it.
            check(!wasPaused || GameManager.Instance.State == GameState.Paused,
                "Closing the survivor shop preserves an existing manual pause");
        }
    }
}
