/*
 * Keeps per-run ranks for ten upgrades and sells them through eight offer slots filled by a
 * private xorshift generator. The bought ranks then scale damage, fire rate, income, bounties,
 * incoming hits and regeneration. A static boot hook adds one component to the HUD object after
 * each scene load. Awake seeds the generator and fills the offers, and each PrepareStarted from
 * the wave manager resets the reroll count and redraws every slot. Purchases and rerolls spend
 * scrap through RunEconomy and raise Changed. Ranks, offers, reroll count and generator state can
 * be captured and restored as a checkpoint, so offer draws continue from the saved state.
 */
using System;
using System.Collections.Generic;
using Fortress.Buildings;
using Fortress.Combat;
using Fortress.Core;
using Fortress.Enemies;
using Fortress.UI;
using Fortress.Waves;
using UnityEngine;

namespace Fortress.Voxel
{
    /// <summary>Small meta-run progression chosen from random offers refreshed on each preparation phase.</summary>
    [DefaultExecutionOrder(-50)]
    public sealed class SurvivorUpgrades : MonoBehaviour
    {
        /// <summary>
        /// Ranks run from 0 to this value; at this rank Cost reports int.MaxValue and the upgrade
        /// drops out of the offer pool.
        /// </summary>
        public const int MaximumRank = 20;
        public const int UpgradeCount = 10;
        /// <summary>
        /// Indexed by the numeric value of SurvivorUpgrade, so the order must match the enum; Cost
        /// multiplies these by 1.4 per rank.
        /// </summary>
        private static readonly int[] BaseCosts =
            { 55, 65, 75, 70, 60, 80, 65, 70, 55, 60 };

        private RunEconomy economy;
        private WaveManager waves;
        /// <summary>
        /// One rank per upgrade id, using the same index as BaseCosts.
        /// </summary>
        private readonly int[] ranks = new int[UpgradeCount];
        /// <summary>
        /// Holds upgrade ids, or -1 for an empty slot; ReplaceOffer never puts one id in two slots
        /// at once.
        /// </summary>
        private readonly int[] offers = new int[8];
        /// <summary>
        /// Reset at every preparation phase; it drives RerollCost and is capped at 100000, the same
        /// limit RestoreCheckpoint accepts.
        /// </summary>
        private int rerolls;
        /// <summary>
        /// Xorshift state; every assignment keeps it non-zero, because xorshift maps zero to zero
        /// forever.
        /// </summary>
        private uint randomState;
        /// <summary>
        /// Seconds of regeneration accumulated since the last heal tick.
        /// </summary>
        private float regenerationTimer;

        public static SurvivorUpgrades Instance { get; private set; }

        public event Action Changed;

        public int OfferCount => offers.Length;

        /// <summary>
        /// Removing the handler before adding it leaves exactly one sceneLoaded subscription
        /// however often boot runs, and Install also covers the scene that is already loaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= Loaded;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += Loaded;
            Install();
        }

        private static void Loaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
            => Install();

        private static void Install()
        {
            // The component is added only when a VoxelHud exists and does not already carry one,
            // so each HUD gets at most one.
            VoxelHud hud = FindFirstObjectByType<VoxelHud>();
            if (hud != null && hud.GetComponent<SurvivorUpgrades>() == null)
                hud.gameObject.AddComponent<SurvivorUpgrades>();
        }

        private void Awake()
        {
            Instance = this;
            economy = FindFirstObjectByType<RunEconomy>();
            waves = FindFirstObjectByType<WaveManager>();
            // Seeding draws from Unity's shared generator, so its state is saved and put back to
            // leave other random draws unchanged; the int Range excludes its upper bound and
            // starts at 1, so the seed is non-zero.
            UnityEngine.Random.State oldState = UnityEngine.Random.state;
            try { randomState = (uint)UnityEngine.Random.Range(1, int.MaxValue); }
            finally { UnityEngine.Random.state = oldState; }
            RefreshOffers();
        }

