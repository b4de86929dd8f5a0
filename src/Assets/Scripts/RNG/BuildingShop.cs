/*
 * Keeps three building offers for placement, each paired with a random seed that goes to the
 * placer together with the offer. In normal mode offers are weighted rolls over pool entries
 * unlocked at the player's level. Each weight is scaled by a Smart Random bias built from the next
 * wave's armor mix and damage multipliers. In voxel mode the offers are the first pool entries in
 * slot order, and only the seeds change. Rerolls charge the economy at a price from settings that
 * depends on the per-wave counter, and they skip locked slots. Checkpoints save and restore seeds,
 * locks and that counter, but not the offers themselves.
 */
using System.Collections.Generic;
using Fortress.Buildings;
using Fortress.Combat;
using Fortress.Core;
using Fortress.Data;
using Fortress.Waves;
using UnityEngine;

namespace Fortress.RNG
{
    /// <summary>
    /// Предвыбор построек по GDD 3.1: игрок получает 3 варианта и выбирает, что ставить.
    /// Веса берутся из данных постройки; чем выше уровень игрока — тем шире пул доступных.
    /// </summary>
    public class BuildingShop : MonoBehaviour
    {
        /// <summary>
        /// Sizes every per-slot array. The checkpoint copy in RestoreCheckpoint moves exactly this
        /// many entries.
        /// </summary>
        public const int SlotCount = 3;

        [SerializeField] private List<BuildingData> pool = new List<BuildingData>();
        [SerializeField] private BuildingPlacer placer;
        [SerializeField] private RunEconomy economy;
        [SerializeField] private RunSettingsData settings;
        [Tooltip("Нужен Smart Random: веса подстраиваются под состав следующей волны " +
                 "(GDD, раздел 10).")]
        [SerializeField] private WaveManager waveManager;
        [Tooltip("Пока прогрессии нет, уровень задаётся здесь. Позже его выставит система XP.")]
        [SerializeField] private int playerLevel = 1;
        /// <summary>
        /// When true, offers are fixed by slot in Start and never rerolled, and no slot is selected
        /// automatically.
        /// </summary>
        [SerializeField] private bool voxelOffers;

        public event System.Action OffersChanged;
        public event System.Action RerollStateChanged;

        /// <summary>
        /// Seeds are drawn from [1, int.MaxValue), so the 0 that GetOfferSeed returns for a bad
        /// slot never collides with a real seed.
        /// </summary>
        private readonly int[] offerSeeds = new int[SlotCount];
        /// <summary>
        /// -1 means no slot is selected.
        /// </summary>
        private int selectedSlot = -1;
        private readonly BuildingData[] offers = new BuildingData[SlotCount];
        private readonly bool[] locked = new bool[SlotCount];
        /// <summary>
        /// Reused buffer: CollectCandidates fills it and RollOffer reads it.
        /// </summary>
        private readonly List<BuildingData> candidates = new List<BuildingData>();
        /// <summary>
        /// Counts paid rerolls since the last ResetRerollCost and is passed to GetRerollCost to
        /// price the next one.
        /// </summary>
        private int rerollsThisWave;

        public int PlayerLevel => playerLevel;
        public bool VoxelOffers => voxelOffers;
        public int SelectedSlot => selectedSlot;
        public int GetOfferSeed(int slot) => IsValidSlot(slot) ? offerSeeds[slot] : 0;

        /// <summary>Стоимость ролла из настроек забега; без настроек — бесплатно.</summary>
        public int CurrentRerollCost => settings != null ? settings.GetRerollCost(rerollsThisWave) : 0;
        /// <summary>
        /// In voxel mode a reroll is refused while slot 1 is locked. Without an economy, any price
        /// counts as affordable.
        /// </summary>
        public bool CanAffordReroll => (!voxelOffers || !locked[1]) && (economy == null || economy.CanAfford(CurrentRerollCost));

