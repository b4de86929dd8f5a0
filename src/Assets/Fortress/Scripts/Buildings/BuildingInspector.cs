/*
 * Lets the player tap a placed building to inspect it while no building is chosen for placement.
 * Each frame it reads the pointer, ignores presses over UI, maps the press to a grid cell and
 * selects the top building of that cell's stack. Selection stores a snapshot built with the
 * stack's range multiplier, shows a range ring through the placement preview, and raises
 * SelectionChanged; clearing raises it with a default snapshot.
 */
using System;
using Fortress.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Fortress.Buildings
{
    /// <summary>
    /// Tap/click an installed turret or wall level to inspect local combat and wall-stack data.
    /// Scene gestures only: the same rule as placement, transient UI cannot steal scene input.
    /// </summary>
    public partial class BuildingInspector : MonoBehaviour
    {
        [SerializeField] Camera targetCamera;
        [SerializeField] BuildingGrid grid;
        [SerializeField] BuildingPlacer placer;
        [SerializeField] PlacementPreview preview;
        [SerializeField] Fortress.UI.FortressHudView hud;
        [SerializeField] Color selectionColor = new Color(0.55f, 0.85f, 1f);

        Building selected;
        BuildingSnapshot snapshot;
        readonly Plane groundPlane = new Plane(Vector3.up, Vector3.zero);
        public event Action<BuildingSnapshot> SelectionChanged;

        public Building Selected => selected;
        public BuildingSnapshot Snapshot => snapshot;

        void Update()
        {
            if (placer != null && placer.SelectedBuilding != null)
            {
                // ReferenceEquals is used because Unity's == reports destroyed objects as null;
                // this still clears a selection whose building has been destroyed.
                if (!ReferenceEquals(selected, null))
                {
                    Clear();
                }
                return;
            }

            if (!ReferenceEquals(selected, null))
            {
                RefreshSelectionVisual();
            }

            // The scene only reacts to a fresh press that does not land on UI, so a held pointer
            // or a tap on a HUD panel keeps the current selection.
            if (!WasPressedThisFrame() || IsPointerOverHud())
            {
                return;
            }

            if (!TryGetPointerCell(out Vector2Int cell))
            {
                // Tapping outside the grid or on an empty cell deselects.
                Clear();
                return;
            }

            if (!grid.TryGetTopBuilding(cell, out Building building, out int heightLevel))
            {
                Clear();
                return;
            }

            Select(building, cell, heightLevel);
        }

        void Select(Building building, Vector2Int cell, int heightLevel)
        {
            selected = building;
            // The top level index equals the number of levels below it, so every level under the
            // selected building counts toward its range bonus.
            float supportMultiplier = grid.GetSupportRangeMultiplier(cell, heightLevel);
            snapshot = BuildingSnapshot.FromBuilding(building, supportMultiplier, heightLevel);
            RefreshSelectionVisual();
            SelectionChanged?.Invoke(snapshot);
        }

        public void Clear()
        {
            if (ReferenceEquals(selected, null))
            {
                return;
            }

            selected = null;
            snapshot = default;
            if (preview != null)
            {
                preview.Hide();
            }
            SelectionChanged?.Invoke(default);
        }

        void RefreshSelectionVisual()
        {
            if (ReferenceEquals(selected, null) || preview == null)
            {
                return;
            }

            // Here Unity's == catches a destroyed building, and the active check catches one
            // disabled by a collapse; both drop the selection.
            if (selected == null || !selected.isActiveAndEnabled)
            {
                Clear();
                return;
            }

            // Buildings with no meaningful range, such as plain walls, show no ring.
            if (snapshot.Range > 0.01f)
            {
                preview.ShowRangeOnly(selected.transform.position, snapshot.Range, selectionColor);
            }
        }

        static bool WasPressedThisFrame()
        {
            Pointer pointer = Pointer.current;
            return pointer != null && pointer.press.wasPressedThisFrame;
        }

        bool IsPointerOverHud()
        {
            Pointer pointer = Pointer.current;
            if (pointer == null)
            {
                return false;
            }

            Vector2 screenPosition = pointer.position.ReadValue();
            // Checks the shared UI guard first, then the HUD's own hit test if a HUD is assigned.
            return UiPointerGuard.IsOverUi(screenPosition)
                || hud != null && hud.IsScreenPositionOverUi(screenPosition);
        }
    }
}
