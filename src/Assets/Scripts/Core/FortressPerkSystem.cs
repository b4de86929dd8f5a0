/*
 * Tracks three permanent fortress perks and offers a choice of two of them when the highest cannon
 * level reaches 3, 5 or 7. Refresh runs from Start and on every building registry change. It finds
 * the top cannon level, records each threshold once, and passes a pair to OfferPair, which swaps
 * out perks already owned. While a choice is pending, Refresh does nothing; the UI reads the pair
 * through Offer and settles it with Choose, which calls Refresh again so a further threshold
 * already reached is offered next. Checkpoints carry all of this state, including an unanswered
 * choice.
 */
using System.Collections.Generic;
using Fortress.Buildings;
using Fortress.Persistence;
using Fortress.RNG;
using UnityEngine;

namespace Fortress.Voxel
{
    /// <summary>
    /// Parallel progression. Foundry reserve, engineering efficiency
    /// and experimental overcharge offer exactly one permanent pair at cannon
    /// thresholds 3, 5 and 7, with individual checks resuming after restore.
    /// </summary>
    public sealed class FortressPerkSystem : MonoBehaviour
    {
        /// <summary>
        /// Thresholds already used. A threshold stays here even when OfferPair found no unowned
        /// perk, so it is never offered again.
        /// </summary>
        private readonly HashSet<int> offered = new HashSet<int>();
        public static FortressPerkSystem Instance { get; private set; }
        public bool BlueprintReserve { get; private set; }
        public bool ForgeEfficiency { get; private set; }
        public bool Overcharge { get; private set; }
        public bool ChoicePending { get; private set; }

        /// <summary>
        /// Overcharge adds 10% damage and ForgeEfficiency takes 15% off forge costs; without the
        /// perk each factor is 1.
        /// </summary>
        public float DamageMultiplier => Overcharge ? 1.10f : 1f;
        public float ForgeCostMultiplier => ForgeEfficiency ? .85f : 1f;

        public void CaptureCheckpoint(RunCheckpointData s)
        {
            // RestoreCheckpoint reads this array by index, so the order BlueprintReserve,
            // ForgeEfficiency, Overcharge must stay the same in both methods.
            s.perks = new[] { BlueprintReserve, ForgeEfficiency, Overcharge };
            s.offered = new int[offered.Count]; offered.CopyTo(s.offered);
            s.choicePending = ChoicePending;
            s.perkA = (int)pendingA; s.perkB = (int)pendingB;
        }
        public void RestoreCheckpoint(RunCheckpointData s)
        {
            BlueprintReserve = s.perks[0]; ForgeEfficiency = s.perks[1]; Overcharge = s.perks[2];
            offered.Clear(); foreach (int o in s.offered) offered.Add(o);
            ChoicePending = s.choicePending; pendingA = (FortressPerk)s.perkA; pendingB = (FortressPerk)s.perkB;
        }

        private void Awake() { Instance = this; }
        private void OnEnable() { BuildingRegistry.Changed += Refresh; }
        private void OnDisable() { BuildingRegistry.Changed -= Refresh; }
        /// <summary>
        /// Clears the singleton only if it still points here, so a newer instance that set itself
        /// in Awake is not unset.
        /// </summary>
        private void OnDestroy() { if (Instance == this) Instance = null; }
        private void Start() { Refresh(); }

        public void Refresh()
        {
            // This guard keeps an unanswered choice from being replaced by a later threshold.
            if (ChoicePending) return;
            // Starts at 1, so with no cannons no threshold is reached.
            int level = 1;
            foreach (Building building in BuildingRegistry.Buildings)
                if (building != null && building.TryGetComponent<VoxelBuilding>(out VoxelBuilding voxel) &&
                    voxel.kind == VoxelBuildingKind.Cannon) level = Mathf.Max(level, voxel.Level);
            // The else-if chain offers at most one threshold per call. With a level 7 cannon and
            // nothing offered, the first call offers 3, and 5 and 7 follow from the Refresh that
            // each Choose makes.
            if (level >= 3 && offered.Add(3)) OfferPair(FortressPerk.BlueprintReserve, FortressPerk.ForgeEfficiency);
            else if (level >= 5 && offered.Add(5)) OfferPair(FortressPerk.ForgeEfficiency, FortressPerk.Overcharge);
            else if (level >= 7 && offered.Add(7)) OfferPair(FortressPerk.Overcharge, FortressPerk.BlueprintReserve);
        }

        public bool Has(FortressPerk perk)
        {
            switch (perk)
            {
                case FortressPerk.BlueprintReserve: return BlueprintReserve;
                case FortressPerk.ForgeEfficiency: return ForgeEfficiency;
                // Every value other than the first two cases counts as Overcharge.
                default: return Overcharge;
            }
        }

        private void OfferPair(FortressPerk first, FortressPerk second)
        {
            // Traced: with two perks owned, both slots become the one unowned perk. With all three
            // owned, UnownedExcept hands back owned perks and the method returns before any choice
            // is set.
            if (Has(first)) first = UnownedExcept(second);
            if (second == first || Has(second)) second = UnownedExcept(first);
            if (Has(first)) first = second;
            if (Has(first)) return;
            if (Has(second)) second = first;
            pendingA = first; pendingB = second; ChoicePending = true;
        }

        private FortressPerk UnownedExcept(FortressPerk excluded)
        {
            for (int i = 0; i < 3; i++)
            {
                FortressPerk perk = (FortressPerk)i;
                if (perk != excluded && !Has(perk)) return perk;
            }
            // Returns the excluded perk when nothing else is unowned, and the checks in OfferPair
            // rely on that.
            return excluded;
        }

        public bool Offer(out FortressPerk first, out FortressPerk second) { first = pendingA; second = pendingB; return ChoicePending; }

        public bool Choose(FortressPerk perk)
        {
            // Rejects the call when no choice is pending, when the perk is already owned or when
            // it is not one of the two offered.
            if (!ChoicePending || Has(perk) || (perk != pendingA && perk != pendingB)) return false;
            if (perk == FortressPerk.BlueprintReserve)
            {
                BlueprintReserve = true;
                BuildingShop shop = FindAnyObjectByType<BuildingShop>();
                // Only BlueprintReserve touches the shop, and it does so only if a BuildingShop
                // exists in the scene.
                shop?.RerollUnlocked();
            }
            else if (perk == FortressPerk.ForgeEfficiency) ForgeEfficiency = true;
            else if (perk == FortressPerk.Overcharge) Overcharge = true;
            // Clears the pending flag before Refresh, because Refresh returns early while a choice
            // is pending.
            ChoicePending = false; Refresh(); return true;
        }

        /// <summary>
        /// These hold meaningful values only while ChoicePending is true.
        /// </summary>
        private FortressPerk pendingA, pendingB;
    }
}
