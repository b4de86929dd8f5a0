/*
 * Checks what the player can do between waves: automatic and chosen cannon merges, wreck repair,
 * opening new territory, perks, forge research and survivor upgrades. For cell (x, y), the Cannon
 * helper instantiates the shop's cannon prefab at world position (2x, 0, 2y) and binds it to that
 * stack cell. It then restores it from a SavedBuilding with the given seed and level, so a test
 * gets an exact cannon without paying for it. Each test then drives the game through Do and reads
 * the singletons and components those actions changed.
 */
using Fortress.Buildings;
using Fortress.Core;
using Fortress.Persistence;
using Fortress.RNG;
using Fortress.Voxel;
using Fortress.Waves;
using UnityEngine;
using Xunit;

namespace Fortress.Tests
{
    public class BetweenWavesTests
    {
        /// <summary>A cannon from the shop's own prefab, restored as a checkpoint would restore it.</summary>
        static VoxelBuilding Cannon(Vector2Int cell, int seed, int level)
        {
            var data = GameRun.Find<BuildingShop>().CheckpointBuildingData((int)VoxelBuildingKind.Cannon);
            var go = Object.Instantiate(data.Prefab, new Vector3(cell.x * 2, 0, cell.y * 2), Quaternion.identity);
            // The registry is notified only after the restore, so it sees the cannon with its seed
            // and level already set.
            go.GetComponent<BuildingStackMember>().Configure(cell, 0, 0, 1f);
            var voxel = go.GetComponent<VoxelBuilding>();
            voxel.RestoreCheckpoint(new SavedBuilding { seed = seed, level = level, quality = 1, cadence = 1, range = 1, weaponId = -1 });
            BuildingRegistry.NotifyChanged();
            return voxel;
        }

        [Fact]
        public void EqualCannonsMergeAutomaticallyIntoTheElevatedOne()
        {
            using var game = GameRun.Started();
            AutoMergeAcceptance.Run(GameRun.Check);

            var inspector = GameRun.Find<BuildingInspector>();
            Cannon(new Vector2Int(1, 1), 1001, 1);
            // Tapping world (2,0,2) selects the cannon on cell (1,1).
            game.Do("wait 0.2", "tapworld 2 0 2", "wait 0.2");
            Assert.NotNull(inspector.Selected);
            int cleared = 0;
            inspector.SelectionChanged += snapshot => cleared++;
            // A second cannon with the same seed 1001 and level 1 causes an automatic merge within
            // the wait. The merge must clear the selection exactly once, and ReferenceEquals
            // checks the stored reference itself rather than any equality operator the engine
            // Object type defines.
            Cannon(new Vector2Int(-1, -1), 1001, 1);
            game.Do("wait 0.2");
            Assert.Equal(1, cleared);
            Assert.True(ReferenceEquals(inspector.Selected, null));
        }

        [Fact]
        public void ArsenalMergesAChosenPairAndRepairsAWreckForItsCost()
        {
            using var game = GameRun.Started();
            var economy = GameRun.Find<RunEconomy>();
            GameManager.Instance.SetPaused(true);
            var target = Cannon(new Vector2Int(1, 1), 1001, 1);
            var donor = Cannon(new Vector2Int(-1, -1), 1001, 1);
            // Arsenal rows are matched by their full label: weapon title, placement, level, damage
            // formatted with 0.# (12.5 stays 12.5, 12.0 shows as 12) and the cell.
            game.Do("click merge-open", "wait 0.2", $"click {target.Weapon.Title} · на земле · LV 1 · {target.Damage:0.#} УРОН · 1,1",
                $"click {donor.Weapon.Title} · на земле · LV 1 · {donor.Damage:0.#} УРОН · -1,-1", "click ОБЪЕДИНИТЬ БЕСПЛАТНО", "wait 0.2");
            // The chosen merge raises the target to level 2 and deactivates the donor.
            Assert.Equal(2, target.Level);
            Assert.False(donor.gameObject.activeSelf);

            // Once broken, the cannon is offered for repair at its RepairCost after the arsenal is
            // reopened, and the repair takes exactly that much scrap.
            CannonWreck.Break(target.GetComponent<Building>());
            int cost = target.GetComponent<CannonWreck>().RepairCost, scrap = economy.Scrap;
            game.Do("click arsenal-close", "wait 0.2", "click merge-open", "wait 0.2");
            Assert.Contains($"ПОЧИНИТЬ {cost} лома", game.Do("ui"));
            game.Do($"click {target.Weapon.Title} · LV 2 · ПОЧИНИТЬ {cost} лома");
            Assert.False(target.GetComponent<CannonWreck>().IsBroken);
            Assert.Equal(scrap - cost, economy.Scrap);
        }

