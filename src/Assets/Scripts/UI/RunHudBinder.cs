/*
 * Pushes scrap, income, the wave number and the next-wave warning into FortressHudView as events
 * arrive. The first LateUpdate also pushes the current values once, so the HUD is filled even if
 * nothing has fired yet. While the wave manager is in the Preparing phase, the countdown is sent
 * again only when its rounded-up seconds change, not on every frame.
 */
using Fortress.Core;
using Fortress.UI;
using Fortress.Waves;
using UnityEngine;

namespace Fortress.Core
{
/// <summary>
/// Связывает игровые события с UI HUD.
/// RunEconomy не знает про UI Toolkit; HUD не знает про экономику.
/// Точка склейки — на сцене.
/// </summary>
public class RunHudBinder : MonoBehaviour
{
    [SerializeField] private RunEconomy economy;
    [SerializeField] private WaveManager waveManager;
    [SerializeField] private FortressHudView hud;

    private bool initialPushPending = true;
    /// <summary>
    /// Last whole second sent to the HUD; -1 means none, so the next countdown check always sends.
    /// </summary>
    private int lastShownSecond = -1;

    private void OnEnable()
    {
        if (economy != null)
        {
            economy.ScrapChanged += OnScrapChanged;
            economy.IncomeTicked += OnIncomeTicked;
        }
        if (waveManager != null)
        {
            waveManager.WaveStarted += OnWaveStarted;
            waveManager.PrepareStarted += OnPrepareStarted;
        }
    }

    private void OnDisable()
    {
        if (economy != null)
        {
            economy.ScrapChanged -= OnScrapChanged;
            economy.IncomeTicked -= OnIncomeTicked;
        }
        if (waveManager != null)
        {
            waveManager.WaveStarted -= OnWaveStarted;
            waveManager.PrepareStarted -= OnPrepareStarted;
        }
    }

    private void LateUpdate()
    {
        TickWaveCountdown();
        if (!initialPushPending) return;
        initialPushPending = false;

        OnScrapChanged(economy != null ? economy.Scrap : 0);
        PushIncome();
        OnWaveStarted(waveManager != null ? waveManager.WaveNumber : 0);
    }

    private void OnScrapChanged(int amount)
    {
        if (hud != null) hud.SetScrap(amount);
    }

    private void OnWaveStarted(int waveNumber)
    {
        if (hud == null) return;
        hud.SetWave(waveNumber);
        // Clears the warning because the announced wave is now running.
        hud.SetWaveWarning(string.Empty, string.Empty, 0f);
        lastShownSecond = -1;
    }

    private void OnPrepareStarted(WavePlan plan, float duration)
    {
        if (hud == null || plan == null) return;
        hud.SetWave(waveManager.WaveNumber);
        hud.SetWaveWarning(plan.GetArchetypeTitle(), plan.GetCompositionText(), duration);
        // Seeds the countdown so TickWaveCountdown does not resend the same second; example: a
        // duration of 9.2 shows as 10.
        lastShownSecond = Mathf.CeilToInt(duration);
    }

    private void TickWaveCountdown()
    {
        if (hud == null || waveManager == null) return;
        if (waveManager.Phase != WavePhase.Preparing) return;

        var plan = waveManager.NextWavePlan;
        // Example: 4.3 seconds rounds up to 5 and stays 5 until the timer reaches 4.0, so the HUD
        // is updated about once per second.
        int shownSeconds = Mathf.CeilToInt(waveManager.TimeUntilNextWave);
        if (plan == null || shownSeconds == lastShownSecond) return;

        lastShownSecond = shownSeconds;
        hud.SetWaveWarning(plan.GetArchetypeTitle(),
            plan.GetCompositionText(), waveManager.TimeUntilNextWave);
    }

    private void OnIncomeTicked(int amount) => PushIncome();

    private void PushIncome()
    {
        if (hud != null && economy != null)
            hud.SetIncome(economy.IncomePerTick, economy.TickInterval);
    }
}
}
