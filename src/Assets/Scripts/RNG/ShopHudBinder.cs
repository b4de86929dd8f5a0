/*
 * Two helpers for the HUD. ShopHudBinder copies the shop's offers and reroll state into
 * FortressHudView and sends HUD selection, locking and reroll requests back to BuildingShop. It
 * refreshes on OffersChanged and RerollStateChanged, and also on every scrap change, because
 * whether the reroll is affordable depends on scrap. A single push in the first LateUpdate covers
 * events raised before it subscribed. UiPointerGuard tests whether a screen point lies over a
 * visible element of any active UIDocument and rescans the documents at most once per frame.
 */
using UnityEngine;
using Fortress.Core;
using Fortress.Buildings;
using Fortress.RNG;
using Fortress.UI;

namespace Fortress.Core
{
/// <summary>
/// Переносит предложения магазина и стоимость переброса в FortressHudView,
/// а выбор, блокировку и переброс из HUD — обратно в BuildingShop.
/// Карточки обновляются в начале прогона.
/// </summary>
public class ShopHudBinder : MonoBehaviour
{
    [SerializeField] private BuildingShop shop;
    [SerializeField] private RunEconomy economy;
    [SerializeField] private FortressHudView hud;

    /// <summary>
    /// Never set back to true, so the one-time push happens once per component lifetime, not on
    /// each enable.
    /// </summary>
    private bool initialPushPending = true;

    private void OnEnable()
    {
        if (shop != null)
        {
            shop.OffersChanged += PushOffers;
            shop.RerollStateChanged += PushReroll;
        }
        if (economy != null) economy.ScrapChanged += OnScrapChanged;

        if (hud != null)
        {
            hud.OfferSelected += OnOfferSelected;
            hud.OfferLockChanged += OnOfferLockChanged;
            hud.RerollRequested += OnRerollRequested;
        }
    }

    private void OnDisable()
    {
        if (shop != null)
        {
            shop.OffersChanged -= PushOffers;
            shop.RerollStateChanged -= PushReroll;
        }
        if (economy != null) economy.ScrapChanged -= OnScrapChanged;

        if (hud != null)
        {
            hud.OfferSelected -= OnOfferSelected;
            hud.OfferLockChanged -= OnOfferLockChanged;
            hud.RerollRequested -= OnRerollRequested;
        }
    }

    private void LateUpdate()
    {
        if (!initialPushPending) return;
        initialPushPending = false;
        PushOffers();
        PushReroll();
    }

    private void PushOffers()
    {
        if (hud == null || shop == null) return;
        for (int i = 0; i < BuildingShop.SlotCount; i++)
        {
            var data = shop.GetOffer(i);
            if (data == null)
            {
                // An empty slot shows a dash, no category, price 0 and an unlocked state.
                hud.SetOffer(i, "—", string.Empty, 0, false);
            }
            else
            {
                hud.SetOffer(i, data.DisplayName,
                    data.Category.ToString(), data.Price, shop.IsLocked(i));
            }
        }
    }

    private void PushReroll()
    {
        if (hud != null && shop != null)
            hud.SetReroll(shop.CurrentRerollCost, shop.CanAffordReroll);
    }

    private void OnScrapChanged(int amount) => PushReroll();
    private void OnOfferSelected(int slot) => shop?.SelectSlot(slot);
    private void OnOfferLockChanged(int slot, bool isLocked)
        => shop?.SetLocked(slot, isLocked);
    private void OnRerollRequested() => shop?.TryReroll();
}
}
namespace Fortress.Core
{
using System.Collections.Generic;

/// <summary>Проверяет, находится ли указатель над UI в любом из активных
/// UIDocument, а не только в одном документе.</summary>
public static class UiPointerGuard
{
    private static readonly List<UnityEngine.UIElements.UIDocument> Documents =
        new List<UnityEngine.UIElements.UIDocument>();
    /// <summary>
    /// Frame of the last document scan; -1 means no scan yet.
    /// </summary>
    private static int cachedFrame = -1;

    public static bool IsOverUi(UnityEngine.Vector2 screenPosition)
    {
        RefreshDocuments();
        for (int i = 0; i < Documents.Count; i++)
        {
            var document = Documents[i];
            if (document == null || !document.isActiveAndEnabled) continue;
            var root = document.rootVisualElement;
            if (root?.panel == null) continue;
            UnityEngine.Vector2 rootPoint = UnityEngine.UIElements.RuntimePanelUtils.ScreenToPanel(
                root.panel, new UnityEngine.Vector2(
                    screenPosition.x, UnityEngine.Screen.height - screenPosition.y));
            var picked = root.panel.Pick(rootPoint);
            // Picking the root itself means the point hit only the panel background, not a
            // control.
            if (picked != null && picked != root
                && picked.resolvedStyle.display != UnityEngine.UIElements.DisplayStyle.None)
                return true;
        }
        return false;
    }

    private static void RefreshDocuments()
    {
        // A non-empty list is reused within the same frame; an empty one is scanned again on every
        // call.
        if (cachedFrame == UnityEngine.Time.frameCount && Documents.Count > 0) return;
        cachedFrame = UnityEngine.Time.frameCount;
        Documents.Clear();
        // Inactive objects are excluded, and the isActiveAndEnabled check in IsOverUi also skips
        // disabled components.
        Documents.AddRange(UnityEngine.Object.FindObjectsByType<UnityEngine.UIElements.UIDocument>(
            UnityEngine.FindObjectsInactive.Exclude));
    }
}
}
