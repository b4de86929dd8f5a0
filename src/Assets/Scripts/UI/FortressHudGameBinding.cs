/*
 * Keeps FortressHudView in step with the run. Game state drives the pause, game-over and victory
 * display, core health and income feed their readouts, and building placement hover and refusal
 * events become hint and status text. Connect finds each dependency from its argument, the
 * serialized field or a scene lookup, subscribes, and pushes the current health and state at once.
 * Disconnect removes only the subscriptions its flags record. Start makes the first connection,
 * later re-enables reconnect from OnEnable, and the HUD's pause and restart buttons call back into
 * GameManager and WaveManager.
 */
using Fortress.Buildings;
using Fortress.Core;
using Fortress.Waves;
using UnityEngine;

namespace Fortress.UI
{
    /// <summary>
    /// Binds the HUD view to game state, core health, income and building placement.
    /// </summary>
    [RequireComponent(typeof(FortressHudView))]
    public sealed class FortressHudGameBinding : MonoBehaviour
    {
        [SerializeField] private GameManager gameManager;
        [SerializeField] private FortressCore fortressCore;
        [SerializeField] private RunEconomy economy;
        [SerializeField] private BuildingPlacer buildingPlacer;

        private FortressHudView hud;
        private bool connected;
        private bool economySubscribed;
        private bool pauseSubscribed;
        private bool placementSubscribed;
        private bool started;

        private void OnEnable()
        {
            hud = GetComponent<FortressHudView>();
            hud.RestartRequested += OnRestartRequested;
            // On the first enable this waits for Start. Later enables reconnect straight away.
            if (started) Connect();
        }

        private void Start()
        {
            started = true;
            Connect();
        }

        private void OnDisable()
        {
            Disconnect();
            // The restart handler is attached in every OnEnable, so it is detached in every
            // OnDisable, whether or not Connect succeeded.
            if (hud != null) hud.RestartRequested -= OnRestartRequested;
        }

        public void Connect(GameManager manager = null, FortressCore core = null)
        {
            // Disconnecting first means calling Connect again, with or without new arguments,
            // never stacks duplicate handlers.
            Disconnect();
            // Order of precedence: an explicit argument, then the existing field, then
            // GameManager.Instance or the manager's FortressCore.
            gameManager = manager != null ? manager : gameManager != null ? gameManager : GameManager.Instance;
            fortressCore = core != null ? core : fortressCore != null ? fortressCore : gameManager?.FortressCore;
            economy = economy != null ? economy : FindAnyObjectByType<RunEconomy>();
            buildingPlacer = buildingPlacer != null ? buildingPlacer : FindAnyObjectByType<BuildingPlacer>();

            // Economy and placer are optional, but all three of these are required. Without them
            // the method returns with connected still false.
            if (gameManager == null || fortressCore == null || hud == null)
            {
                Debug.LogWarning("[Fortress.UI] HUD binding ожидает GameManager и FortressCore.", this);
                return;
            }

            gameManager.StateChanged += OnStateChanged;
            fortressCore.Health.HealthChanged += OnHealthChanged;
            if (economy != null)
            {
                economy.IncomeTicked += OnIncomeTicked;
                // BuildingRegistry.Changed is a static event. The flag makes sure Disconnect
                // removes it even if the economy object has since been destroyed.
                BuildingRegistry.Changed += RefreshIncome;
                economySubscribed = true;
                RefreshIncome();
            }
            if (buildingPlacer != null)
            {
                buildingPlacer.PlacementRefused += OnPlacementRefused;
                buildingPlacer.HoverChanged += OnPlacementHover;
                placementSubscribed = true;
            }

            // An enabled legacy HudBinder already handles pause; do not attach a second handler.
            if (!HasLegacyCoreBinder(gameManager.gameObject))
            {
                hud.PauseRequested += OnPauseRequested;
                pauseSubscribed = true;
            }

            connected = true;
            // These calls push the current values at once, so the HUD is correct before any change
            // event fires.
            OnHealthChanged(fortressCore.Health.CurrentHealth, fortressCore.Health.MaxHealth);
            OnStateChanged(gameManager.State);
        }