        [Fact]
        public void ArsenalMassOpensANewRegionThatCanBeBuiltOn()
        {
            using var game = GameRun.Started();
            FrontierAcceptance.Run(GameRun.Check);
            var territory = ArsenalTerritory.Instance;
            int cells = territory.OpenCells;
            // The level-3 cannon brings a perk choice, which is answered first. Opening the east
            // region then adds six cells, including cell (2,0).
            Cannon(new Vector2Int(0, 1), 77, 3);
            game.Do("wait 0.2", "click perk-card-0", "wait 0.2", "click territory-open", "wait 0.2", "click ВОСТОК", "click arsenal-confirm", "click arsenal-close", "wait 0.2");
            Assert.Equal(cells + 6, territory.OpenCells);
            Assert.True(territory.Contains(new Vector2Int(2, 0)));
            // Walls tapped at world x 2 and x 4 land on cells (1,0) and (2,0), so the second one
            // stands in the new region.
            game.Do("click offer-action-0", "tapworld 2 0 0", "wait 0.2", "click offer-action-0", "tapworld 4 0 0", "wait 0.2");
            Assert.True(GameRun.Find<BuildingGrid>().TryGetTopBuilding(new Vector2Int(2, 0), out _, out _));
        }

        [Fact]
        public void FirstLevelThreeCannonOffersOnePerkPairAndItIsClaimedOnce()
        {
            using var game = GameRun.Started();
            var perks = FortressPerkSystem.Instance;
            var shop = GameRun.Find<BuildingShop>();
            int seed = shop.GetOfferSeed(0);
            Cannon(new Vector2Int(0, 1), 77, 3);
            Assert.Contains("РЕЗЕРВ ЧЕРТЕЖЕЙ", game.Do("wait 0.3", "ui"));
            game.Do("click perk-card-0", "wait 0.2");
            Assert.True(perks.BlueprintReserve);
            // Choosing the perk rerolls the first offer's seed. After that, a second Choose is
            // refused and a second level-3 cannon brings no cards, so the choice happens only
            // once.
            Assert.NotEqual(seed, shop.GetOfferSeed(0));
            Assert.False(perks.Choose(FortressPerk.ForgeEfficiency));
            Cannon(new Vector2Int(0, -1), 78, 3);
            Assert.DoesNotContain("perk-card", game.Do("wait 0.3", "ui"));
            Assert.False(perks.ChoicePending);
        }

        [Fact]
        public void ForgeResearchNeedsAForgeAndStrengthensThatElementAtOnce()
        {
            using var game = GameRun.Started();
            var forge = ForgeResearch.Instance;
            var economy = GameRun.Find<RunEconomy>();
            int seed = 1;
            while (new CannonRoll(seed).Element != CannonElement.Physical) seed++;
            var cannon = Cannon(new Vector2Int(0, 1), seed, 1);
            float damage = cannon.Damage;
            // With no forge built, the upgrade is refused. The 200 added scrap pays for
            // offer-action-2, placed on cell (1,0) before the forge panel opens.
            Assert.False(forge.Upgrade(CannonElement.Physical));

            economy.Add(200);
            game.Do("click offer-action-2", "tapworld 2 0 0", "wait 0.2", "click forge-open", "wait 0.2");
            int scrap = economy.Scrap, cost = forge.Cost(CannonElement.Physical);
            game.Do("click УЛУЧШИТЬ", "wait 0.2");
            Assert.Equal(1, forge.Rank(CannonElement.Physical));
            Assert.Equal(scrap - cost, economy.Scrap);
            // One rank raises the existing cannon's damage at once by a factor of 1.2, for example
            // from 10 to 12.
            Assert.Equal(damage * 1.2f, cannon.Damage, 3);
        }

        [Fact]
        public void SurvivorUpgradesAreBoughtAndRerolledForTheirCostAndActInTheFight()
        {
            using var game = GameRun.Started();
            var upgrades = SurvivorUpgrades.Instance;
            var economy = GameRun.Find<RunEconomy>();
            // The 400 scrap pays for one purchase and one reroll. Scrap drops first by Cost and
            // then by RerollCost, which is read just before the reroll.
            economy.Add(400);
            game.Do("wait 0.2", "click survivor-open", "wait 0.2");
            SurvivorUpgrade first = upgrades.GetOffer(0);
            int scrap = economy.Scrap, cost = upgrades.Cost(first);
            game.Do("click survivor-offer-0", "wait 0.2");
            Assert.Equal(1, upgrades.Rank(first));
            Assert.Equal(scrap - cost, economy.Scrap);
            int rerollCost = upgrades.RerollCost;
            game.Do("click survivor-reroll", "wait 0.2");
            Assert.Equal(scrap - cost - rerollCost, economy.Scrap);
            SurvivorUpgradeAcceptance.Run(GameRun.Check);
        }
    }
}
