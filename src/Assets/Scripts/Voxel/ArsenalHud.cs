/*
 * A UI Toolkit overlay with two modes: picking a direction to expand the territory, or repairing
 * broken cannons and choosing two cannons to merge. Start finds the named elements and wires the
 * buttons. Open pauses the game and remembers whether it was running, and Refresh rebuilds the
 * list for the current mode. Row clicks set a target and then a donor, and Apply carries out the
 * expansion or merge and rebuilds the list. While the panel is shown, Update keeps the game
 * paused, and Close unpauses only if Open found the game running.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Fortress.Buildings;
using Fortress.Core;
using Fortress.RNG;

namespace Fortress.Voxel
{
    public sealed class ArsenalHud : MonoBehaviour
    {
        private VisualElement panel;
        private ScrollView list;
        private Label info;
        private Label title;
        private Button confirm;
        /// <summary>
        /// The first pick keeps its weapon type and cell in the merge, as the preview text states;
        /// the donor is the second pick.
        /// </summary>
        private VoxelBuilding target, donor;
        /// <summary>
        /// Set in Open, so Close resumes only a game that was running and never unpauses one the
        /// player had paused.
        /// </summary>
        private bool resume;
        private bool territory;
        /// <summary>
        /// Index into the east, north, west, south name order used by Refresh; -1 means no
        /// direction is chosen yet.
        /// </summary>
        private int direction = -1;

        /// <summary>
        /// Reads the resolved display style, so it reports false until Start has found the panel.
        /// </summary>
        public bool IsOpen
            => panel != null && panel.resolvedStyle.display == DisplayStyle.Flex;

        private void Start()
        {
            VisualElement root = GetComponent<UIDocument>().rootVisualElement;
            panel = root.Q("arsenal-overlay");
            list = root.Q<ScrollView>("arsenal-list");
            info = root.Q<Label>("arsenal-info");
            title = root.Q<Label>("arsenal-title");
            confirm = root.Q<Button>("arsenal-confirm");
            root.Q<Button>("merge-open").clicked += () => Open(false);
            root.Q<Button>("territory-open").clicked += () => Open(true);
            root.Q<Button>("arsenal-close").clicked += Close;
            confirm.clicked += Apply;
        }

        private void Update()
        {
            // Pauses again every frame while the panel is open, so the run stays paused even if
            // something else resumes it.
            if (IsOpen && GameManager.Instance.IsRunning)
                GameManager.Instance.SetPaused(true);
        }

        public void Open(bool expansion)
        {
            GameManager game = GameManager.Instance;
            // Opening works only while the game is running or paused; any other state returns
            // without showing the panel.
            if (!game.IsRunning && game.State != GameState.Paused)
                return;

            FindAnyObjectByType<BuildingShop>().CancelSelection();
            // Must be read before the SetPaused(true) call below, or it would always be false.
            resume = game.IsRunning;
            game.SetPaused(true);
            territory = expansion;
            target = null;
            donor = null;
            direction = -1;
            panel.style.display = DisplayStyle.Flex;
            Refresh();
        }

        public void Close()
        {
            panel.style.display = DisplayStyle.None;
            if (resume)
                GameManager.Instance.SetPaused(false);
        }

        private void Refresh()
        {
            list.Clear();
            confirm.SetEnabled(false);
            if (territory)
            {
                ArsenalTerritory field = ArsenalTerritory.Instance;
                field.Refresh();
                title.text = "ТЕРРИТОРИЯ / ВЫБОР УЧАСТКА";
                info.text = $"Областей: {field.RegionsOpened} · Клеток: {field.OpenCells} · Масса: {field.Mass}\nДоступно расширений: {field.Pending} · Следующий рубеж: {field.NextThreshold}\nНовая область за 4, 8, 16, затем каждые 8 массы. Слияние сохраняет прогресс.";
                string[] names = { "ВОСТОК", "СЕВЕР", "ЗАПАД", "ЮГ" };
                for (int i = 0; i < names.Length; i++)
                {
                    // Each button captures its own copy of the index, because all closures would
                    // otherwise share the single for-loop variable.
                    int choice = i;
                    var coordinates = field.Preview(i);
                    // A six-cell preview means a whole new region fits; any other count is shown
                    // as the coordinate limit.
                    string detail = coordinates.Count == 6
                        ? "новая область · 6 клеток" : "предел координат";
                    Button directionButton = new(() =>
                    {
                        this.direction = choice;
                        confirm.text = "ОТКРЫТЬ " + names[choice] + " · 6 КЛЕТОК · БЕСПЛАТНО";
                        confirm.SetEnabled(true);
                    })
                    {
                        text = names[i] + "   ·   " + detail
                    };
                    // Enabled only when at least one expansion is pending and the preview holds
                    // all six cells.
                    directionButton.SetEnabled(field.Pending > 0 && coordinates.Count == 6);
                    list.Add(directionButton);
                }
                confirm.text = "ВЫБЕРИТЕ НАПРАВЛЕНИЕ";
                return;
            }
            title.text = "АРСЕНАЛ / СЛИЯНИЕ И РЕМОНТ";
            info.text = target == null
                ? "Одинаковые стихия и уровень сливаются автоматически, до LV 10.\nСломанные пушки ремонтируются только между волнами."
                : $"ЦЕЛЬ: {Name(target)}\nВыберите вторую пушку. Её клетка освободится.";

            foreach (Building building in BuildingRegistry.Buildings)
            {
                // Skips null registry entries and every building that is not a cannon.
                if (building == null || !building.TryGetComponent(out VoxelBuilding cannon)
                    || cannon.kind != VoxelBuildingKind.Cannon)
                    continue;

                CannonWreck wreck = building.GetComponent<CannonWreck>();
                // A broken cannon gets a repair row instead of a merge row, so it cannot be picked
                // for merging.
                if (wreck != null && wreck.IsBroken)
                {
                    // Rebuilds the list after the repair attempt so the row, cost and enablement
                    // match the new state.
                    Button repair = new(() => { wreck.TryRepair(); Refresh(); })
                    {
                        text = $"{cannon.Weapon.Title} · LV {cannon.Level} · ПОЧИНИТЬ {wreck.RepairCost} лома"
                    };
                    repair.tooltip = "Восстанавливает всё здоровье, сохраняет уровень и оружие. Во время волны ремонт недоступен.";
                    repair.SetEnabled(wreck.CanRepair && FindFirstObjectByType<RunEconomy>().CanAfford(wreck.RepairCost));
                    list.Add(repair);
                }
                else
                {
                    VoxelBuilding selected = cannon;
                    Button row = new(() =>
                    {
                        // The first click, or a click on the current target, selects the target
                        // and clears the donor; a click on any other cannon becomes the donor and
                        // shows the preview.
                        if (target == null || selected == target) { target = selected; donor = null; Refresh(); }
                        else { donor = selected; PreviewMerge(); }
                    }) { text = Name(cannon) };
                    // Once a target is chosen, only the target itself and cannons it can merge
                    // with stay clickable.
                    row.SetEnabled(target == null || cannon == target || target.CanMerge(cannon));
                    list.Add(row);
                }
            }
            confirm.text = "РУЧНОЕ СЛИЯНИЕ · ВЫБЕРИТЕ ПАРУ";
        }

        /// <summary>
        /// A HeightLevel above zero on the stack member counts as standing on a wall.
        /// </summary>
        private static string PositionLabel(VoxelBuilding cannon)
            => cannon.TryGetComponent(out BuildingStackMember stack) && stack.HeightLevel > 0
                ? "на стене" : "на земле";

        /// <summary>
        /// The shown coordinates are the world x and z halved, e.g. a cannon at x 8, z -4 shows as
        /// 4,-2.
        /// </summary>
        private static string Name(VoxelBuilding v)
            => $"{v.Weapon.Title} · {PositionLabel(v)} · LV {v.Level} · {v.Damage:0.#} УРОН · {v.transform.position.x / 2f:0},{v.transform.position.z / 2f:0}";

        /// <summary>
        /// Predicted interval: the element's base interval × weapon multiplier × the mean of both
        /// cadences, divided by (1 + rank × haste per rank) and then by any attack speed
        /// multiplier. E.g. 1 × 1 × (1 + 0.8)/2 = 0.9, divided by 1 + 2 × 0.1 = 0.75 s. Range is
        /// the element range × weapon multiplier × the mean of both range factors.
        /// </summary>
        private void PreviewMerge()
        {
            // If the pair cannot merge, the info text and the disabled confirm button set by
            // Refresh stay as they are.
            if (!target.CanMerge(donor)) return;
            var spec = VoxelBalance.Current.Spec(target.Roll.Element);
            float cadence = spec.interval * target.Weapon.IntervalMultiplier
                * (target.Cadence + donor.Cadence) * .5f / (1 + target.Rank * VoxelBalance.Current.hastePerRank);
            cadence /= SurvivorUpgrades.Instance != null ? SurvivorUpgrades.Instance.AttackSpeedMultiplier : 1f;
            float range = spec.range * target.Weapon.RangeMultiplier
                * (target.RangeFactor + donor.RangeFactor) * .5f;
            info.text = $"{Name(target)}\n+ {Name(donor)}\nРЕЗУЛЬТАТ: LV {target.Level + 1} · {target.MergeDamage(donor):0.#} урона · {cadence:0.00} с · {range:0.0} м без бонуса опоры\nСохраняет тип оружия и клетку первой пушки. Масса сохраняется. Повторного броска нет.";
            // Warns only when the target is on the ground and the donor is on a wall.
            if (PositionLabel(target) == "на земле" && PositionLabel(donor) == "на стене")
                info.text += "\nВнимание: результат останется на земле. Чтобы сохранить опору, выберите верхнюю пушку первой.";
            confirm.text = "ОБЪЕДИНИТЬ БЕСПЛАТНО";
            confirm.SetEnabled(true);
        }

        private void Apply()
        {
            if (territory)
            {
                // The choice is cleared and the list rebuilt only after a successful expansion; on
                // failure the chosen direction stays selected.
                if (ArsenalTerritory.Instance.Expand(direction))
                {
                    direction = -1;
                    Refresh();
                }
                return;
            }

            // Both picks are cleared only when the merge succeeds.
            if (target != null && target.Merge(donor)) { target = null; donor = null; Refresh(); }
        }
    }
}
