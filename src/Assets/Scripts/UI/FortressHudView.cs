/*
 * Drives the in-game HUD built from a UIDocument. On enable it looks up named elements once,
 * caches them in fields and routes button clicks out through public C# events. The rest of the
 * game pushes state in through the Set methods, which write label text, toggle USS classes and
 * enable or disable buttons. The three offer slots are tracked in parallel arrays indexed by slot,
 * and the scrap total from SetScrap, together with each slot's price and availability, decides
 * which offer buttons are enabled. Every frame the panel's reference resolution is re-chosen if
 * the screen size has changed, and the pointer hit tests let callers ignore world input under the
 * HUD.
 */
using System;
using Fortress.Data;
using Fortress.Waves;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Fortress.UI
{
    [RequireComponent(typeof(UIDocument))]
    public sealed class FortressHudView : MonoBehaviour
    {
        /// <summary>
        /// Number of offer slots. Every per-slot array below is sized by it, and the fixed
        /// SelectOffer0..2 and ToggleLock0..2 handlers cover exactly three slots.
        /// </summary>
        const int OfferCount = 3;
        /// <summary>
        /// Last amount given to SetScrap, clamped to zero or more; RefreshAffordability compares it
        /// against offerPrices.
        /// </summary>
        int currentScrap;

        /// <summary>
        /// Per-slot state written by SetOffer and the lock toggles; index i of each array refers to
        /// the same offer card.
        /// </summary>
        readonly int[] offerPrices = new int[OfferCount];
        /// <summary>
        /// True only when the slot's title is non-blank and not the dash placeholder; an
        /// unavailable slot's button stays disabled whatever the scrap.
        /// </summary>
        readonly bool[] offerAvailable = new bool[OfferCount];
        readonly Button[] offerButtons = new Button[OfferCount];
        readonly VisualElement[] offerIcons = new VisualElement[OfferCount];
        readonly Button[] lockButtons = new Button[OfferCount];
        readonly bool[] lockedOffers = new bool[OfferCount];
        /// <summary>
        /// Whole-card click delegates, kept so OnDisable can unregister the same instances that
        /// OnEnable registered.
        /// </summary>
        readonly EventCallback<ClickEvent>[] cardClicks = new EventCallback<ClickEvent>[OfferCount];
        VisualElement layoutRoot;
        Label placementHint;
        /// <summary>
        /// Screen size the panel scale was last computed for. It starts at (0,0), so the first call
        /// with a real screen size recomputes.
        /// </summary>
        Vector2Int layoutSize;
        [SerializeField] VisualStyleData visualStyle;
        UIDocument document;
        ProgressBar coreHealth;
        Label coreHealthText;
        Label levelText;
        Label xpText;
        Label waveText;
        Label scrapText;
        Label incomeText;
        Label statusToast;
        Label warningTitle;
        Label warningComposition;
        Label warningTimer;
        VisualElement warningIcon;
        Button rerollButton;
        Button rescueButton;
        Button pauseButton;
        Button restartButton;
        VisualElement gameOverOverlay;
        /// <summary>
        /// Pending hide of the status toast. It is paused before each new message so an older timer
        /// cannot hide a newer toast early.
        /// </summary>
        IVisualElementScheduledItem hideToastTask;

        public VisualStyleData VisualStyle => visualStyle;
        public event Action<int> OfferSelected;
        public event Action<int, bool> OfferLockChanged;
        public event Action RerollRequested;
        public event Action RescueRequested;
        public event Action PauseRequested;
        public event Action RestartRequested;

        /// <summary>
        /// True when the current pointer device is over a HUD element other than the root; false
        /// when no pointer device exists.
        /// </summary>
        public bool IsPointerOverUi
        {
            get
            {
                var pointer = Pointer.current;
                return pointer != null && IsScreenPositionOverUi(pointer.position.ReadValue());
            }
        }

        void OnEnable()
        {
            // Bind must run before the later steps, because they use the cached buttons. The
            // document must contain an element with class battle-space and a cancel-build button.
            document = GetComponent<UIDocument>();
            FortressFonts.Apply(document.rootVisualElement);
            Bind(document.rootVisualElement);
            var battleSpace = document.rootVisualElement.Q(classes: "battle-space");
            layoutRoot = document.rootVisualElement.Q("hud-root");
            // The placement hint is created in code and ignores picking, so it never blocks clicks
            // or counts in IsScreenPositionOverUi. OnDisable removes it again.
            placementHint = new Label { pickingMode = PickingMode.Ignore, name = "placement-hint" };
            placementHint.AddToClassList("placement-hint");
            battleSpace.Add(placementHint);
            // Sets the panel scale at once instead of waiting for the first Update.
            UpdatePanelScale();
            FortressIcon.Install(document.rootVisualElement);
            // Adding voxel-tools back to its own parent moves it to the last child position, so it
            // draws above its siblings. The reroll button is then moved into it as its first
            // child.
            var voxelTools = document.rootVisualElement.Q(null, "voxel-tools");
            voxelTools?.parent.Add(voxelTools);
            if (voxelTools != null && rerollButton != null) voxelTools.Insert(0, rerollButton);
            FortressIcon.Attach(document.rootVisualElement.Q<Button>("cancel-build"), "cancel");
            document.rootVisualElement.Q<Button>("cancel-build").tooltip = "Отменить строительство";
            FortressHudHints.Install(document.rootVisualElement);
            // Makes the whole offer card clickable; the card is taken to be the grandparent of the
            // offer button.
            for (int slot = 0; slot < OfferCount; slot++)
            {
                // Copy of the loop variable so each lambda selects its own slot rather than the
                // final loop value.
                int capturedSlot = slot;
                var card = offerButtons[slot]?.parent.parent;
                card?.RegisterCallback(cardClicks[slot] = evt =>
                {
                    // Walks up from the clicked element toward the card. If a Button is met first
                    // (the offer or lock button), that button's own handler takes the click and
                    // the card does nothing, so one click never selects twice.
                    var clicked = evt.target as VisualElement;
                    while (clicked != null && clicked != card && !(clicked is Button)) clicked = clicked.parent;
                    if (clicked is Button) return;
                    // Card clicks follow the offer button's enabled state, so unaffordable or
                    // empty offers can't be chosen through the card either.
                    if (offerButtons[capturedSlot].enabledInHierarchy) SelectOffer(capturedSlot);
                });
            }
            document.rootVisualElement.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
        }

        /// <summary>
        /// Undoes OnEnable: the geometry callback, the card callbacks, the created hint and the
        /// button handlers.
        /// </summary>
        void OnDisable()
        {
            document?.rootVisualElement?.UnregisterCallback<GeometryChangedEvent>(OnGeometryChanged);
            for (int slot = 0; slot < OfferCount; slot++) offerButtons[slot]?.parent.parent?.UnregisterCallback(cardClicks[slot]);
            placementHint?.RemoveFromHierarchy();
            Unbind();
        }

        /// <summary>
        /// Screen size is polled each frame; UpdatePanelScale returns at once when the size is
        /// unchanged.
        /// </summary>
        void Update() => UpdatePanelScale();

        /// <summary>
        /// Chooses a reference resolution by aspect ratio. Portrait uses 440x900. Landscape wider
        /// than 1.95:1 uses 960x450 matched on width (match 0). Other landscape uses 1280x800 with
        /// width and height weighted equally. For example, 2400x1080 gives about 2.22, so the
        /// compact layout is used, while 1920x1080 gives about 1.78 and gets 1280x800.
        /// </summary>
        void UpdatePanelScale()
        {
            var screen = new Vector2Int(Screen.width, Screen.height);
            // Without panel settings it returns before recording the size, so the next frame tries
            // again.
            if (layoutSize == screen || document.panelSettings == null) return;
            layoutSize = screen;
            var portrait = screen.y > screen.x;
            document.panelSettings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            // Mathf.Max keeps the division defined on a zero-height screen.
            var compactLandscape = !portrait && (float)screen.x / Mathf.Max(1, screen.y) > 1.95f;
            document.panelSettings.referenceResolution = portrait
                ? new Vector2Int(440, 900)
                : compactLandscape
                    ? new Vector2Int(960, 450)
                    : new Vector2Int(1280, 800);
            document.panelSettings.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            document.panelSettings.match = compactLandscape ? 0f : 0.5f;
            layoutRoot?.EnableInClassList("hud-root--portrait", portrait);
        }

        /// <summary>
        /// Landscape follows the root's new laid-out size. The short class reuses the 1.95
        /// screen-aspect threshold from UpdatePanelScale, so the USS classes and the reference
        /// resolution pick the same layout.
        /// </summary>
        void OnGeometryChanged(GeometryChangedEvent evt)
        {
            layoutRoot?.EnableInClassList("hud-root--landscape",
                evt.newRect.width > evt.newRect.height);
            layoutRoot?.EnableInClassList("hud-root--short",
                evt.newRect.width > evt.newRect.height
                && (float)Screen.width / Mathf.Max(1, Screen.height) > 1.95f);
        }

        /// <summary>
        /// A null or empty message hides the hint; blocked toggles a modifier class for styling.
        /// </summary>
        public void SetPlacementHint(string message, bool blocked)
        {
            if (placementHint == null) return;
            placementHint.text = message;
            placementHint.style.display = string.IsNullOrEmpty(message)
                ? DisplayStyle.None : DisplayStyle.Flex;
            placementHint.EnableInClassList("placement-hint--blocked", blocked);
        }

        public void SetCoreHealth(float current, float maximum)
        {
            // Maximum is floored at 1, so the bar range and the ratio never divide by zero. For
            // example, current 20 with maximum 0 shows 20 / 1 and a full bar.
            var safeMaximum = Mathf.Max(1f, maximum);
            if (coreHealth != null)
            {
                coreHealth.highValue = safeMaximum;
                coreHealth.value = Mathf.Clamp(current, 0f, safeMaximum);
                // Critical below 30 percent of the unclamped current: 25 of 100 is critical, 40 is
                // not.
                coreHealth.EnableInClassList("health-bar--critical", current / safeMaximum < 0.3f);
            }
            if (coreHealthText != null)
                coreHealthText.text = $"{Mathf.CeilToInt(current)} / {Mathf.CeilToInt(safeMaximum)}";
        }

        public void SetProgress(int level, float currentXp, float requiredXp)
        {
            if (levelText != null) levelText.text = $"LV {Mathf.Max(1, level)}";
            // Current XP rounds down, and required XP rounds up with a floor of 1, so 9.7 of 10.2
            // shows XP 9 / 11.
            if (xpText != null) xpText.text = $"XP {Mathf.FloorToInt(Mathf.Max(0f, currentXp))} / {Mathf.CeilToInt(Mathf.Max(1f, requiredXp))}";
        }

        public void SetWave(int waveNumber)
        {
            // Two-digit padding: wave 7 shows as 07, and negative numbers show 00.
            if (waveText != null) waveText.text = $"ВОЛНА {Mathf.Max(0, waveNumber):00}";
        }

        public void SetScrap(int amount)
        {
            // Stored before RefreshAffordability so the buttons reflect the new amount; the label
            // clamps the same way.
            currentScrap = Mathf.Max(0, amount);
            RefreshAffordability();
            if (scrapText != null) scrapText.text = $"{Mathf.Max(0, amount)} ЛОМ";
        }

        public void SetIncome(int scrapPerTick, float tickInterval)
        {
            // Interval is floored at 0.1 and shown with at most one decimal: 1.5 shows 1.5s, 2.0
            // shows 2s.
            if (incomeText != null) incomeText.text = $"+{Mathf.Max(0, scrapPerTick)} / {Mathf.Max(0.1f, tickInterval):0.#}s";
        }

        /// <summary>
        /// Each call replaces any pending hide, so the toast stays up for the full duration of the
        /// latest message. Blank text is hidden at once. Durations under 0.1 s are raised to 0.1 s
        /// and converted to whole milliseconds, so 2 seconds becomes 2000.
        /// </summary>
        public void ShowStatusMessage(string message, float durationSeconds = 1.6f)
        {
            if (statusToast == null) return;
            hideToastTask?.Pause();
            statusToast.text = message ?? string.Empty;
            statusToast.EnableInClassList("status-toast--visible", !string.IsNullOrWhiteSpace(message));
            hideToastTask = statusToast.schedule.Execute(HideStatusMessage)
                .StartingIn(Mathf.CeilToInt(Mathf.Max(0.1f, durationSeconds) * 1000f));
        }

        /// <summary>
        /// Input System screen positions start at the bottom left, while panel coordinates start at
        /// the top, hence the y flip before ScreenToPanel. A pick that hits only the root counts as
        /// empty space, so the game area behind the HUD stays usable.
        /// </summary>
        public bool IsScreenPositionOverUi(Vector2 screenPosition)
        {
            var root = document?.rootVisualElement;
            if (root?.panel == null) return false;
            var panelPosition = RuntimePanelUtils.ScreenToPanel(
                root.panel,
                new Vector2(screenPosition.x, Screen.height - screenPosition.y));
            var picked = root.panel.Pick(panelPosition);
            return picked != null && picked != root;
        }

        /// <summary>
        /// A blank archetype means no scouting data. The title and caption switch to fallback
        /// strings, and the later check replaces the countdown with a fixed word.
        /// </summary>
        public void SetWaveWarning(string archetype, string composition, float secondsRemaining)
        {
            if (warningTitle != null) warningTitle.text = string.IsNullOrWhiteSpace(archetype) ? "ОБОРОНА РУБЕЖА" : archetype.ToUpperInvariant();
            if (warningComposition != null) warningComposition.text = composition ?? string.Empty;
            if (warningTimer != null)
            {
                // Remaining seconds round up and show as mm:ss; 83.2 becomes 84, shown as 01:24.
                int total = Mathf.Max(0, Mathf.CeilToInt(secondsRemaining));
                warningTimer.text = $"{total / 60:00}:{total % 60:00}";
            }
            // Urgent styling goes on the timer's parent panel from just above 0 through 5 seconds;
            // exactly 0 is not urgent.
            warningTimer?.parent.EnableInClassList(
                "warning-panel--urgent", secondsRemaining > 0f && secondsRemaining <= 5f);
            SetLabel(document.rootVisualElement, "warning-caption",
                string.IsNullOrWhiteSpace(archetype) ? "СВОДКА С ПОЛЯ БОЯ" : "РАЗВЕДКА · СЛЕДУЮЩАЯ ВОЛНА");
            if (string.IsNullOrWhiteSpace(archetype) && warningTimer != null) warningTimer.text = "БОЙ";
            SetWarningIcon(archetype, composition);
        }

        /// <summary>
        /// Refreshes one slot's card; an invalid slot or a missing document is ignored. Unknown
        /// categories fall through to the last label. The lock is applied without raising
        /// OfferLockChanged, since the state comes from the caller, and the card's selected
        /// highlight is cleared.
        /// </summary>
        public void SetOffer(int slot, string title, string category, int price, bool isLocked)
        {
            if (!IsValidSlot(slot) || document == null) return;
            var root = document.rootVisualElement;
            offerPrices[slot] = price;
            offerAvailable[slot] = !string.IsNullOrWhiteSpace(title) && title != "—";
            SetLabel(root, $"offer-title-{slot}", LocalTitle(title));
            SetLabel(root, $"offer-category-{slot}", category == "Attack" ? "АТАКА" : category == "Defense" ? "ЗАЩИТА" : category == "Support" ? "ПОДДЕРЖКА" : "РАСШИРЕНИЕ");
            SetLabel(root, $"offer-price-{slot}", price.ToString());
            SetOfferIcon(slot, title);
            SetOfferLocked(slot, isLocked, false);
            offerButtons[slot]?.parent.parent.EnableInClassList("offer-card--selected", false);
            RefreshAffordability();
        }

        /// <summary>
        /// Text is cleared, and the cost, clamped to zero or more, appears only in the tooltip.
        /// </summary>
        public void SetReroll(int cost, bool interactable)
        {
            if (rerollButton == null) return;
            rerollButton.text = "";
            rerollButton.tooltip = $"Новый чертёж · {Mathf.Max(0, cost)} лома";
            rerollButton.SetEnabled(interactable);
        }

        public void SetRescueAvailable(bool available)
        {
            if (rescueButton == null) return;
            // Once unavailable, the button is disabled and styled as used.
            rescueButton.text = available ? "СПАСТИСЬ" : "ИСПОЛЬЗОВАНО";
            rescueButton.SetEnabled(available);
            rescueButton.EnableInClassList("rescue-button--used", !available);
        }

        public void SetPaused(bool paused)
        {
            // The overlay is looked up by name on every call rather than cached by Bind.
            document?.rootVisualElement.Q("pause-overlay")?.EnableInClassList("pause-overlay--visible", paused);
            if (pauseButton != null)
            {
                pauseButton.text = paused ? "▶" : "Ⅱ";
                pauseButton.tooltip = paused ? "Продолжить" : "Пауза";
            }
        }

        public void SetGameOver(bool visible) => gameOverOverlay?.EnableInClassList("game-over-overlay--visible", visible);

        /// <summary>
        /// Rewrites the game-over title and hint. On defeat the hint reports the wave number of a
        /// WaveManager found in the scene, or 0 when none exists.
        /// </summary>
        public void SetVictory(bool victory)
        {
            var root = document?.rootVisualElement;
            if (root == null) return;
            var title = root.Q<Label>(null, "game-over-title");
            if (title != null) title.text = victory ? "Рубеж удержан" : "Крепость пала";
            var hint = root.Q<Label>(null, "game-over-hint");
            if (hint != null)
            {
                var waveManager = UnityEngine.Object.FindAnyObjectByType<WaveManager>();
                hint.text = victory ? "Испытание пройдено. Попробуйте новую комбинацию стихий." : $"Достигнута волна {waveManager?.WaveNumber ?? 0}. Измените оборону и побейте свой рекорд.";
            }
        }


        /// <summary>
        /// Unbind runs first so handlers on previously cached buttons are removed before the fields
        /// are overwritten; otherwise a rebind would leave old subscriptions attached. Any element
        /// missing from the document leaves its field null, and the setters skip null fields.
        /// </summary>
        void Bind(VisualElement root)
        {
            Unbind();
            coreHealth = root.Q<ProgressBar>("core-health");
            coreHealthText = root.Q<Label>("core-health-text");
            levelText = root.Q<Label>("level-text");
            xpText = root.Q<Label>("xp-text");
            waveText = root.Q<Label>("wave-text");
            scrapText = root.Q<Label>("scrap-text");
            incomeText = root.Q<Label>("income-text");
            statusToast = root.Q<Label>("status-toast");
            warningTitle = root.Q<Label>("warning-title");
            warningComposition = root.Q<Label>("warning-composition");
            warningTimer = root.Q<Label>("warning-timer");
            warningIcon = root.Q<VisualElement>("warning-icon");
            rerollButton = root.Q<Button>("reroll-button");
            rescueButton = root.Q<Button>("rescue-button");
            pauseButton = root.Q<Button>("pause-button");
            restartButton = root.Q<Button>("restart-button");
            gameOverOverlay = root.Q<VisualElement>("game-over-overlay");

            for (int slot = 0; slot < OfferCount; slot++)
            {
                offerButtons[slot] = root.Q<Button>($"offer-action-{slot}");
                offerIcons[slot] = root.Q<VisualElement>($"offer-icon-{slot}");
                lockButtons[slot] = root.Q<Button>($"lock-{slot}");
            }

            RegisterCallbacks();
        }

        /// <summary>
        /// Named methods instead of lambdas, so Unbind can remove exactly these delegates with -=.
        /// </summary>
        void RegisterCallbacks()
        {
            if (offerButtons[0] != null) offerButtons[0].clicked += SelectOffer0;
            if (offerButtons[1] != null) offerButtons[1].clicked += SelectOffer1;
            if (offerButtons[2] != null) offerButtons[2].clicked += SelectOffer2;
            if (lockButtons[0] != null) lockButtons[0].clicked += ToggleLock0;
            if (lockButtons[1] != null) lockButtons[1].clicked += ToggleLock1;
            if (lockButtons[2] != null) lockButtons[2].clicked += ToggleLock2;
            if (rerollButton != null) rerollButton.clicked += OnRerollRequested;
            if (rescueButton != null) rescueButton.clicked += OnRescueRequested;
            if (pauseButton != null) pauseButton.clicked += OnPauseRequested;
            if (restartButton != null) restartButton.clicked += OnRestartRequested;
        }

        /// <summary>
        /// Also cancels a pending toast hide. Cached fields keep their values; only the handlers
        /// are detached.
        /// </summary>
        void Unbind()
        {
            hideToastTask?.Pause();
            hideToastTask = null;
            if (offerButtons[0] != null) offerButtons[0].clicked -= SelectOffer0;
            if (offerButtons[1] != null) offerButtons[1].clicked -= SelectOffer1;
            if (offerButtons[2] != null) offerButtons[2].clicked -= SelectOffer2;
            if (lockButtons[0] != null) lockButtons[0].clicked -= ToggleLock0;
            if (lockButtons[1] != null) lockButtons[1].clicked -= ToggleLock1;
            if (lockButtons[2] != null) lockButtons[2].clicked -= ToggleLock2;
            if (rerollButton != null) rerollButton.clicked -= OnRerollRequested;
            if (rescueButton != null) rescueButton.clicked -= OnRescueRequested;
            if (pauseButton != null) pauseButton.clicked -= OnPauseRequested;
            if (restartButton != null) restartButton.clicked -= OnRestartRequested;
        }

        /// <summary>
        /// notify is true only for lock-button toggles; SetOffer passes false. The pin icon is
        /// attached on every call.
        /// </summary>
        void SetOfferLocked(int slot, bool isLocked, bool notify)
        {
            if (!IsValidSlot(slot)) return;
            lockedOffers[slot] = isLocked;
            var button = lockButtons[slot];
            if (button != null)
            {
                FortressIcon.Attach(button, "pin");
                button.tooltip = isLocked ? "Чертёж закреплён. Нажмите, чтобы открепить" : "Сохранить этот чертёж при обновлении";
                button.EnableInClassList("lock-button--active", isLocked);
            }
            if (notify) OfferLockChanged?.Invoke(slot, isLocked);
        }

        /// <summary>
        /// Missing labels are ignored, and null text becomes empty.
        /// </summary>
        static void SetLabel(VisualElement root, string name, string value)
        {
            var label = root.Q<Label>(name);
            if (label != null) label.text = value ?? string.Empty;
        }

        static bool IsValidSlot(int slot) => slot >= 0 && slot < OfferCount;

        /// <summary>
        /// Clears every known icon class first so a slot never carries two. It then matches the
        /// title by substring in a fixed order, so a title containing both wall and forge gets the
        /// wall icon. Anything unmatched, including Ballista or a null title, gets the cannon icon.
        /// </summary>
        void SetOfferIcon(int slot, string title)
        {
            var icon = offerIcons[slot];
            if (icon == null) return;
            icon.RemoveFromClassList("offer-icon--cannon");
            icon.RemoveFromClassList("offer-icon--wall");
            icon.RemoveFromClassList("offer-icon--forge");
            icon.RemoveFromClassList("offer-icon--mortar");
            icon.RemoveFromClassList("offer-icon--flamethrower");
            icon.RemoveFromClassList("offer-icon--repair-shop");
            icon.RemoveFromClassList("offer-icon--foundation");
            var normalized = title?.Trim().ToLowerInvariant() ?? string.Empty;
            if (normalized.Contains("wall")) icon.AddToClassList("offer-icon--wall");
            else if (normalized.Contains("forge")) icon.AddToClassList("offer-icon--forge");
            else if (normalized.Contains("mortar")) icon.AddToClassList("offer-icon--mortar");
            else if (normalized.Contains("flamethrower") || normalized.Contains("flame thrower")) icon.AddToClassList("offer-icon--flamethrower");
            else if (normalized.Contains("repair")) icon.AddToClassList("offer-icon--repair-shop");
            else if (normalized.Contains("foundation")) icon.AddToClassList("offer-icon--foundation");
            else icon.AddToClassList("offer-icon--cannon");
        }

        /// <summary>
        /// Picks one enemy icon by keyword from the archetype and composition together; null parts
        /// concatenate as empty. Keywords are checked in priority order, so text mentioning both
        /// boss and fast gets the giant icon. The ram keyword includes a trailing space.
        /// </summary>
        void SetWarningIcon(string archetype, string composition)
        {
            if (warningIcon == null) return;
            foreach (var kind in new[] { "grunt", "runner", "brute", "archer", "rammer", "giant" })
                warningIcon.RemoveFromClassList("warning-icon--" + kind);
            var text = (archetype + " " + composition).ToLowerInvariant();
            string kindName = text.Contains("giant") || text.Contains("boss") ? "giant"
                : text.Contains("rammer") || text.Contains("ram ") ? "rammer"
                : text.Contains("ranged") || text.Contains("archer") ? "archer"
                : text.Contains("heavy") || text.Contains("brute") ? "brute"
                : text.Contains("fast") || text.Contains("runner") ? "runner"
                : "grunt";
            warningIcon.AddToClassList("warning-icon--" + kindName);
        }

        /// <summary>
        /// A slot is buyable only when it is available and the scrap reaches its price; equal
        /// counts, so 50 scrap buys a 50-price offer. SetScrap and SetOffer both call it, so the
        /// buttons track both inputs.
        /// </summary>
        void RefreshAffordability()
        {
            for (int slot = 0; slot < OfferCount; slot++)
            {
                bool affordable = offerAvailable[slot] && currentScrap >= offerPrices[slot];
                offerButtons[slot]?.SetEnabled(affordable);
                if (offerButtons[slot] != null)
                {
                    offerButtons[slot].text = "+";
                    offerButtons[slot].tooltip = affordable ? "Построить · выберите место на поле" : $"Нужно {offerPrices[slot]} лома";
                }
            }
        }

        void SelectOffer(int slot)
        {
            // Highlights only the chosen card and clears the others. Price isn't checked here,
            // because both paths that lead here require the offer button to be enabled.
            for (int i = 0; i < OfferCount; i++) offerButtons[i]?.parent.parent.EnableInClassList("offer-card--selected", i == slot);
            OfferSelected?.Invoke(slot);
        }

        /// <summary>
        /// Maps known titles to display names; any other title, including null, passes through
        /// unchanged.
        /// </summary>
        static string LocalTitle(string title) => title switch
        {
            "Cannon" => "Пушка",
            "Ballista" => "Баллиста",
            "Wall" => "Стена",
            "Forge" => "Кузница",
            "Mortar" => "Мортира",
            "Flamethrower" => "Огнемёт",
            "Repair Shop" => "Мастерская",
            "Foundation" => "Фундамент",
            _ => title
        };

        /// <summary>
        /// Fixed per-slot handlers, paired between RegisterCallbacks and Unbind.
        /// </summary>
        void SelectOffer0() => SelectOffer(0);
        void SelectOffer1() => SelectOffer(1);
        void SelectOffer2() => SelectOffer(2);
        /// <summary>
        /// Each toggle flips the stored lock state and raises OfferLockChanged.
        /// </summary>
        void ToggleLock0() => SetOfferLocked(0, !lockedOffers[0], true);
        void ToggleLock1() => SetOfferLocked(1, !lockedOffers[1], true);
        void ToggleLock2() => SetOfferLocked(2, !lockedOffers[2], true);
        void OnRerollRequested() => RerollRequested?.Invoke();
        void OnRescueRequested() => RescueRequested?.Invoke();
        void OnPauseRequested() => PauseRequested?.Invoke();
        void OnRestartRequested() => RestartRequested?.Invoke();

        /// <summary>
        /// Only removes the visibility class; the text stays until the next message.
        /// </summary>
        void HideStatusMessage() => statusToast?.EnableInClassList("status-toast--visible", false);
    }
}
