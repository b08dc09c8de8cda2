/*
 * Routes function-key presses from a whole window to screen navigation, sales actions or inventory
 * events, depending on which screen the window says is current. Setting IsEnabled on a Window
 * hooks its PreviewKeyDown, so keys are seen on the way down, before any focused child control can
 * take them. ShortcutsService and CurrentScreen must be set on that same window, because the
 * handler reads both from it on every press. On the inventory screen, F3–F8 raise static
 * InventoryEvents instead of service actions, are skipped while an audit, transfer or damaged
 * overlay is open, and share one throttle so a burst of presses opens one dialog.
 */
using System.Windows;
using System.Windows.Input;
using pos_app.Screens.Inventory;
using pos_app.Shared.Services.KeyboardShortcuts;
using pos_app.Shared.Events;

namespace pos_app.Shared.Behaviors;

/// <summary>
/// FASE4A - Attached Behavior para interceptar teclas globays en una ventana.
/// Utilizado para centralizar el manejo de shortcuts en MainWindow y evitar 
/// que los componentes internos intercepten las teclas.
/// </summary>
public static class GlobalKeyboardShortcutsBehavior
{
    // Threshold para evitar que pulsaciones rapidas abran dialogs duplicados
    private const int DIALOG_REOPEN_DELAY_MS = 500;
    /// <summary>
    /// The class is static, so this timestamp is shared by every window that uses the behavior. It
    /// records the last time CanOpenDialog let an inventory dialog open, and MinValue makes the
    /// first call always pass.
    /// </summary>
    private static DateTime _lastDialogOpenTime = DateTime.MinValue;

    /// <summary>
    /// Returns true only if at least DIALOG_REOPEN_DELAY_MS have passed since the last allowed
    /// open, and only then moves the timestamp forward; a refused call leaves it alone. Example:
    /// after an open allowed at t=0, calls at 200 and 450 ms are refused, and the call at 520 ms
    /// passes and starts a new 500 ms window.
    /// </summary>
    private static bool CanOpenDialog()
    {
        var elapsed = (DateTime.Now - _lastDialogOpenTime).TotalMilliseconds;
        if (elapsed < DIALOG_REOPEN_DELAY_MS)
        {
            return false;
        }
        _lastDialogOpenTime = DateTime.Now;
        return true;
    }

    #region Attached Properties

    /// <summary>
    /// Attached property que habilita/deshabilita el manejo de shortcuts globays.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(GlobalKeyboardShortcutsBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    /// <summary>
    /// Attached property para pasar referencia al servicio de shortcuts.
    /// </summary>
    public static readonly DependencyProperty ShortcutsServiceProperty =
        DependencyProperty.RegisterAttached(
            "ShortcutsService",
            typeof(IKeyboardShortcutsService),
            typeof(GlobalKeyboardShortcutsBehavior),
            new PropertyMetadata(null));

    public static IKeyboardShortcutsService? GetShortcutsService(DependencyObject obj) =>
        (IKeyboardShortcutsService?)obj.GetValue(ShortcutsServiceProperty);
    public static void SetShortcutsService(DependencyObject obj, IKeyboardShortcutsService? value) =>
        obj.SetValue(ShortcutsServiceProperty, value);

    /// <summary>
    /// Attached property para indicar en qué pantalla estamos actualmente.
    /// </summary>
    public static readonly DependencyProperty CurrentScreenProperty =
        DependencyProperty.RegisterAttached(
            "CurrentScreen",
            typeof(string),
            typeof(GlobalKeyboardShortcutsBehavior),
            new PropertyMetadata("sales"));

    public static string GetCurrentScreen(DependencyObject obj) => (string)obj.GetValue(CurrentScreenProperty);
    public static void SetCurrentScreen(DependencyObject obj, string value) => obj.SetValue(CurrentScreenProperty, value);

    #endregion