        private void Disconnect()
        {
            if (placementSubscribed && buildingPlacer != null)
            {
                buildingPlacer.PlacementRefused -= OnPlacementRefused;
                buildingPlacer.HoverChanged -= OnPlacementHover;
                placementSubscribed = false;
            }
            if (economySubscribed)
            {
                if (economy != null)
                    economy.IncomeTicked -= OnIncomeTicked;
                BuildingRegistry.Changed -= RefreshIncome;
                economySubscribed = false;
            }
            if (pauseSubscribed && hud != null)
            {
                hud.PauseRequested -= OnPauseRequested;
                pauseSubscribed = false;
            }
            // State and health handlers were attached only after the required check passed, so
            // connected decides whether they are removed.
            if (!connected) return;
            if (gameManager != null) gameManager.StateChanged -= OnStateChanged;
            if (fortressCore != null) fortressCore.Health.HealthChanged -= OnHealthChanged;
            connected = false;
        }

        private void OnHealthChanged(float current, float maximum)
        {
            hud.SetCoreHealth(current, maximum);
        }

        private void OnStateChanged(GameState state)
        {
            hud.SetPaused(state == GameState.Paused);
            // Victory also counts as game over, so the game-over view shows for either outcome,
            // and SetVictory tells the two apart.
            hud.SetGameOver(state == GameState.GameOver || state == GameState.Victory);
            hud.SetVictory(state == GameState.Victory);
        }

        private void OnPauseRequested()
        {
            if (gameManager == null) return;
            var waves = FindAnyObjectByType<WaveManager>();
            // Before the first wave, the pause button resumes time and starts wave 1 immediately.
            if (waves != null && waves.WaveNumber == 0 && waves.Phase == WavePhase.Preparing
                && (gameManager.State == GameState.Running || gameManager.State == GameState.Paused))
            {
                gameManager.SetPaused(false);
                waves.StartNextWaveNow();
                return;
            }
            // States other than Running and Paused ignore the button.
            if (gameManager.State == GameState.Running) gameManager.SetPaused(true);
            else if (gameManager.State == GameState.Paused) gameManager.SetPaused(false);
        }

        private void OnRestartRequested()
        {
            gameManager?.RestartRun();
        }

        private void OnIncomeTicked(int added)
        {
            // The added amount is ignored, and the displayed rate is re-read from the economy.
            RefreshIncome();
        }

        private void RefreshIncome()
        {
            if (economy != null)
                hud.SetIncome(economy.IncomePerTick, economy.TickInterval);
        }

        private void OnPlacementHover(BuildingPlacer.HoverState state)
        {
            // Order of precedence: no hovered cell clears the hint, then any refusal reason, then
            // a wall-floor prompt where HeightLevel 1 shows floor 2, and otherwise the default
            // build prompt.
            string text = !state.HasCell
                ? ""
                : !string.IsNullOrEmpty(state.Reason)
                    ? state.Reason
                    : state.HeightLevel > 0
                        ? $"Поставить на стену · этаж {state.HeightLevel + 1}"
                        : "Нажмите на клетку, чтобы построить";
            // The hint is flagged as a warning only for a hovered cell that cannot be placed or
            // cannot be afforded.
            hud.SetPlacementHint(text, state.HasCell && (!state.CanPlace || !state.Affordable));
        }
        private void OnPlacementRefused(BuildingData _, BuildingPlacer.PlacementRefusal refusal)
        {
            // Any refusal value not listed here falls through to the occupied-cell message.
            string text = refusal switch
            {
                BuildingPlacer.PlacementRefusal.NotEnoughScrap => "Не хватает лома",
                BuildingPlacer.PlacementRefusal.OutsideTerritory => "Сначала расширьте территорию",
                BuildingPlacer.PlacementRefusal.StackLimitReached => "МАКСИМУМ: 4 СТЕНЫ",
                BuildingPlacer.PlacementRefusal.UnsupportedStack => "НЕТ ОПОРЫ ДЛЯ ПОСТРОЙКИ",
                BuildingPlacer.PlacementRefusal.NotConnected => "СТРОЙТЕ РЯДОМ С КРЕПОСТЬЮ",
                _ => "КЛЕТКА ЗАНЯТА"
            };
            hud.ShowStatusMessage(text, 1.6f);
        }

        private static bool HasLegacyCoreBinder(GameObject systems)
        {
            // The type is matched by its full name, so no compile-time reference is needed. Null
            // entries from missing scripts are skipped, and the first match decides the result by
            // whether it is enabled.
            foreach (var component in systems.GetComponents<MonoBehaviour>())
            {
                if (component != null && component.GetType().FullName == "Fortress.Core.HudBinder")
                    return component.enabled;
            }
            return false;
        }
    }
}
