/*
 * Adds a collapsible panel to the voxel HUD that shows damage per cannon element, and it needs no
 * scene setup. A static boot hook runs after the first scene load and again on every later load,
 * attaching this component to the object that holds VoxelHud. Start then builds the panel under
 * "hud-root" in that object's UIDocument. Update polls on unscaled time, and Refresh reads the
 * wave totals from DefenseDamageStatistics, hides the panel during build mode, the tutorial and
 * open overlays, and places it by screen shape. The expanded state is stored in PlayerPrefs, so it
 * carries over between sessions.
 */
using Fortress.Combat;
using Fortress.Voxel;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.SceneManagement;

namespace Fortress.UI
{
    [DefaultExecutionOrder(650)]
    public sealed class DefenseDamageHud : MonoBehaviour
    {
        private const string Preference = "fortress.damage-stats.expanded";
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Removing the handler before adding it keeps a single sceneLoaded registration from
            // this method, even if Boot runs more than once.
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneLoaded += Loaded;
            Install();
        }
        private static void Loaded(Scene scene, LoadSceneMode mode) => Install();
        private static void Install()
        {
            var hud = Object.FindAnyObjectByType<VoxelHud>();
            // The component check means a later scene load does not add a second instance when the
            // HUD object is already set up.
            if (hud != null && hud.GetComponent<DefenseDamageHud>() == null)
                hud.gameObject.AddComponent<DefenseDamageHud>();
        }

