/*
 * Sets up a single shared runtime font for UI Toolkit roots. The first successful Apply builds the
 * font asset and its fallback chain, and every later call reuses the cached result.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

namespace Fortress.UI
{
    /// <summary>
    /// Applies the bundled Noto Sans font to UI Toolkit roots as an SDF font asset,
    /// with the bundled symbol and math fonts as ordered fallbacks.
    /// </summary>
    public static class FortressFonts
    {
        private static Font source;
        private static readonly List<FontAsset> owned = new List<FontAsset>();
        private static FontAsset primary;

        public static void Apply(VisualElement root)
        {
            if (root == null) return;
            // If the Noto Sans resource fails to load, primary stays null. The next Apply tries
            // again and leaves the root's style untouched until then.
            if (primary == null)
            {
                source = Resources.Load<Font>("Fonts/NotoSans-Regular");
                if (source == null)
                {
                    Debug.LogError("[Fonts] Bundled Noto Sans is missing.");
                    return;
                }
                primary = Create(source);
                primary.fallbackFontAssetTable = new List<FontAsset>();
                string[] fallbackNames = { "NotoSansSymbols-Regular", "NotoSansSymbols2-Regular",
                    "NotoSansMath-Regular" };
                foreach (string name in fallbackNames)
                {
                    Font fallback = Resources.Load<Font>("Fonts/" + name);
                    // Fallbacks are tried in array order. A missing symbol font is logged and
                    // skipped, so the rest of the chain still loads.
                    if (fallback != null) primary.fallbackFontAssetTable.Add(Create(fallback));
                    else Debug.LogError($"[Fonts] Missing bundled symbol font: {name}");
                }
            }
            // Both the plain font and the SDF font definition are set on the root.
            root.style.unityFont = source;
            root.style.unityFontDefinition = FontDefinition.FromSDFFont(primary);
        }

        private static FontAsset Create(Font font)
        {
            var asset = FontAsset.CreateFontAsset(font);
            asset.name = font.name + " Runtime UI";
            // DontSave keeps these runtime assets out of saved scenes and assets. The owned list
            // keeps a static reference to each one.
            asset.hideFlags = HideFlags.DontSave;
            owned.Add(asset);
            return asset;
        }
    }
}
