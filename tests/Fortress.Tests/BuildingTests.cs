/*
 * Tests building by tapping the world and the shop's offers, following scrap from the starting
 * 140. The tapworld command takes a world point, and with cells two units apart, (0,0,2) is cell
 * (0,1) beside the core while (2,0,2) is cell (1,1). Top returns the highest building on a cell
 * through BuildingGrid.
 */
using Fortress.Buildings;
using Fortress.Core;
using Fortress.RNG;
using UnityEngine;
using Xunit;

namespace Fortress.Tests
{
    public class BuildingTests
    {
        static Building Top(int x, int y)
        {
            GameRun.Find<BuildingGrid>().TryGetTopBuilding(new Vector2Int(x, y), out Building top, out _);
            return top;
        }

        [Fact]
        public void TapsBuildWallsStackAndMountACannonAndRefusalsSpendNothing()
        {
            using var game = GameRun.Started();
            var economy = GameRun.Find<RunEconomy>();
            var core = GameRun.Find<FortressCore>();

            // Cell (1,1) is refused with a hint to build near the fortress, and scrap stays at
            // 140.
            game.Do("click offer-action-0", "tapworld 2 0 2", "wait 0.2");
            Assert.Equal(140, economy.Scrap);
            Assert.Contains("Стройте рядом с крепостью", game.Do("ui"));

            // The next tap builds a wall without a new click, and a second wall goes on top of it:
            // 140 − 2 × 18 = 104, where 18 is the wall cost that the reroll test shows as 140 −
            // 122. A point just inside the top wall's roof maps back to cell (0,1).
            game.Do("tapworld 0 0 2", "wait 0.2", "click offer-action-0", "tapworld 0 0 2", "wait 0.2");
            Assert.Equal(104, economy.Scrap);
            Assert.Equal(580f, core.Health.MaxHealth);
            Assert.Equal(1, Top(0, 1).GetComponent<BuildingStackMember>().HeightLevel);
            Bounds roof = Top(0, 1).GetComponent<Collider>().bounds;
            Vector3 screen = Camera.main.WorldToScreenPoint(new Vector3(roof.center.x + 0.4f, roof.max.y - 0.05f, roof.center.z));
            Assert.True(GameRun.Find<BuildingPlacer>().TryGetCellAtScreenPosition(screen, out Vector2Int roofCell));
            Assert.Equal(new Vector2Int(0, 1), roofCell);

            // The cannon on the stack is at height level 2, gains range from that height, and
            // costs 70 (104 to 34).
            game.Do("click offer-action-1", "tapworld 0 0 2", "wait 0.2");
            Building cannon = Top(0, 1);
            Assert.NotNull(cannon.GetComponent<Tower>());
            Assert.Equal(2, cannon.GetComponent<BuildingStackMember>().HeightLevel);
            Assert.True(cannon.GetComponent<BuildingStackMember>().WeaponRangeMultiplier > 1f);
            Assert.Equal(34, economy.Scrap);

            // A further wall is refused on the occupied cell and costs nothing; after cancelling,
            // a tap selects the cannon instead.
            game.Do("click offer-action-0", "tapworld 0 0 2", "wait 0.2");
            Assert.Equal(34, economy.Scrap);
            Assert.Contains("КЛЕТКА ЗАНЯТА", game.Do("ui"));

            game.Do("click cancel-build", "wait 0.2", "tapworld 0 0 2", "wait 0.2");
            Assert.Same(cannon, GameRun.Find<BuildingInspector>().Selected);
        }

        [Fact]
        public void ShopRefillsBuiltSlotsAndRerollsForRisingCostsUnlessTheCannonIsLocked()
        {
            using var game = GameRun.Started();
            var economy = GameRun.Find<RunEconomy>();
            var shop = GameRun.Find<BuildingShop>();

            // Building refills only the slot that was used. Locking slot 1 disables the reroll.
            // Rerolls then cost 30 and 50, and the next one costs 80: 122 − 30 = 92 and 92 − 50 =
            // 42.
            int wallSeed = shop.GetOfferSeed(0), cannonSeed = shop.GetOfferSeed(1);
            game.Do("click offer-action-0", "tapworld 0 0 2", "wait 0.2");
            Assert.NotEqual(wallSeed, shop.GetOfferSeed(0));
            Assert.Equal(cannonSeed, shop.GetOfferSeed(1));

            game.Do("click lock-1", "wait 0.2");
            Assert.Contains("[Button #reroll-button] (disabled)", game.Do("ui"));
            Assert.False(shop.TryReroll());

            game.Do("click lock-1", "wait 0.2", "click reroll-button", "wait 0.2");
            Assert.Equal(122 - 30, economy.Scrap);
            Assert.NotEqual(cannonSeed, shop.GetOfferSeed(1));
            game.Do("click reroll-button", "wait 0.2");
            Assert.Equal(92 - 50, economy.Scrap);
            Assert.Equal(80, shop.CurrentRerollCost);
        }
    }
}
