/*
 * Holds per-element research ranks bought from the shop, plus the count of living Forge buildings
 * that gates and prices them. While the component is enabled, Refresh recounts forges whenever
 * BuildingRegistry changes and raises Changed. Upgrade checks CanUpgrade, spends scrap through the
 * RunEconomy on the same GameObject, raises the rank and raises Changed. Checkpoints copy the rank
 * array out and back in.
 */
using System;
using Fortress.Audio;
using Fortress.Buildings;
using Fortress.Core;
using UnityEngine;

namespace Fortress.Voxel
{
    /// <summary>Shop-owned element progression; Forge buildings gate and discount it.</summary>
    public sealed class ForgeResearch : MonoBehaviour
    {
        public static ForgeResearch Instance { get; private set; }
        public event Action Changed;
        public int ForgeCount { get; private set; }
        /// <summary>
        /// The array is indexed by (int)CannonElement, so element values must stay within 0 to 4.
        /// </summary>
        private readonly int[] ranks = new int[5];
        private RunEconomy economy;

        public int Rank(CannonElement element) { return ranks[(int)element]; }
        public int Cost(CannonElement element)
        {
            // The cost is rounded up and floored at 1: a base cost of 25 with a 0.9 perk
            // multiplier gives 22.5, which rounds up to 23, and any result below 1 still costs 1.
            return Mathf.Max(1, Mathf.CeilToInt(VoxelBalance.Current.UpgradeCost(Rank(element), ForgeCount) *
                (FortressPerkSystem.Instance != null ? FortressPerkSystem.Instance.ForgeCostMultiplier : 1f)));
        }
        public bool CanUpgrade(CannonElement element)
        {
            // Upgrading requires at least one living forge, a rank below the balance maximum,
            // enough scrap and a game that is running or paused.
            return ForgeCount > 0 && Rank(element) < VoxelBalance.Current.maxUpgradeRank && economy != null && economy.CanAfford(Cost(element)) &&
                GameManager.Instance != null && (GameManager.Instance.IsRunning || GameManager.Instance.State == GameState.Paused);
        }

        public int[] CaptureCheckpoint() { return (int[])ranks.Clone(); }
        /// <summary>
        /// Copies ranks.Length entries, so the array passed in must hold at least that many;
        /// Refresh then recounts forges and notifies listeners.
        /// </summary>
        public void RestoreCheckpoint(int[] values) { Array.Copy(values, ranks, ranks.Length); Refresh(); }

        /// <summary>
        /// The last instance to wake becomes Instance, and OnDestroy clears it only if it still
        /// points to this instance.
        /// </summary>
        private void Awake() { Instance = this; economy = GetComponent<RunEconomy>(); }
        private void OnEnable() { BuildingRegistry.Changed += Refresh; }
        private void Start() { Refresh(); }
        private void OnDisable() { BuildingRegistry.Changed -= Refresh; }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void Refresh()
        {
            ForgeCount = 0;
            // Buildings without Health are counted, as are those still alive; dead forges are not.
            foreach (Building building in BuildingRegistry.Buildings)
                if (building != null && (building.Health == null || building.Health.IsAlive) &&
                    building.TryGetComponent<VoxelBuilding>(out VoxelBuilding voxel) && voxel.kind == VoxelBuildingKind.Forge) ForgeCount++;
            Changed?.Invoke();
        }

        public bool Upgrade(CannonElement element)
        {
            // Affordability is already part of CanUpgrade, but TrySpend is the step that actually
            // charges, and the rank rises only after spending succeeds.
            if (!CanUpgrade(element) || !economy.TrySpend(Cost(element))) return false;
            ranks[(int)element]++; Changed?.Invoke(); FortressAudio.Cue("research"); return true;
        }

    }
}
