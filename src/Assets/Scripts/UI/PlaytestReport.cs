/*
 * Gathers a snapshot of the current run from scene singletons and the building registry, then
 * formats it as a fixed Russian-language test report. Capture reads each source separately and
 * falls back to zero, 1 or "Unavailable" when that object is absent. It tallies only living,
 * active buildings that carry a VoxelBuilding. Build fills numbered placeholders in invariant
 * culture, so the text does not depend on the device locale. Callers take a snapshot with Capture
 * and pass it to Build.
 */
using System.Globalization;
using Fortress.Buildings;
using Fortress.Combat;
using Fortress.Core;
using Fortress.Voxel;
using Fortress.Waves;
using UnityEngine;

namespace Fortress.UI
{
    /// <summary>Текущий снимок сцены для тестового отчёта.</summary>
    public static class PlaytestReport
    {
        /// <summary>
        /// A value type, so every counter starts at zero and Capture only increments it.
        /// </summary>
        public struct Snapshot
        {
            public string Version, Platform, Phase, State;
            public bool Started;
            public int Width, Height, Wave, Scrap, Cannons, Walls, Forges,
                HighestLevel, Cells, Regions, PendingRegions, Mass, Speed;
        }

        public static void OpenBrowserText(string text)
        {
        }

        /// <summary>
        /// Always reports that the report does not block menu keyboard input.
        /// </summary>
        public static bool BlocksMenuKeyboard() => false;

        public static Snapshot Capture(bool started)
        {
            // Any of these sources may be missing from the scene; each field below checks its own
            // source.
            GameManager game = GameManager.Instance;
            WaveManager waves = Object.FindAnyObjectByType<WaveManager>();
            RunEconomy economy = Object.FindAnyObjectByType<RunEconomy>();
            ArsenalTerritory territory = ArsenalTerritory.Instance;
            Snapshot value = new Snapshot
            {
                Version = Application.version,
                Platform = Application.platform.ToString(),
                Width = Screen.width,
                Height = Screen.height,
                Started = started,
                Wave = waves != null ? waves.WaveNumber : 0,
                Phase = waves != null ? waves.Phase.ToString() : "Unavailable",
                State = game != null ? game.State.ToString() : "Unavailable",
                Speed = game != null ? game.SpeedMultiplier : 1,
                Scrap = economy != null ? economy.Scrap : 0,
                Cells = territory != null ? territory.OpenCells : 0,
                Regions = territory != null ? territory.RegionsOpened : 0,
                PendingRegions = territory != null ? territory.Pending : 0,
                Mass = territory != null ? territory.Mass : 0
            };

            // Skips null, inactive or disabled buildings, dead ones (when they have health), and
            // buildings without a VoxelBuilding.
            foreach (Building building in BuildingRegistry.Buildings)
            {
                if (building == null || !building.isActiveAndEnabled)
                    continue;
                if (building.Health != null && !building.Health.IsAlive)
                    continue;
                if (!building.TryGetComponent(out VoxelBuilding voxel))
                    continue;
                // Kinds other than cannon, wall and forge are not counted.
                switch (voxel.kind)
                {
                    case VoxelBuildingKind.Cannon:
                        value.Cannons++;
                        // Only cannons feed HighestLevel, so it stays 0 when there are none.
                        value.HighestLevel = Mathf.Max(value.HighestLevel, voxel.Level);
                        break;
                    case VoxelBuildingKind.Wall:
                        value.Walls++;
                        break;
                    case VoxelBuildingKind.Forge:
                        value.Forges++;
                        break;
                }
            }

            return value;
        }

        public static string Build(Snapshot data)
        {
            // The placeholders follow the argument order: {14} is Mass, {15} Cells, {16} Regions
            // and {17} PendingRegions, so labels and arguments must be reordered together.
            return string.Format(CultureInfo.InvariantCulture,
                "FORTRESS · отчёт о тесте\n" +
                "Версия: {0}\n" +
                "Платформа: {1}\n" +
                "Экран: {2} × {3}\n" +
                "Забег начат: {4}\n" +
                "Волна: {5}\n" +
                "Фаза: {6}\n" +
                "Состояние в меню: {7}\n" +
                "Скорость: ×{8}\n" +
                "Лом: {9}\n" +
                "Пушки: {10} · стены: {11} · кузницы: {12}\n" +
                "Макс. уровень пушки: {13}\n" +
                "Масса арсенала: {14}\n" +
                "Открытые клетки: {15}\n" +
                "Добавленные области: {16}\n" +
                "Доступно расширений: {17}\n\n" +
                "Снимок текущей сцены; меню ставит бой на паузу.\n" +
                "Сохранённый забег учитывается после продолжения.\n" +
                "Допиши отдельно: что сделал → что ожидал → что произошло.",
                data.Version, data.Platform, data.Width, data.Height,
                data.Started ? "да" : "нет", data.Wave, data.Phase, data.State,
                data.Speed, data.Scrap, data.Cannons, data.Walls, data.Forges,
                data.HighestLevel, data.Mass, data.Cells, data.Regions, data.PendingRegions);
        }
    }
}