        public BuildingData GetOffer(int slot) => IsValidSlot(slot) ? offers[slot] : null;
        public bool IsLocked(int slot) => IsValidSlot(slot) && locked[slot];

        public void SetPlayerLevel(int level)
        {
            // Levels below 1 are raised to 1.
            playerLevel = Mathf.Max(1, level);
        }

        /// <summary>
        /// Returns the first pool entry whose prefab has a VoxelBuilding of the given integer kind,
        /// or null if none matches.
        /// </summary>
        public BuildingData CheckpointBuildingData(int kind)
        {
            foreach (BuildingData data in pool)
            {
                if (data != null && data.Prefab != null &&
                    data.Prefab.TryGetComponent(out Voxel.VoxelBuilding voxel) && (int)voxel.kind == kind)
                {
                    return data;
                }
            }
            return null;
        }

        public void CaptureCheckpoint(Persistence.RunCheckpointData state)
        {
            // The arrays are cloned, so later rerolls and lock changes do not alter the saved
            // state.
            state.offerSeeds = (int[])offerSeeds.Clone();
            state.locks = (bool[])locked.Clone();
            state.rerolls = rerollsThisWave;
        }

        public void RestoreCheckpoint(Persistence.RunCheckpointData state)
        {
            // Selection is cleared first, so the placer is not left holding an offer and seed from
            // before the restore.
            CancelSelection();
            // The saved arrays must hold at least SlotCount entries. The offers array is not
            // restored here; only seeds, locks and the reroll count are.
            System.Array.Copy(state.offerSeeds, offerSeeds, SlotCount);
            System.Array.Copy(state.locks, locked, SlotCount);
            rerollsThisWave = state.rerolls;
            OffersChanged?.Invoke();
            RerollStateChanged?.Invoke();
        }

        private void OnEnable()
        {
            // Subscribing in OnEnable and unsubscribing in OnDisable means a disabled shop ignores
            // placements.
            if (placer != null)
                placer.BuildingPlaced += OnBuildingPlaced;
        }

        private void OnDisable()
        {
            if (placer != null)
                placer.BuildingPlaced -= OnBuildingPlaced;
        }

        private void Start()
        {
            for (int slot = 0; slot < SlotCount; slot++)
            {
                // Воксельные офферы берутся из пула в фиксированном порядке; иначе — обычный взвешенный ролл.
                offers[slot] = voxelOffers && slot < pool.Count ? pool[slot] : RollOffer();
                // A fresh seed per slot; RerollUnlocked and OnBuildingPlaced draw new ones in the
                // same range.
                offerSeeds[slot] = Random.Range(1, int.MaxValue);
            }
            // Normal mode selects slot 0 at once. Voxel mode waits for the player to pick.
            if (!voxelOffers) SelectSlot(0);
            OffersChanged?.Invoke();
            RerollStateChanged?.Invoke();
        }

        public void SelectSlot(int slot)
        {
            // An invalid slot or a missing placer is ignored, and selectedSlot keeps its old
            // value.
            if (!IsValidSlot(slot) || placer == null) return;
            selectedSlot = slot;
            placer.SelectedSeed = offerSeeds[slot];
            // The offer may be null when RollOffer found no candidate at this level.
            placer.SetSelectedBuilding(offers[slot]);
        }

        public void CancelSelection()
        {
            selectedSlot = -1;
            placer?.SetSelectedBuilding(null);
        }

        /// <summary>Ролл всех незалоченных слотов с оплатой по текущей цене.</summary>
        public bool TryReroll()
        {
            if (!CanAffordReroll) return false;
            int cost = CurrentRerollCost;
            // A zero price skips spending. A failed TrySpend aborts before the counter moves, so
            // nothing changes.
            if (economy != null && cost > 0 && !economy.TrySpend(cost)) return false;
            // The counter rises only after payment, so the next CurrentRerollCost is priced by the
            // new count.
            rerollsThisWave++;
            RerollUnlocked();
            RerollStateChanged?.Invoke();
            return true;
        }

