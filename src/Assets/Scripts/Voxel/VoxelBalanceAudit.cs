/*
 * Runs an automated playthrough in debug builds when `--voxel-balance` is on the command line. A
 * buying policy chosen from the arguments drives the game at 8× speed, and the run writes an
 * economy CSV, checkpoint results, a summary and a screenshot to an output folder. `Start` waits
 * for the game to reach its running state, then loops once per frame. Each frame it picks perks,
 * keeps the game unpaused, captures a checkpoint after each wave, and every 2 game seconds
 * refreshes the building counts that `Decide` uses for buying, merging and upgrading.
 * Wave-completion and health events feed the CSV rows and the damage total until `OnDestroy`
 * unsubscribes them.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Fortress.Buildings;
using Fortress.Combat;
using Fortress.Core;
using Fortress.RNG;
using Fortress.Waves;
using Fortress.Persistence;
using UnityEngine;

namespace Fortress.Voxel
{
    public sealed class VoxelBalanceAudit : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod]
        static void Boot()
        {
            var args = System.Environment.GetCommandLineArgs();
            // Any build without the debug flag, or any launch without the switch, never creates
            // the audit object. A non-numeric `--seed` makes `int.Parse` throw.
            if (!Debug.isDebugBuild || System.Array.IndexOf(args, "--voxel-balance") < 0) return;
            Random.InitState(int.Parse(Arg(args, "--seed", "739")));
            new GameObject("Economy audit").AddComponent<VoxelBalanceAudit>();
        }
        /// <summary>
        /// Returns the argument that follows the key, or the fallback when the key is absent or is
        /// the last argument.
        /// </summary>
        static string Arg(string[] args, string key, string fallback)
        {
            int index = System.Array.IndexOf(args, key);
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
        }
        /// <summary>
        /// The column order here must match the three interpolated pieces that `Record` joins into
        /// each row.
        /// </summary>
        readonly List<string> rows = new() { "wave,seconds,core_hp,scrap,cannons,walls,forges,damage_taken,research_ranks,merges,max_level,mass,open_cells,perks,settled_fragments,mounted_cannons" };
        BuildingShop shop; RunEconomy economy; BuildingPlacer placer; WaveManager waves; GameManager manager; BuildingGrid grid;
        /// <summary>
        /// The building counts are refreshed by `CountBuildings` before each decision and before
        /// each row; `maxLevel` only ever grows.
        /// </summary>
        int cannons, walls, forges, merges, maxLevel, perkChoices, completedWave, targetWave = 24; float nextDecision, damageTaken, previousHealth, started; string output;
        string policy = "balanced";
        /// <summary>
        /// Starts at -1 so the preparation phase after wave 1 already triggers a capture.
        /// </summary>
        string outcome = "Timeout"; int checkpointWave = -1;
        Health trackedHealth;
        IEnumerator Start()
        {
            Application.runInBackground = true;
            var args = System.Environment.GetCommandLineArgs();
            output = Arg(args, "--review-output", Application.persistentDataPath);
            Directory.CreateDirectory(output);
            policy = Arg(args, "--policy", "balanced");
            // The number of waves to audit is limited to 1–100.
            targetWave = Mathf.Clamp(int.Parse(Arg(args, "--audit-waves", "24")), 1, 100);
            string[] policies = { "balanced", "artillery", "idle", "wall-first", "forge-first", "merge", "survivor", "protected", "protected-survivor" };
            // An unknown policy writes `InvalidPolicy` and exits with code 1 before touching any
            // game object.
            if (System.Array.IndexOf(policies, policy) < 0)
            {
                File.WriteAllText(Path.Combine(output, "result.txt"), "InvalidPolicy"); Application.Quit(1); yield break;
            }
            // Waits up to 20 real seconds for the manager to exist and report that it is running.
            float readyDeadline = Time.realtimeSinceStartup + 20;
            while ((GameManager.Instance == null || !GameManager.Instance.IsRunning) && Time.realtimeSinceStartup < readyDeadline) yield return null;
            manager = GameManager.Instance;
            if (manager == null || !manager.IsRunning)
            {
                File.WriteAllText(Path.Combine(output, "result.txt"), "StartupTimeout: Running state not reached");
                Application.Quit(1);
                yield break;
            }
            shop = FindAnyObjectByType<BuildingShop>(); economy = FindAnyObjectByType<RunEconomy>();
            placer = FindAnyObjectByType<BuildingPlacer>(); waves = FindAnyObjectByType<WaveManager>(); grid = FindAnyObjectByType<BuildingGrid>();
            // Both subscriptions are released in `OnDestroy`.
            waves.WaveCompleted += Completed;
            trackedHealth = manager.FortressCore.Health;
            previousHealth = trackedHealth.CurrentHealth;
            trackedHealth.HealthChanged += TrackHealth;
            Screen.SetResolution(960, 600, FullScreenMode.Windowed);
            started = Time.realtimeSinceStartup;
            // The loop stops after 7200 seconds of scene time or 1200 real seconds. If neither a
            // game end nor the target wave comes first, the outcome stays `Timeout`.
            while (Time.timeSinceLevelLoad < 7200 && Time.realtimeSinceStartup - started < 1200)
            {
                if (manager.State == GameState.GameOver || manager.State == GameState.Victory)
                {
                    outcome = manager.State.ToString();
                    break;
                }
                if (completedWave >= targetWave)
                {
                    outcome = "CheckpointReached";
                    break;
                }
                var perks = FortressPerkSystem.Instance;
                if (perks != null && perks.Offer(out var first, out var second))
                {
                    // Takes the first perk when it is Overcharge or when there is no second
                    // option, and the second one otherwise. The choice goes through the HUD when a
                    // HUD exists, and straight to the perk system otherwise.
                    var preferred = first == FortressPerk.Overcharge || second == FortressPerk.None
                        ? 0 : 1;
                    var hud = FindAnyObjectByType<VoxelHud>();
                    if (hud) hud.ChoosePerk(preferred);
                    else perks.Choose(preferred == 0 ? first : second);
                    perkChoices++;
                }
                // Both are reapplied every frame, so any pause or speed change made in between is
                // undone on the next frame.
                if (manager.State == GameState.Paused) manager.SetPaused(false);
                Time.timeScale = 8;
                // Starts the first wave once 18 seconds of scene time have passed, if it has not
                // started yet.
                if (waves.WaveNumber == 0 && Time.timeSinceLevelLoad >= 18) waves.StartNextWaveNow();
                // Captures once per wave number during preparation. A PASS or FAIL line is
                // appended for each capture, and the rejected snapshot is also dumped as JSON.
                if (waves.Phase == WavePhase.Preparing && waves.WaveNumber > 0 && checkpointWave != waves.WaveNumber)
                {
                    checkpointWave = waves.WaveNumber;
                    bool ok = RunCheckpoint.Instance.CaptureSnapshot(out var data, out string reason);
                    File.AppendAllText(Path.Combine(output, "checkpoints.txt"), $"{(ok ? "PASS" : "FAIL")}: after wave {checkpointWave}: {reason}\n");
                    if (!ok) File.WriteAllText(Path.Combine(output, "rejected-checkpoint.json"), JsonUtility.ToJson(data, true));
                }
                // `Time.time` is scaled, so at 8× speed a decision happens about every quarter of
                // a real second.
                if (Time.time >= nextDecision)
                {
                    nextDecision = Time.time + 2f;
                    CountBuildings();
                    if (policy != "idle")
                    {
                        var territory = ArsenalTerritory.Instance;
                        // Tries the four directions in order and stops after the first successful
                        // expansion, so at most one expansion happens per decision.
                        if (territory) for (int direction = 0; direction < 4; direction++) if (territory.Expand(direction)) break;
                        Decide();
                    }
                }
                yield return null;
            }
            // Adds a final row for the current wave number even if that wave never completed.
            Record(waves.WaveNumber);
            File.WriteAllLines(Path.Combine(output, "economy.csv"), rows);
            if (SurvivorUpgrades.Instance) File.WriteAllText(Path.Combine(output, "survivor-ranks.txt"), string.Join(",", SurvivorUpgrades.Instance.CaptureRanks()));
            File.WriteAllText(Path.Combine(output, "result.txt"), System.FormattableString.Invariant($"{outcome}; policy={policy}; seed={Arg(args, "--seed", "739")}; profile_level={FortressProgression.Instance.Level}; completed_wave={completedWave}; target={targetWave}; simulated_seconds={Time.timeSinceLevelLoad:0.0}; core={trackedHealth.CurrentHealth:0.0}; damage={damageTaken:0.0}; merges={merges}; max_level={maxLevel}; perks={perkChoices}\nNo free resources. CheckpointReached is an audit stop, not an in-game victory. Simulation x8; not a mobile performance test.\n"));
            // The screenshot is written later in the frame. The wait uses real time because scaled
            // time stops while the game is paused.
            manager.SetPaused(true);
            ScreenCapture.CaptureScreenshot(Path.Combine(output, "end.png"));
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }
        /// <summary>
        /// Each branch makes at most one purchase, merge or upgrade and then returns. Branches pair
        /// slot 0 with the wall count, slot 1 with cannons and slot 2 with forges. Policies without
        /// their own branch, including balanced and the unmet wall-first and forge-first cases,
        /// fall through to the default ladder at the end.
        /// </summary>
        void Decide()
        {
            if (policy == "protected" || policy == "protected-survivor")
            {
                if (cannons >= 3 && TryMerge()) return;
                if (policy == "protected-survivor" && cannons >= 3)
                {
                    var survivor = SurvivorUpgrades.Instance;
                    if (survivor != null) foreach (var kind in new[] { SurvivorUpgrade.Regeneration, SurvivorUpgrade.Thorns, SurvivorUpgrade.Plating })
                        if (survivor.Rank(kind) < Mathf.Min(3, 1 + waves.WaveNumber / 8))
                            for (int i = 0; i < survivor.OfferCount; i++)
                                if (survivor.GetOffer(i) == kind && survivor.BuyOffer(i)) return;
                }
                BuyProtected(); return;
            }
            if (policy == "survivor")
            {
                if (cannons < 3) { Buy(1); return; }
                if (TryMerge()) return;
                var survivor = SurvivorUpgrades.Instance;
                if (survivor != null) foreach (var kind in new[] { SurvivorUpgrade.Thorns, SurvivorUpgrade.Regeneration, SurvivorUpgrade.Plating, SurvivorUpgrade.Income, SurvivorUpgrade.Power, SurvivorUpgrade.Haste })
                        if (survivor.Rank(kind) < Mathf.Min(3, 1 + waves.WaveNumber / 8))
                            for (int i = 0; i < survivor.OfferCount; i++)
                                if (survivor.GetOffer(i) == kind && survivor.BuyOffer(i)) return;
                Buy(1); return;
            }
            if (policy == "artillery") { Buy(1); return; }
            if (policy == "merge")
            {
                if (TryMerge()) return;
                if (cannons >= 4 && forges == 0) { Buy(2); return; }
                if (forges > 0 && cannons >= 6 && Upgrade()) return;
                Buy(1); return;
            }
            if (policy == "wall-first" && walls < 4) { Buy(0); return; }
            if (policy == "forge-first" && forges == 0) { Buy(2); return; }
            // Default ladder: three cannons, one forge, two walls, then cannons up to min(10, 3 +
            // wave), so seven at wave 4. After that it tries research upgrades, and walls up to
            // eight once 55 scrap is available.
            if (cannons < 3) { Buy(1); return; }
            if (forges == 0) { Buy(2); return; }
            if (walls < 2) { Buy(0); return; }
            if (cannons < Mathf.Min(10, 3 + waves.WaveNumber)) { Buy(1); return; }
            if (!Upgrade() && walls < 8 && economy.Scrap >= 55) Buy(0);
        }
        /// <summary>
        /// Returns after the first cannon below rank 2 whose element research succeeds. Research
        /// belongs to an element, so cannons that share an element share the result.
        /// </summary>
        bool Upgrade()
        {
            foreach (var building in BuildingRegistry.Buildings)
                if (building && building.TryGetComponent(out VoxelBuilding voxel) && voxel.kind == VoxelBuildingKind.Cannon && voxel.Rank < 2 &&
                    ForgeResearch.Instance.Upgrade(voxel.Roll.Element))
                    return true;
            return false;
        }
        /// <summary>
        /// Scans pairs in registry order and merges only the first pair that can merge. Under the
        /// protected policies a mounted cannon becomes the target, so the stacked one is the one
        /// that stays.
        /// </summary>
        bool TryMerge()
        {
            var registry = BuildingRegistry.Buildings;
            for (int i = 0; i < registry.Count; i++)
            {
                if (registry[i] == null || !registry[i].TryGetComponent(out VoxelBuilding first)) continue;
                for (int j = i + 1; j < registry.Count; j++)
                    if (registry[j] != null && registry[j].TryGetComponent(out VoxelBuilding second) && first.CanMerge(second))
                    {
                        var target = first; var sacrifice = second;
                        if ((policy == "protected" || policy == "protected-survivor") &&
                            !IsMounted(target) && IsMounted(sacrifice)) { target = second; sacrifice = first; }
                        if (target.Merge(sacrifice)) { merges++; maxLevel = Mathf.Max(maxLevel, target.Level); return true; }
                    }
            }
            return false;
        }
        /// <summary>
        /// A height level above zero means the building sits on top of another one.
        /// </summary>
        static bool IsMounted(VoxelBuilding cannon) =>
            cannon.TryGetComponent(out BuildingStackMember member) && member.HeightLevel > 0;
        void CountBuildings()
        {
            cannons = walls = forges = 0;
            foreach (var building in BuildingRegistry.Buildings)
                if (building && building.TryGetComponent(out VoxelBuilding voxel))
                {
                    if (voxel.kind == VoxelBuildingKind.Cannon) { cannons++; maxLevel = Mathf.Max(maxLevel, voxel.Level); }
                    else if (voxel.kind == VoxelBuildingKind.Wall) walls++;
                    else if (voxel.kind == VoxelBuildingKind.Forge) forges++;
                }
        }
        void Completed(int wave) { completedWave = wave; Record(wave); }
        void Record(int wave)
        {
            CountBuildings();
            int ranks = 0;
            // Sums research ranks over element values 0–4.
            for (int i = 0; i < 5; i++) ranks += ForgeResearch.Instance.Rank((CannonElement)i);
            var mounted = 0;
            foreach (var building in BuildingRegistry.Buildings)
                if (building != null && building.TryGetComponent(out VoxelBuilding voxel) &&
                    voxel.kind == VoxelBuildingKind.Cannon && building.TryGetComponent(out BuildingStackMember member) &&
                    member.HeightLevel > 0)
                    mounted++;
            var territory = ArsenalTerritory.Instance;
            // Invariant formatting keeps decimal points as dots, so commas in the CSV only
            // separate columns. A missing territory writes 0 for both of its columns.
            var row = System.FormattableString.Invariant($"{wave},{Time.timeSinceLevelLoad:0.0},{trackedHealth.CurrentHealth:0.0},{economy.Scrap},") +
                      System.FormattableString.Invariant($"{cannons},{walls},{forges},{damageTaken:0.0},{ranks},{merges},{maxLevel},") +
                      System.FormattableString.Invariant($"{territory?.Mass ?? 0},{territory?.OpenCells ?? 0},{perkChoices},{VoxelDebris.SettledCount},{mounted}");
            rows.Add(row); Debug.Log($"[Voxel economy] {row}");
        }
        /// <summary>
        /// Checks affordability first. It then walks the perimeter of square rings of radius 1 to 5
        /// around the origin: ring 1 covers 8 cells and ring 2 covers 16. It places at the first
        /// free cell that connects to the fortress and accepts the placement. The origin cell
        /// itself is never tried.
        /// </summary>
        void Buy(int slot)
        {
            if (!economy.CanAfford(shop.GetOffer(slot).Price)) return;
            for (int ring = 1; ring <= 5; ring++)
            for (int x = -ring; x <= ring; x++)
            for (int z = -ring; z <= ring; z++)
                if (Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) == ring)
                {
                    Vector2Int cell = new(x, z);
                    if (!grid.IsFree(cell) || !grid.IsConnectedToFortress(cell)) continue;
                    shop.SelectSlot(slot);
                    if (placer.TryPlaceAt(cell)) return;
                }
        }
        /// <summary>
        /// Puts a cannon on the first wall that is on top of its stack. If there is no such wall,
        /// it buys a wall only when scrap covers both a wall and a cannon, so a cannon can follow.
        /// </summary>
        void BuyProtected()
        {
            foreach (var building in BuildingRegistry.Buildings)
                if (building != null && building.TryGetComponent(out VoxelBuilding voxel) && voxel.kind == VoxelBuildingKind.Wall &&
                    building.TryGetComponent(out BuildingStackMember member) && grid.TryGetTopBuilding(member.Cell, out var top, out _) && top == building)
                {
                    if (!economy.CanAfford(shop.GetOffer(1).Price)) return;
                    shop.SelectSlot(1); placer.TryPlaceAt(member.Cell); return;
                }
            if (economy.Scrap >= shop.GetOffer(0).Price + shop.GetOffer(1).Price) Buy(0);
        }
        void TrackHealth(float current, float maximum)
        {
            // Only drops in health add to the total; healing just moves the baseline used for the
            // next comparison.
            if (current < previousHealth) damageTaken += previousHealth - current;
            previousHealth = current;
        }
        void OnDestroy()
        {
            if (waves != null) waves.WaveCompleted -= Completed;
            if (trackedHealth != null) trackedHealth.HealthChanged -= TrackHealth;
        }
    }
}
