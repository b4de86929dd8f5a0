/*
 * Keeps one checkpoint of an endless run, taken during wave preparation, and can restore the run
 * from it. A static boot hook attaches the component to the game manager's object whenever a scene
 * loads. Start subscribes to gameplay events that mark the state dirty, and Update writes a
 * debounced save while waves are preparing. A save captures and validates a snapshot, then writes
 * it as gzipped JSON with a SHA-256 header through a temp file. Reading checks size, hash and
 * validity before RestoreSnapshot rebuilds the run, rolling back to the state it captured just
 * before if applying fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Fortress.Buildings;
using Fortress.Core;
using Fortress.Enemies;
using Fortress.RNG;
using Fortress.UI;
using Fortress.Voxel;
using Fortress.Waves;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Fortress.Persistence
{
    /// <summary>
    /// Order 600 runs this component's Start and Update after scripts with lower execution orders,
    /// including the default of zero.
    /// </summary>
    [DefaultExecutionOrder(600)]
    public sealed class RunCheckpoint : MonoBehaviour
    {
        private readonly string persistenceLifetime = Guid.NewGuid().ToString("N");

        /// <summary>
        /// JsonUtility parses this shape in CheckpointPersistenceResult: the token must match
        /// persistenceToken, and a non-empty error schedules a Flush retry.
        /// </summary>
        [Serializable]
        private class SyncResult
        {
            public string token;
            public string error;
        }

        /// <summary>
        /// Set in Start and cleared in OnDestroy only while it still points at this component.
        /// </summary>
        public static RunCheckpoint Instance { get; private set; }
        /// <summary>
        /// Gates every automatic save. BeginFreshSession or a successful restore sets it, and game
        /// over or victory clears it.
        /// </summary>
        public bool SessionActive { get; private set; }
        public string LastError { get; private set; }
        public bool PersistencePending { get; private set; }
        /// <summary>
        /// 128 * 1024 * 1024 = 134,217,728. The same limit caps the JSON length on write, the
        /// compressed file length and the decoded text length on read.
        /// </summary>
        const int MaximumPayloadCharacters = 128 * 1024 * 1024;
        /// <summary>
        /// With retryAt = now + 2^attempts, the three retries wait 2, 4 and 8 seconds.
        /// </summary>
        const int MaximumAutomaticRetries = 3;
        int persistenceSequence;
        int retryAttempts;
        string persistenceToken;
        /// <summary>
        /// Write re-runs SaveNow, Delete re-runs DeleteSaved, and Flush re-runs SyncWeb.
        /// </summary>
        enum RetryKind { None, Write, Flush, Delete }
        RetryKind retryKind;
        /// <summary>
        /// Measured in unscaled time, so a time scale of zero does not hold a retry back.
        /// </summary>
        float retryAt;
        static string auditPath;
        /// <summary>
        /// Reads the command line again on every access; either flag switches saving to a throwaway
        /// file.
        /// </summary>
        static bool AuditMode { get { return Array.IndexOf(Environment.GetCommandLineArgs(), "--voxel-review") >= 0 || Array.IndexOf(Environment.GetCommandLineArgs(), "--voxel-balance") >= 0; } }
        /// <summary>
        /// In audit mode the static cache fixes one random temp-cache file per process, so audit
        /// runs never touch the checkpoint in persistentDataPath.
        /// </summary>
        public static string SavePath { get { return AuditMode ? (auditPath ?? (auditPath = Path.Combine(Application.temporaryCachePath, "fortress-audit-" + Guid.NewGuid().ToString("N") + ".gz"))) : Path.Combine(Application.persistentDataPath, "fortress-checkpoint-v1.gz"); } }
        /// <summary>
        /// Removing the handler before adding it keeps a repeated Boot from subscribing twice. The
        /// direct Install covers the scene already loaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() { SceneManager.sceneLoaded -= Loaded; SceneManager.sceneLoaded += Loaded; Install(); }
        static void Loaded(Scene scene, LoadSceneMode mode) { Install(); }
        /// <summary>
        /// Does nothing without a GameManager, and adds at most one component to its object.
        /// </summary>
        static void Install() { var gm = GameManager.Instance; if (gm != null && gm.GetComponent<RunCheckpoint>() == null) gm.gameObject.AddComponent<RunCheckpoint>(); }

        GameManager manager; WaveManager waves; BuildingShop shop; RunEconomy economy;
        /// <summary>
        /// saveAt is the debounce deadline. restoring blocks dirty marks and saves while a snapshot
        /// is applied, so the half-built state is never captured.
        /// </summary>
        float saveAt; bool restoring, dirty;
        /// <summary>
        /// Only decreases mark the run dirty: 120 to 90 schedules a save, while 90 to 130 does not.
        /// </summary>
        int previousScrap;
        /// <summary>
        /// The last perk and territory signatures seen by Update. Both start at zero, so the first
        /// non-zero signature marks the run dirty.
        /// </summary>
        int perkStamp, territoryStamp;
        /// <summary>
        /// Hash of the last written JSON, used to skip identical writes. Delete and restore clear
        /// it so the next save always writes.
        /// </summary>
        string lastPayload;

        /// <summary>
        /// If any required manager or singleton is missing, the component disables itself and
        /// Update never runs. SurvivorUpgrades is optional.
        /// </summary>
        void Start()
        {
            Instance = this; manager = GameManager.Instance; waves = FindAnyObjectByType<WaveManager>(); shop = FindAnyObjectByType<BuildingShop>(); economy = FindAnyObjectByType<RunEconomy>();
            if (manager == null || waves == null || shop == null || economy == null || ForgeResearch.Instance == null || ArsenalTerritory.Instance == null || FortressPerkSystem.Instance == null) { enabled = false; return; }
            manager.StateChanged += StateChanged;
            waves.PrepareStarted += OnPreparing;
            waves.BeforeWaveStarted += BeforeWave;
            BuildingRegistry.Changed += MarkDirty;
            shop.OffersChanged += MarkDirty;
            ForgeResearch.Instance.Changed += MarkDirty;
            if (SurvivorUpgrades.Instance != null) SurvivorUpgrades.Instance.Changed += MarkDirty;
            previousScrap = economy.Scrap; economy.ScrapChanged += OnScrap;
            FortressMainMenu.Instance?.Open();
        }
        /// <summary>
        /// The null checks matter because Start may have returned before assigning these fields.
        /// </summary>
        void OnDestroy()
        {
            if (manager != null) manager.StateChanged -= StateChanged;
            if (waves != null) { waves.PrepareStarted -= OnPreparing; waves.BeforeWaveStarted -= BeforeWave; }
            BuildingRegistry.Changed -= MarkDirty; if (shop != null) shop.OffersChanged -= MarkDirty;
            if (SurvivorUpgrades.Instance != null) SurvivorUpgrades.Instance.Changed -= MarkDirty;
            if (ForgeResearch.Instance != null) ForgeResearch.Instance.Changed -= MarkDirty;
            if (economy != null) economy.ScrapChanged -= OnScrap;
            if (Instance == this) Instance = null;
        }

        void OnScrap(int value) { if (value < previousScrap) MarkDirty(); previousScrap = value; }
        void OnPreparing(WavePlan plan, float duration) { MarkDirty(); }
        /// <summary>
        /// Saves at once, skipping the debounce. The save only succeeds if capture still sees the
        /// preparing phase with no living enemies.
        /// </summary>
        void BeforeWave() { if (SessionActive && !restoring) SaveNow(); }
        /// <summary>
        /// Each call pushes the deadline forward, so a burst of changes produces one save 0.75
        /// seconds after the last of them.
        /// </summary>
        void MarkDirty() { if (!SessionActive || restoring) return; dirty = true; saveAt = Time.unscaledTime + 0.75f; }
        /// <summary>
        /// Only GameOver and Victory end the session, deleting the files so a finished run cannot
        /// be resumed.
        /// </summary>
        void StateChanged(GameState state)
        {
            if (!SessionActive || (state != GameState.GameOver && state != GameState.Victory)) return;
            DeleteSaved(); SessionActive = false; // no carry-over save after the run ends
        }
        /// <summary>
        /// Deletes first so a previous run's file cannot be restored into this session. MarkDirty
        /// then schedules the first save.
        /// </summary>
        public void BeginFreshSession() { DeleteSaved(); SessionActive = true; MarkDirty(); }
        /// <summary>
        /// The retry block runs even without an active session, so a failed delete after a run ends
        /// is still retried.
        /// </summary>
        void Update()
        {
            if (!restoring && retryKind != RetryKind.None && Time.unscaledTime >= retryAt)
            {
                var kind = retryKind;
                // A Write retry waits, with retryKind still set, until a session is active and
                // waves are preparing. Other kinds run as soon as they are due.
                if (kind != RetryKind.Write || (SessionActive && waves.Phase == WavePhase.Preparing))
                {
                    retryKind = RetryKind.None;
                    if (kind == RetryKind.Write) SaveNow();
                    else if (kind == RetryKind.Delete) DeleteSaved();
                    else SyncWeb();
                }
            }
            if (!SessionActive || restoring) return;
            var perks = FortressPerkSystem.Instance;
            // Packs the four perk flags into bits. For example, ForgeEfficiency plus ChoicePending
            // gives 2 + 8 = 10.
            int perkSignature = (perks.BlueprintReserve ? 1 : 0) + (perks.ForgeEfficiency ? 2 : 0) + (perks.Overcharge ? 4 : 0) + (perks.ChoicePending ? 8 : 0);
            int territorySignature = ArsenalTerritory.Instance.OpenCells;
            if (perkSignature != perkStamp || territorySignature != territoryStamp) { perkStamp = perkSignature; territoryStamp = territorySignature; MarkDirty(); }
            // Saves only in Preparing. A change made during a wave stays dirty until the next
            // preparation phase.
            if (dirty && Time.unscaledTime >= saveAt && waves.Phase == WavePhase.Preparing) { dirty = false; SaveNow(); }
        }
        /// <summary>
        /// Backgrounding and quitting try an immediate save, which CaptureSnapshot still refuses
        /// outside preparation.
        /// </summary>
        void OnApplicationPause(bool paused) { if (paused && SessionActive) SaveNow(); }
        void OnApplicationQuit() { if (SessionActive) SaveNow(); }

        /// <summary>
        /// Base64 of a 32-byte digest is always 44 characters, the header length that TryRead
        /// requires.
        /// </summary>
        static string Hash(string text) { using (var sha = System.Security.Cryptography.SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))); }
        const string BalanceVersion = "endless-v2-checkpoint-1";
        /// <summary>
        /// Any change to the balance data or the version string alters this id, and validation then
        /// rejects older saves.
        /// </summary>
        string BalanceId() { return Hash(BalanceVersion + JsonUtility.ToJson(VoxelBalance.Current)); }

        /// <summary>
        /// Succeeds only in Preparing, with the core alive, the state Running or Paused, and no
        /// living enemies. The error text explains any refusal.
        /// </summary>
        public bool CaptureSnapshot(out RunCheckpointData s, out string error)
        {
            s = null; error = null;
            if (manager == null || waves == null || waves.Phase != WavePhase.Preparing || manager.FortressCore.Health.CurrentHealth <= 0f || (manager.State != GameState.Running && manager.State != GameState.Paused)) { error = "Сохранение доступно только при подготовке к волне."; return false; }
            foreach (var enemy in EnemyRegistry.Enemies) if (enemy != null && enemy.IsAlive) { error = "Нельзя сохранять подготовку с живыми врагами."; return false; }
            // Stores Unity's global random state, which ApplySnapshot sets back last.
            s = new RunCheckpointData { balance = BalanceId(), scene = SceneManager.GetActiveScene().path, wave = waves.WaveNumber, prepare = waves.TimeUntilNextWave, scrap = economy.Scrap, incomeTimer = economy.CheckpointTimer, coreHealth = manager.FortressCore.Health.CurrentHealth, nextEnemies = waves.CaptureCheckpointPlan(), random = UnityEngine.Random.state, ranks = ForgeResearch.Instance.CaptureCheckpoint() };
            var buildings = new List<SavedBuilding>();
            var grid = FindAnyObjectByType<BuildingGrid>();
            foreach (var building in BuildingRegistry.Buildings)
            {
                // Skips the core and non-voxel buildings. The core comes back through coreHealth
                // instead.
                if (building == null || !building.TryGetComponent<VoxelBuilding>(out var voxel) || voxel.kind == VoxelBuildingKind.Core) continue;
                var stack = building.GetComponent<BuildingStackMember>();
                var cannon = voxel.kind == VoxelBuildingKind.Cannon;
                // Takes the cell from a configured stack member, otherwise from the grid position.
                // Non-cannons get neutral multipliers of 1 and weaponId -1, which validation
                // accepts.
                var saved = new SavedBuilding { kind = (int)voxel.kind, seed = voxel.Seed, level = voxel.Level, cell = stack != null && stack.IsConfigured ? stack.Cell : grid.WorldToCell(building.transform.position), height = stack != null ? stack.HeightLevel : 0, quality = cannon ? voxel.Quality : 1f, cadence = cannon ? voxel.Cadence : 1f, range = cannon ? voxel.RangeFactor : 1f, weaponId = voxel.kind == VoxelBuildingKind.Cannon ? voxel.Weapon.Id : -1, broken = building.GetComponent<CannonWreck>()?.IsBroken ?? false, health = building.Health.CurrentHealth, rotation = Quaternion.identity };
                // Lets any Tower component add its own state to the saved record.
                building.GetComponent<Tower>()?.CaptureCheckpoint(saved);
                buildings.Add(saved);
            }
            // Puts lower levels first, matching the order ApplySnapshot places them in.
            buildings.Sort((a, b) => a.height.CompareTo(b.height));
            s.buildings = buildings.ToArray();
            // Each subsystem writes its own fields into the snapshot. Capture then ends with full
            // validation, so no snapshot the reader would reject is ever written.
            FortressPerkSystem.Instance.CaptureCheckpoint(s); ArsenalTerritory.Instance.CaptureCheckpoint(s); shop.CaptureCheckpoint(s); VoxelDebris.CaptureCheckpoint(s);
            var survivorUpgrades = SurvivorUpgrades.Instance;
            if (survivorUpgrades != null)
            {
                s.survivorRanks = survivorUpgrades.CaptureRanks();
                s.survivorOffers = survivorUpgrades.CaptureOffers();
                s.survivorRerolls = survivorUpgrades.CaptureRerolls;
                s.survivorRandomState = survivorUpgrades.CaptureRandomState;
            }
            return ValidateSnapshot(s, out error);
        }

        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        static bool In(float value, float min, float max) { return Finite(value) && value >= min && value <= max; }
        static bool VectorOK(Vector3 v) { return In(v.x, -10000f, 10000f) && In(v.y, -10000f, 10000f) && In(v.z, -10000f, 10000f); }
        /// <summary>
        /// Identity gives a squared length of 1. Components must stay within ±1.01, and the squared
        /// length within 0.98–1.02.
        /// </summary>
        static bool RotationOK(Quaternion q) { float sq = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w; return In(q.x, -1.01f, 1.01f) && In(q.y, -1.01f, 1.01f) && In(q.z, -1.01f, 1.01f) && In(q.w, -1.01f, 1.01f) && In(sq, 0.98f, 1.02f); }
        public bool ValidateSnapshot(RunCheckpointData s, out string error)
        {
            // The generic error is set first and cleared only when every check has passed.
            error = "Поврежденное или несовместимое сохранение.";
            if (!SurvivorSnapshotOK(s)) return false;
            if (s == null || s.schema != 1 || s.balance != BalanceId() || s.scene != SceneManager.GetActiveScene().path || s.wave < 0 || s.wave > 100000 || s.scrap < 0 || s.scrap > 100000000 || !In(s.prepare, 0f, 60f) || !In(s.incomeTimer, 0f, economy.TickInterval) || !In(s.coreHealth, 0.0001f, 10000000f) || !waves.CanRestoreCheckpointPlan(s.nextEnemies)) return false;
            // Territory cells must number 9 + 6 × spent; for example, spent 2 needs 21 cells. The
            // maximum spent of 16665 gives 99,999, just under the cap. Five buildings per cell
            // allows heights 0 to 4.
            if (s.buildings == null || s.cells == null || s.cells.Length < 9 || s.cells.Length > 100000 || s.buildings.Length > s.cells.Length * 5
                || s.territorySpent < 0 || s.territorySpent > 16665 || s.cells.Length != 9 + s.territorySpent * 6
                || s.territoryMaximum < 0 || s.ranks == null || s.ranks.Length != 5 || s.perks == null || s.perks.Length != 3 || s.offered == null || s.offered.Length > 3
                || s.offerSeeds == null || s.offerSeeds.Length != BuildingShop.SlotCount || s.locks == null || s.locks.Length != BuildingShop.SlotCount || s.rerolls < 0 || s.rerolls > 100000 || s.perkA < 0 || s.perkA > 2 || s.perkB < 0 || s.perkB > 2
                || s.settled == null || s.flying == null || s.flying.Length > VoxelDebris.Capacity) return false;
            foreach (int rank in s.ranks) if (rank < 0 || rank > VoxelBalance.Current.maxUpgradeRank) return false;
            foreach (int seed in s.offerSeeds) if (seed <= 0) return false;
            var offered = new HashSet<int>();
            // Only 3, 5 and 7 are accepted, each at most once.
            foreach (int upgrade in s.offered) if ((upgrade != 3 && upgrade != 5 && upgrade != 7) || !offered.Add(upgrade)) return false;
            // perkA and perkB index perks, and both were range-checked above. A pending choice may
            // not offer a perk already owned.
            if (s.choicePending && (s.perks[s.perkA] || s.perks[s.perkB])) return false;
            var cells = new HashSet<Vector2Int>();
            foreach (var cell in s.cells)
            {
                // Rejects coordinates beyond ±4000 and duplicate cells.
                if (cell.x < -4000 || cell.x > 4000 || cell.y < -4000 || cell.y > 4000 || !cells.Add(cell)) return false;
            }
            // The 3×3 block around the origin must always be open.
            for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++) if (!cells.Contains(new Vector2Int(x, y))) return false;
            // A breadth-first flood from the origin over four-neighbours. An isolated cell such as
            // (5,5) is never reached, so the counts differ and the snapshot fails.
            var reached = new HashSet<Vector2Int> { Vector2Int.zero }; var pending = new Queue<Vector2Int>(); pending.Enqueue(Vector2Int.zero);
            var steps = new[] { Vector2Int.up, Vector2Int.down, Vector2Int.left, Vector2Int.right };
            while (pending.Count > 0) { var cell = pending.Dequeue(); foreach (var step in steps) { var next = cell + step; if (cells.Contains(next) && reached.Add(next)) pending.Enqueue(next); } }
            if (reached.Count != cells.Count) return false;
            // Starts from the core's base maximum without its bonus and adds each unbroken
            // building's bonus, giving the ceiling for the saved core health.
            float expectedHealth = manager.FortressCore.Health.MaxHealth - manager.FortressCore.MaxHealthBonus; int expectedTerritoryMinimum = 0;
            var buildingBySlot = new Dictionary<Vector3Int, SavedBuilding>();
            foreach (var item in s.buildings)
            {
                // The origin cell is excluded because the core occupies it.
                if (item == null || item.kind < 0 || item.kind > (int)VoxelBuildingKind.Cannon || item.seed <= 0 || item.level < 1 || item.level > 10 || item.height < 0 || item.height > 4 || item.cell == Vector2Int.zero || !cells.Contains(item.cell)
                    || !In(item.quality, 0.899f, 1.101f) || !In(item.cadence, 0.879f, 1.121f) || !In(item.range, 0.939f, 1.061f)
                    || !In(item.health, item.broken ? 0f : 0.0001f, 1000000f) || !In(item.fireTimer, -100000f, 1000f) || !In(item.retargetTimer, -100000f, 1000f) || !RotationOK(item.rotation)) return false;
                // Only a cannon may be broken, and only with exactly zero health.
                if (item.broken && (item.kind != (int)VoxelBuildingKind.Cannon || item.health != 0f)) return false;
                var data = shop.CheckpointBuildingData(item.kind);
                // -1 means no weapon. A cannon's weapon must share the element that CannonRoll
                // derives from its seed.
                if (item.weaponId < -1 || item.weaponId >= WeaponCatalog.Count || (item.kind == (int)VoxelBuildingKind.Cannon && item.weaponId >= 0 && WeaponCatalog.Get(item.weaponId).Element != new CannonRoll(item.seed).Element))
                    return false;
                if (data == null || data.Prefab.GetComponent<Building>() == null || data.Prefab.GetComponent<Combat.Health>() == null) return false;
                // Uses the shop data's health when positive, otherwise the prefab's Health
                // maximum.
                float expectedMaxHealth = data.Health > 0f ? data.Health : data.Prefab.GetComponent<Combat.Health>().MaxHealth;
                if (item.health > expectedMaxHealth + 0.01f) return false;
                if (!item.broken) expectedHealth += data.FortressMaxHealthBonus;
                var slot = new Vector3Int(item.cell.x, item.height, item.cell.y);
                if (buildingBySlot.ContainsKey(slot)) return false; buildingBySlot.Add(slot, item);
                // A cannon of level L requires 2^(L-1) territory; levels 1 and 3 need 1 + 4 = 5.
                // Every other kind must stay at level 1.
                if (item.kind == (int)VoxelBuildingKind.Cannon) expectedTerritoryMinimum += 1 << (item.level - 1);
                else if (item.level != 1) return false;
            }
            // Runs after all slots are known. Anything above ground must sit on a wall, forges
            // cannot be stacked, and walls stop at height 3.
            foreach (var item in s.buildings)
            {
                if (item.height <= 0) continue;
                if (!buildingBySlot.TryGetValue(new Vector3Int(item.cell.x, item.height - 1, item.cell.y), out var below) || below.kind != (int)VoxelBuildingKind.Wall || item.kind == (int)VoxelBuildingKind.Forge || (item.kind == (int)VoxelBuildingKind.Wall && item.height >= 4)) return false;
            }
            // Spent regions cannot exceed those that the recorded territory maximum unlocks.
            if (s.coreHealth > expectedHealth + 0.01f || s.territoryMaximum < expectedTerritoryMinimum || s.territoryMaximum > 1000000 || s.territorySpent > ArsenalTerritory.UnlockedRegions(s.territoryMaximum)) return false;
            foreach (var fragment in s.settled) if (!FragmentOK(fragment, false)) return false;
            foreach (var fragment in s.flying) if (!FragmentOK(fragment, true)) return false;
            error = null; return true;
        }
        /// <summary>
        /// Settled fragments need a position, size and colour. Flying ones also need a valid
        /// velocity, rotation, time and lifetime. Alpha may reach 4.
        /// </summary>
        static bool FragmentOK(SavedFragment f, bool flying) { return VectorOK(f.position) && In(f.size, 0.0001f, 5f) && In(f.color.r, 0f, 1f) && In(f.color.g, 0f, 1f) && In(f.color.b, 0f, 1f) && In(f.color.a, 0f, 4f) && (!flying || (VectorOK(f.velocity) && RotationOK(f.rotation) && In(f.time, 0.00001f, 100f) && In(f.lifetime, 0.00001f, 100f))); }

        // Saves before the survivor system existed have no survivor fields.
        static bool SurvivorSnapshotOK(RunCheckpointData s)
        {
            if (s == null) return false;
            // With both arrays absent, the reroll count must also be zero for the snapshot to
            // count as consistent.
            if (s.survivorRanks == null && s.survivorOffers == null) return s.survivorRerolls == 0;
            if (s.survivorRanks == null || s.survivorRanks.Length != SurvivorUpgrades.UpgradeCount || s.survivorOffers == null || s.survivorOffers.Length != 8 || s.survivorRerolls < 0 || s.survivorRerolls > 100000) return false;
            foreach (int rank in s.survivorRanks) if (rank < 0 || rank > SurvivorUpgrades.MaximumRank) return false;
            var offered = new HashSet<int>();
            // -1 marks an empty offer slot. An offered upgrade must be below the maximum rank and
            // appear once.
            foreach (int upgrade in s.survivorOffers) if (upgrade < -1 || upgrade >= SurvivorUpgrades.UpgradeCount || (upgrade >= 0 && (s.survivorRanks[upgrade] >= SurvivorUpgrades.MaximumRank || !offered.Add(upgrade)))) return false;
            return true;
        }
        /// <summary>
        /// Refuses unless the current state can itself be captured, because that capture is the
        /// rollback. If the rollback also fails, the session ends and the run restarts.
        /// </summary>
        public bool RestoreSnapshot(RunCheckpointData snapshot, out string error)
        {
            if (!ValidateSnapshot(snapshot, out error)) return false;
            if (waves.Phase != WavePhase.Preparing || manager.State == GameState.GameOver || manager.State == GameState.Victory) { error = "Восстановление доступно только до начала волны."; return false; }
            if (!CaptureSnapshot(out var previous, out error)) return false;
            // The external pause holds the game still while objects are rebuilt, and finally
            // releases it on every path.
            bool oldSession = SessionActive; restoring = true; manager.SetExternalPause("checkpoint", true);
            // Clearing lastPayload and dirty means no save is scheduled by the restore itself, and
            // the next save writes even if the data is unchanged.
            try { ApplySnapshot(snapshot); SessionActive = true; lastPayload = null; dirty = false; error = null; return true; }
            catch (Exception exception)
            {
                error = "Не удалось восстановить забег: " + exception.Message; LastError = error;
                Debug.LogException(exception);
                try { ApplySnapshot(previous); SessionActive = oldSession; }
                catch (Exception fallbackException) { Debug.LogException(fallbackException); SessionActive = false; manager.RestartRun(); }
                return false;
            }
            finally { restoring = false; manager.SetExternalPause("checkpoint", false); }
        }
        /// <summary>
        /// Order matters. Territory is restored before buildings so their cells exist, and again
        /// after perks. The random state goes last so that earlier steps which draw random numbers
        /// do not shift it.
        /// </summary>
        void ApplySnapshot(RunCheckpointData snapshot)
        {
            // Deactivating first takes the buildings out of play immediately, since Unity only
            // destroys objects at the end of the frame.
            foreach (var building in new List<Building>(BuildingRegistry.Buildings)) if (building != null && building.TryGetComponent<VoxelBuilding>(out var voxel) && voxel.kind != VoxelBuildingKind.Core) { building.gameObject.SetActive(false); Destroy(building.gameObject); }
            ArsenalTerritory.Instance.RestoreCheckpoint(snapshot);
            // Sorts a copy, leaving the caller's snapshot array in its order.
            var placer = FindAnyObjectByType<BuildingPlacer>(); var buildings = (SavedBuilding[])snapshot.buildings.Clone();
            System.Array.Sort(buildings, (a, b) => a.height.CompareTo(b.height));
            foreach (var item in buildings) placer.RestoreCheckpoint(shop.CheckpointBuildingData(item.kind), item);
            ForgeResearch.Instance.RestoreCheckpoint(snapshot.ranks);
            FortressPerkSystem.Instance.RestoreCheckpoint(snapshot);
            ArsenalTerritory.Instance.RestoreCheckpoint(snapshot);
            manager.FortressCore.RefreshDefense();
            manager.FortressCore.Health.RestoreCheckpoint(snapshot.coreHealth);
            economy.RestoreCheckpoint(snapshot.scrap, snapshot.incomeTimer);
            shop.RestoreCheckpoint(snapshot);
            waves.RestoreCheckpoint(snapshot.wave, snapshot.prepare, snapshot.nextEnemies);
            VoxelDebris.RestoreCheckpoint(snapshot);
            SurvivorUpgrades.Instance?.RestoreCheckpoint(snapshot.survivorRanks, snapshot.survivorOffers, snapshot.survivorRerolls, snapshot.survivorRandomState);
            Combat.DefenseDamageStatistics.Reset(snapshot.wave);
            UnityEngine.Random.state = snapshot.random;
        }
        /// <summary>
        /// File layout is a hash line, then the JSON, gzipped. Writing to .tmp and then replacing
        /// keeps the old file as .bak until the new one is complete.
        /// </summary>
        public bool SaveNow()
        {
            if (restoring) return false;
            if (!CaptureSnapshot(out var data, out var error)) { LastError = error; return false; }
            try
            {
                string json = JsonUtility.ToJson(data);
                // An oversized payload cancels any pending retry, because retrying cannot shrink
                // it.
                if (json.Length > MaximumPayloadCharacters) { LastError = "Сохранение слишком велико. Предыдущая контрольная точка сохранена."; retryKind = RetryKind.None; Debug.LogWarning("[Checkpoint] " + LastError); return false; }
                // Skips the disk only when the content is unchanged and no earlier error is
                // outstanding.
                string hash = Hash(json); if (hash == lastPayload && LastError == null) return true;
                Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
                using (var file = File.Create(SavePath + ".tmp")) using (var gzip = new GZipStream(file, System.IO.Compression.CompressionLevel.Fastest)) using (var stream = new StreamWriter(gzip, System.Text.Encoding.UTF8)) { stream.WriteLine(hash); stream.Write(json); }
                if (File.Exists(SavePath)) File.Replace(SavePath + ".tmp", SavePath, SavePath + ".bak");
                else File.Move(SavePath + ".tmp", SavePath);
                lastPayload = hash; LastError = null;
                SyncWeb();
                return true;
            }
            catch (Exception exception) { ScheduleRetry(exception.Message, RetryKind.Write); return false; }
        }
        /// <summary>
        /// Performs a full read, hash check and validation, not just an existence check.
        /// </summary>
        public bool HasSaved() { return TryRead(out _, out _); }
        public bool TryRead(out RunCheckpointData data, out string error)
        {
            data = null; error = null;
            try
            {
                if (!File.Exists(SavePath)) return false;
                // Checks the compressed size; the decoded length is capped separately while
                // reading.
                if (new FileInfo(SavePath).Length > MaximumPayloadCharacters) { error = "Сохранение превышает поддерживаемый размер."; return false; }
                string payload, hash;
                // Reads in 8192-character chunks and throws as soon as the total would pass the
                // cap, so an oversized stream is never fully buffered.
                using (var file = File.OpenRead(SavePath)) using (var gzip = new GZipStream(file, CompressionMode.Decompress)) using (var stream = new StreamReader(gzip, System.Text.Encoding.UTF8)) { hash = stream.ReadLine(); if (hash == null || hash.Length != 44) throw new InvalidDataException("Неверный заголовок сохранения."); var builder = new System.Text.StringBuilder(); var buffer = new char[8192]; int count; while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) { if (builder.Length + count > MaximumPayloadCharacters) throw new InvalidDataException("Сохранение слишком велико."); builder.Append(buffer, 0, count); } payload = builder.ToString(); }
                // Any mismatch between the header and the payload hash rejects the file before
                // decoding.
                if (hash != Hash(payload))
                {
                    error = "Нарушена целостность сохранения.";
                    return false;
                }
                data = DecodeSnapshot(payload);
                // Never hand a malformed snapshot to callers that can destroy or rebuild a saved run.
                return ValidateSnapshot(data, out error);
            }
            catch (Exception e) { error = e.Message; data = null; return false; }
        }
        public bool RestoreSaved(out string error)
        {
            if (!TryRead(out var data, out error)) return false;
            return RestoreSnapshot(data, out error);
        }
        /// <summary>
        /// When the text has no weaponId key at all, every building gets -1, which validation
        /// treats as no weapon.
        /// </summary>
        internal static RunCheckpointData DecodeSnapshot(string json)
        {
            var snapshot = JsonUtility.FromJson<RunCheckpointData>(json);
            if (snapshot?.buildings != null && json.IndexOf("\"weaponId\"", StringComparison.Ordinal) < 0)
                foreach (var item in snapshot.buildings)
                    if (item != null) item.weaponId = -1;
            return snapshot;
        }
        /// <summary>
        /// Removes the main, temp and backup files; lastPayload is cleared only if every delete
        /// succeeds.
        /// </summary>
        public void DeleteSaved()
        {
            try { foreach (var suffix in new[] { "", ".tmp", ".bak" }) if (File.Exists(SavePath + suffix)) File.Delete(SavePath + suffix); lastPayload = null; SyncWeb(); }
            catch (Exception exception) { ScheduleRetry(exception.Message, RetryKind.Delete); }
        }

        /// <summary>
        /// Attempts 1, 2 and 3 wait 2, 4 and 8 seconds. After that the retry is dropped, and the
        /// counter stays at the limit until a success resets it.
        /// </summary>
        void ScheduleRetry(string error, RetryKind kind)
        {
            persistenceToken = null; PersistencePending = false;
            LastError = error; Debug.LogWarning("[Checkpoint] " + error);
            if (retryAttempts >= MaximumAutomaticRetries) { retryKind = RetryKind.None; return; }
            retryAttempts++; retryKind = kind; retryAt = Time.unscaledTime + Mathf.Pow(2f, retryAttempts);
        }
        void PersistenceSucceeded() { LastError = null; retryAttempts = 0; retryKind = RetryKind.None; }
        /// <summary>
        /// Ignores text that fails to parse, and any result whose token does not match the current
        /// non-empty persistenceToken.
        /// </summary>
        public void CheckpointPersistenceResult(string result)
        {
            SyncResult parsed; try { parsed = JsonUtility.FromJson<SyncResult>(result); } catch { return; }
            if (parsed == null || parsed.token != persistenceToken || string.IsNullOrEmpty(persistenceToken)) return;
            PersistencePending = false;
            if (!string.IsNullOrEmpty(parsed.error)) { ScheduleRetry("Не удалось записать сохранение в браузер: " + parsed.error, RetryKind.Flush); return; }
            PersistenceSucceeded();
        }
        /// <summary>
        /// Completes immediately as a success, clearing the pending flag, the last error and the
        /// retry counter.
        /// </summary>
        void SyncWeb() { retryKind = RetryKind.None; PersistencePending = false; PersistenceSucceeded(); }
    }
}
