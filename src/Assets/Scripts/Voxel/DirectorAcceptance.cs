/*
 * Samples the wave director's plans to confirm when enemy roles are introduced and that each plan
 * fits its threat budget. It reaches WaveManager's non-public BuildPlan and static GetSpawnWeight
 * by reflection and seeds Unity's global Random with 32 fixed seeds over waves 1 to 12. Per-plan
 * results are folded into flags that are reported once at the end. The global Random state is
 * saved first and put back in finally, so the sampling does not disturb gameplay randomness.
 */
using System;
using System.Reflection;
using Fortress.Enemies;
using Fortress.Waves;
using UnityEngine;

namespace Fortress.Voxel
{
    public static class DirectorAcceptance
    {
        public static void Run(Action<bool,string> check)
        {
            WaveManager manager = UnityEngine.Object.FindFirstObjectByType<WaveManager>();
            EnemySpawner spawner = UnityEngine.Object.FindFirstObjectByType<EnemySpawner>();
            check(manager != null && spawner != null && VoxelBalance.Current != null, "Director fixture has the real wave planner and enemy roster");
            if (manager == null || spawner == null || VoxelBalance.Current == null) return;
            // Both lookups are by name; if either private method is renamed or its parameters
            // change, GetMethod returns null and the Invoke calls below throw.
            MethodInfo planner = typeof(WaveManager).GetMethod("BuildPlan", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo weight = typeof(WaveManager).GetMethod("GetSpawnWeight", BindingFlags.Static | BindingFlags.NonPublic);
            UnityEngine.Random.State previous = UnityEngine.Random.state;
            try
            {
                // Each flag starts at its passing value and is cleared by any failing plan, except
                // laterHasTankAssault, which needs just one plan with two or more tanks after wave
                // 3.
                bool first = true, budget = true, later = true, threeHasOneTank = true, laterHasTankAssault = false;
                for (int seed = 0; seed < 32; seed++)
                {
                    UnityEngine.Random.InitState(91000 + seed);
                    for (int wave = 1; wave <= 12; wave++)
                    {
                        WavePlan plan = (WavePlan)planner.Invoke(manager, new object[] { wave });
                        // Waves outside 3 to 6 introduce nothing, so they pass the introduction
                        // test outright; in waves 3 to 6 the flag is set only when that wave's
                        // introduced role appears. Every enemy costs at least 0.1 threat, so
                        // zero-cost entries still count toward the budget.
                        float cost = 0f; bool unlocked = wave < 3 || wave > 6; int tanks = 0;
                        foreach (EnemyData enemy in plan.Enemies)
                        {
                            if (enemy.Role == EnemyRole.Tank) tanks++;
                            cost += Mathf.Max(.1f, enemy.ThreatCost);
                            // A runner is a Raider with MoveSpeed above 2, so wave 5 needs a fast
                            // Raider, and any enemy faster than 2 before wave 5 fails the later
                            // check.
                            unlocked |= wave == 3 && enemy.Role == EnemyRole.Tank ||
                                        wave == 4 && enemy.Role == EnemyRole.Healer ||
                                        wave == 5 && enemy.Role == EnemyRole.Raider && enemy.MoveSpeed > 2f ||
                                        wave == 6 && enemy.Role == EnemyRole.Booster;
                            later &= !(wave < 3 && enemy.Role == EnemyRole.Tank || wave < 4 && enemy.Role == EnemyRole.Healer ||
                                       wave < 5 && enemy.MoveSpeed > 2f || wave < 6 && enemy.Role == EnemyRole.Booster);
                        }
                        if (wave == 3) threeHasOneTank &= tanks == 1;
                        if (wave > 3 && tanks > 1) laterHasTankAssault = true;
                        // The budget check allows 0.001 of slack for float summation and also
                        // requires the plan to be non-empty.
                        first &= unlocked; budget &= plan.Count > 0 && cost <= VoxelBalance.Current.Budget(wave) + .001f;
                    }
                }
                check(first, "Waves 3/4/5/6 introduce tank/healer/runner/booster across 32 seeds");
                check(threeHasOneTank, "Wave three introduces exactly one tank across 32 seeds");
                check(laterHasTankAssault, "Later waves still allow random multi-tank assaults");
                check(budget, "Introductions stay within the original threat budget across 384 plans");
                check(later, "New roles never appear before their introductory wave");

                EnemyData tankType = null;
                foreach (EnemyData enemy in spawner.EnemyTypes)
                    if (enemy != null && enemy.Role == EnemyRole.Tank) { tankType = enemy; break; }
                // The first Tank in the spawner roster is weighed at wave 10 and at wave 12, and
                // its weight must be strictly higher at wave 10.
                check(tankType != null && (float)weight.Invoke(null, new object[] { tankType, 10 }) > (float)weight.Invoke(null, new object[] { tankType, 12 }),
                    "Tank selection is more likely on heavy assault waves than recovery waves");
            }
            finally { UnityEngine.Random.state = previous; }
        }
    }
}
