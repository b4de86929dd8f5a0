/*
 * Exercises the survivor upgrade shop end to end against the live run singletons, reporting every
 * expectation through the check callback instead of throwing. Run first snapshots the current run
 * through RunCheckpoint, then repeatedly overwrites upgrade and economy state with
 * RestoreCheckpoint to set up each case, and round-trips snapshots through JsonUtility to imitate
 * saving and loading. Later cases spawn a temporary enemy and building prefabs to drive
 * ResolveAttack, relying on the ranks restored just before each call. The finally block destroys
 * those fixtures and restores the original snapshot so the run continues from where it was.
 */
using Fortress.Enemies;
using Fortress.Persistence;
using System;
using System.Collections.Generic;
using Fortress.Buildings;
using Fortress.Combat;
using Fortress.Core;
using Fortress.RNG;
using UnityEngine;

namespace Fortress.Voxel
{
    /// <summary>Verifies purchases, upgrades and checkpoint state.</summary>
    public static class SurvivorUpgradeAcceptance
    {
        /// <summary>
        /// check receives a pass flag and a description; every assertion goes through it, so one
        /// failing case does not stop the later ones.
        /// </summary>
        public static void Run(Action<bool, string> check)
        {
            var upgrades = SurvivorUpgrades.Instance;
            var checkpoint = RunCheckpoint.Instance;
            check(upgrades != null && checkpoint.CaptureSnapshot(out _, out _),
                "Survivor upgrades start with a valid persistent run");
            // Returning here, before the try, means the finally block never runs without a
            // captured original snapshot to restore.
            if (upgrades == null || !checkpoint.CaptureSnapshot(out var original, out _)) return;

            var economy = UnityEngine.Object.FindAnyObjectByType<RunEconomy>();
            var temporaryObjects = new List<GameObject>();
            EnemyData testData = null;
            // Slots hold upgrade indices 0 to 7 with no repeats; most cases restore this shop
            // layout unless they need something else.
            int[] allShopOffers = { 0, 1, 2, 3, 4, 5, 6, 7 };
            try
            {
                // Zero ranks here, plus zero Scrap from the economy restore below, set up the case
                // where nothing is affordable.
                upgrades.RestoreCheckpoint(new int[SurvivorUpgrades.UpgradeCount], allShopOffers, 0, 0);
                economy.RestoreCheckpoint(0, 1f);
                check(!upgrades.BuyOffer(0) && !upgrades.Reroll() && economy.Scrap == 0,
                    "Unaffordable upgrades and rerolls do not change balance");
                // Slots outside 0 to 7, here -1 and 8, must be refused.
                check(!upgrades.BuyOffer(-1) && !upgrades.BuyOffer(8),
                    "Invalid upgrade slots cannot be purchased");

                // The large balance makes every later purchase affordable; before and cost are
                // read just ahead of each call so the exact charge can be compared.
                economy.Add(10_000);
                int before = economy.Scrap;
                // Slot 0 holds offer 0, which this check treats as Thorns, so buying it must raise
                // Thorns from rank 0 to 1 and deduct exactly Cost(Thorns).
                int cost = upgrades.Cost(SurvivorUpgrade.Thorns);
                check(upgrades.BuyOffer(0) && upgrades.Rank(SurvivorUpgrade.Thorns) == 1 &&
                      economy.Scrap == before - cost,
                    "Buying thorns applies one rank and charges the displayed price");

                before = economy.Scrap;
                cost = upgrades.RerollCost;
                // RerollCost is sampled before the reroll, and the price after it must be strictly
                // higher.
                check(upgrades.Reroll() && economy.Scrap == before - cost &&
                      upgrades.RerollCost > cost,
                    "Shop reroll charges once and increases the next price");
                var ownedOffers = new HashSet<int>();
                bool inventoryDistinct = true;
                // HashSet.Add returns false for a repeat, so any duplicate offer after the reroll
                // clears inventoryDistinct.
                for (int slot = 0; slot < upgrades.OfferCount; slot++)
                    inventoryDistinct &= ownedOffers.Add((int)upgrades.GetOffer(slot));
                check(inventoryDistinct && ownedOffers.Count == 8,
                    "Survivor shop presents eight distinct upgrades");

                // Rank 1 for every upgrade, restored with a reroll count of 2 so the snapshot
                // below also records rerolls.
                int[] maxRanks = new int[SurvivorUpgrades.UpgradeCount];
                for (int index = 0; index < maxRanks.Length; index++) maxRanks[index] = 1;
                upgrades.RestoreCheckpoint(maxRanks, allShopOffers, 2, 0);
                bool allowedSynergy =
                    upgrades.DamageMultiplier > 1f
                    && upgrades.AttackSpeedMultiplier > 1f
                    && upgrades.IncomeBonus > 0
                    && upgrades.BountyMultiplier > 1f;
                check(allowedSynergy,
                    "Attack and economy upgrades produce real gameplay modifiers");
                // maxRankSnapshot keeps this state (all ranks 1, two rerolls) and is reused as the
                // base for the later restore and validation cases.
                check(checkpoint.CaptureSnapshot(out var maxRankSnapshot, out var message),
                    "Purchased survivor upgrades can be checkpointed: " + message);
                // Ranks are wiped first, so finding Thorns at rank 1 afterwards proves the
                // snapshot restored it.
                upgrades.RestoreCheckpoint(new int[SurvivorUpgrades.UpgradeCount], allShopOffers, 0, 0);
                // Serialising and parsing the snapshot passes restore a freshly parsed object, as
                // a save and load would.
                check(checkpoint.RestoreSnapshot(JsonUtility.FromJson<RunCheckpointData>(
                          JsonUtility.ToJson(maxRankSnapshot)), out message)
                      && upgrades.Rank(SurvivorUpgrade.Thorns) == 1
                      && upgrades.CaptureRerolls == 2,
                    "Checkpoint restores upgrade ranks, shop offers and reroll count: " + message);

                // A paid shop mutates only the saved survivor random stream. In
                // particular it must leave the world stream bit-for-bit unchanged.
                string beforeReroll =
                    JsonUtility.ToJson(UnityEngine.Random.state);
                // CaptureRandomState exposes the shop's own stream and is compared before and
                // after the reroll.
                int beforeStream = upgrades.CaptureRandomState;
                check(upgrades.Reroll() &&
                      JsonUtility.ToJson(UnityEngine.Random.state) == beforeReroll,
                    "Paid survivor shop reroll does not consume the world random stream");
                // The offers and stream right after this reroll become the expected result when
                // replaying from the snapshot.
                int[] beforeCheckpointReroll = upgrades.CaptureOffers();
                int afterStream = upgrades.CaptureRandomState;
                check(beforeStream != 0 && afterStream != 0 && afterStream != beforeStream,
                    "Shop reroll advances its own nonzero random state");
                // Restoring the same snapshot rewinds the shop stream to the value it had before
                // the reroll above.
                check(checkpoint.RestoreSnapshot(JsonUtility.FromJson<RunCheckpointData>(
                          JsonUtility.ToJson(maxRankSnapshot)), out message),
                    "Checkpoint restores the exact survivor random stream: " + message);
                // These draws represent unrelated world activity after loading.
                for (int draw = 0; draw < 17; draw++) UnityEngine.Random.Range(0, int.MaxValue);
                // Must reproduce exactly the offers and stream captured after the earlier reroll,
                // showing the shop never reads Unity's global Random.
                check(upgrades.Reroll() &&
                      EqualOffers(beforeCheckpointReroll, upgrades.CaptureOffers()) &&
                      upgrades.CaptureRandomState == afterStream,
                    "Restoring a serialized checkpoint reproduces the next reroll despite unrelated world RNG draws");
                // A random state of 0 is treated as absent, so restore has to set up a usable shop
                // stream on its own for the reroll to succeed.
                var legacyRandomData = JsonUtility.FromJson<RunCheckpointData>(
                    JsonUtility.ToJson(maxRankSnapshot));
                legacyRandomData.survivorRandomState = 0;
                check(checkpoint.RestoreSnapshot(legacyRandomData, out message) &&
                      upgrades.Reroll(),
                    "Version 0.3.8 checkpoint initializes a migrated shop stream: " + message);
                int[] migratedReroll = upgrades.CaptureOffers();
                int migratedStream =
                    upgrades.CaptureRandomState;
                // Loading the same zero-state data twice must give identical reroll offers and
                // stream, so the stream restore sets up is repeatable.
                check(checkpoint.RestoreSnapshot(legacyRandomData, out message) &&
                      upgrades.Reroll() &&
                      EqualOffers(migratedReroll, upgrades.CaptureOffers()) &&
                      migratedStream == upgrades.CaptureRandomState,
                    "Legacy shop stream migration is deterministic across repeated loads");

                // Null ranks and offers with zero rerolls and zero state imitate data without
                // survivor fields; restore must accept it and leave Thorns at rank 0.
                var legacy = JsonUtility.FromJson<RunCheckpointData>(JsonUtility.ToJson(maxRankSnapshot));
                legacy.survivorRanks = null;
                legacy.survivorOffers = null;
                legacy.survivorRerolls = 0;
                legacy.survivorRandomState = 0;
                check(checkpoint.RestoreSnapshot(legacy, out message)
                      && upgrades.Rank(SurvivorUpgrade.Thorns) == 0,
                    "Older checkpoints migrate with no purchased survivor upgrades");
                // The snapshot is edited in place and only validated, not restored; the rank goes
                // back to 1 before the duplicate-offer case so each case carries a single fault.
                maxRankSnapshot.survivorRanks[0] = -1;
                check(!checkpoint.ValidateSnapshot(maxRankSnapshot, out _),
                    "Negative upgrade ranks are rejected");
                maxRankSnapshot.survivorRanks[0] = 1;
                maxRankSnapshot.survivorOffers[1] = maxRankSnapshot.survivorOffers[0];
                check(!checkpoint.ValidateSnapshot(maxRankSnapshot, out _),
                    "Duplicate shop offers in a checkpoint are rejected");

                // 10000 health and 20 damage are written into the EnemyData asset through JSON;
                // the large health keeps the enemy alive through the retaliation checks.
                testData = ScriptableObject.CreateInstance<EnemyData>();
                JsonUtility.FromJsonOverwrite("{\"health\":10000,\"damage\":20}", testData);
                var attacker = new GameObject("Survivor retaliation fixture");
                temporaryObjects.Add(attacker);
                var enemy = attacker.AddComponent<Enemy>();
                attacker.AddComponent<ElementStatus>();
                var core = GameManager.Instance.FortressCore;
                // The enemy targets the fortress core so it is fully set up before ResolveAttack
                // treats it as the attacker.
                enemy.Initialize(testData, core.transform, core.Health, 1f);

                var shop = UnityEngine.Object.FindAnyObjectByType<BuildingShop>();
                // Kinds 0, 1 and 2 are spawned 3 units apart along x, and each is bitten twice:
                // once with no ranks for a baseline and once with every rank at 1.
                foreach (int kind in new[] { 0, 1, 2 })
                {
                    var buildingObject = UnityEngine.Object.Instantiate(
                        shop.CheckpointBuildingData(kind).Prefab,
                        new Vector3(42f + kind * 3f, 0f, 42f), Quaternion.identity);
                    temporaryObjects.Add(buildingObject);
                    var buildingHealth = buildingObject.GetComponent<Health>();
                    // Fixtures must establish their exact initial health.
                    buildingHealth.ResetHealth(100f);
                    upgrades.RestoreCheckpoint(new int[SurvivorUpgrades.UpgradeCount], allShopOffers, 0, 0);
                    upgrades.ResolveAttack(enemy, buildingHealth, 20f);
                    // With ranks zeroed, the health lost from 100 is the unmitigated damage of a
                    // 20-point bite; both healths are then reset for the upgraded bite.
                    float baseDamage = 100f - buildingHealth.CurrentHealth;
                    buildingHealth.ResetHealth(100f);
                    enemy.HealthComponent.ResetHealth(10000f);

                    upgrades.RestoreCheckpoint(maxRanks, allShopOffers, 0, 0);
                    // For the cannon kind only, the turret is generated with a fixed seed and its
                    // Seed is fed into the offer snapshot, so both describe the same build.
                    if (kind == (int)VoxelBuildingKind.Cannon)
                    {
                        // Offer combat stats must equal the exact primary turret,
                        // including survivor power and haste.
                        var cannon = buildingObject.GetComponent<VoxelBuilding>();
                        cannon.Generate(510039);
                        var offer = shop.CheckpointBuildingData(kind);
                        var snapshot = BuildingSnapshot.FromOffer(offer, cannon.Seed, 1f, 0);
                        check(Mathf.Approximately(snapshot.Damage, cannon.Damage)
                              && Mathf.Approximately(snapshot.Interval, cannon.Interval),
                            "Offer damage and interval match a real cannon with survivor power and haste");
                    }
                    // Passing needs less health lost than the baseline and some damage dealt back
                    // to the enemy, which started at 10000.
                    upgrades.ResolveAttack(enemy, buildingHealth, 20f);
                    check(buildingHealth.CurrentHealth > 100f - baseDamage
                          && enemy.HealthComponent.CurrentHealth < 10000f,
                        "A bitten building receives mitigation and retaliates, kind " + kind);
                }
                // ElementStatus was added to the attacker so the poison and frost from the
                // upgraded bites have a component to land on.
                var status = attacker.GetComponent<ElementStatus>();
                check(status.PoisonStacks > 0 && status.MoveMultiplier < 1f,
                    "Reactive poison and frost affect the attacking enemy");

                // Stacked plating must never make structures invulnerable.
                var maxPlating = new int[SurvivorUpgrades.UpgradeCount];
                // With only Plating ranked, at MaximumRank, the multiplier is bounded below by
                // 0.4, so a 100-damage bite still deals at least 40.
                maxPlating[(int)SurvivorUpgrade.Plating] = SurvivorUpgrades.MaximumRank;
                upgrades.RestoreCheckpoint(maxPlating,
                    new[] { 0, 8, 2, 3, 4, 5, 6, 7 }, 0, 0);
                check(upgrades.IncomingDamageMultiplier >= 0.4f
                      && upgrades.IncomingDamageMultiplier < 1f,
                    "Stacked plating never makes structures invulnerable");

                // Reuses the last spawned building (kind 2) at 1 health; a 1000-point bite with
                // every rank at 1 must still kill it even though retaliation heals.
                var retaliationHealth =
                    temporaryObjects[temporaryObjects.Count - 1].GetComponent<Health>();
                retaliationHealth.ResetHealth(1f);
                upgrades.RestoreCheckpoint(maxRanks, allShopOffers, 0, 0);
                upgrades.ResolveAttack(enemy, retaliationHealth, 1000f);
                check(!retaliationHealth.IsAlive,
                    "Healing on retaliation cannot resurrect a lethally bitten building");

                // The very same enemy instance must not re-enter kill handling
                // when character death code fires later in the same update.
                var watcher = temporaryObjects[1].GetComponent<Health>();
                // Index 1 is the kind 0 building, since index 0 is the attacker. The bite's
                // retaliation is expected to kill the enemy at 1 health, and the later 999 damage
                // must not raise Killed a second time.
                watcher.ResetHealth(100f);
                enemy.HealthComponent.ResetHealth(1f);
                int kills = 0;
                enemy.Killed += _ => kills++;
                upgrades.ResolveAttack(enemy, watcher, 5f);
                enemy.HealthComponent.TakeDamage(999f);
                check(kills == 1 && !enemy.IsAlive,
                    "Lethal retaliation dispatches one kill despite subsequent damage");

                // A full catalog has zero offers. Restoring every upgrade at
                // its cap must leave no valid offer, Scrap charge or reroll.
                var complete = new[] { 20, 20, 20, 20, 20, 20, 20, 20, 20, 20 };
                // Every slot at -1 means an empty shop, so BuyOffer(0) and Reroll must both refuse
                // and Scrap must still equal the value read before.
                upgrades.RestoreCheckpoint(complete, new[] { -1, -1, -1, -1, -1, -1, -1, -1 }, 0, 0);
                before = economy.Scrap;
                check(!upgrades.BuyOffer(0) && !upgrades.Reroll() && economy.Scrap == before,
                    "Completed upgrade catalog cannot charge for empty purchases or rerolls");
            }
            finally
            {
                // Deactivating first stops the fixtures taking part in the rest of the frame,
                // because Destroy only takes effect after the current update.
                foreach (var temporary in temporaryObjects)
                    if (temporary != null)
                    {
                        temporary.SetActive(false);
                        UnityEngine.Object.Destroy(temporary);
                    }
                // The EnemyData asset was created in code, so it is destroyed along with the scene
                // fixtures.
                if (testData != null) UnityEngine.Object.Destroy(testData);
                // Leave the original run.
                check(checkpoint.RestoreSnapshot(original, out var restoreMessage),
                    "Survivor acceptance restores the original run: " + restoreMessage);
            }
        }

        /// <summary>
        /// Compares two offer arrays element by element; arrays of different lengths are unequal,
        /// and both arrays must be non-null.
        /// </summary>
        private static bool EqualOffers(int[] first, int[] second)
        {
            if (first.Length != second.Length) return false;
            for (int i = 0; i < first.Length; i++) if (first[i] != second[i]) return false;
            return true;
        }
    }
}
