/*
 * Keeps a single progression object in scenes that contain a GameManager and stores level,
 * lifetime completed waves and a top-ten leaderboard in PlayerPrefs. Install runs before the first
 * scene loads, hooks sceneLoaded and creates the object whenever none exists yet. Each completed
 * wave raises the lifetime count and recomputes the level, at one level per three waves up to 20,
 * and the building shop is told when the level changes. Game over or victory adds the run's
 * finished wave count to the leaderboard once. Debug builds started with the audit flags save
 * nothing, and the balance flag takes its level from the command line.
 */
using Fortress.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Fortress.Core
{
/// <summary>Долгосрочный прогресс гильдии и локальный список лучших волн.</summary>
public sealed class FortressProgression : MonoBehaviour
{
    public static FortressProgression Instance { get; private set; }
    public int Level { get; private set; }
    public int LifetimeWaves { get; private set; }
    /// <summary>
    /// Lifetime wave count at which the next level begins: at level 2 this is 6, and 1 + 6 / 3 = 3.
    /// </summary>
    public int NextMilestone => Mathf.Max(1, Level * 3);
    // Новые семьи оружия открываются каждые два уровня, не больше пяти.
    public int UnlockedWeaponFamilies => Mathf.Clamp(1 + (Level - 1) / 2, 1, 5);
    /// <summary>
    /// Five weapons per unlocked family, limited by the catalog size; example: level 4 gives 1 + 3
    /// / 2 = 2 families, so 10 weapons.
    /// </summary>
    public int UnlockedWeapons => Mathf.Min(Fortress.Voxel.WeaponCatalog.Count, UnlockedWeaponFamilies * 5);
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Install()
    {
        // Removing before adding keeps the handler registered once even if Install runs again.
        SceneManager.sceneLoaded -= SceneLoaded;
        SceneManager.sceneLoaded += SceneLoaded;
        // Also checks the scene that is already active, in addition to scenes loaded later.
        SceneLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
    }
    private static void SceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (Instance)
            return;
        GameManager manager = FindAnyObjectByType<GameManager>();
        if (manager)
            new GameObject("Fortress progression")
                .AddComponent<FortressProgression>();
    }
    private void Awake()
    {
        // A second instance destroys its whole GameObject and leaves the existing one in place.
        if (Instance && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        string[] commandLine = System.Environment.GetCommandLineArgs();
        // Audit mode needs both a debug build and at least one of the two flags.
        audit = UnityEngine.Debug.isDebugBuild
            && (System.Array.IndexOf(commandLine, "--voxel-review") >= 0
                || System.Array.IndexOf(commandLine, "--voxel-balance") >= 0);
        // Stored values below the valid range are raised to level 1 and zero waves.
        Level = Mathf.Max(1, PlayerPrefs.GetInt("fortress.progress.level", 1));
        LifetimeWaves = Mathf.Max(0, PlayerPrefs.GetInt("fortress.progress.waves", 0));
        int auditLevelArgument = System.Array.IndexOf(commandLine, "--audit-profile-level");
        if (audit
            && System.Array.IndexOf(commandLine, "--voxel-balance") >= 0)
        {
            // Балансировочный прогон берёт уровень из аргумента командной
            // строки, а не из сохранённого прогресса.
            int auditLevel = auditLevelArgument >= 0
                && auditLevelArgument + 1 < commandLine.Length
                && int.TryParse(commandLine[auditLevelArgument + 1], out int parsedLevel)
                ? Mathf.Clamp(parsedLevel, 1, 20) : 1;
            // A missing or unparsable argument gives level 1; the wave count matches the level
            // formula, for example level 5 gives 12 waves and 1 + 12 / 3 = 5.
            Level = auditLevel;
            LifetimeWaves = (auditLevel - 1) * 3;
        }
    }
    private void Start()
    {
        Fortress.Waves.WaveManager waves = FindAnyObjectByType<Fortress.Waves.WaveManager>();
        if (waves) waves.WaveCompleted += Completed;
        GameManager manager = GameManager.Instance;
        if (manager) manager.StateChanged += StateChanged;
        Fortress.RNG.BuildingShop shop = FindAnyObjectByType<Fortress.RNG.BuildingShop>();
        // Passes the loaded level to the shop once at startup; later changes go through Completed.
        if (shop) shop.SetPlayerLevel(Level);
    }
    private void Completed(int wave)
    {
        // Audit runs leave the saved progress untouched.
        if (audit)
            return;
        LifetimeWaves++;
        int oldLevel = Level;
        // Example: 8 lifetime waves give 1 + 8 / 3 = level 3; from 57 waves on, the level stays at
        // 20.
        Level = Mathf.Clamp(1 + LifetimeWaves / 3, 1, 20);
        PlayerPrefs.SetInt("fortress.progress.level", Level);
        PlayerPrefs.SetInt("fortress.progress.waves", LifetimeWaves);
        if (Level != oldLevel)
            FindAnyObjectByType<Fortress.RNG.BuildingShop>()?.SetPlayerLevel(Level);
        PlayerPrefs.Save();
    }
    private void StateChanged(GameState state)
    {
        // Records at most once per instance, and only when the run ends in GameOver or Victory.
        if (audit || scoreRecorded || (state != GameState.GameOver && state != GameState.Victory)) return;
        Fortress.Waves.WaveManager waves = FindAnyObjectByType<Fortress.Waves.WaveManager>();
        AddScore(CompletedWaveCount(
            waves ? waves.WaveNumber : 0,
            waves ? waves.Phase : Fortress.Waves.WavePhase.Idle));
        scoreRecorded = true;
        PlayerPrefs.Save();
    }
    public static void AddScore(int wave)
    {
        if (wave <= 0) return;
        // Adds the new result to a copy of the stored list, which is then sorted in descending
        // order and cut to ten entries.
        var scores = new System.Collections.Generic.List<int>(Scores) { Mathf.Max(0, wave) };
        scores.Sort((a, b) => b.CompareTo(a));
        if (scores.Count > 10) scores.RemoveRange(10, scores.Count - 10);
        PlayerPrefs.SetString("fortress.leaderboard", JsonUtility.ToJson(new ScoreList { values = scores }));
    }
    internal static int CompletedWaveCount(
        int number, Fortress.Waves.WavePhase phase)
    {
        // A wave that is still Spawning or Clearing is unfinished and is not counted: wave 7 in
        // Clearing counts as 6, while other phases keep the number; the result never drops below
        // zero.
        return Mathf.Max(0, number - (
            phase == Fortress.Waves.WavePhase.Spawning
            || phase == Fortress.Waves.WavePhase.Clearing ? 1 : 0));
    }
    [System.Serializable] private struct ScoreList { public System.Collections.Generic.List<int> values; }
    public static System.Collections.Generic.IReadOnlyList<int> Scores
    {
        get
        {
            string json = PlayerPrefs.GetString("fortress.leaderboard", "");
            if (string.IsNullOrEmpty(json)) return System.Array.Empty<int>();
            // An empty stored list, a list without values, or JSON that fails to parse all read as
            // no scores.
            try { return JsonUtility.FromJson<ScoreList>(json).values ?? new System.Collections.Generic.List<int>(); }
            catch { return System.Array.Empty<int>(); }
        }
    }
    private void OnDestroy()
    {
        // The wave manager is looked up again here because no reference is kept from Start.
        Fortress.Waves.WaveManager waves = FindAnyObjectByType<Fortress.Waves.WaveManager>();
        if (waves) waves.WaveCompleted -= Completed;
        if (GameManager.Instance) GameManager.Instance.StateChanged -= StateChanged;
        if (Instance == this) Instance = null;
    }
    private bool scoreRecorded, audit;
}
}
