/*
 * Turns pointer input into building placement. Each frame it finds the hovered cell, works out the
 * level a new piece would stand at, tints a highlight, drives the preview and publishes a
 * HoverState. On a press it tries to place the selected building there. TryResolvePlacement is the
 * one rule check behind the highlight, the preview and placement, so all three agree on cell and
 * level. Placing spends scrap before spawning, then configures stack data and the voxel seed,
 * refreshes column visuals and raises BuildingPlaced. RestoreCheckpoint rebuilds saved buildings
 * without rule checks or spending.
 */
using System;
using Fortress.CameraSystem;
using Fortress.Art;
using UnityEngine;
using UnityEngine.InputSystem;
using Fortress.Core;
using Fortress.Persistence;
using Fortress.Voxel;
using Fortress.UI;

namespace Fortress.Buildings
{
public partial class BuildingPlacer : MonoBehaviour
{
    /// <summary>
    /// TryResolvePlacement fills this in, and the cost checks map to NotEnoughScrap. CellOccupied
    /// is also the fallback when no more specific reason applies.
    /// </summary>
    public enum PlacementRefusal
    {
        CellOccupied,
        NotEnoughScrap,
        StackLimitReached,
        UnsupportedStack,
        NotConnected,
        OutsideTerritory
    }
    /// <summary>
    /// HoverChanged listeners receive this; a default instance means no hovered cell, so HasCell is
    /// false and Reason is empty.
    /// </summary>
    public readonly struct HoverState
    {
        public readonly bool HasCell;
        public readonly Vector2Int Cell;
        public readonly int HeightLevel;
        public readonly bool CanPlace, Affordable;
        public readonly PlacementRefusal Refusal;
        public readonly BuildingSnapshot Preview;

        public HoverState(bool hasCell, Vector2Int cell, int heightLevel, bool canPlace, bool affordable,
                          PlacementRefusal refusal, BuildingSnapshot preview)
        {
            HasCell = hasCell; Cell = cell; HeightLevel = heightLevel; CanPlace = canPlace;
            Affordable = affordable; Refusal = refusal; Preview = preview;
        }

        /// <summary>
        /// A refusal outranks cost: a cell that can't be built on shows its refusal even when scrap
        /// is also short.
        /// </summary>
        public string Reason
        {
            get
            {
                if (!HasCell) return string.Empty;
                if (!CanPlace) return Refusal switch {
                    PlacementRefusal.CellOccupied => "Клетка занята",
                    PlacementRefusal.NotConnected => "Стройте рядом с крепостью",
                    PlacementRefusal.UnsupportedStack => "Нужна сплошная опора из стен",
                    PlacementRefusal.StackLimitReached => "Достигнут предел высоты",
                    PlacementRefusal.OutsideTerritory => "Сначала расширьте территорию",
                    _ => "Здесь нельзя строить" };
                return Affordable ? string.Empty : "Не хватает металла";
            }
        }
    }
    [SerializeField]
    private Camera targetCamera;

    [SerializeField]
    private BuildingGrid grid;

    [SerializeField]
    private GameManager gameManager;

    [SerializeField]
    private RunEconomy economy;

    [SerializeField]
    private FortressHudView hud;

    [SerializeField]
    private Transform buildingsRoot;

    [SerializeField]
    private BuildingData selectedBuilding;

    [Header("Предпросмотр")]
    [SerializeField]
    private PlacementPreview preview;

    [Header("Подсветка клетки")]
    [SerializeField]
    private Transform cellHighlight;

    [SerializeField]
    private Renderer cellHighlightRenderer;

    [SerializeField]
    private Color freeColor = new Color(0.45f, 0.75f, 0.45f);

    [SerializeField]
    private Color blockedColor = new Color(0.78f, 0.38f, 0.36f);

    [SerializeField]
    private Color unaffordableColor = new Color(0.85f, 0.72f, 0.35f);

    private readonly Plane groundPlane = new Plane(Vector3.up, Vector3.zero);
    private MaterialPropertyBlock propertyBlock;
    /// <summary>
    /// Update rewrites hoveredCell and hasHoveredCell every frame; each TryResolvePlacement call
    /// from the highlight rewrites hoveredHeightLevel.
    /// </summary>
    private Vector2Int hoveredCell;
    private HoverState lastHover;
    private int hoveredHeightLevel;
    private bool hasHoveredCell;