        public void RerollUnlocked()
        {
            for (int slot = 0; slot < SlotCount; slot++)
            {
                if (locked[slot]) continue;
                // During RollOffer the slot still holds its old offer, and slots rolled earlier in
                // this loop hold their new ones. All of these are excluded, so the result differs
                // from them whenever the pool allows.
                if (!voxelOffers) offers[slot] = RollOffer();
                offerSeeds[slot] = Random.Range(1, int.MaxValue);
            }
            OffersChanged?.Invoke();
            // Реролл пересоздаёт призрак постройки, которую игрок уже выбрал.
            if (selectedSlot >= 0) SelectSlot(selectedSlot);
        }

        /// <summary>Сбрасывает счётчик рероллов, а с ним и цену реролла.</summary>
        public void ResetRerollCost()
        {
            // Skipping a reset that changes nothing avoids a redundant RerollStateChanged.
            if (rerollsThisWave == 0) return;
            rerollsThisWave = 0;
            RerollStateChanged?.Invoke();
        }

        public void SetLocked(int slot, bool value)
        {
            if (!IsValidSlot(slot)) return;
            // Locking neither rerolls anything nor changes the reroll price.
            locked[slot] = value;
            OffersChanged?.Invoke();
        }

        /// <summary>
        /// Поставленная постройка освобождает свой слот: замок снимается, слот получает новый оффер.
        /// </summary>
        private void OnBuildingPlaced(Building building, Vector2Int cell)
        {
            // Buildings without data cannot be matched to an offer and are ignored.
            BuildingData data = building != null ? building.Data : null;
            if (data == null) return;
            for (int slot = 0; slot < SlotCount; slot++)
            {
                // Offers match by reference to the same BuildingData. Only the first matching slot
                // is refreshed, because the loop returns after it.
                if (offers[slot] != data) continue;
                // Построил осмысленно — увидит свежий оффер, а не залоченный.
                locked[slot] = false;
                if (!voxelOffers) offers[slot] = RollOffer();
                offerSeeds[slot] = Random.Range(1, int.MaxValue);
                // Normal mode re-selects the refreshed slot, so the player can keep placing. Voxel
                // mode drops the selection.
                if (voxelOffers) CancelSelection(); else SelectSlot(slot);
                OffersChanged?.Invoke();
                return;
            }
        }

        /// <summary>Выбор взвешенный: вероятность пропорциональна весу постройки среди доступных уровню.</summary>
        private BuildingData RollOffer()
        {
            // The first pass keeps slots distinct by skipping data already on offer. The fallback
            // pass allows duplicates.
            CollectCandidates(excludeCurrentOffers: true);
            if (candidates.Count == 0)
                CollectCandidates(excludeCurrentOffers: false); // редкий случай: пул меньше трёх слотов

            // With no eligible building at this level, the slot gets a null offer.
            if (candidates.Count == 0) return null;

            float total = 0f;
            for (int i = 0; i < candidates.Count; i++) total += GetWeight(candidates[i]);
            // If the summed weight is not positive, a uniform pick is used instead.
            if (total <= 0f)
                return candidates[Random.Range(0, candidates.Count)];

            // Example: weights 2, 1, 1 give a total of 4, and a pick of 2.5 falls through the
            // first weight (0.5 left) and lands on the second (-0.5).
            float pick = Random.Range(0f, total);
            for (int i = 0; i < candidates.Count; i++)
            {
                pick -= GetWeight(candidates[i]);
                if (pick <= 0f) return candidates[i];
            }
            // Catches a pick that float rounding leaves just above zero after the last
            // subtraction.
            return candidates[candidates.Count - 1];
        }