        private void Start()
        {
            root = GetComponent<UIDocument>()?.rootVisualElement;
            hud = root?.Q<VisualElement>("hud-root");
            // Without the HUD root the component disables itself and panel stays null, which the
            // null checks in ApplyExpanded and Update rely on.
            if (hud == null) { enabled = false; return; }
            expanded = PlayerPrefs.GetInt(Preference, 0) == 1;
            panel = new VisualElement { name = "damage-statistics", pickingMode = PickingMode.Ignore };
            panel.style.position = Position.Absolute;
            body = new VisualElement { name = "damage-statistics-body", pickingMode = PickingMode.Position };
            body.style.backgroundColor = new Color(0.065f, 0.11f, 0.14f, .96f);
            body.style.paddingLeft = body.style.paddingRight = 10;
            body.style.paddingTop = body.style.paddingBottom = 7;
            body.style.borderTopLeftRadius = body.style.borderTopRightRadius = 8;
            summary = new Label { pickingMode = PickingMode.Ignore };
            summary.style.fontSize = 11; summary.style.color = new Color(.96f, .82f, .55f);
            summary.style.marginBottom = 5; body.Add(summary);
            for (int i = 0; i < rows.Length; i++)
            {
                rows[i] = new Label { name = "damage-statistics-element-" + i, pickingMode = PickingMode.Ignore };
                rows[i].style.fontSize = 11;
                rows[i].style.marginTop = rows[i].style.marginBottom = 1;
                // The cast assumes CannonElement values 0 to 4 follow the same order as rows and
                // names. Each row uses its element's colour, blended 35% toward white.
                rows[i].style.color = Color.Lerp(VoxelBalance.Current.Spec((CannonElement)i).color, Color.white, .35f);
                body.Add(rows[i]);
            }
        toggle = new Button(() => SetExpanded(!expanded)) { name = "damage-statistics-toggle" };
            toggle.style.height = toggle.style.minHeight = 34; toggle.style.fontSize = 11;
            toggle.style.marginLeft = toggle.style.marginRight = toggle.style.marginTop = toggle.style.marginBottom = 0;
            toggle.style.paddingLeft = toggle.style.paddingRight = 8;
            toggle.style.backgroundColor = new Color(.07f, .12f, .15f, .96f);
            toggle.style.color = new Color(.77f, .90f, .86f);
            toggle.style.borderLeftWidth = toggle.style.borderRightWidth = toggle.style.borderTopWidth = toggle.style.borderBottomWidth = 0;
            toggle.style.borderBottomLeftRadius = toggle.style.borderBottomRightRadius = 8;
            toggle.tooltip = "Фактически снятое здоровье врагов за текущую волну: пушки, поджог, яд и ответный урон. Без лишнего урона сверх здоровья. Сбрасывается с новой волной и при загрузке.";
            panel.Add(body); panel.Add(toggle); hud.Add(panel); ApplyExpanded(); Refresh();
        }
        /// <summary>
        /// Saves the choice at once. This can run before Start, because ApplyExpanded returns early
        /// while panel is null.
        /// </summary>
        public void SetExpanded(bool value) { expanded = value; PlayerPrefs.SetInt(Preference, value ? 1 : 0); PlayerPrefs.Save(); ApplyExpanded(); }
        private void ApplyExpanded()
        {
            if (panel == null) return;
            panel.style.width = expanded ? 184 : 112;
            body.style.display = expanded ? DisplayStyle.Flex : DisplayStyle.None;
            toggle.text = expanded ? "Урон обороны · скрыть" : "Урон обороны +";
        }
        /// <summary>
        /// Runs at most every 0.25 s. Unscaled time keeps the refresh going even when
        /// Time.timeScale is zero.
        /// </summary>
        private void Update() { if (panel != null && Time.unscaledTime >= nextRefresh) { nextRefresh = Time.unscaledTime + .25f; Refresh(); } }
        private void Refresh()
        {
            // Called on every refresh, even while the panel is collapsed or hidden, before Wave,
            // Total and For are read.
            DefenseDamageStatistics.SyncWave();
            bool hidden = hud.ClassListContains("hud-root--building") || FortressTutorial.Instance?.IsActive == true;
            // An overlay hides the panel only while its resolved display is Flex. Overlay names
            // not found in the tree are skipped.
            foreach (string name in modals) { var modal = root.Q(name); if (modal != null && modal.resolvedStyle.display == DisplayStyle.Flex) hidden = true; }
            if (Core.GameManager.Instance == null) hidden = true;
            panel.style.display = hidden ? DisplayStyle.None : DisplayStyle.Flex;
            // Layout examples: 1080x1920 is portrait, giving left 12 and bottom 239. 800x500 is
            // cramped, giving 120 and 116. 1920x1080 gives 20 and 158.
            bool portrait = Screen.width < Screen.height, cramped = !portrait && Screen.height < 600;
            panel.style.left = cramped ? 120 : portrait ? 12 : 20;
            panel.style.bottom = cramped ? 116 : portrait ? 239 : 158;
            // A collapsed panel updates only its visibility and position. The row text is
            // rewritten on the first refresh after expanding.
            if (!expanded) return;
            summary.text = $"Волна {DefenseDamageStatistics.Wave:00} · {Format(DefenseDamageStatistics.Total)}";
            for (int i = 0; i < rows.Length; i++)
            {
                double value = DefenseDamageStatistics.For((CannonElement)i);
                // A zero total shows 0% instead of dividing by zero. For example, 250 out of 1000
                // gives 25%.
                double percent = DefenseDamageStatistics.Total > 0 ? value / DefenseDamageStatistics.Total * 100 : 0;
                rows[i].text = $"{names[i]}  {Format(value)}  · {percent:0}%";
            }
        }
        /// <summary>
        /// Values of 10,000 and up are scaled with one optional decimal: 12,340 becomes "12.3 тыс"
        /// and 2,345,678 becomes "2.3 млн". Anything below 10,000 is shown whole, so 9,999 stays
        /// "9999".
        /// </summary>
        public static string Format(double value)
            => value >= 1_000_000_000 ? $"{value / 1_000_000_000:0.#} млрд" : value >= 1_000_000 ? $"{value / 1_000_000:0.#} млн" : value >= 10_000 ? $"{value / 1_000:0.#} тыс" : $"{value:0}";

        public bool Expanded => expanded;

        private readonly string[] modals = { "main-menu-overlay", "survivor-overlay", "forge-overlay", "perk-overlay", "arsenal-overlay", "game-over-overlay" };
        private readonly string[] names = { "Физический", "Огонь", "Лёд", "Яд", "Молния" };
        /// <summary>
        /// One label per entry in names, filled in Start.
        /// </summary>
        private readonly Label[] rows = new Label[5];
        private VisualElement root, hud, panel, body;
        private Button toggle;
        private Label summary;
        private bool expanded;
        private float nextRefresh;
    }
}