    // Зерно ролла башни для предпросмотра.
    public int SelectedSeed { get; set; }

    public event Action<Building, Vector2Int> BuildingPlaced;
    public event Action<BuildingData, PlacementRefusal> PlacementRefused;
    public event Action<HoverState> HoverChanged;

    public BuildingData SelectedBuilding => selectedBuilding;

    /// <summary>
    /// Clearing lastHover and sending a default state makes listeners drop the old hover. The next
    /// real cell then always differs from lastHover, so it gets published.
    /// </summary>
    public void SetSelectedBuilding(BuildingData data)
    {
        selectedBuilding = data;
        lastHover = default;
        HoverChanged?.Invoke(default);
    }

    private void Update()
    {
        if (DynamicFortressCamera.IsRotatingCamera)
        {
            // Во время орбиты превью блокируется — пользователь не случайно ставит башню.
            return;
        }

        if (grid == null || targetCamera == null)
        {
            return;
        }

        // A missing GameManager counts as running. A pointer over the HUD yields no hovered cell,
        // so the press check below returns before placing.
        bool canInteract = (gameManager == null || gameManager.IsRunning) && !IsPointerOverHud();
        hasHoveredCell = selectedBuilding != null && canInteract && TryGetPointerCell(out hoveredCell);

        UpdateHighlight();
        UpdatePreview();

        // Needs a press that started this frame, so holding the button does not place again every
        // frame.
        if (!hasHoveredCell || !WasPressedThisFrame())
        {
            return;
        }

        TryPlaceAt(hoveredCell);
    }

    /// <summary>
    /// The placement check, the affordability check and a snapshot built from SelectedSeed and the
    /// cell's support range multiplier feed both the preview and the hover state.
    /// </summary>
    private void UpdatePreview()
    {
        if (selectedBuilding == null || selectedBuilding.Prefab == null || !hasHoveredCell)
        {
            preview?.Hide();
            PublishHover(default);
            return;
        }

        bool canPlace = TryResolvePlacement(hoveredCell, out int heightLevel, out PlacementRefusal refusal);
        bool affordable = CanAfford(selectedBuilding);
        float heightMultiplier = grid.GetSupportRangeMultiplier(hoveredCell, heightLevel);
        BuildingSnapshot snapshot = BuildingSnapshot.FromOffer(selectedBuilding, SelectedSeed, heightMultiplier, heightLevel);
        if (preview != null)
        {
            preview.Show(selectedBuilding, SelectedSeed, grid.CellToWorld(hoveredCell, heightLevel),
                         snapshot.Range, !canPlace, affordable);
        }
        PublishHover(new HoverState(true, hoveredCell, heightLevel, canPlace, affordable, refusal, snapshot));
    }

    private void PublishHover(HoverState state)
    {
        if (state.HasCell == lastHover.HasCell && state.Cell == lastHover.Cell &&
            state.HeightLevel == lastHover.HeightLevel && state.CanPlace == lastHover.CanPlace &&
            state.Affordable == lastHover.Affordable && state.Refusal == lastHover.Refusal)
        {
            // Панель статистики не перестраиваем каждый кадр без причины.
            return;
        }
        // Preview is not compared above, so a new snapshot with an identical cell, level and flags
        // (for example after SelectedSeed changes) is not republished.
        lastHover = state;
        HoverChanged?.Invoke(state);
    }

    /// <summary>
    /// Restores without rule checks or spending. A building saved as broken is turned back into a
    /// wreck before its column visuals refresh.
    /// </summary>
    public Building RestoreCheckpoint(BuildingData data, SavedBuilding s)
    {
        GameObject instance = Instantiate(data.Prefab, grid.CellToWorld(s.cell, s.height), Quaternion.identity, buildingsRoot);
        BuildingStackMember stack = instance.GetComponent<BuildingStackMember>() ?? instance.AddComponent<BuildingStackMember>();
        stack.Configure(s.cell, s.height, s.height, grid.GetSupportRangeMultiplier(s.cell, s.height));
        Building building = instance.GetComponent<Building>();
        instance.GetComponent<VoxelBuilding>().RestoreCheckpoint(s);
        building.Health.RestoreCheckpoint(s.health);
        instance.GetComponent<Tower>()?.RestoreCheckpoint(s);
        if (s.broken)
        {
            CannonWreck.Break(building);
        }
        RefreshColumnVisuals(s.cell);
        return building;
    }