        private void CollectCandidates(bool excludeCurrentOffers)
        {
            candidates.Clear();
            for (int i = 0; i < pool.Count; i++)
            {
                BuildingData data = pool[i];
                // Entries locked behind a higher MinimumLevel are skipped, and so are entries with
                // zero biased weight.
                if (data == null || data.MinimumLevel > playerLevel) continue;
                if (GetWeight(data) <= 0f) continue;
                if (excludeCurrentOffers && System.Array.IndexOf(offers, data) >= 0) continue;
                candidates.Add(data);
            }
        }

        /// <summary>Базовый вес данных, умноженный на подкрутку Smart Random.</summary>
        private float GetWeight(BuildingData data)
        {
            // Negative base weights count as 0, which drops the entry from candidates.
            return Mathf.Max(0f, data.Weight) * GetSmartRandomBias(data);
        }

        /// <summary>
        /// Smart Random (GDD, раздел 10): оффер подстраивается под состав СЛЕДУЮЩЕЙ волны — чаще
        /// выпадает постройка, чей тип урона выгоден против преобладающей в ней брони.
        /// </summary>
        private float GetSmartRandomBias(BuildingData data)
        {
            // Without settings or a wave manager, and for buildings that deal no damage, the bias
            // is neutral at 1.
            if (settings == null || waveManager == null || data.Damage <= 0f) return 1f;
            float strength = settings.SmartRandomStrength;
            if (strength <= 0f) return 1f;
            WavePlan plan = waveManager.NextWavePlan;
            if (plan == null || plan.Count == 0) return 1f;

            // Expected effectiveness is the sum over the four armor types of armor share times the
            // damage multiplier against that armor.
            float expected = 0f;
            expected += plan.GetArmorShare(ArmorType.Unarmored) * DamageRules.GetMultiplier(data.DamageType, ArmorType.Unarmored);
            expected += plan.GetArmorShare(ArmorType.Light) * DamageRules.GetMultiplier(data.DamageType, ArmorType.Light);
            expected += plan.GetArmorShare(ArmorType.Heavy) * DamageRules.GetMultiplier(data.DamageType, ArmorType.Heavy);
            expected += plan.GetArmorShare(ArmorType.Shield) * DamageRules.GetMultiplier(data.DamageType, ArmorType.Shield);
            if (expected <= 0f) return 1f;

            // Example: expected 1.5 with strength 0.5 gives 1.25; with max 2 the clamp range is
            // [0.5, 2], so 1.25 stands. Expected 0.4 with strength 1 gives 0.4, raised to 0.5.
            float bias = 1f + (expected - 1f) * strength;
            // Max is at least 1, so the clamp range [1/max, max] is never inverted.
            float max = Mathf.Max(1f, settings.SmartRandomMaxBias);
            return Mathf.Clamp(bias, 1f / max, max);
        }

        /// <summary>Вычисленные веса всех офферов — чтобы подкрутку было видно в консоли.</summary>
        [ContextMenu("Log Smart Random Weights")]
        private void LogSmartRandomWeights()
        {
            var text = new System.Text.StringBuilder("[Fortress] Веса офферов");
            // With no plan the header notes that there is no bias, and the per-entry log still
            // shows each final weight.
            WavePlan plan = waveManager != null ? waveManager.NextWavePlan : null;
            text.Append(plan != null
                ? $" (следующая волна {plan.WaveNumber}, {plan.GetArchetypeTitle()})\n"
                : " (плана волны нет — подкрутки не будет)\n");
            for (int i = 0; i < pool.Count; i++)
            {
                BuildingData data = pool[i];
                if (data == null) continue;
                text.AppendLine($"  {data.DisplayName}: базовый {data.Weight:0.00} → " +
                                $"итоговый {GetWeight(data):0.00} (×{GetSmartRandomBias(data):0.00})");
            }
            Debug.Log(text.ToString(), this);
        }

        private static bool IsValidSlot(int slot) => slot >= 0 && slot < SlotCount;
    }
}
