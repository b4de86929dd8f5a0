/*
 * Adds a survivor upgrade shop to the first VoxelHud found after each scene load, builds its UI
 * Toolkit elements in code, and keeps them in step with SurvivorUpgrades and RunEconomy. Boot
 * hooks scene loading, and Install attaches the component. Start then builds an opener button and
 * a hidden overlay holding eight offer cards and a reroll button, and subscribes Refresh to
 * upgrade and scrap changes. Opening holds GameManager's external pause under the "survivor-shop"
 * key; Close releases it, and Update and OnDestroy route through that release too. Refresh redraws
 * the cards from the current offers, and Layout picks one or two columns from orientation and
 * width.
 */
using Fortress.Core;
using Fortress.RNG;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Fortress.Voxel
{
    /// <summary>
    /// Order 550 runs this component's Start and Update after scripts with lower execution order
    /// values.
    /// </summary>
    [DefaultExecutionOrder(550)]
    public sealed class SurvivorUpgradeHud : MonoBehaviour
    {
        /// <summary>
        /// Parallel per-slot arrays: index i of each one belongs to offer slot i, which Refresh
        /// reads through GetOffer(i).
        /// </summary>
        private readonly Button[] cards = new Button[8];
        private readonly Label[] cardTitles = new Label[8];
        private readonly Label[] cardRanks = new Label[8];
        private readonly Label[] cardDescriptions = new Label[8];
        private readonly Label[] cardPrices = new Label[8];
        private readonly Image[] cardIcons = new Image[8];
        /// <summary>
        /// Indexed by the upgrade value cast to int. Start fills it in the order of its name list,
        /// so that order must follow the upgrade numbering.
        /// </summary>
        private readonly Texture2D[] upgradeIcons = new Texture2D[SurvivorUpgrades.UpgradeCount];
        private static readonly Color Ink = new(.07f, .12f, .15f, .99f);
        private static readonly Color Cream = new(.92f, .95f, .94f);
        private static readonly Color Accent = new(.52f, .87f, .75f);
        /// <summary>
        /// Root element names of other modal overlays. While any of them is displayed, the opener
        /// is hidden and an open shop closes.
        /// </summary>
        private static readonly string[] OtherModals =
        {
            "main-menu-overlay", "forge-overlay", "perk-overlay", "arsenal-overlay"
        };
        private VisualElement root, overlay, panel, grid;
        private Button opener, reroll;
        private Label summary, feedback;
        private SurvivorUpgrades upgrades;
        private RunEconomy economy;
        private BuildingShop buildingShop;
        /// <summary>
        /// True only between Open and Close, so OnDestroy knows whether this component still holds
        /// the external pause.
        /// </summary>
        private bool opened;
        /// <summary>
        /// Orientation seen by the last Layout call, which lets Update detect a rotation.
        /// </summary>
        private bool portrait;

        public bool IsOpen => opened;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Removing before adding keeps one handler even if Boot runs more than once.
            SceneManager.sceneLoaded -= Loaded;
            SceneManager.sceneLoaded += Loaded;
            // AfterSceneLoad runs after the first scene has already loaded, so sceneLoaded will
            // not fire for it and Install is called directly.
            Install();
        }

        private static void Loaded(Scene scene, LoadSceneMode mode) => Install();

        private static void Install()
        {
            // Only the first VoxelHud found gets the shop. The component check stops a second copy
            // when Boot and Loaded, or repeated loads, reach the same object.
            var hud = FindFirstObjectByType<VoxelHud>();
            if (hud != null && hud.GetComponent<SurvivorUpgradeHud>() == null)
                hud.gameObject.AddComponent<SurvivorUpgradeHud>();
        }

        private void Start()
        {
            var document = GetComponent<UIDocument>();
            root = document != null ? document.rootVisualElement : null;
            upgrades = SurvivorUpgrades.Instance;
            economy = FindFirstObjectByType<RunEconomy>();
            buildingShop = FindFirstObjectByType<BuildingShop>();
            // Without a UI root, upgrades or economy, the component disables itself, so Update
            // never runs and no UI is built. buildingShop is optional and is always accessed with
            // ?. below.
            if (root == null || upgrades == null || economy == null)
            {
                enabled = false;
                return;
            }

            string[] names =
            {
                "Physical", "Wall", "Healer", "Poison", "Ice", "Fire",
                "Forge", "Booster", "Weapon0", "Lightning"
            };
            for (int i = 0; i < names.Length; i++)
                upgradeIcons[i] = Resources.Load<Texture2D>("VoxelIcons/" + names[i]);

            opener = Button("Улучшения", Open);
            opener.name = "survivor-open";
            opener.style.position = Position.Absolute;
            opener.style.left = 20;
            opener.style.fontSize = 11;
            opener.style.minHeight = 30;
            // The opener sits inside the existing hud-root element; Layout sets its bottom and
            // left offsets.
            root.Q("hud-root").Add(opener);

            overlay = new VisualElement { name = "survivor-overlay" };
            overlay.style.position = Position.Absolute;
            // All four offsets at zero stretch the overlay over the whole root.
            overlay.style.top = overlay.style.bottom = overlay.style.right = overlay.style.left = 0;
            overlay.style.backgroundColor = new StyleColor(new Color(.015f, .035f, .045f, .86f));
            overlay.style.alignItems = Align.Center;
            overlay.style.justifyContent = Justify.Center;
            overlay.style.paddingLeft = overlay.style.paddingRight = 12;
            overlay.style.paddingTop = overlay.style.paddingBottom = 12;
            // Position picking lets the dimmed backdrop take clicks instead of the HUD beneath it.
            overlay.pickingMode = PickingMode.Position;
            overlay.style.display = DisplayStyle.None;

            panel = new VisualElement { name = "survivor-shop-panel" };
            panel.style.width = Length.Percent(100);
            panel.style.maxWidth = 760;
            // The 100% max height and flexShrink let the panel shrink on short screens, leaving
            // overflow to the offers scroll view.
            panel.style.maxHeight = Length.Percent(100);
            panel.style.flexShrink = 1;
            panel.style.backgroundColor = new StyleColor(Ink);
            panel.style.paddingLeft = panel.style.paddingRight = 16;
            panel.style.paddingTop = panel.style.paddingBottom = 16;
            panel.style.borderTopLeftRadius = panel.style.borderTopRightRadius = 16;
            panel.style.borderBottomLeftRadius = panel.style.borderBottomRightRadius = 16;

            var header = new VisualElement();
            header.style.flexDirection = FlexDirection.Row;
            header.style.alignItems = Align.Center;
            var title = Label("АРСЕНАЛ УЛУЧШЕНИЙ", 18);
            title.style.flexGrow = 1;
            header.Add(title);
            var close = Button("Закрыть", Close);
            close.name = "survivor-close";
            header.Add(close);
            panel.Add(header);

            var note = Label("8 случайных предложений · усиления для всего рубежа", 11);
            note.name = "survivor-offer-note";
            note.style.color = new StyleColor(new Color(.61f, .74f, .75f));
            note.style.marginTop = 6;
            panel.Add(note);

            summary = Label("", 12);
            summary.name = "survivor-summary";
            summary.style.marginTop = 8;
            summary.style.marginBottom = 10;
            panel.Add(summary);

            var offersScroll = new ScrollView(ScrollViewMode.Vertical);
            offersScroll.name = "survivor-offers-scroll";
            offersScroll.style.flexShrink = 1;
            // Scroll bars are hidden, but the offers can still be scrolled.
            offersScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            offersScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            grid = new VisualElement();
            grid.style.flexDirection = FlexDirection.Row;
            grid.style.flexWrap = Wrap.Wrap;
            for (int i = 0; i < cards.Length; i++)
            {
                // A for loop shares one variable across iterations, so each lambda needs its own
                // copy to buy the right slot.
                int index = i;
                cards[i] = Button("", () => Buy(index));
                cards[i].name = "survivor-offer-" + i;
                cards[i].AddToClassList("survivor-offer");
                cards[i].style.minHeight = 112;
                cards[i].style.unityTextAlign = TextAnchor.MiddleLeft;
                cards[i].style.paddingLeft = cards[i].style.paddingRight = 12;
                cards[i].style.paddingTop = cards[i].style.paddingBottom = 10;
                cards[i].style.marginLeft = cards[i].style.marginRight = 0;
                cards[i].style.marginBottom = 6;
                cards[i].style.alignItems = Align.Stretch;
                // The card's inner elements ignore picking, so every click inside a card lands on
                // the card button.
                var content = new VisualElement { pickingMode = PickingMode.Ignore };
                content.style.flexDirection = FlexDirection.Row;
                content.style.alignItems = Align.Center;
                content.style.marginBottom = 6;
                cardIcons[i] = new Image { scaleMode = ScaleMode.ScaleToFit, pickingMode = PickingMode.Ignore };
                cardIcons[i].style.width = cardIcons[i].style.height = 36;
                cardIcons[i].style.flexShrink = 0;
                cardIcons[i].style.marginRight = 8;
                content.Add(cardIcons[i]);
                var textColumn = new VisualElement { pickingMode = PickingMode.Ignore };
                textColumn.style.flexGrow = 1;
                textColumn.style.flexShrink = 1;
                // A zero minimum width lets the text column shrink below its content, so long
                // titles wrap instead of pushing the card wider.
                textColumn.style.minWidth = 0;
                cardTitles[i] = Label("", 14);
                cardTitles[i].name = "survivor-offer-title-" + i;
                cardTitles[i].style.unityFontStyleAndWeight = FontStyle.Bold;
                cardRanks[i] = Label("", 10);
                cardRanks[i].style.color = new StyleColor(Accent);
                textColumn.Add(cardTitles[i]);
                textColumn.Add(cardRanks[i]);
                content.Add(textColumn);
                cards[i].Add(content);
                cardDescriptions[i] = Label("", 12);
                cardDescriptions[i].name = "survivor-offer-description-" + i;
                cardDescriptions[i].style.color = new StyleColor(new Color(.73f, .81f, .82f));
                cardDescriptions[i].style.flexGrow = 1;
                cards[i].Add(cardDescriptions[i]);
                cardPrices[i] = Label("", 12);
                cardPrices[i].name = "survivor-offer-price-" + i;
                cardPrices[i].style.marginTop = 8;
                cardPrices[i].style.unityFontStyleAndWeight = FontStyle.Bold;
                cards[i].Add(cardPrices[i]);
                grid.Add(cards[i]);
            }
            offersScroll.Add(grid);
            panel.Add(offersScroll);

            feedback = Label("Покупки усиливают весь рубеж. Бой приостановлен.", 11);
            feedback.name = "survivor-feedback";
            feedback.style.marginTop = 8;
            panel.Add(feedback);
            reroll = Button("", () =>
            {
                // Reroll reports success as a bool; either way, Refresh then redraws the offers
                // and the reroll price.
                feedback.text = upgrades.Reroll()
                    ? "Новые предложения готовы."
                    : "Недостаточно металла или все улучшения изучены.";
                Refresh();
            });
            reroll.name = "survivor-reroll";
            panel.Add(reroll);
            overlay.Add(panel);
            root.Add(overlay);
            // Both subscriptions are removed again in OnDestroy.
            upgrades.Changed += Refresh;
            economy.ScrapChanged += MoneyChanged;
            // The single-column choice reads the root's resolved width, so any resize reruns
            // Layout.
            root.RegisterCallback<GeometryChangedEvent>(_ => Layout());
            Layout();
            Refresh();
        }

        /// <summary>
        /// Labels ignore picking so they never block clicks on the buttons that contain them.
        /// </summary>
        private static Label Label(string text, int size) => new(text)
        {
            pickingMode = PickingMode.Ignore,
            style = { fontSize = size, color = new StyleColor(Cream), whiteSpace = WhiteSpace.Normal }
        };

        private static Button Button(string text, System.Action action)
        {
            var button = new Button(action) { text = text };
            button.style.minHeight = 44;
            button.style.fontSize = 13;
            button.style.whiteSpace = WhiteSpace.Normal;
            button.style.color = new StyleColor(Cream);
            button.style.backgroundColor = new StyleColor(new Color(.13f, .21f, .25f));
            button.style.borderTopWidth = button.style.borderBottomWidth =
                button.style.borderLeftWidth = button.style.borderRightWidth = 0;
            button.style.borderTopLeftRadius = button.style.borderTopRightRadius = 8;
            button.style.borderBottomLeftRadius = button.style.borderBottomRightRadius = 8;
            return button;
        }

        /// <summary>
        /// Uses resolvedStyle, which reflects the last layout pass. Names not present in the tree
        /// are skipped.
        /// </summary>
        private bool OtherOpen()
        {
            foreach (string name in OtherModals)
            {
                var modal = root.Q(name);
                if (modal != null && modal.resolvedStyle.display != DisplayStyle.None) return true;
            }
            return false;
        }

        private void Update()
        {
            if (root == null || opener == null) return;
            bool other = OtherOpen();
            // The opener is hidden while another modal shows or a building slot is selected. With
            // no buildingShop, the lifted comparison null >= 0 is false, so the opener still
            // shows.
            opener.style.display = !other && !(buildingShop?.SelectedSlot >= 0)
                ? DisplayStyle.Flex : DisplayStyle.None;
            // Another modal appearing over the shop closes it and releases its pause.
            if (opened && other) Close();

            // Only an orientation flip is handled here; other size changes reach Layout through
            // the geometry callback.
            if (portrait != Screen.width < Screen.height) Layout();
        }

        private void Layout()
        {
            if (panel == null) return;
            portrait = Screen.width < Screen.height;
            // Offsets differ by orientation, e.g. 197 from the bottom in portrait against 116 in
            // landscape.
            opener.style.bottom = portrait ? 197 : 116;
            opener.style.left = portrait ? 12 : 20;
            // Example: a landscape root 800 wide gives two 49% cards per row, and even slots add a
            // 2% right margin, so 49 + 2 + 49 = 100.
            bool single = portrait || root.resolvedStyle.width < 620;
            for (int i = 0; i < cards.Length; i++)
            {
                cards[i].style.width = Length.Percent(single ? 100 : 49);
                cards[i].style.marginRight = single || i % 2 != 0 ? 0 : Length.Percent(2);
            }
        }

        public void Open()
        {
            var manager = GameManager.Instance;
            // && binds tighter than ||, so the final test refuses only when the game is neither
            // running nor paused. A missing overlay, another visible modal or no manager also
            // refuses.
            if (overlay == null || OtherOpen() || manager == null ||
                !manager.IsRunning && manager.State != GameState.Paused) return;
            // A pending building selection is cancelled first, so it does not carry on under the
            // shop.
            buildingShop?.CancelSelection();
            // The pause is keyed; Close and OnDestroy release the same key.
            manager.SetExternalPause("survivor-shop", true);
            opened = true;
            overlay.style.display = DisplayStyle.Flex;
            // Moves the overlay last among its siblings so it draws above other HUD elements.
            overlay.BringToFront();
            feedback.text = "Покупки усиливают весь рубеж. Бой приостановлен.";
            Layout();
            Refresh();
        }

        public void Close()
        {
            // Runs even when already closed, and always releases the pause key whether or not it
            // was held.
            opened = false;
            if (overlay != null) overlay.style.display = DisplayStyle.None;
            GameManager.Instance?.SetExternalPause("survivor-shop", false);
        }

        private void Buy(int slot)
        {
            // The offer is read before buying so the message names the purchased upgrade even if
            // the purchase changes that slot.
            var upgrade = upgrades.GetOffer(slot);
            feedback.text = upgrades.BuyOffer(slot)
                ? $"Получено: {SurvivorUpgrades.Title(upgrade)} · ранг {upgrades.Rank(upgrade)}. Действует на весь рубеж."
                : "Недостаточно металла или предложение уже изучено.";
            Refresh();
        }

        /// <summary>
        /// Matches the int signature of ScrapChanged; the value itself is unused because Refresh
        /// reads economy.Scrap.
        /// </summary>
        private void MoneyChanged(int value) => Refresh();

        private void Refresh()
        {
            // summary is null until Start builds the UI, so earlier calls do nothing.
            if (summary == null) return;
            summary.text =
                $"Металл: {economy.Scrap} · Урон ×{upgrades.DamageMultiplier:0.##} · Темп ×{upgrades.AttackSpeedMultiplier:0.##}\n" +
                $"Доход +{upgrades.IncomeBonus}/тик · Награда ×{upgrades.BountyMultiplier:0.##} · Защита {(1f - upgrades.IncomingDamageMultiplier) * 100:0}%";
            for (int i = 0; i < cards.Length; i++)
            {
                var upgrade = upgrades.GetOffer(i);
                // A negative offer means the slot has no upgrade left; the card is disabled and
                // shows the fully learned text.
                bool available = upgrade >= 0;
                cards[i].SetEnabled(available);
                if (!available)
                {
                    cardTitles[i].text = "Изучено";
                    cardRanks[i].text = "";
                    cardDescriptions[i].text = "Все доступные ранги получены.";
                    cardPrices[i].text = "";
                    cardIcons[i].image = null;
                    cards[i].tooltip = "Все доступные ранги получены.";
                    continue;
                }
                int price = upgrades.Cost(upgrade);
                cardTitles[i].text = SurvivorUpgrades.Title(upgrade);
                // Shows current and next rank against the maximum, e.g. rank 2 with a maximum of 5
                // gives "РАНГ 2 → 3 / 5".
                cardRanks[i].text = $"РАНГ {upgrades.Rank(upgrade)} → " +
                    $"{upgrades.Rank(upgrade) + 1} / {SurvivorUpgrades.MaximumRank}";
                cardDescriptions[i].text = SurvivorUpgrades.Description(upgrade);
                // Example: price 120 with 90 scrap adds "не хватает 30" and turns the price
                // orange; at 120 or more scrap it says "купить" in the accent color.
                cardPrices[i].text = $"{price} металла" + (economy.Scrap < price
                    ? $" · не хватает {price - economy.Scrap}" : " · купить");
                cardPrices[i].style.color = new StyleColor(economy.Scrap >= price
                    ? Accent : new Color(.91f, .69f, .48f));
                cardIcons[i].image = upgradeIcons[(int)upgrade];
                // The tooltip repeats every visible line of the card, one per line.
                cards[i].tooltip = $"{cardTitles[i].text}\n{cardRanks[i].text}\n{cardDescriptions[i].text}\n{cardPrices[i].text}";
            }
            reroll.text = $"Обновить предложения · {upgrades.RerollCost} металла";
            // The reroll label switches to the accent color once the reroll is affordable.
            reroll.style.color = new StyleColor(economy.Scrap >= upgrades.RerollCost ? Accent : Cream);
        }

        private void OnDestroy()
        {
            if (upgrades != null) upgrades.Changed -= Refresh;
            if (economy != null) economy.ScrapChanged -= MoneyChanged;
            // Destroying the HUD while the shop is open would otherwise leave the game paused
            // under this key.
            if (opened) GameManager.Instance?.SetExternalPause("survivor-shop", false);
        }
    }
}