        private void OnEnable()
        {
            // waves was found in Awake, which runs before OnEnable.
            if (waves != null) waves.PrepareStarted += OnPreparation;
        }

        private void OnDisable()
        {
            if (waves != null) waves.PrepareStarted -= OnPreparation;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void OnPreparation(WavePlan plan, float duration)
        {
            // A new preparation phase brings the reroll price back to 12 and redraws every slot.
            rerolls = 0;
            RefreshOffers();
            Changed?.Invoke();
        }

        private static bool Valid(SurvivorUpgrade upgrade)
            => (int)upgrade >= 0 && (int)upgrade < UpgradeCount;

        public int Rank(SurvivorUpgrade upgrade)
            => Valid(upgrade) ? ranks[(int)upgrade] : 0;

        public int Cost(SurvivorUpgrade upgrade)
        {
            // int.MaxValue works as a price that can never be paid for invalid or maxed upgrades.
            if (!Valid(upgrade) || Rank(upgrade) >= MaximumRank)
                return int.MaxValue;
            // Example: base 55 at rank 2 costs ceil(55 × 1.96) = 108.
            return Mathf.CeilToInt(BaseCosts[(int)upgrade] * Mathf.Pow(1.4f, Rank(upgrade)));
        }

        public SurvivorUpgrade GetOffer(int slot)
        {
            // Out-of-range slots yield -1, which Valid rejects in BuyOffer.
            if (slot < 0 || slot >= offers.Length) return (SurvivorUpgrade)(-1);
            return (SurvivorUpgrade)offers[slot];
        }

        /// <summary>
        /// Purchases are allowed while the run is running or paused.
        /// </summary>
        private bool CanPurchase => economy != null && GameManager.Instance != null
            && (GameManager.Instance.IsRunning || GameManager.Instance.State == GameState.Paused);

        public bool BuyOffer(int slot)
        {
            SurvivorUpgrade upgrade = GetOffer(slot);
            if (!CanPurchase || !Valid(upgrade) || Rank(upgrade) >= MaximumRank)
                return false;
            // Scrap is spent before the rank rises, so a failed spend changes nothing.
            if (!economy.TrySpend(Cost(upgrade))) return false;
            ranks[(int)upgrade]++;
            // Only the bought slot is redrawn, and the same upgrade may come back in it if it is
            // still below MaximumRank.
            ReplaceOffer(slot);
            Changed?.Invoke();
            Fortress.Audio.FortressAudio.Cue("research");
            return true;
        }

        public bool Reroll()
        {
            // Rerolling is refused once every upgrade is maxed, because nothing would be left to
            // draw.
            if (!CanPurchase || !HasAvailableUpgrade() || !economy.TrySpend(RerollCost))
                return false;
            rerolls = Mathf.Min(100000, rerolls + 1);
            RefreshOffers();
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// The price is 12 scrap plus 8 per reroll this phase, capped at 200: 3 rerolls cost 36,
        /// and from 24 rerolls on it stays at 200.
        /// </summary>
        public int RerollCost => Mathf.Min(200, 12 + rerolls * 8);
        public int CaptureRerolls => rerolls;
        /// <summary>
        /// Exposed as an int for saving; RestoreCheckpoint casts it back unchecked, and a saved 0
        /// selects the legacy hash instead.
        /// </summary>
        public int CaptureRandomState => unchecked((int)randomState);

        private bool HasAvailableUpgrade()
        {
            foreach (int rank in ranks)
                if (rank < MaximumRank) return true;
            return false;
        }

        private void RefreshOffers()
        {
            // Clearing all slots first means only slots already filled in this pass block an id,
            // so a refresh may offer the same upgrades again.
            for (int index = 0; index < offers.Length; index++) offers[index] = -1;
            for (int slot = 0; slot < offers.Length; slot++) ReplaceOffer(slot);
        }

        private void ReplaceOffer(int slot)
        {
            // The slot's current id is released first so it can be drawn again.
            offers[slot] = -1;
            var available = new List<int>(UpgradeCount);
            for (int id = 0; id < UpgradeCount; id++)
            {
                // Maxed upgrades and ids held by other slots are skipped; when none remain, the
                // slot stays -1.
                if (ranks[id] >= MaximumRank || Array.IndexOf(offers, id) >= 0)
                    continue;
                available.Add(id);
            }
            offers[slot] = available.Count > 0 ? available[NextIndex(available.Count)] : -1;
        }

        private int NextIndex(int count)
        {
            const uint xorShiftMaximum = uint.MaxValue;
            // Rejection sampling: xorshift from a non-zero state yields 1..uint.MaxValue, and
            // accepting only 1..rejectionLimit, a multiple of count, keeps (value - 1) % count
            // uniform. For count 10 the limit is 4294967290, so the top five values are redrawn;
            // for count 3 nothing is rejected.
            uint rejectionLimit = xorShiftMaximum - xorShiftMaximum % (uint)count;
            do
            {
                randomState ^= randomState << 13;
                randomState ^= randomState >> 17;
                randomState ^= randomState << 5;
            } while (randomState > rejectionLimit);
            return (int)((randomState - 1u) % (uint)count);
        }

        private static uint LegacyRandomState(int[] savedRanks, int[] savedOffers, int savedRerolls)
        {
            unchecked
            {
                // An FNV-1a style fold over whole int values, using the 32-bit FNV offset basis
                // and prime, derives a generator state for checkpoints saved without one.
                uint hash = 2166136261u;
                if (savedRanks != null)
                    foreach (int value in savedRanks) hash = (hash ^ (uint)value) * 16777619u;
                if (savedOffers != null)
                    foreach (int value in savedOffers) hash = (hash ^ (uint)value) * 16777619u;
                hash = (hash ^ (uint)savedRerolls) * 16777619u;
                // A zero hash would stall xorshift, so it is replaced by a fixed non-zero
                // constant.
                return hash == 0 ? 0x9e3779b9u : hash;
            }
        }

        public int[] CaptureRanks() => (int[])ranks.Clone();
        public int[] CaptureOffers() => (int[])offers.Clone();

        public void RestoreCheckpoint(int[] savedRanks, int[] savedOffers, int savedRerolls, int savedRandomState = 0)
        {
            // With both arrays null the run resets to fresh: no ranks, no rerolls, and new offers
            // drawn from the saved or hash-derived state.
            if (savedRanks == null && savedOffers == null)
            {
                Array.Clear(ranks, 0, ranks.Length);
                rerolls = 0;
                regenerationTimer = 0f;
                randomState = savedRandomState == 0 ? LegacyRandomState(null, null, 0) : unchecked((uint)savedRandomState);
                RefreshOffers();
                Changed?.Invoke();
                return;
            }

            // All checks run before any field is written, so an invalid checkpoint throws and
            // leaves the current state untouched.
            if (savedRanks == null || savedRanks.Length != UpgradeCount ||
                savedOffers == null || savedOffers.Length != offers.Length ||
                savedRerolls < 0 || savedRerolls > 100000)
                throw new ArgumentException("Invalid survivor checkpoint");
            foreach (int rank in savedRanks)
                if (rank < 0 || rank > MaximumRank)
                    throw new ArgumentException("Invalid survivor rank");
            var offeredIds = new HashSet<int>();
            foreach (int offer in savedOffers)
            {
                // Each offer must be -1, or an id below UpgradeCount that is neither maxed nor
                // repeated.
                if (offer < -1 || offer >= UpgradeCount ||
                    (offer >= 0 && (savedRanks[offer] >= MaximumRank || !offeredIds.Add(offer))))
                    throw new ArgumentException("Invalid survivor offer");
            }
            Array.Copy(savedRanks, ranks, ranks.Length);
            // Saved offers are copied as they are rather than redrawn.
            Array.Copy(savedOffers, offers, offers.Length);
            rerolls = savedRerolls;
            // A saved state of 0 means none was stored, so one is derived from the restored data.
            randomState = savedRandomState == 0 ? LegacyRandomState(savedRanks, savedOffers, savedRerolls) : unchecked((uint)savedRandomState);
            regenerationTimer = 0f;
            Changed?.Invoke();
        }

        /// <summary>
        /// Example: Power rank 5 gives a damage multiplier of 1.5.
        /// </summary>
        public float DamageMultiplier => 1f + 0.1f * Rank(SurvivorUpgrade.Power);
        public float AttackSpeedMultiplier => 1f + 0.05f * Rank(SurvivorUpgrade.Haste);
        public int IncomeBonus => 2 * Rank(SurvivorUpgrade.Income);
        public float BountyMultiplier => 1f + 0.15f * Rank(SurvivorUpgrade.Bounty);
        /// <summary>
        /// Each Plating rank keeps 94% of the previous damage; from rank 15 (0.94^15 ≈ 0.395) the
        /// 0.4 floor applies.
        /// </summary>
        public float IncomingDamageMultiplier => Mathf.Max(0.4f, Mathf.Pow(0.94f, Rank(SurvivorUpgrade.Plating)));

        private void Update()
        {
            int strength = Rank(SurvivorUpgrade.Regeneration);
            // Regeneration ticks only while the run is running and game time advances, so a pause
            // or zero time scale stops it.
            if (strength == 0 || GameManager.Instance == null || !GameManager.Instance.IsRunning || Time.deltaTime <= 0f)
                return;
            regenerationTimer += Time.deltaTime;
            if (regenerationTimer < 1f) return;
            // Healing comes in one-second batches: strength 3 after 1.02 s heals 3.06, which keeps
            // the rate at strength per second.
            float amount = regenerationTimer * strength;
            regenerationTimer = 0f;
            FortressCore core = GameManager.Instance.FortressCore;
            Health coreHealth = core != null ? core.Health : null;
            // The core is healed here and excluded in the loop below, so it gets exactly one heal
            // per tick.
            coreHealth?.Heal(amount);
            foreach (Building building in BuildingRegistry.Buildings)
                if (building != null && building.Health != null && building.Health != coreHealth && building.Health.IsAlive)
                    building.Health.Heal(amount);
        }

        public void ResolveAttack(Enemy attacker, IDamageable target, float armorAdjustedDamage)
        {
            // Dead targets and zero, negative, NaN or infinite damage are ignored.
            if (target == null || !target.IsAlive || armorAdjustedDamage <= 0f ||
                float.IsNaN(armorAdjustedDamage) || float.IsInfinity(armorAdjustedDamage)) return;

            // Only Health targets show how much was actually lost; any other IDamageable takes the
            // reduced damage but triggers no reactions, because received stays 0.
            Health targetHealth = target as Health;
            // Read before TakeDamage so received and the reaction direction reflect the moment of
            // the hit.
            float healthBefore = targetHealth != null ? targetHealth.CurrentHealth : 0f;
            Vector3 targetPosition = targetHealth != null ? targetHealth.transform.position : Vector3.zero;
            target.TakeDamage(armorAdjustedDamage * IncomingDamageMultiplier);

            float received = targetHealth != null ? Mathf.Max(0f, healthBefore - targetHealth.CurrentHealth) : 0f;
            if (received <= 0f || attacker == null || !attacker.IsAlive) return;

            // Leech heals min(2 × rank, half of what was received): rank 3 with 10 received heals
            // 5. Destroyed targets are not healed.
            if (targetHealth.IsAlive)
                targetHealth.Heal(Mathf.Min(2f * Rank(SurvivorUpgrade.LeechShell), received * 0.5f));

            // Direction from the target to the attacker, passed to the element impacts.
            Vector3 reaction = attacker.transform.position - targetPosition;
            int thorns = Rank(SurvivorUpgrade.Thorns);
            // Thorns still fire when the target was destroyed: rank 2 after 50 received deals 12 +
            // 4 = 16 physical damage.
            if (thorns > 0)
                DefenseDamageStatistics.Apply(attacker.HealthComponent, 6f * thorns + received * 0.04f * thorns, CannonElement.Physical);
            // A kill by thorns ends the reaction before any element effect.
            if (!attacker.IsAlive) return;

            int poison = Rank(SurvivorUpgrade.PoisonShell);
            int frost = Rank(SurvivorUpgrade.FrostShell);
            if (poison > 0 || frost > 0)
            {
                // An ElementStatus is added if missing before Impact is called on the attacker.
                if (attacker.GetComponent<ElementStatus>() == null)
                    attacker.gameObject.AddComponent<ElementStatus>();
                if (poison > 0) ElementStatus.Impact(attacker, CannonElement.Poison, 3f * poison, reaction, false);
                // Frost is skipped if poison already killed the attacker.
                if (frost > 0 && attacker.IsAlive) ElementStatus.Impact(attacker, CannonElement.Ice, frost, reaction, false);
            }
        }

        /// <summary>
        /// Display title per upgrade; values outside the listed cases, such as an empty slot's -1,
        /// get the fallback.
        /// </summary>
        public static string Title(SurvivorUpgrade upgrade)
        {
            switch (upgrade)
            {
                case SurvivorUpgrade.Thorns: return "Шипы";
                case SurvivorUpgrade.Plating: return "Бронепластины";
                case SurvivorUpgrade.Regeneration: return "Саморемонт";
                case SurvivorUpgrade.PoisonShell: return "Ядовитый панцирь";
                case SurvivorUpgrade.FrostShell: return "Ледяной панцирь";
                case SurvivorUpgrade.LeechShell: return "Живой панцирь";
                case SurvivorUpgrade.Income: return "Снабжение";
                case SurvivorUpgrade.Bounty: return "Трофеи";
                case SurvivorUpgrade.Power: return "Огневая мощь";
                case SurvivorUpgrade.Haste: return "Быстрая перезарядка";
            }
            return "Изучено";
        }

        /// <summary>
        /// Values outside the listed cases, including -1, get the fallback text.
        /// </summary>
        public static string Description(SurvivorUpgrade upgrade)
        {
            switch (upgrade)
            {
                case SurvivorUpgrade.Thorns: return "За ранг: ответ на укус — 6 урона + 4% потерянного HP. Работает и при разрушении.";
                case SurvivorUpgrade.Plating: return "Каждый ранг снижает оставшийся урон укусов на 6%. Предел защиты: 60%.";
                case SurvivorUpgrade.Regeneration: return "За ранг: ядро и каждая живая постройка восстанавливают 1 HP/сек.";
                case SurvivorUpgrade.PoisonShell: return "За ранг: атакующий получает удар ядом силой 3; яд длится 4 сек. и ослабляет лечение.";
                case SurvivorUpgrade.FrostShell: return "За ранг: ответный ледяной удар силой 1. Замедляет атакующего на 40% на 2 сек.";
                case SurvivorUpgrade.LeechShell: return "За ранг: пережившая укус постройка лечится на 2 HP, максимум 50% полученного урона.";
                case SurvivorUpgrade.Income: return "За ранг: +2 лома к каждому тику дохода. Первый ранг окупается примерно за 98 игровых секунд.";
                case SurvivorUpgrade.Bounty: return "За ранг: +15% к награде за уничтоженного врага.";
                case SurvivorUpgrade.Power: return "За ранг: +10% урона всем пушкам.";
                case SurvivorUpgrade.Haste: return "За ранг: +5% скорости стрельбы всех пушек.";
            }
            return "Все ранги этого улучшения изучены.";
        }
    }
}
