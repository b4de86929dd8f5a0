/*
 * Builds the game's main menu as an overlay inside the HUD's UI Toolkit document, and gates play
 * behind it. A static bootstrap adds the component to the VoxelHud object after every scene load.
 * Start then adds a menu button to the HUD's brand row and a full-screen overlay whose single
 * scroll view is cleared and rebuilt for each page: home, help, leaderboard, settings, playtest
 * report and restart confirmation. Open holds a "menu" external pause on GameManager and hides the
 * HUD; Close releases both, and the first Close of a session also starts a fresh checkpoint
 * session and the first-run tutorial. Update polls Escape, the checkpoint status and screen
 * changes, and ApplySafeArea switches the layout between portrait and landscape.
 */
using System.Collections.Generic;
using Fortress.Core;
using Fortress.Audio;
using Fortress.Voxel;
using Fortress.Persistence;
using Fortress.RNG;
using Fortress.Waves;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Fortress.UI
{
    /// <summary>
    /// Start and Update run after scripts at the default execution order of 0.
    /// </summary>
    [DefaultExecutionOrder(500)]
    public sealed class FortressMainMenu : MonoBehaviour
    {
        /// <summary>
        /// Set only when Start finds both a GameManager and a UIDocument. OnDestroy clears it only
        /// if it still points here.
        /// </summary>
        public static FortressMainMenu Instance { get; private set; }
        /// <summary>
        /// True while the overlay is shown and the "menu" pause is held.
        /// </summary>
        public bool IsOpen { get; private set; }
        /// <summary>
        /// Set by the first Close or by a successful checkpoint restore, and never cleared by this
        /// component. It changes what Escape does, the home labels, and whether Continue is
        /// offered.
        /// </summary>
        public bool HasStartedRun { get; private set; }

        /// <summary>
        /// Other overlays looked up by name in the same root. While any of them is displayed, the
        /// menu button is disabled, and Open refuses once a run has started.
        /// </summary>
        static readonly string[] ModalNames = { "forge-overlay", "perk-overlay", "arsenal-overlay", "survivor-overlay" };
        static readonly Color Ink = new(0.086f, 0.137f, 0.169f, 0.98f);
        static readonly Color Cream = new(0.93f, 0.95f, 0.94f);
        static readonly Color Accent = new(0.52f, 0.87f, 0.75f);
        static readonly Color Muted = new(0.61f, 0.69f, 0.71f);

        /// <summary>
        /// AfterSceneLoad runs once, after the first scene has loaded. Unsubscribing before
        /// subscribing keeps at most one sceneLoaded handler, even if Bootstrap runs more than
        /// once.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            Install();
        }

        /// <summary>
        /// Every later scene load installs again, because the component lives on that scene's HUD
        /// object.
        /// </summary>
        static void OnSceneLoaded(Scene scene, LoadSceneMode mode) => Install();

        static void Install()
        {
            // Skips installation when either of two command-line flags is present, so those launch
            // modes run without a menu.
            foreach (string argument in System.Environment.GetCommandLineArgs())
                if (argument == "--voxel-review" || argument == "--voxel-balance") return;
            // The first scene can reach Install both from Bootstrap and from sceneLoaded. The
            // GetComponent check stops a second copy from being added.
            VoxelHud hud = Object.FindAnyObjectByType<VoxelHud>();
            if (hud != null && hud.GetComponent<FortressMainMenu>() == null) hud.gameObject.AddComponent<FortressMainMenu>();
        }

        /// <summary>
        /// homeLayout, homeHero and homeActions are non-null only while the home page is shown.
        /// Heading nulls them so that ApplySafeArea skips the home-only restyling.
        /// </summary>
        VisualElement root, overlay;
        ScrollView content;
        Button menuButton;
        Label checkpointStatus;
        VisualElement homeLayout, homeHero, homeActions;
        bool homePage;
        GameManager manager;
        WaveManager waves;
        /// <summary>
        /// Values cached by the last ApplySafeArea run; Update compares against them to detect a
        /// rotation or resize.
        /// </summary>
        Rect lastSafeArea;
        Vector2 lastSize;
        // Логический масштаб UI одинаков на устройствах одного и того же класса.
        // PPI экрана не следует напрямую зашивать в CSS-пиксели: панель становится
        // ощутимо меньше на телефонах с высоким DPI при той же физической ширине.
        const float DeviceScale = 1f;

        /// <summary>
        /// Needs GameManager.Instance and a UIDocument on this object. Without them the component
        /// disables itself, so Update never runs and Instance stays unset.
        /// </summary>
        void Start()
        {
            manager = GameManager.Instance;
            var document = GetComponent<UIDocument>();
            root = document == null ? null : document.rootVisualElement;
            if (manager == null || root == null) { enabled = false; return; }
            FortressFonts.Apply(root);
            Instance = this;
            waves = Object.FindAnyObjectByType<WaveManager>();
            // Subscribed here and removed in OnDestroy; RecordWave keeps the best-wave record.
            if (waves != null) waves.WaveCompleted += RecordWave;
            // Saved settings are restored before the menu shows: volume defaults to 0.8 and target
            // FPS to 60.
            AudioListener.volume = PlayerPrefs.GetFloat("fortress.volume", 0.8f);
            Application.targetFrameRate = PlayerPrefs.GetInt("fortress.fps", 60);

            // The button is looked up by the USS class "brand-row", not by name, and sits in the
            // HUD flow outside the overlay.
            menuButton = MakeButton("Меню", () => Open());
            menuButton.name = "main-menu-open";
            menuButton.style.position = Position.Relative;
            menuButton.style.flexShrink = 0;
            menuButton.style.marginLeft = 12;
            menuButton.style.width = 88;
            root.Q(null, "brand-row").Add(menuButton);

            // The overlay fills the root with zero insets and centres its content.
            // PickingMode.Position makes it take pointer input, so the HUD underneath cannot be
            // clicked.
            overlay = new VisualElement(){name="main-menu-overlay"};
            overlay.style.position = Position.Absolute; overlay.style.left = overlay.style.top = overlay.style.right = overlay.style.bottom = 0;
            overlay.style.backgroundColor = new Color(.025f,.055f,.065f,.64f); overlay.style.alignItems = Align.Center; overlay.style.justifyContent = Justify.Center;
            overlay.pickingMode = PickingMode.Position;
            // Content is at most 500 wide, and ShowHome widens it to 1000. The scrollbars are
            // hidden, but the view still scrolls.
            content = new ScrollView(ScrollViewMode.Vertical);
            content.style.width = Length.Percent(100f);
            content.style.maxWidth = 500;
            content.style.maxHeight = Length.Percent(100f);
            content.style.flexShrink = 1;
            content.style.backgroundColor = Ink; content.style.paddingLeft = content.style.paddingRight=28; content.style.paddingTop=content.style.paddingBottom=28;
            content.style.borderTopLeftRadius=content.style.borderTopRightRadius=content.style.borderBottomLeftRadius=content.style.borderBottomRightRadius=18;
            content.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            content.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            overlay.Add(content); root.Add(overlay);
            // Panel size is only known after layout, so geometry changes re-run ApplySafeArea. The
            // final Open shows the home page and pauses the game immediately.
            root.RegisterCallback<GeometryChangedEvent>(OnGeometry);
            Open();
        }

        void OnGeometry(GeometryChangedEvent evt) => ApplySafeArea();

        /// <summary>
        /// Escape closes the menu only after a run has started; before that the menu is the entry
        /// screen, and Escape cannot dismiss it. PlaytestReport can suppress menu keys entirely.
        /// </summary>
        void Update()
        {
            if (root == null) return;
            UpdateCheckpointStatus();
            if (!PlaytestReport.BlocksMenuKeyboard() && Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
            {
                if (IsOpen && HasStartedRun) Close();
                else if (!IsOpen) Open();
            }
            // Re-lays out when the safe area or resolution differs from the values ApplySafeArea
            // last stored.
            if (lastSafeArea != Screen.safeArea || lastSize != new Vector2(Screen.width, Screen.height)) ApplySafeArea();
            menuButton.SetEnabled(!OtherModalOpen());
        }

        /// <summary>
        /// Checks resolvedStyle, so a modal hidden by a USS class counts as closed just like one
        /// hidden inline. Names that are not found are ignored.
        /// </summary>
        bool OtherModalOpen()
        {
            foreach (string name in ModalNames)
            {
                VisualElement modal = root.Q(name);
                if (modal != null && modal.resolvedStyle.display != DisplayStyle.None) return true;
            }
            return false;
        }

        /// <summary>
        /// Portrait means width &lt; height, so a square screen uses the landscape layout. Requires
        /// an attached panel, because ScreenToPanel needs one.
        /// </summary>
        void ApplySafeArea()
        {
            if (root?.panel == null || overlay == null) return;
            bool phonePortrait = Screen.width < Screen.height;
            content.style.paddingLeft = content.style.paddingRight = phonePortrait ? 16 : 28;
            content.style.paddingTop = content.style.paddingBottom = phonePortrait ? 16 : 28;
            content.style.maxWidth = homePage ? 1000 : 500;
            TextField report = content.Q<TextField>("playtest-report-text");
            // The report box takes 38% of the root height, clamped to 140–280. For example, a root
            // 600 high gives 228, and one 300 high gives 114, which is clamped up to 140.
            if (report != null) report.style.height = Mathf.Clamp(root.resolvedStyle.height * 0.38f, 140, 280);
            // In landscape the hero and action columns sit in a row, and flexBasis 0 splits the
            // width evenly. In portrait they stack at auto height, with the description and stats
            // hidden and smaller fonts. These lookups depend on the element names set in ShowHome.
            if (homeLayout != null)
            {
                homeLayout.style.flexDirection = phonePortrait ? FlexDirection.Column : FlexDirection.Row;
                homeHero.style.flexBasis = phonePortrait ? new StyleLength(StyleKeyword.Auto) : new StyleLength(0f);
                homeActions.style.flexBasis = phonePortrait ? new StyleLength(StyleKeyword.Auto) : new StyleLength(0f);
                homeHero.style.marginRight = phonePortrait ? 0 : 44;
                homeHero.style.marginBottom = phonePortrait ? 12 : 0;
                homeActions.style.maxWidth = phonePortrait ? new StyleLength(StyleKeyword.None) : new StyleLength(440);
                homeActions.style.paddingLeft = homeActions.style.paddingRight = phonePortrait ? 16 : 24;
                homeActions.style.paddingTop = homeActions.style.paddingBottom = phonePortrait ? 16 : 24;
                homeHero.Q("menu-hero-eyebrow").style.marginBottom = phonePortrait ? 4 : 12;
                homeHero.Q("menu-hero-title").style.fontSize = phonePortrait ? 34 : 52;
                VisualElement subtitle = homeHero.Q("menu-hero-subtitle");
                subtitle.style.fontSize = phonePortrait ? 13 : 18;
                subtitle.style.marginBottom = phonePortrait ? 8 : 22;
                Label tagline = homeHero.Q<Label>("menu-hero-tagline");
                tagline.style.fontSize = phonePortrait ? 17 : 25;
                tagline.style.marginBottom = phonePortrait ? 6 : 12;
                tagline.text = phonePortrait ? "Маленькая крепость. Большие планы." : "Маленькая крепость.\nБольшие планы.";
                homeHero.Q("menu-hero-description").style.display = phonePortrait ? DisplayStyle.None : DisplayStyle.Flex;
                homeHero.Q("menu-hero-stats").style.display = phonePortrait ? DisplayStyle.None : DisplayStyle.Flex;
                VisualElement arsenal = homeHero.Q("menu-hero-arsenal");
                arsenal.style.height = phonePortrait ? 52 : 92;
                foreach (VisualElement portrait in arsenal.Children()) portrait.style.width = portrait.style.height = phonePortrait ? 48 : 84;
                VisualElement title = homeActions.Q("menu-command-title");
                title.style.fontSize = phonePortrait ? 21 : 25;
                title.style.marginBottom = phonePortrait ? 10 : 18;
                VisualElement profile = homeActions.Q("menu-progression");
                if (profile != null)
                {
                    profile.style.marginTop = phonePortrait ? 8 : 16;
                    profile.style.marginBottom = phonePortrait ? 8 : 12;
                    profile.style.paddingTop = phonePortrait ? 8 : 14;
                    Image progressPortrait = profile.Q<Image>();
                    if (progressPortrait != null) progressPortrait.style.width = progressPortrait.style.height = phonePortrait ? 44 : 60;
                }
            }
            // Кнопка меню находится вне overlay в статическом HUD-потоке. Не
            // даём ей .unity-button minWidth 128px раздуть правую часть шапки.
            menuButton.style.width = 88;
            // Uses >, so a square screen gets the 44 height, the same as portrait.
            menuButton.style.minHeight = Screen.width > Screen.height ? 34 : 44;
            menuButton.style.fontSize = 13;

            // Cached before converting so that Update's comparison matches what was applied.
            lastSafeArea = Screen.safeArea;
            lastSize = new Vector2(Screen.width, Screen.height);
            // Screen.safeArea measures y upward from the bottom, while panel coordinates grow
            // downward. The top edge is therefore Screen.height − yMax: on a 2400-high screen with
            // yMax 2300, the top inset is 100 pixels before conversion to panel units.
            Vector2 safeMin = RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(lastSafeArea.xMin, Screen.height - lastSafeArea.yMax));
            Vector2 safeMax = RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(lastSafeArea.xMax, Screen.height - lastSafeArea.yMin));
            // Right and bottom insets are the root size minus the safe-area maximum in panel
            // space. Each side of the overlay keeps at least 12.
            overlay.style.paddingLeft = Mathf.Max(12, safeMin.x);
            overlay.style.paddingTop = Mathf.Max(12, safeMin.y);
            overlay.style.paddingRight = Mathf.Max(12, root.resolvedStyle.width - safeMax.x);
            overlay.style.paddingBottom = Mathf.Max(12, root.resolvedStyle.height - safeMax.y);
            VisualElement hud = root.Q("hud-root");
            if (hud != null)
            {
                // The HUD gets 8 more than the safe inset, with floors of 16 at top and bottom and
                // 20 at the sides.
                hud.style.paddingTop = Mathf.Max(16, safeMin.y + 8);
                hud.style.paddingLeft = Mathf.Max(20, safeMin.x + 8);
                hud.style.paddingRight = Mathf.Max(20, root.resolvedStyle.width - safeMax.x + 8);
                hud.style.paddingBottom = Mathf.Max(16, root.resolvedStyle.height - safeMax.y + 8);
            }
        }

        /// <summary>
        /// Before a run starts, the menu opens even over another modal; after that, an open modal
        /// blocks it. Any pending shop placement is cancelled, so no selection survives behind the
        /// menu. The pause uses the key "menu", which Close releases.
        /// </summary>
        public void Open()
        {
            if (manager == null || (HasStartedRun && OtherModalOpen())) return;
            IsOpen = true;
            FindAnyObjectByType<BuildingShop>()?.CancelSelection();
            manager.SetExternalPause("menu", true); SetHudVisible(false);
            // BringToFront draws the overlay above the other root children. ShowHome rebuilds the
            // page on each open, so the labels reflect the current HasStartedRun.
            overlay.style.display = DisplayStyle.Flex; overlay.BringToFront();
            ShowHome(); ApplySafeArea();
        }

        /// <summary>
        /// Returns false after game over or victory. Before a run starts, an existing save is
        /// restored first so the tutorial plays on it; if the restore fails, home is rebuilt with
        /// the error and nothing closes. Because a restore sets HasStartedRun, the following Close
        /// skips the fresh session and BeginFirstRun; without a save, Close performs both.
        /// </summary>
        public bool PrepareTutorial()
        {
            if (manager == null || manager.State == GameState.GameOver || manager.State == GameState.Victory)
                return false;
            RunCheckpoint checkpointToRestore = RunCheckpoint.Instance;
            if (!HasStartedRun && checkpointToRestore != null
                && checkpointToRestore.HasSaved())
            {
                if (!checkpointToRestore.RestoreSaved(out string restoreError))
                {
                    ShowHome(); MenuLabel(homeActions, restoreError ?? "Сохранение недоступно.", 12, Cream, 10);
                    return false;
                }
                HasStartedRun = true;
            }
            Close();
            return true;
        }

        public void Close()
        {
            // Captured before HasStartedRun is set, because the same call sets it to true.
            bool beginsNewRun = !HasStartedRun;
            if (beginsNewRun) RunCheckpoint.Instance?.BeginFreshSession();
            IsOpen = false; HasStartedRun = true; overlay.style.display = DisplayStyle.None; manager.SetExternalPause("menu", false); SetHudVisible(true);
            // Runs last, after the pause is released and the HUD is visible again.
            if (beginsNewRun) FortressTutorial.Instance?.BeginFirstRun();
        }

        /// <summary>
        /// Visibility.Hidden keeps the elements in layout, unlike display None, so the HUD geometry
        /// does not shift while the menu is open.
        /// </summary>
        void SetHudVisible(bool visible)
        {
            Visibility value = visible ? Visibility.Visible : Visibility.Hidden;
            VisualElement hud = root.Q("hud-root"); if (hud != null) hud.style.visibility = value;
            VisualElement pause = root.Q("pause-overlay"); if (pause != null) pause.style.visibility = value;
        }

        /// <summary>
        /// Stores a new record only when the wave beats the saved best; equal or lower waves change
        /// nothing. Save writes to disk at once.
        /// </summary>
        void RecordWave(int wave)
        {
            int best = PlayerPrefs.GetInt("fortress.bestWave", 0);
            if (wave <= best) return;
            PlayerPrefs.SetInt("fortress.bestWave", wave); PlayerPrefs.Save();
        }

        /// <summary>
        /// Starts every non-home page. It resets the home-only state, so ApplySafeArea and the
        /// width go back to the 500 panel, then clears the content and scrolls to the top.
        /// </summary>
        void Heading(string title, string subtitle)
        {
            homePage = false;
            homeLayout = homeHero = homeActions = null;
            content.style.backgroundColor = Ink;
            content.style.maxWidth = 500;
            content.Clear(); content.scrollOffset = Vector2.zero;
            Label eyebrow = new("FORTRESS · VOXEL FRONTIER");
            eyebrow.style.fontSize=10; eyebrow.style.color=Accent; eyebrow.style.marginBottom=16; content.Add(eyebrow);
            Label h = new(title); h.style.fontSize=28; h.style.unityFontStyleAndWeight=FontStyle.Bold; h.style.whiteSpace=WhiteSpace.Normal; h.style.color=Cream; h.style.marginBottom=10; content.Add(h);
            Text(subtitle);
        }
        void Text(string value) { var label=new Label(value); label.style.fontSize=13; label.style.whiteSpace=WhiteSpace.Normal; label.style.color=Muted; label.style.marginBottom=16; content.Add(label); }
        /// <summary>
        /// Button(action) registers the click callback. MenuButtonSkin applies the primary or
        /// secondary look on top of the shared sizing.
        /// </summary>
        Button MakeButton(string title, System.Action action, bool primary=false)
        {
            Button button = new(action); button.text=title; button.style.minHeight=46; button.style.marginTop=4; button.style.marginBottom=4; button.style.fontSize=14; button.style.whiteSpace=WhiteSpace.Normal;
            MenuButtonSkin.Apply(button, primary);
            return button;
        }
        void ActionButton(string title, System.Action action) { content.Add(MakeButton(title, action)); }
        void PrimaryButton(string title, System.Action action)
        {
            var button = MakeButton(title, action, true); button.style.unityFontStyleAndWeight=FontStyle.Bold; button.style.minHeight=52; button.style.marginBottom=10; content.Add(button);
        }

        /// <summary>
        /// Rebuilds the whole home page on every call. The content background turns clear so the
        /// hero column sits directly on the dim overlay, while the actions panel keeps the Ink
        /// fill.
        /// </summary>
        void ShowHome()
        {
            homePage = true;
            content.Clear(); content.scrollOffset = Vector2.zero;
            content.style.backgroundColor = Color.clear;
            content.style.maxWidth = 1000;
            homeLayout = new VisualElement{name="menu-home-layout"};
            homeLayout.style.alignItems = Align.Stretch;
            homeHero = new VisualElement{name="menu-hero"};
            homeHero.style.flexGrow = 1;
            // Обе колонки занимают половину доступной ширины.
            homeHero.style.flexBasis = 0;
            homeHero.style.minWidth = 0;
            homeHero.style.justifyContent = Justify.Center;
            homeActions = new VisualElement{name="menu-command-panel"};
            homeActions.style.flexGrow = 1;
            homeActions.style.flexBasis = 0;
            homeActions.style.minWidth = 0;
            homeActions.style.backgroundColor = Ink;
            homeActions.style.borderTopWidth = homeActions.style.borderLeftWidth = 1;
            homeActions.style.borderRightWidth = homeActions.style.borderBottomWidth = 1;
            homeActions.style.borderTopColor = new Color(.39f,.51f,.49f,.85f);
            homeActions.style.borderLeftColor = new Color(.28f,.40f,.40f,.85f);
            homeActions.style.borderRightColor = homeActions.style.borderBottomColor = new Color(.10f,.20f,.23f);
            homeActions.style.paddingLeft = homeActions.style.paddingRight = 24;
            homeActions.style.paddingTop = homeActions.style.paddingBottom = 24;
            homeActions.style.borderTopLeftRadius = homeActions.style.borderBottomRightRadius = 20;
            homeActions.style.borderTopRightRadius = homeActions.style.borderBottomLeftRadius = 6;
            homeLayout.Add(homeHero); homeLayout.Add(homeActions);
            content.Add(homeLayout);

            // Names assigned here are what ApplySafeArea looks up when it resizes for portrait.
            MenuLabel(homeHero, "БЕСКОНЕЧНАЯ ОБОРОНА", 10, Accent, 12, false).name = "menu-hero-eyebrow";
            MenuLabel(homeHero, "FORTRESS", 52, Cream, 0, true).name = "menu-hero-title";
            MenuLabel(homeHero, "VOXEL FRONTIER", 18, new Color(.94f,.76f,.45f), 22, true).name = "menu-hero-subtitle";
            MenuLabel(homeHero, "Маленькая крепость.\nБольшие планы.", 25, Cream, 12, true).name = "menu-hero-tagline";
            MenuLabel(homeHero, "Строй рубежи. Объединяй орудия.\nПреврати каждый новый участок в свою крепость.", 13, Muted, 18, false).name = "menu-hero-description";
            VisualElement arsenal = new VisualElement{name="menu-hero-arsenal"};
            arsenal.style.flexDirection = FlexDirection.Row;
            arsenal.style.height = 92;
            // Portraits load from Resources at "VoxelIcons/Weapon" followed by the id.
            foreach (int id in new[] { 1, 2, 4 }) arsenal.Add(WeaponPortrait(id, 84));
            homeHero.Add(arsenal);
            MenuLabel(homeHero, "5 СТИХИЙ   /   17 ОРУДИЙ   /   ОДНА ЦИТАДЕЛЬ", 9, Muted, 0, false).name = "menu-hero-stats";

            MenuLabel(homeActions, HasStartedRun ? "ОБОРОНА ПРИОСТАНОВЛЕНА" : "ШТАБ КОМАНДИРА", 10, Accent, 10, false);
            MenuLabel(homeActions, HasStartedRun ? "Перестрой план.\nВернись сильнее." : "Твой следующий рубеж", 25, Cream, 18, true).name = "menu-command-title";
            bool ended = manager.State == GameState.GameOver || manager.State == GameState.Victory;
            RunCheckpoint checkpoint = RunCheckpoint.Instance;
            // Continue appears only before a run has started and while a save exists. On success,
            // HasStartedRun is set before Close, so Close does not begin a fresh session. On
            // failure, home is rebuilt and the error is appended at the bottom of the actions
            // panel.
            bool canContinue = !HasStartedRun && checkpoint != null && checkpoint.HasSaved();
            if (canContinue) HomeButton("Продолжить оборону", () => {
                if (checkpoint.RestoreSaved(out string loadError)) { HasStartedRun = true; Close(); }
                else { ShowHome(); MenuLabel(homeActions, loadError ?? "Сохранение недоступно.", 12, Cream, 10); }
            }, primary:true);
            // Possible button sets: an ended run shows only a primary "new run". A live run with a
            // save shows Continue as primary plus a secondary "new run". Otherwise Start/Return is
            // primary, and "new run" is added only once a run has started.
            if (!ended && !canContinue) HomeButton(HasStartedRun ? "Вернуться к обороне" : "Начать оборону", Close, primary:true);
            if (ended) HomeButton("Новый забег", ConfirmRestart, primary:true);
            else if (HasStartedRun || canContinue) HomeButton("Новый забег", ConfirmRestart);
            // Manual save appears only mid-run during the Preparing wave phase. Home is rebuilt
            // afterwards so the status line is refreshed.
            if (HasStartedRun && checkpoint != null && waves != null && waves.Phase == WavePhase.Preparing)
                HomeButton("Сохранить подготовку", () => { checkpoint.SaveNow(); ShowHome(); });
            Button tutorial = MakeButton("Обучение", () => FortressTutorial.Instance?.BeginFromMenu());
            tutorial.name = "menu-tutorial"; tutorial.tooltip = "Освой строительство, первую волну и случайные улучшения прямо в игре"; homeActions.Add(tutorial);
            AddProfileCard();
            VisualElement utilities = new(); utilities.style.flexDirection = FlexDirection.Row;
            // Three utility buttons share the row equally through flexGrow 1 and flexBasis 0.
            foreach ((string title, System.Action action) in new (string,System.Action)[]{("Справка",ShowHelp),("Рейтинг",ShowLeaderboard),("Настройки",ShowSettings)})
            {
                Button item = MakeButton(title, action); item.style.flexGrow=1; item.style.flexBasis=0; item.style.fontSize=12; item.style.marginLeft=item.style.marginRight=2; item.style.paddingLeft=item.style.paddingRight=4; utilities.Add(item);
            }
            utilities.style.marginTop=6; utilities.style.marginBottom=12; homeActions.Add(utilities);
            MenuLabel(homeActions, "Автосохранение перед каждой волной", 10, Muted, 0, false);
            // Recreated on every ShowHome. UpdateCheckpointStatus checks the label's panel, so a
            // label left from an earlier page is ignored.
            checkpointStatus = new Label{name="checkpoint-status"}; checkpointStatus.style.fontSize=12; checkpointStatus.style.whiteSpace=WhiteSpace.Normal; checkpointStatus.style.color=Cream;
            homeActions.Add(checkpointStatus);
            UpdateCheckpointStatus();
            ApplySafeArea();
        }

        /// <summary>
        /// Returns the label so that callers can name it for ApplySafeArea's lookups or append
        /// error lines.
        /// </summary>
        static Label MenuLabel(VisualElement target, string text, int size, Color color, int bottom, bool bold=false)
        {
            Label label = new(text); label.style.whiteSpace=WhiteSpace.Normal; label.style.fontSize=size; label.style.color=color; label.style.marginBottom=bottom;
            if (bold) label.style.unityFontStyleAndWeight=FontStyle.Bold;
            target.Add(label);
            return label;
        }
        static VisualElement WeaponPortrait(int id, int size)
        {
            Image portrait = new()
            {
                image = Resources.Load<Texture2D>("VoxelIcons/Weapon" + id),
                scaleMode = ScaleMode.ScaleToFit
            };
            portrait.pickingMode = PickingMode.Ignore;
            portrait.style.width = portrait.style.height = size;
            portrait.style.flexShrink = 0;
            return portrait;
        }
        void HomeButton(string title, System.Action action, bool primary=false)
        {
            Button b = MakeButton(title, action, primary);
            if (primary) { b.name="menu-play"; b.style.minHeight=56; b.style.fontSize=17; b.style.unityFontStyleAndWeight=FontStyle.Bold; }
            homeActions.Add(b);
        }
        /// <summary>
        /// Without a progression instance, the card shows level 1, 0 lifetime waves and 5 unlocked
        /// weapons. The local waves here is the lifetime count and hides the WaveManager field.
        /// </summary>
        void AddProfileCard()
        {
            FortressProgression profile = FortressProgression.Instance;
            int level = profile?.Level ?? 1, waves = profile?.LifetimeWaves ?? 0, unlockedWeapons = profile?.UnlockedWeapons ?? 5;
            VisualElement panel = new(){name="menu-progression"};
            panel.style.marginTop=16; panel.style.marginBottom=12; panel.style.paddingTop=14; panel.style.borderTopWidth=1; panel.style.borderTopColor=new Color(.24f,.33f,.36f);
            homeActions.Add(panel);
            MenuLabel(panel, $"УРОВЕНЬ {level}     ·     РЕКОРД {PlayerPrefs.GetInt("fortress.bestWave", 0)} ВОЛН", 10, Muted, 12, false);

            // Once every catalog weapon is unlocked, the card shows portrait 16 and a completion
            // message, with no progress bar.
            bool maximum = unlockedWeapons >= WeaponCatalog.Count;
            // Next unlock: below level 3 it is level 3 with weapon 5; at levels 3–4 it is level 5
            // with weapon 6; otherwise level 7 with weapon 7. The wave thresholds are 6, 12 and
            // 18, with previous thresholds of 0, 6 and 12.
            int nextLevel = level < 3 ? 3 : level < 5 ? 5 : 7;
            int nextWeapon = level < 3 ? 5 : level < 5 ? 6 : 7;
            int nextThreshold = (nextLevel - 1) * 3;
            int previousThreshold = nextLevel == 3 ? 0 : (nextLevel - 3) * 3;
            VisualElement unlockRow = new(); unlockRow.style.flexDirection=FlexDirection.Row; unlockRow.style.alignItems=Align.Center;
            unlockRow.Add(WeaponPortrait(maximum ? 16 : nextWeapon, 60));
            VisualElement copy = new(); copy.style.flexGrow=1; copy.style.flexBasis=0; unlockRow.Add(copy);
            panel.Add(unlockRow);
            MenuLabel(copy, maximum ? "Арсенал открыт полностью" : "СЛЕДУЮЩЕЕ ОТКРЫТИЕ", maximum ? 14 : 9, Accent, 4, false);
            MenuLabel(copy, maximum ? "17 орудий. Найди свою комбинацию." : WeaponCatalog.Get(nextWeapon).Title + " и новые орудия", maximum ? 11 : 14, Cream, 4, true);
            if (!maximum)
            {
                // For example, level 4 with 8 lifetime waves targets level 5 at 12 waves: 4 waves
                // remain, and the bar fills (8−6)/(12−6) = 33%.
                MenuLabel(copy, $"Ещё {Mathf.Max(0, nextThreshold - waves)} отражённых волн · уровень {nextLevel}", 11, Muted, 6, false);
                VisualElement track = new(); track.style.height = 4; track.style.backgroundColor = new Color(.20f,.29f,.32f);
                VisualElement fillValue = new(); fillValue.style.height = 4; fillValue.style.backgroundColor = Accent;
                // Clamp01 keeps the bar within 0–100%, and Max(1, …) guards against a zero-width
                // interval.
                fillValue.style.width = Length.Percent(Mathf.Clamp01((float)(waves - previousThreshold) / Mathf.Max(1, nextThreshold - previousThreshold)) * 100f);
                track.Add(fillValue); copy.Add(track);
            }
        }

        /// <summary>
        /// Called every frame from Update, but it only writes when the menu is open and the label
        /// is attached. A pending write takes priority over LastError, and an empty status hides
        /// the label.
        /// </summary>
        void UpdateCheckpointStatus()
        {
            if (!IsOpen || checkpointStatus == null || checkpointStatus.panel == null) return;
            RunCheckpoint checkpoint = RunCheckpoint.Instance;
            string status = checkpoint == null ? ""
                : checkpoint.PersistencePending ? "Запись в хранилище браузера… Не закрывай вкладку."
                : checkpoint.LastError ?? "";
            // The text is assigned only when it changes, so the label is not rewritten every
            // frame.
            if (checkpointStatus.text != status) checkpointStatus.text = status;
            checkpointStatus.style.display = string.IsNullOrEmpty(status) ? DisplayStyle.None : DisplayStyle.Flex;
        }

        /// <summary>
        /// A static page: a heading, paragraphs, a report shortcut, and a Back button that rebuilds
        /// home.
        /// </summary>
        void ShowHelp() {
            Heading("Каждая волна — новое решение", "Цель: продержаться как можно дольше. Волны бесконечны; с 20-й начинается резкий рост сложности."); ActionButton("Отчёт о тесте", ShowPlaytestReport);
            Text("1. Выбери постройку в арсенале, затем свободную клетку рядом с крепостью. Стены повышают прочность цитадели и служат опорой для пушек. Пушки атакуют, кузницы открывают исследования.");
            Text("2. Нажми «Начать волну», когда оборона готова. Во время подготовки следи за таймером и составом следующего нападения.");
            Text("3. Две пушки одной стихии и уровня дают одну следующего уровня: базовый множитель урона растёт в 3 раза. Слияние происходит автоматически; приоритет у пушки на стене, её оружие сохраняется. Сломанные пушки не сливаются. Почините их за лом между волнами в «Арсенале».");
            Text("4. В «Улучшениях» восемь случайных предложений. Покупки усиливают весь забег и складываются по рангам. Выбирай между доходом, огневой мощью и защитой. Предложения обновляются перед новой волной; ручное обновление стоит лом.");
            Text("Враги могут кусать наземные пушки и кузницы на пути к ядру. Стена принимает удар за пушку сверху. Шипы наносят ответный урон, панцири отравляют или замедляют атакующего, саморемонт восстанавливает живые постройки. Защита не заменяет огневую мощь.");
            Text("В арсенале 17 видов оружия пяти стихий: точечный огонь, веер, пробитие, цепь и взрывы по группе. Название и описание предложения показывают его роль. Внешность врага собирается случайно; цветовые знаки по-прежнему обозначают лекаря, танка и усилителя.");
            Text("Кнопка «Скорость» переключает ×1/×2. Пропуск перерыва запускает волну сразу: за каждые 2 оставшиеся игровые секунды получаешь 1 лом. Первая волна без бонуса. Чем раньше стартуешь, тем больше награда.");
            Text("5. Накапливай пушки для расширения территории, выбирай перки и улучшай нужную стихию в кузнице. Лекари поддерживают врагов, танки выдерживают больше попаданий, усилители ускоряют нападение.");
            Text("Управление: нажимай на кнопки и клетки. «Отмена» снимает выбранную постройку. Кнопка Ⅱ ставит бой на паузу.");
            ActionButton("Назад", ShowHome);
        }
        /// <summary>
        /// Scores are listed in the order FortressProgression returns them, numbered with two
        /// digits, such as 01.
        /// </summary>
        void ShowLeaderboard() {
            Heading("Рейтинг цитаделей", "Локальная таблица лучших забегов на этом устройстве.");
            IReadOnlyList<int> scores = FortressProgression.Scores;
            if (scores.Count==0) Text("Пока нет завершённых забегов. Дойди до первой волны и установи рекорд.");
            for(int i=0;i<scores.Count;i++) Text($"{i+1:00}. {scores[i]} волн");
            Text("Уровень профиля растёт каждые 3 отражённые волны. Новые орудия открываются на уровнях 3, 5 и 7: всего 5 → 10 → 15 → 17. Построенные пушки сохраняют свой тип.");
            ActionButton("Назад", ShowHome);
        }
        /// <summary>
        /// The master slider writes AudioListener.volume and PlayerPrefs on every change; the other
        /// two sliders hand their values to FortressAudio.
        /// </summary>
        void ShowSettings() {
            Heading("Настройки", "Параметры сохраняются на этом устройстве.");
            Slider slider = new("Громкость",0,1,SliderDirection.Horizontal,0f){value=AudioListener.volume};
            slider.style.minHeight=52; slider.style.fontSize=14; slider.style.color=Cream;
            slider.RegisterValueChangedCallback(evt=>{AudioListener.volume=evt.newValue;PlayerPrefs.SetFloat("fortress.volume",evt.newValue);});
            content.Add(slider);
            AddSoundSlider("Эффекты и монстры", FortressAudio.EffectsVolume, FortressAudio.SetEffectsVolume);
            AddSoundSlider("Фоновый звук", FortressAudio.BackgroundVolume, FortressAudio.SetBackgroundVolume);
            ActionButton(Application.targetFrameRate == 30 ? "30 кадров/с · включить 60" : "60 кадров/с · включить 30",
                         () => {
                             // Any rate other than 30, including an unset one, switches to 30. The
                             // page is rebuilt so the button label matches the new rate.
                             Application.targetFrameRate = Application.targetFrameRate == 30 ? 60 : 30;
                             PlayerPrefs.SetInt("fortress.fps", Application.targetFrameRate);
                             ShowSettings();
                         });
            Text("30 кадров/с снижает нагрузку на мобильном устройстве. Фактическая частота зависит от устройства и платформы.");
            ActionButton("Отчёт о тесте", ShowPlaytestReport);
            // PlayerPrefs.Save flushes the settings before returning home.
            ActionButton("Готово", () => { PlayerPrefs.Save(); ShowHome(); });
        }

        /// <summary>
        /// The report is captured once when the page opens and does not update afterwards. The
        /// inner input is styled through its USS class, because the outer TextField style does not
        /// reach it.
        /// </summary>
        void ShowPlaytestReport()
        {
            Heading("Отчёт о тесте", "Скопируй текст и приложи к описанию проблемы. Это локальный снимок: ничего не отправляется автоматически, персональных данных нет.");
            TextField report = new(){name="playtest-report-text", multiline=true, isReadOnly=true};
            report.value = PlaytestReport.Build(PlaytestReport.Capture(HasStartedRun));
            report.style.flexShrink = 0; report.style.fontSize=12; report.style.marginBottom=10;
            VisualElement input = report.Q(null, "unity-text-field__input");
            if (input != null) { input.style.color=Cream; input.style.backgroundColor=new Color(.045f,.09f,.115f); input.style.whiteSpace=WhiteSpace.Normal; input.style.paddingTop=input.style.paddingBottom=12; input.style.paddingLeft=input.style.paddingRight=12; }
            content.Add(report);
            // The field is focused first so that SelectAll acts on it; the copy itself is left to
            // the keyboard shortcut.
            PrimaryButton("Выделить весь отчёт", () => { report.Focus(); report.SelectAll(); });
            Text("После выделения нажми Cmd+C на Mac или Ctrl+C на Windows.");
            ActionButton("Назад в меню", ShowHome);
            // Run now so the freshly added report field gets its height from the current root
            // size.
            ApplySafeArea();
        }

        /// <summary>
        /// The range is 0–1, starting at the supplied value, and every change is forwarded to the
        /// callback.
        /// </summary>
        void AddSoundSlider(string title, float value, System.Action<float> changed)
        {
            Slider slider = new(title,0,1,SliderDirection.Horizontal,0f){value=value}; slider.style.minHeight=52; slider.style.fontSize=14; slider.style.color=Cream;
            slider.RegisterValueChangedCallback(evt=>changed(evt.newValue)); content.Add(slider);
        }
        /// <summary>
        /// The saved checkpoint is deleted before GameManager restarts the run; the menu is not
        /// closed here.
        /// </summary>
        void ConfirmRestart() {
            Heading("Начать заново?", "Текущий забег завершится. Постройки, металл и исследования будут сброшены.");
            PrimaryButton("Начать новый забег", () => { RunCheckpoint.Instance?.DeleteSaved(); manager.RestartRun(); });
            ActionButton("Остаться в забеге", ShowHome);
        }

        /// <summary>
        /// If destroyed while open, the HUD is made visible again, because the hidden state lives
        /// on the shared root. The elements this component added to the HUD document are then
        /// removed.
        /// </summary>
        void OnDestroy() {
            if (waves != null) waves.WaveCompleted -= RecordWave;
            if (root != null && IsOpen) SetHudVisible(true);
            root?.UnregisterCallback<GeometryChangedEvent>(OnGeometry);
            overlay?.RemoveFromHierarchy();
            menuButton?.RemoveFromHierarchy();
            if (Instance == this) Instance = null;
        }
    }
}