    /// <summary>
    /// Order matters: rules first, then CanAfford, then TrySpend, so scrap is only taken for a
    /// placement that passed the rules. If the prefab has no Building component, the spawned
    /// instance is destroyed and the price refunded.
    /// </summary>
    public bool TryPlaceAt(Vector2Int cell)
    {
        if (selectedBuilding == null || selectedBuilding.Prefab == null)
        {
            return false;
        }

        if (!TryResolvePlacement(cell, out int heightLevel, out PlacementRefusal refusal))
        {
            PlacementRefused?.Invoke(selectedBuilding, refusal);
            return false;
        }

        if (!CanAfford(selectedBuilding))
        {
            PlacementRefused?.Invoke(selectedBuilding, PlacementRefusal.NotEnoughScrap);
            return false;
        }

        // TrySpend's own result is checked as well as CanAfford; with no economy assigned,
        // placement costs nothing.
        if (economy != null && !economy.TrySpend(selectedBuilding.Price))
        {
            PlacementRefused?.Invoke(selectedBuilding, PlacementRefusal.NotEnoughScrap);
            return false;
        }

        GameObject instance = Instantiate(selectedBuilding.Prefab, grid.CellToWorld(cell, heightLevel),
                                          Quaternion.identity, buildingsRoot);
        instance.name = $"{selectedBuilding.DisplayName}_{cell.x}_{cell.y}_H{heightLevel}";

        Building building = instance.GetComponent<Building>();
        if (building == null)
        {
            Debug.LogError($"[Fortress] У префаба '{selectedBuilding.DisplayName}' нет компонента Building.");
            Destroy(instance);
            economy?.Add(selectedBuilding.Price);
            return false;
        }

        BuildingStackMember stack = instance.GetComponent<BuildingStackMember>() ?? instance.AddComponent<BuildingStackMember>();
        stack.Configure(cell, heightLevel, heightLevel, grid.GetSupportRangeMultiplier(cell, heightLevel));
        VoxelBuilding voxelBuilding = instance.GetComponent<VoxelBuilding>();
        // A SelectedSeed of 0 means no rolled offer, so a random seed from 1 to int.MaxValue - 1
        // is drawn and Generate never receives 0.
        if (voxelBuilding != null) voxelBuilding.Generate(SelectedSeed == 0 ? UnityEngine.Random.Range(1, int.MaxValue) : SelectedSeed);
        RefreshColumnVisuals(cell);
        preview?.Hide();
        // Событие после инициализации, чтобы подписчик (например, статистика) гарантированно увидел итоговые характеристики.
        BuildingPlaced?.Invoke(building, cell);
        return true;
    }

    /// <summary>
    /// An empty column allows level 0 only when the cell connects to the fortress. Otherwise the
    /// building goes one level above the top piece, which must support buildings and have
    /// continuous wall support up to that level. heightLevel stays 0 on every refusal.
    /// </summary>
    private bool TryResolvePlacement(Vector2Int cell, out int heightLevel, out PlacementRefusal refusal)
    {
        heightLevel = 0;
        refusal = PlacementRefusal.CellOccupied;
        if (selectedBuilding == null)
        {
            return false;
        }
        if (!grid.IsInside(cell))
        {
            refusal = PlacementRefusal.OutsideTerritory;
            return false;
        }

        if (!grid.TryGetTopBuilding(cell, out Building support, out int supportLevel))
        {
            if (!grid.IsConnectedToFortress(cell))
            {
                refusal = PlacementRefusal.NotConnected;
                return false;
            }
            return true;
        }

        if (support.Data == null || !support.Data.CanSupportBuilding)
        {
            return false;
        }

        int requestedLevel = supportLevel + 1;
        if (!grid.HasContinuousWallSupport(cell, requestedLevel))
        {
            refusal = PlacementRefusal.UnsupportedStack;
            return false;
        }

        if (selectedBuilding.CanSupportBuilding)
        {
            // Example with MaxWallStackLevels 3: a wall on a top wall at level 1 asks for level 2
            // and is allowed; on a top wall at level 2 it asks for level 3 and is refused.
            if (requestedLevel >= grid.MaxWallStackLevels)
            {
                refusal = PlacementRefusal.StackLimitReached;
                return false;
            }
        }
        else if (!selectedBuilding.CanBeMountedOnWall)
        {
            // A building that can't support others may only go on a wall if it is wall-mountable.
            refusal = PlacementRefusal.UnsupportedStack;
            return false;
        }

        heightLevel = requestedLevel;
        return true;
    }

