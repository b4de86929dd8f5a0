/*
 * Gathers the environment and interface colors into one editor asset, so scenery and UI code read
 * a shared palette through read-only properties while the values stay editable in the inspector.
 * The field initializers only supply the starting values of a newly created asset.
 */
using UnityEngine;

namespace Fortress.Data
{
    [CreateAssetMenu(fileName = "VisualStyleData", menuName = "Fortress/Visual Style Data")]
    public sealed class VisualStyleData : ScriptableObject
    {
        [Header("Environment")]
        [SerializeField] private Color grass = new Color(0.36f, 0.58f, 0.32f);
        [SerializeField] private Color grassDark = new Color(0.24f, 0.43f, 0.24f);
        [SerializeField] private Color stone = new Color(0.68f, 0.72f, 0.72f);
        [SerializeField] private Color stoneDark = new Color(0.35f, 0.40f, 0.42f);
        [SerializeField] private Color wood = new Color(0.38f, 0.25f, 0.16f);
        [SerializeField] private Color foliage = new Color(0.18f, 0.40f, 0.27f);

        [Header("Interface")]
        [SerializeField] private Color accentBlue = new Color(0.29f, 0.62f, 0.83f);
        [SerializeField] private Color dangerRed = new Color(0.86f, 0.26f, 0.24f);
        [SerializeField] private Color successGreen = new Color(0.31f, 0.70f, 0.43f);
        /// <summary>
        /// The only default with alpha below one, so the panel color is semi-transparent unless
        /// edited.
        /// </summary>
        [SerializeField] private Color panel = new Color(0.08f, 0.11f, 0.14f, 0.88f);

        public Color Grass => grass;
        public Color GrassDark => grassDark;
        public Color Stone => stone;
        public Color StoneDark => stoneDark;
        public Color Wood => wood;
        public Color Foliage => foliage;
        public Color AccentBlue => accentBlue;
        public Color DangerRed => dangerRed;
        public Color SuccessGreen => successGreen;
        public Color Panel => panel;
    }
}
