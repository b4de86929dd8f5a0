/*
 * Draws small line-art icons onto UI Toolkit buttons in place of their text. Install looks up four
 * named buttons under a root, sets each tooltip and calls Attach. Attach clears the button label
 * and either adds a FortressIcon child or, if one exists, swaps its symbol and requests a repaint.
 * Drawing runs through generateVisualContent: Paint picks a set of strokes by symbol, and Path
 * scales each polyline from an 18-unit grid up to the 24-pixel box.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Fortress.UI {
    public sealed class FortressIcon : VisualElement {
        string symbol;
        public FortressIcon(string symbol) {
            this.symbol = symbol;
            name = "command-icon";
            // Ignoring picking lets clicks fall through to the button underneath.
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.left = Length.Percent(50);
            style.top = Length.Percent(50);
            // Negative margins of half the size centre the 24x24 box on the button's midpoint.
            style.marginLeft = style.marginTop = -12;
            style.width = style.height = 24;
            generateVisualContent += Paint;
        }
        public static void Install(VisualElement root) {
            Add(root, "merge-open", "merge", "Арсенал / ремонт");
            Add(root, "territory-open", "map", "Территория");
            Add(root, "forge-open", "forge", "Улучшения");
            Add(root, "reroll-button", "refresh", "Обновить чертёж");
        }
        static void Add(VisualElement root, string name, string symbol, string title) {
            var button = root.Q<Button>(name);
            // A missing button is skipped, so a layout lacking one of these names still gets the
            // other icons.
            if(button == null) return;
            button.tooltip = title;
            Attach(button, symbol);
        }
        public static FortressIcon Attach(Button button, string symbol) {
            if(button == null) return null;
            button.text = string.Empty;
            // Looking the icon up by its fixed element name makes repeated calls reuse one icon
            // per button instead of stacking children.
            var icon = button.Q<FortressIcon>("command-icon");
            if(icon == null) {
                icon = new FortressIcon(symbol);
                button.Add(icon);
            } else if(icon.symbol != symbol) {
                icon.symbol = symbol;
                icon.MarkDirtyRepaint();
            }
            return icon;
        }
        void Paint(MeshGenerationContext context) {
            var p = context.painter2D;
            p.strokeColor = new Color(.63f, .83f, .80f);
            p.lineWidth = 1.8f;
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;
            // A symbol with no matching case draws nothing.
            switch(symbol) {
            case "merge": Path(p,2,15,2,11,9,5,16,11,16,15);Path(p,9,12,9,2);Path(p,5,6,9,2,13,6);break;
            case "map": Path(p,2,4,6,2,12,4,16,2,16,14,12,16,6,14,2,16,2,4);Path(p,6,2,6,14);Path(p,12,4,12,16);break;
            case "forge": Path(p,2,6,16,6,14,10,10,10,10,14,14,16,4,16,8,14,8,10,5,10,2,6);Path(p,6,3,12,3);break;
            case "speed": Path(p,2,3,8,9,2,15);Path(p,9,3,15,9,9,15);break;
            case "play": Path(p,5,3,14,9,5,15,5,3);break;
            case "pause": Path(p,5,3,5,15);Path(p,13,3,13,15);break;
            case "cancel": Path(p,4,4,14,14);Path(p,14,4,4,14);break;
            case "pin": Path(p,6,2,12,2,11,7,14,10,4,10,7,7,6,2);Path(p,9,10,9,16);break;
            case "coin": Path(p,6,2,12,2,16,6,16,12,12,16,6,16,2,12,2,6,6,2);Path(p,11,6,7,6,7,9,11,9,11,12,7,12);break;
            case "menu": Path(p,3,4,15,4);Path(p,3,9,15,9);Path(p,3,14,15,14);break;
            case "refresh": Path(p,15,7,13,3,7,2,3,5,2,10,5,15,11,16,15,13);Path(p,11,7,16,8,16,3);break;
            }
        }
        /// <summary>
        /// Takes flat x,y pairs, so the array needs an even length of at least two.
        /// </summary>
        static void Path(Painter2D painter, params float[] points) {
            painter.BeginPath();
            // Scaling by 24/18 maps grid point (9,9) to (12,12), the centre of the box.
            painter.MoveTo(new Vector2(points[0], points[1]) * (24f / 18f));
            for(int i = 2; i < points.Length; i += 2)
                painter.LineTo(new Vector2(points[i], points[i + 1]) * (24f / 18f));
            painter.Stroke();
        }
    }
}
