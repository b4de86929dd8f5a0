/*
 * Drives a UI Toolkit HUD for the running fortress game. Start caches UI elements, builds the
 * forge research rows and loads icon textures into a dictionary that later code indexes by name.
 * LateUpdate reads the shop, economy, wave manager and several singletons: button states update
 * every frame, and offer cards, frontier goal, level text and next-wave warning refresh ten times
 * per second of unscaled time. The forge and perk modals share one pattern: record whether the
 * game was running, pause, show the overlay, and on close unpause only if it had been running,
 * while LateUpdate re-pauses the game if anything resumes it meanwhile.
 */
using System.Collections.Generic;
using Fortress.Core;
using Fortress.Buildings;
using Fortress.Enemies;
using Fortress.RNG;
using Fortress.UI;
using Fortress.Waves;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fortress.Voxel
{
    /// <summary>
    /// Execution order 100 puts this component after scripts at the default order 0, so its frame
    /// code reads state they have already updated.
    /// </summary>
    [DefaultExecutionOrder(100)]
    [RequireComponent(typeof(FortressHudGameBinding))]
    public sealed class VoxelHud : MonoBehaviour
    {
        private VisualElement root;
        private VisualElement modal;
        private BuildingShop shop;
        private RunEconomy economy;
        private WaveManager waves;
        /// <summary>
        /// Whether the game was running when the forge opened; CloseForge unpauses only when this
        /// is true.
        /// </summary>
        private bool resume;
        /// <summary>
        /// True while the forge overlay is shown; LateUpdate then keeps the game paused and keeps
        /// redrawing the forge rows.
        /// </summary>
        private bool opened;
        /// <summary>
        /// Unscaled time before which the throttled part of LateUpdate is skipped; unscaled time
        /// keeps advancing whatever Time.timeScale is.
        /// </summary>
        private float refreshAt;
        /// <summary>
        /// Keys are the class names loaded in Start plus "Weapon" followed by a catalog index; a
        /// value is null when Resources.Load found no texture, so readers check it before use.
        /// </summary>
        private readonly Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>();
        /// <summary>
        /// The three five-slot arrays are indexed by CannonElement value 0 to 4, matching the forge
        /// rows built in Start.
        /// </summary>
        private readonly Button[] upgrades = new Button[5];
        private readonly Label[] descriptions = new Label[5];
        /// <summary>
        /// Slots hold raider, tank, runner, healer and booster chips in that order, matching the
        /// SetRoleChip calls in LateUpdate.
        /// </summary>
        private readonly Label[] roleChips = new Label[5];
        private VisualElement perkModal;
        /// <summary>
        /// Two perk cards; the second is hidden when both offered perks are the same.
        /// </summary>
        private readonly Button[] perkButtons = new Button[2];
        private Button speedToggle;
        private Button skipBreak;
        private Button frontierGoal;
        /// <summary>
        /// perkOpened and perkResume play the same roles for the perk overlay that opened and
        /// resume play for the forge.
        /// </summary>
        private bool perkOpened;
        private bool perkResume;

        private void Start()
        {
            root = GetComponent<UIDocument>().rootVisualElement;
            // The frontier goal button is created in code and inserted as the fourth child of
            // hud-root; clicking it opens ArsenalHud with true only if that component is attached.
            frontierGoal = new Button(() => GetComponent<ArsenalHud>()?.Open(true)) { name = "frontier-goal" };
            frontierGoal.AddToClassList("frontier-goal");
            root.Q("hud-root").Insert(3, frontierGoal);
            var binding = GetComponent<FortressHudGameBinding>();
            // RequireComponent normally guarantees the binding, so this only adds one if it is
            // missing at runtime.
            if (binding == null) binding = gameObject.AddComponent<FortressHudGameBinding>();
            binding.Connect(null, null);
            root.Q(null, "rescue-group").style.display = DisplayStyle.None;
            // These lookups can return null; LateUpdate does nothing while the shop is missing,
            // and skips the speed and skip buttons while waves is missing.
            shop = FindFirstObjectByType<BuildingShop>();
            economy = FindFirstObjectByType<RunEconomy>();
            waves = FindFirstObjectByType<WaveManager>();
            speedToggle = root.Q<Button>("speed-toggle");
            skipBreak = root.Q<Button>("skip-break");
            speedToggle.clicked += () => GameManager.Instance?.ToggleSpeed();
            // Any pending placement is cancelled before the next wave is started early.
            skipBreak.clicked += () =>
            {
                shop.CancelSelection();
                waves?.StartNextWaveNow();
            };
            speedToggle.tooltip = "Скорость симуляции ×1 / ×2. Пауза сохраняется.";
            skipBreak.tooltip = "Досрочный старт: 1 лом за каждые 2 оставшиеся игровые секунды. Первый запуск без бонуса.";
            // These names must match the files under VoxelIcons; element and enemy-role icons are
            // later looked up by the same strings.
            string[] classIcons = { "Wall", "Forge", "Physical", "Fire", "Ice", "Poison", "Lightning", "Raider", "Brute", "Runner", "Healer", "Booster" };
            foreach (var name in classIcons) icons[name] = Resources.Load<Texture2D>("VoxelIcons/" + name);
            // One texture per weapon catalog entry; missing ones stay null and the offer card
            // falls back to the element icon.
            for (var index = 0; index < WeaponCatalog.Count; index++)
                icons["Weapon" + index] = Resources.Load<Texture2D>("VoxelIcons/Weapon" + index);
            modal = root.Q("forge-overlay");
            root.Q<Button>("forge-open").clicked += OpenForge;
            root.Q<Button>("forge-close").clicked += CloseForge;
            root.Q<Button>("cancel-build").clicked += () => shop.CancelSelection();
            perkModal = root.Q("perk-overlay");
            perkButtons[0] = root.Q<Button>("perk-card-0");
            perkButtons[1] = root.Q<Button>("perk-card-1");
            perkButtons[0].clicked += () => ChoosePerk(0);
            perkButtons[1].clicked += () => ChoosePerk(1);
            var list = root.Q<ScrollView>("forge-list");
            // One research row per cannon element. element is declared inside the loop body, so
            // each upgrade lambda captures its own value instead of a shared loop variable.
            for (var index = 0; index < 5; index++)
            {
                var element = (CannonElement)index;
                var spec = VoxelBalance.Current.Spec(element);
                var row = new VisualElement();
                row.AddToClassList("research-row");
                var title = new Label(spec.title);
                title.AddToClassList("research-title");
                title.style.color = spec.color;
                row.Add(title);
                row.Add(new Label(spec.role) { name = "role" });
                descriptions[index] = new Label();
                row.Add(descriptions[index]);
                // Redrawing right after the upgrade shows the new rank and cost at once, without
                // waiting for the throttled refresh.
                upgrades[index] = new Button(() => { ForgeResearch.Instance.Upgrade(element); RefreshForge(); });
                row.Add(upgrades[index]);
                list.Add(row);
            }
            roleChips[0] = root.Q<Label>("role-chip-raider");
            roleChips[1] = root.Q<Label>("role-chip-tank");
            roleChips[2] = root.Q<Label>("role-chip-runner");
            roleChips[3] = root.Q<Label>("role-chip-healer");
            roleChips[4] = root.Q<Label>("role-chip-booster");
        }

        public void OpenForge()
        {
            // The forge opens only in the Running or Paused states.
            if (GameManager.Instance.State != GameState.Running && GameManager.Instance.State != GameState.Paused) return;
            shop.CancelSelection();
            // Must be read before SetPaused(true), or it would always be false and closing would
            // never resume play.
            resume = GameManager.Instance.IsRunning;
            opened = true;
            GameManager.Instance.SetPaused(true);
            modal.style.display = DisplayStyle.Flex;
            RefreshForge();
        }

        public void CloseForge()
        {
            opened = false;
            modal.style.display = DisplayStyle.None;
            if (resume) GameManager.Instance.SetPaused(false);
        }

        /// <summary>
        /// Returns early while the research singleton is missing, which leaves the rows showing
        /// their previous text.
        /// </summary>
        private void RefreshForge()
        {
            var forge = ForgeResearch.Instance;
            if (forge == null) return;
            root.Q<Label>("forge-summary").text = forge.ForgeCount == 0
                ? "Постройте кузницу, чтобы открыть исследования."
                : $"КУЗНИЦЫ: {forge.ForgeCount}   •   МЕТАЛЛ: {economy.Scrap}\nУлучшение получают все существующие и будущие пушки выбранного типа.";
            for (var index = 0; index < 5; index++)
            {
                var element = (CannonElement)index;
                var rank = forge.Rank(element);
                // Rank 3, for example, reads as damage +60% and tempo +12%, because the text
                // multiplies the rank by 20 and by 4.
                descriptions[index].text = $"Уровень {rank} / {VoxelBalance.Current.maxUpgradeRank}   ·   Урон +{rank * 20}%   ·   Темп +{rank * 4}%";
                upgrades[index].text = rank >= VoxelBalance.Current.maxUpgradeRank ? "МАКСИМУМ" : $"УЛУЧШИТЬ  ·  {forge.Cost(element)} ◆   →   +20% урона / +4% темпа";
                // CanUpgrade decides the enabled state, so the button is disabled at max rank as
                // well as whenever CanUpgrade returns false for another reason.
                upgrades[index].SetEnabled(forge.CanUpgrade(element));
            }
        }

        private void LateUpdate()
        {
            if (root == null || shop == null) return;
            if (GameManager.Instance != null && waves != null)
            {
                var manager = GameManager.Instance;
                speedToggle.text = $"×{manager.SpeedMultiplier}";
                speedToggle.EnableInClassList("speed-active", manager.SpeedMultiplier == 2);
                speedToggle.SetEnabled(manager.State == GameState.Running || manager.State == GameState.Paused);
                skipBreak.SetEnabled(waves.CanStartNextWave);
                // Three cases: preparing before the first wave gives a plain start label,
                // preparing later shows the early-start reward, and during a wave the last early
                // bonus is shown only if it was above zero.
                skipBreak.text = waves.Phase == WavePhase.Preparing
                    ? waves.WaveNumber == 0 ? "Начать волну" : $"Начать раньше · +{waves.EarlyStartReward} лома"
                    : waves.LastEarlyStartReward > 0 ? $"Волна идёт · бонус +{waves.LastEarlyStartReward}" : "Волна идёт";
            }
            var pause = root.Q<Button>("pause-button");
            if (pause != null && GameManager.Instance != null)
            {
                // Before the first wave, the pause button shows the play glyph and a start tooltip
                // whether or not the game is running.
                var startingFirstWave = waves != null && waves.WaveNumber == 0 && waves.Phase == WavePhase.Preparing;
                pause.text = startingFirstWave ? "▶" : GameManager.Instance.IsRunning ? "Ⅱ" : "▶";
                pause.SetEnabled(GameManager.Instance.State == GameState.Running || GameManager.Instance.State == GameState.Paused);
                pause.tooltip = startingFirstWave
                    ? "Начать первую волну"
                    : GameManager.Instance.IsRunning
                        ? "Пауза"
                        : "Продолжить";
            }
            if (opened)
            {
                if (GameManager.Instance.IsRunning) GameManager.Instance.SetPaused(true);
            }
            var perkChoice = FortressPerkSystem.Instance;
            // A pending perk choice opens only when no perk overlay is shown, the forge is closed
            // and ArsenalHud is not open; otherwise it waits, and a later frame opens it once
            // those are closed.
            if (perkChoice != null && perkChoice.ChoicePending && !perkOpened && !opened)
            {
                if (GetComponent<ArsenalHud>()?.IsOpen != true) OpenPerkChoice();
            }
            if (perkOpened && GameManager.Instance.IsRunning) GameManager.Instance.SetPaused(true);
            // Everything below runs at most every 0.1 s; a pass at 5.03 s sets refreshAt to 5.13
            // s, and frames before then return here.
            if (Time.unscaledTime < refreshAt) return;
            refreshAt = Time.unscaledTime + 0.1f;
            var territory = ArsenalTerritory.Instance;
            if (territory != null)
            {
                frontierGoal.text = territory.Pending > 0
                    ? $"Открыть область · +6 клеток ({territory.Pending})"
                    : $"Новая область · {territory.Mass}/{territory.NextThreshold}";
                frontierGoal.EnableInClassList("frontier-goal--ready", territory.Pending > 0);
                frontierGoal.tooltip = territory.ProgressText;
            }
            // SelectedSlot is 0 or more only while a building is being placed, which switches
            // hud-root into its building style.
            root.Q("hud-root").EnableInClassList("hud-root--building", shop.SelectedSlot >= 0);
            for (var index = 0; index < BuildingShop.SlotCount; index++)
            {
                var offer = shop.GetOffer(index);
                if (offer == null) continue;
                // The offer card is the grandparent of its action button.
                root.Q<Button>($"offer-action-{index}").parent.parent.EnableInClassList("offer-card--selected", shop.SelectedSlot == index);
                // Slot 0 is the wall, slot 1 the rolled cannon, and any other slot shows the forge
                // icon, title and economy category.
                var iconName = index == 0 ? "Wall" : "Forge";
                var category = root.Q<Label>($"offer-category-{index}");
                category.text = index == 0 ? "Оборона" : index == 1 ? "Оружие" : "Экономика";
                var stats = root.Q<Label>($"offer-stats-{index}");
                if (index == 1)
                {
                    // The cannon offer is rebuilt from the slot's seed on every refresh rather
                    // than stored.
                    var cannon = new CannonRoll(shop.GetOfferSeed(index));
                    var spec = VoxelBalance.Current.Spec(cannon.Element);
                    var weapon = WeaponCatalog.ForUnlocked(cannon.Seed, cannon.Element);
                    root.Q<Label>($"offer-title-{index}").text = weapon.Title;
                    root.Q<Label>($"offer-title-{index}").tooltip = weapon.Description;
                    category.style.color = spec.color;
                    // Uses the weapon's own icon when one loaded, otherwise the element icon named
                    // by the enum value.
                    iconName = icons.TryGetValue("Weapon" + weapon.Id, out var weaponIcon) && weaponIcon != null
                        ? "Weapon" + weapon.Id
                        : cannon.Element.ToString();
                    var rank = ForgeResearch.Instance != null ? ForgeResearch.Instance.Rank(cannon.Element) : 0;
                    var perk = FortressPerkSystem.Instance;
                    // Damage is base × weapon multiplier × perk multiplier × (1 + rank ×
                    // damagePerRank), then × the survivor multiplier. Base 10, weapon 1.2, perk
                    // 1.1 and rank 2 at 0.2 per rank give 10 × 1.2 × 1.1 × 1.4 = 18.48, shown as
                    // 18.5.
                    var damage = cannon.Damage * weapon.DamageMultiplier * (perk != null ? perk.DamageMultiplier : 1f)
                        * (1f + rank * VoxelBalance.Current.damagePerRank);
                    // The fire interval is divided by the haste bonus: 1.0 s at rank 2 with 0.04
                    // per rank gives 1 / 1.08 ≈ 0.93 s before any survivor speed bonus.
                    var interval = cannon.Interval * weapon.IntervalMultiplier / (1f + rank * VoxelBalance.Current.hastePerRank);
                    if (SurvivorUpgrades.Instance != null)
                    {
                        damage *= SurvivorUpgrades.Instance.DamageMultiplier;
                        interval /= SurvivorUpgrades.Instance.AttackSpeedMultiplier;
                    }
                    stats.text = $"{damage:0.#} урона · {interval:0.00} с · {cannon.Range * weapon.RangeMultiplier:0.0} м";
                }
                else
                {
                    root.Q<Label>($"offer-title-{index}").text = index == 0 ? "Стена" : "Кузница";
                    stats.text = index == 0 ? "+40 HP · 2% защиты" : "+1 лом / 3 с · исследования";
                }
                var icon = icons[iconName];
                if (icon != null) root.Q($"offer-icon-{index}").style.backgroundImage = new StyleBackground(icon);
                // Only the cannon slot shows a lock button.
                root.Q<Button>($"lock-{index}").style.display = index == 1 ? DisplayStyle.Flex : DisplayStyle.None;
                // Buying needs both enough scrap and a running game, so every offer is disabled
                // while paused.
                root.Q<Button>($"offer-action-{index}").SetEnabled(economy.CanAfford(offer.Price) && GameManager.Instance.IsRunning);
            }
            root.Q<Button>("reroll-button").SetEnabled(shop.CanAffordReroll && GameManager.Instance.IsRunning);
            root.Q<Label>("level-text").text = $"∞ Волн · {VoxelBalance.Current.Stage(waves.WaveNumber)}";
            var perks = FortressPerkSystem.Instance;
            // The perk segment appears only when at least one of the three perks is owned, with
            // one glyph per owned perk.
            var perkStatus = perks != null && (perks.BlueprintReserve || perks.ForgeEfficiency || perks.Overcharge)
                ? $" · Перки {(perks.BlueprintReserve ? "↻" : "")}{(perks.ForgeEfficiency ? "⚒" : "")}{(perks.Overcharge ? "✦" : "")}" : "";
            root.Q<Label>("xp-text").text = $"Кузницы: {ForgeResearch.Instance?.ForgeCount ?? 0}{perkStatus}";
            root.Q(null, "core-panel").tooltip = $"{root.Q<Label>("level-text").text}\n{root.Q<Label>("xp-text").text}";
            var plan = waves.NextWavePlan;
            if (plan != null)
            {
                var heavy = 0; var swift = 0; var support = 0; var boosters = 0;
                // Each enemy is counted once, by priority: healer, booster, threat cost 3 or more
                // as heavy, then speed above 2 as swift; enemies matching none of these are
                // counted as raiders below.
                foreach (var enemy in plan.Enemies)
                {
                    if (enemy.Role == EnemyRole.Healer) support++;
                    else if (enemy.Role == EnemyRole.Booster) boosters++;
                    else if (enemy.ThreatCost >= 3f) heavy++;
                    else if (enemy.MoveSpeed > 2f) swift++;
                }
                // Title priority is support, boosters, then heavy or swift above 35% of the wave,
                // then size; with 20 enemies, 8 heavy beats the threshold of 7.
                root.Q<Label>("warning-title").text = support > 0 ? "Отряд поддержки" : boosters > 0 ? "Усиленный натиск" : heavy > plan.Count * 0.35f ? "Тяжёлый натиск" : swift > plan.Count * 0.35f ? "Быстрый прорыв" : plan.Count >= 12 ? "Нашествие" : "Передовой отряд";
                // The enemy health multiplier is appended only from wave 13 on.
                root.Q<Label>("warning-composition").text = $"{plan.Count} врагов · поддержка {support + boosters}" + (plan.WaveNumber >= 13 ? $" · HP ×{VoxelBalance.Current.EnemyHealthMultiplier(plan.WaveNumber):0.0}" : "");
                if (plan.WaveNumber == 20) root.Q<Label>("warning-title").text = "Волна 20 · резкий рост угрозы";
                string unlock = plan.WaveNumber switch { 3 => "Впервые: танк", 4 => "Впервые: лекарь", 5 => "Впервые: бегуны", 6 => "Впервые: усилитель", _ => null };
                var tactic = plan.WaveNumber switch { 3 => "усиливайте пушки", 4 => "яд подавляет лечение", 5 => "лёд замедляет прорыв", 6 => "готовьтесь к ускорению", _ => null };
                // Waves 3 to 6 introduce an enemy type; these labels run after the wave 20 title
                // and replace the title and composition text.
                if (unlock != null)
                {
                    root.Q<Label>("warning-title").text = unlock;
                    root.Q<Label>("warning-composition").text = $"{plan.Count} врагов · {tactic}";
                }
                // Clamped so the raider count never goes below zero.
                var raiders = Mathf.Max(0, plan.Count - heavy - swift - support - boosters);
                root.Q(null, "warning-panel").tooltip =
                    $"{root.Q<Label>("warning-title").text}\nВрагов: {plan.Count} · Рейдеры: {raiders} · Танки: {heavy}\nБегуны: {swift} · Лекари: {support} · Усилители: {boosters}";
                SetRoleChip(0, "⚔", raiders); SetRoleChip(1, "▣", heavy); SetRoleChip(2, "➤", swift);
                SetRoleChip(3, "✚", support); SetRoleChip(4, "✦", boosters);
                // Icon priority: healer, booster, brute when heavy outnumbers swift and is
                // non-zero, runner, otherwise raider.
                root.Q("warning-icon").style.backgroundImage = new StyleBackground(icons[support > 0 ? "Healer" : boosters > 0 ? "Booster" : heavy > swift && heavy > 0 ? "Brute" : swift > 0 ? "Runner" : "Raider"]);
            }
            // While the forge is open its rows are redrawn at the throttle rate, so costs and
            // scrap stay current.
            if (opened) RefreshForge();
            // Before the first wave these texts replace whatever the plan block wrote above.
            if (waves.WaveNumber == 0)
            {
                root.Q<Label>("warning-title").text = "Подготовьте оборону";
                root.Q<Label>("warning-composition").text = "Пушка на стене защищена от укусов";
                root.Q<Label>("warning-timer").text = "";
                root.Q<Label>("income-text").text = "Доход после старта";
            }
        }

        private void SetRoleChip(int index, string glyph, int count)
        {
            var chip = roleChips[index];
            if (chip == null) return;
            chip.text = $"{glyph} {count}";
            chip.EnableInClassList("role-chip--empty", count == 0);
            // A count of zero hides the chip entirely, besides marking it empty.
            chip.style.display = count == 0 ? DisplayStyle.None : DisplayStyle.Flex;
        }
        private void OpenPerkChoice()
        {
            var manager = GameManager.Instance;
            // Same state gate as the forge; a missing manager also leaves the overlay closed.
            if (manager == null || (manager.State != GameState.Running && manager.State != GameState.Paused)) return;
            shop.CancelSelection();
            perkResume = manager.IsRunning;
            perkOpened = true;
            manager.SetPaused(true);
            perkModal.style.display = DisplayStyle.Flex;
            RefreshPerkChoice();
        }
        private void RefreshPerkChoice()
        {
            // If no offer is available, the buttons keep their previous text.
            if (FortressPerkSystem.Instance == null || !FortressPerkSystem.Instance.Offer(out var first, out var second)) return;
            perkButtons[0].text = PerkText(first);
            perkButtons[1].text = PerkText(second);
            // When both offered perks are equal, only the first card is shown and the heading
            // changes.
            perkButtons[1].style.display = first == second ? DisplayStyle.None : DisplayStyle.Flex;
            perkModal.Q<Label>(null, "perk-heading").text = first == second
                ? "Заберите последнее преимущество"
                : "Выберите одно преимущество";
        }
        /// <summary>
        /// The offer is read again, so the index maps onto the current pair; the overlay closes and
        /// play resumes only when Choose succeeds, otherwise it stays open and paused.
        /// </summary>
        internal void ChoosePerk(int index)
        {
            if (FortressPerkSystem.Instance == null || !FortressPerkSystem.Instance.Offer(out var first, out var second)) return;
            if (FortressPerkSystem.Instance.Choose(index == 0 ? first : second))
            {
                perkOpened = false;
                perkModal.style.display = DisplayStyle.None;
                if (perkResume) GameManager.Instance.SetPaused(false);
            }
        }
        /// <summary>
        /// Any perk other than the first two listed gets the overcharge label.
        /// </summary>
        private static string PerkText(FortressPerk perk)
        {
            return perk switch
            {
                FortressPerk.BlueprintReserve => "РЕЗЕРВ ЧЕРТЕЖЕЙ\n↻ БЕСПЛАТНЫЙ ПЕРЕБРОС",
                FortressPerk.ForgeEfficiency => "ЭФФЕКТИВНАЯ КУЗНИЦА\n−15% ЦЕНА ИССЛЕДОВАНИЙ",
                _ => "ПЕРЕГРУЗКА\n+10% УРОНА ВСЕМ ПУШКАМ"
            };
        }
    }
}