    /// <summary>
    /// Only Window targets are hooked; on any other element the value is stored but has no effect.
    /// Turning the value off removes the same static handler, so subscriptions stay balanced as
    /// long as the value really toggles.
    /// </summary>
    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Window window)
            return;

        if ((bool)e.NewValue)
        {
            window.PreviewKeyDown += OnPreviewKeyDown;
        }
        else
        {
            window.PreviewKeyDown -= OnPreviewKeyDown;
        }
    }

    /// <summary>
    /// Runs in the tunnelling PreviewKeyDown, so setting e.Handled here stops the key before it
    /// reaches the focused control. Nothing happens until a shortcuts service is attached to the
    /// window, and keys not listed in the switch pass through untouched.
    /// </summary>
    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not Window window)
            return;

        var shortcutsService = GetShortcutsService(window);
        if (shortcutsService == null)
            return;

        // Compared as an exact string. Only "inventory" changes the meaning of F3–F8, F11 and F12;
        // any other value, including the default "sales", gets the sales mapping.
        var currentScreen = GetCurrentScreen(window);

        // En inventory, con un overlay abierto las teclas F3-F8 no se manejan aqui
        // F10 llega como tecla de sistema; se toma de SystemKey
        switch (e.Key == Key.System && e.SystemKey == Key.F10 ? Key.F10 : e.Key)
        {
            // F1 - Pantalla siguiente
            case Key.F1:
                shortcutsService.NavigateToNextScreen(currentScreen);
                e.Handled = true;
                break;

            // F2 - Pantalla anterior
            case Key.F2:
                shortcutsService.NavigateToPreviousScreen(currentScreen);
                e.Handled = true;
                break;

            // F3 - Facturas pendientes + Agregar producto inventory
            case Key.F3:
                // In inventory, the key is marked handled even when the throttle refuses it, so a
                // fast repeat is swallowed rather than passed on. While an overlay is open, the
                // key is left unhandled and continues to the focused control.
                if (currentScreen == "inventory")
                {
                    if (!InventoryScreen.IsAuditOverlayOpen && !InventoryScreen.IsTransferOverlayOpen && !InventoryScreen.IsDamagedOverlayOpen)
                    {
                        if (CanOpenDialog())
                        {
                            InventoryEvents.RaiseAddProductRequested();
                        }
                        e.Handled = true;
                    }
                }
                else
                {
                    shortcutsService.ExecuteAction(ShortcutAction.OpenPendingInvoices);
                    e.Handled = true;
                }
                break;

            // F4 - Menu rapido + Precios inventory
            case Key.F4:
                if (currentScreen == "inventory")
                {
                    // Same gate as F3: overlay check first, then the shared throttle. Because the
                    // throttle is shared, an F3 followed by F4 within 500 ms opens only the first
                    // dialog.
                    if (!InventoryScreen.IsAuditOverlayOpen && !InventoryScreen.IsTransferOverlayOpen && !InventoryScreen.IsDamagedOverlayOpen)
                    {
                        if (CanOpenDialog())
                        {
                            InventoryEvents.RaisePricingRequested();
                        }
                        e.Handled = true;
                    }
                }
                else
                {
                    shortcutsService.ExecuteAction(ShortcutAction.ToggleQuickMenu);
                    e.Handled = true;
                }
                break;

            // F5 - Actualizar + Categorías inventory
            case Key.F5:
                if (currentScreen == "inventory")
                {
                    if (!InventoryScreen.IsAuditOverlayOpen && !InventoryScreen.IsTransferOverlayOpen && !InventoryScreen.IsDamagedOverlayOpen)
                    {
                        if (CanOpenDialog())
                        {
                            InventoryEvents.RaiseManageCategoriesRequested();
                        }
                        e.Handled = true;
                    }
                }
                else
                {
                    shortcutsService.ExecuteAction(ShortcutAction.Refresh);
                    e.Handled = true;
                }
                break;

            // F6 - Buscar cliente + Auditoría inventory
            case Key.F6:
                if (currentScreen == "inventory")
                {
                    if (!InventoryScreen.IsAuditOverlayOpen && !InventoryScreen.IsTransferOverlayOpen && !InventoryScreen.IsDamagedOverlayOpen)
                    {
                        if (CanOpenDialog())
                        {
                            InventoryEvents.RaiseAuditRequested();
                        }
                        e.Handled = true;
                    }
                }
                else
                {
                    shortcutsService.ExecuteAction(ShortcutAction.OpenCustomer);
                    e.Handled = true;
                }
                break;

            // F7 - Descuento + Alertas de stock inventory
            case Key.F7:
                if (currentScreen == "inventory")
                {
                    if (!InventoryScreen.IsAuditOverlayOpen && !InventoryScreen.IsTransferOverlayOpen && !InventoryScreen.IsDamagedOverlayOpen)
                    {
                        if (CanOpenDialog())
                        {
                            InventoryEvents.RaiseLowStockRequested();
                        }
                        e.Handled = true;
                    }
                }
                else
                {
                    shortcutsService.ExecuteAction(ShortcutAction.OpenDiscount);
                    e.Handled = true;
                }
                break;

            // F8 - Factura en espera + Transferencia inventory
            case Key.F8:
                if (currentScreen == "inventory")
                {
                    if (!InventoryScreen.IsAuditOverlayOpen && !InventoryScreen.IsTransferOverlayOpen && !InventoryScreen.IsDamagedOverlayOpen)
                    {
                        if (CanOpenDialog())
                        {
                            InventoryEvents.RaiseTransferRequested();
                        }
                        e.Handled = true;
                    }
                }
                else
                {
                    shortcutsService.ExecuteAction(ShortcutAction.HoldInvoice);
                    e.Handled = true;
                }
                break;

            // F9 - Pagar
            case Key.F9:
                // F9 and F10 behave the same on every screen and have no throttle, so each
                // key-down event, including auto-repeat, calls the service again.
                shortcutsService.ExecuteAction(ShortcutAction.Pay);
                e.Handled = true;
                break;

            // F10 - Cancelar
            case Key.F10:
                shortcutsService.ExecuteAction(ShortcutAction.Cancel);
                e.Handled = true;
                break;

            // F11 - Pantalla completa + Categoría anterior inventory
            case Key.F11:
                // F11 and F12 skip both the overlay check and the throttle, so category stepping
                // works while an overlay is open and on every repeat.
                if (currentScreen == "inventory")
                {
                    InventoryEvents.RaisePreviousCategoryRequested();
                }
                else
                {
                    shortcutsService.ExecuteAction(ShortcutAction.ToggleFullscreen);
                }
                e.Handled = true;
                break;

            // F12 - Ayuda + Categoría siguiente inventory
            case Key.F12:
                if (currentScreen == "inventory")
                {
                    InventoryEvents.RaiseNextCategoryRequested();
                }
                else
                {
                    shortcutsService.ExecuteAction(ShortcutAction.Help);
                }
                e.Handled = true;
                break;

            // Ctrl - Pagar
            case Key.LeftCtrl:
            // Either Control key alone triggers Pay, as F9 does. The Ctrl key-down arrives before
            // the second key of any Ctrl chord, so starting a chord also runs Pay.
            case Key.RightCtrl:
                shortcutsService.ExecuteAction(ShortcutAction.Pay);
                e.Handled = true;
                break;
        }
    }
}