    private bool TryGetPointerCell(out Vector2Int cell)
    {
        cell = default;

        Pointer pointer = Pointer.current;
        return pointer != null && TryGetCellAtScreenPosition(pointer.position.ReadValue(), out cell);
    }

    private static bool WasPressedThisFrame()
    {
        Pointer pointer = Pointer.current;

        return pointer != null && pointer.press.wasPressedThisFrame;
    }

    /// <summary>
    /// The pointer counts as over UI if either the shared UI guard or the HUD view reports it.
    /// </summary>
    private bool IsPointerOverHud()
    {
        Pointer pointer = Pointer.current;
        if (pointer == null)
        {
            return false;
        }

        Vector2 position = pointer.position.ReadValue();
        return UiPointerGuard.IsOverUi(position) || (hud != null && hud.IsScreenPositionOverUi(position));
    }

    private bool CanAfford(BuildingData data)
    {
        return economy == null || economy.CanAfford(data.Price);
    }

    /// <summary>
    /// Also rewrites hoveredHeightLevel. Blocked cells get blockedColor whatever the price;
    /// placeable but unaffordable cells get unaffordableColor.
    /// </summary>
    private Color GetHighlightColor()
    {
        if (!TryResolvePlacement(hoveredCell, out hoveredHeightLevel, out _))
        {
            return blockedColor;
        }

        return selectedBuilding == null || CanAfford(selectedBuilding) ? freeColor : unaffordableColor;
    }

    private void UpdateHighlight()
    {
        if (cellHighlight == null)
        {
            return;
        }

        if (!hasHoveredCell)
        {
            cellHighlight.gameObject.SetActive(false);
            return;
        }

        cellHighlight.gameObject.SetActive(true);
        // The result is ignored; only the level matters here, and a refused cell resolves to level
        // 0, so the highlight drops to ground height.
        TryResolvePlacement(hoveredCell, out hoveredHeightLevel, out _);
        cellHighlight.position = grid.CellToWorld(hoveredCell, hoveredHeightLevel) + Vector3.up * 0.02f;

        if (cellHighlightRenderer == null)
        {
            return;
        }

        if (propertyBlock == null)
        {
            propertyBlock = new MaterialPropertyBlock();
        }

        // Reading the renderer's block first keeps its other overrides, while only _BaseColor is
        // replaced; the block is reused across frames.
        cellHighlightRenderer.GetPropertyBlock(propertyBlock);
        propertyBlock.SetColor("_BaseColor", GetHighlightColor());
        cellHighlightRenderer.SetPropertyBlock(propertyBlock);
    }

    /// <summary>
    /// Marks which wall in a column is the top wall and whether a non-supporting building sits on
    /// it. Example: walls at 0 and 1 with a cannon at 2 give topLevel 2 and topWeapon true, so wall
    /// 1 is top and mounted. Walls alone at 0 and 1 mark wall 1 as top without a mount.
    /// </summary>
    public void RefreshColumnVisuals(Vector2Int cell)
    {
        grid.TryGetTopBuilding(cell, out Building top, out int topLevel);
        bool topWeapon = top != null && top.Data != null && !top.Data.CanSupportBuilding && topLevel > 0;
        for (int level = 0; level < grid.MaxWallStackLevels; level++)
        {
            Building block = grid.GetBuilding(cell, level);
            if (block == null || block.Data == null || !block.Data.CanSupportBuilding)
            {
                continue;
            }

            WallStackVisual visual = block.GetComponent<WallStackVisual>();
            if (visual != null)
            {
                bool isTop = level == (topWeapon ? topLevel - 1 : topLevel);
                visual.Refresh(level, isTop, isTop && topWeapon);
            }
        }
    }
}
}
