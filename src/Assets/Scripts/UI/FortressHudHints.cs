/*
 * Adds one hint label to the HUD and hooks hover, focus and touch handlers so that buttons, offer
 * cards and two panels explain themselves in it. Install builds the label once. Its local closures
 * share the current owner element and two scheduled items: Show fills and places the label, Hide
 * clears it, and a 150 ms monitor hides it when the owner goes away or a modal overlay opens.
 * TooltipText supplies the text.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fortress.UI
{
    /// <summary>Read-only explanations for HUD controls, shown on hover, focus or touch.</summary>
    public static class FortressHudHints
    {
        public static void Install(VisualElement root)
        {
            var hud = root == null ? null : root.Q("hud-root");
            // Returning when a hint already exists keeps a second Install from adding another
            // label and registering every handler twice.
            if (hud == null || hud.Q("hud-hint") != null) return;

            var hint = new Label { name = "hud-hint", pickingMode = PickingMode.Ignore };
            hint.enableRichText = false;
            hint.style.position = Position.Absolute;
            hint.style.display = DisplayStyle.None;
            hint.style.left = 20;
            hint.style.maxWidth = 360;
            hint.style.whiteSpace = WhiteSpace.Normal;
            hint.style.fontSize = 13;
            hint.style.color = new Color(0.93f, 0.96f, 0.94f);
            hint.style.backgroundColor = new Color(0.055f, 0.105f, 0.135f, 0.98f);
            hint.style.paddingLeft = hint.style.paddingRight = 14;
            hint.style.paddingTop = hint.style.paddingBottom = 11;
            hint.style.borderTopLeftRadius = hint.style.borderTopRightRadius = 10;
            hint.style.borderBottomLeftRadius = hint.style.borderBottomRightRadius = 10;
            hint.style.overflow = Overflow.Hidden;
            // The hint goes before the first child named with an "-overlay" ending, so later
            // overlays draw above it; with no such child it is appended last.
            int insertAt = hud.childCount;
            for (int i = 0; i < hud.childCount; i++)
                if (hud[i].name?.EndsWith("-overlay") == true) { insertAt = i; break; }
            hud.Insert(insertAt, hint);

            VisualElement owner = null;
            IVisualElementScheduledItem dismiss = null;
            IVisualElementScheduledItem monitor = null;
            // True when any listed overlay is displayed and visible, or the HUD itself is hidden;
            // an overlay that cannot be found counts as closed.
            bool modalOpen() {
                foreach (var name in new[] { "forge-overlay", "arsenal-overlay", "perk-overlay",
                                             "game-over-overlay", "main-menu-overlay" }) {
                    var overlay = root.Q(name);
                    if (overlay != null && overlay.resolvedStyle.display != DisplayStyle.None &&
                        overlay.resolvedStyle.visibility == Visibility.Visible) return true;
                }
                return hud.resolvedStyle.visibility == Visibility.Hidden;
            }
            Action Hide = () => {
                owner = null;
                dismiss?.Pause();
                monitor?.Pause();
                hint.style.display = DisplayStyle.None;
            };
            Action Reposition = () => {
                var hudWidth = hud.resolvedStyle.width;
                var hudHeight = hud.resolvedStyle.height;
                // Negated comparisons reject NaN as well as zero or negative sizes.
                if (!(hudWidth > 0) || !(hudHeight > 0)) return;
                // Portrait HUDs lift the hint higher. For a 400×300 landscape HUD: bottom =
                // min(145, max(20, 180)) = 145, width = min(360, max(80, 360)) = 360, maxHeight =
                // max(80, 300 − 145 − 20) = 135.
                var bottom = hudWidth < hudHeight ? 210f : 145f;
                bottom = Mathf.Min(bottom, Mathf.Max(20f, hudHeight - 120f));
                hint.style.width = Mathf.Min(360f, Mathf.Max(80f, hudWidth - 40f));
                hint.style.bottom = bottom;
                hint.style.maxHeight = Mathf.Max(80f, hudHeight - bottom - 20f);
            };
            Action<VisualElement, bool> Show = (element, transient) => {
                // A disabled element or an open modal also clears any hint already showing.
                if (!element.enabledInHierarchy || modalOpen()) { Hide(); return; }
                var text = FortressHudHints.TooltipText(element);
                if (string.IsNullOrWhiteSpace(text)) return;
                dismiss?.Pause();
                owner = element;
                hint.text = text;
                Reposition();
                hint.style.display = DisplayStyle.Flex;
                // The monitor is created before any handler is registered, so it is set by the
                // time an event reaches Show.
                monitor.Resume();
                // Touch hints close themselves after 3 s. The earlier timer was paused above, so a
                // new touch restarts the countdown.
                if (transient) dismiss = hint.schedule.Execute(Hide).StartingIn(3000L);
            };
            Action Monitor = () => {
                if (modalOpen() || owner == null || !owner.enabledInHierarchy ||
                    owner.resolvedStyle.display == DisplayStyle.None) Hide();
            };
            monitor = hint.schedule.Execute(Monitor).Every(150L);
            monitor.Pause();
            Action<VisualElement> Register = null;
            Register = element => {
                // Touch pointers skip enter and leave and are handled on pointer down instead.
                element.RegisterCallback<PointerEnterEvent>(evt => {
                    if (evt.pointerType != UnityEngine.UIElements.PointerType.touch) Show(element, false);
                }, TrickleDown.NoTrickleDown);
                element.RegisterCallback<PointerLeaveEvent>(evt => {
                    if (evt.pointerType != UnityEngine.UIElements.PointerType.touch && owner == element) Hide();
                }, TrickleDown.NoTrickleDown);
                element.RegisterCallback<FocusInEvent>(_ => Show(element, false), TrickleDown.NoTrickleDown);
                element.RegisterCallback<FocusOutEvent>(_ => { if (owner == element) Hide(); }, TrickleDown.NoTrickleDown);
                element.RegisterCallback<PointerDownEvent>(evt => {
                    if (evt.pointerType != UnityEngine.UIElements.PointerType.touch) return;
                    var candidate = evt.target as VisualElement;
                    while (candidate != null && candidate != element && !(candidate is Button)) candidate = candidate.parent;
                    Show(candidate is Button && !string.IsNullOrWhiteSpace(candidate.tooltip) ? candidate : element, true);
                }, TrickleDown.NoTrickleDown);
            };
            // Buttons come from the whole root, while cards and panels are looked up only under
            // the HUD.
            foreach (var button in root.Query<Button>().ToList()) Register(button);
            hud.Query(className: "offer-card").ForEach(Register);
            Register(hud.Q(className: "warning-panel"));
            Register(hud.Q(className: "core-panel"));
            // Layout changes move the hint only while it has an owner.
            hud.RegisterCallback<GeometryChangedEvent>(_ => { if (owner != null) Reposition(); });
        }

        internal static string TooltipText(VisualElement element)
        {
            // Offer-card text is built from child labels. Title "A", price "40", stats "B" gives
            // "A · 40" with the fixed suffix, then "B" on the next line, then the title's tooltip
            // if it has one.
            if (element.ClassListContains("offer-card"))
            {
                var title = element.Q<Label>(className: "offer-title");
                var stats = element.Q<Label>(className: "offer-stats");
                var price = element.Q<Label>(className: "offer-price");
                var text = new StringBuilder();
                if (!string.IsNullOrEmpty(title?.text)) text.Append(title.text);
                if (!string.IsNullOrEmpty(price?.text)) text.Append(" · ").Append(price.text).Append(" лома");
                if (!string.IsNullOrEmpty(stats?.text)) text.Append('\n').Append(stats.text);
                if (!string.IsNullOrEmpty(title?.tooltip)) text.Append('\n').Append(title.tooltip);
                return text.ToString();
            }
            // Any other element shows its own tooltip. Null or blank text makes Show return
            // without changing the hint.
            return element.tooltip;
        }
    }
}
