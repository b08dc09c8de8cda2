/*
 * Code-behind for the inventory screen: it keeps keyboard focus coming back to the top bar's
 * search box, shows and hides four overlays, and routes key presses to whichever overlay is
 * visible. A one-shot 1.5-second DispatcherTimer is restarted by typing in editable text boxes and
 * by focus leaving them, and any focus gain stops it. Each overlay's Show/Hide pair toggles the
 * Border's Visibility together with a static flag that other code can read without an instance.
 * Closing the transfer, transfer-type or damaged overlays hands focus back to the search box.
 */
using pos_app.Screens.Inventory.Components;
using pos_app.Screens.Inventory.Dialogs;
using pos_app.Screens.Inventory.ViewModels;
using pos_app.Shared.Helpers;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace pos_app.Screens.Inventory
{
    public partial class InventoryScreen
    {
        /// <summary>
        /// One-shot timer: each Tick stops it before refocusing, so it fires once per restart.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _autoReturnFocusTimer;
        /// <summary>
        /// These flags are static, so every InventoryScreen instance writes the same values; they
        /// change only in the Show/Hide methods below.
        /// </summary>
        public static bool IsAuditOverlayOpen { get; private set; } = false; // Track audit overlay visibility
        public static bool IsTransferOverlayOpen { get; private set; } = false; // Track transfer overlay visibility
        private static volatile bool _screenVisible = false; // Track if Inventory screen is visible
        /// <summary>
        /// Starts at MinValue so the first Enter on the audit overlay is never suppressed; only
        /// NotifyDialogClosed moves it forward.
        /// </summary>
        private static DateTime _lastDialogClosedTime = DateTime.MinValue; // Track when last dialog closed to prevent reopening via Enter repeat
        public static bool IsDamagedOverlayOpen { get; private set; } = false; // Track damaged goods overlay visibility

        public static bool IsAuditOverlayShowing
        {
            // The open flag alone can stay true while the screen is hidden, because hiding the
            // screen never calls HideAuditOverlay; pairing it with _screenVisible reports the
            // overlay only while the screen is visible.
            get => IsAuditOverlayOpen && _screenVisible;
        }

        /// <summary>
        /// Attached to the screen in the constructor; HandleAuditKeyUp forwards Ctrl key-ups to it
        /// while the audit overlay is visible.
        /// </summary>
        private readonly SoloCtrlTap _auditCtrlTap = new SoloCtrlTap();

        public InventoryScreen()
        {
            InitializeComponent();
            InitializeSmartAutoFocusSystem();
            // The visibility handler keeps the static visibility flags in sync and focuses the
            // search box on show; the two Preview handlers route keys to the open overlay.
            IsVisibleChanged += InventoryScreen_IsVisibleChanged;
            PreviewKeyDown += InventoryScreen_PreviewKeyDown;
            PreviewKeyUp += InventoryScreen_PreviewKeyUp;
            _auditCtrlTap.Attach(this);
        }

        // ==================== SMART AUTO-FOCUS SYSTEM ====================
        private void InitializeSmartAutoFocusSystem()
        {
            // Timer لإعادة الفوكس بعد 1.5 ثانية من عدم الكتابة في أي textbox
            _autoReturnFocusTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };
            // Stopping first makes the timer one-shot; it restarts only on new typing or focus
            // loss.
            _autoReturnFocusTimer.Tick += (s, e) =>
            {
                _autoReturnFocusTimer?.Stop();
                ReturnFocusToSearchBox();
            };

            // الاستماع لأحداث الإدخال في أي control داخل الشاشة
            PreviewTextInput += InventoryScreen_PreviewTextInput;
            // handledEventsToo: true makes these run even when a child control already marked the
            // focus event handled, so no focus change inside the screen escapes the timer logic.
            AddHandler(GotFocusEvent, new RoutedEventHandler(OnAnyControlGotFocus), handledEventsToo: true);
            AddHandler(LostFocusEvent, new RoutedEventHandler(OnAnyControlLostFocus), handledEventsToo: true);
        }

        /// <summary>
        /// Typing into an editable TextBox restarts the 1.5 s countdown, so focus returns only
        /// after a pause; typing while focus is on anything else sends focus to the search box at
        /// once unless it already has it.
        /// </summary>
        private void InventoryScreen_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // إذا كان المستخدم يكتب حرف أو رقم أو مسافة في أي TextBox
            if (e.OriginalSource is TextBox tb && !tb.IsReadOnly)
            {
                // إعادة تشغيل الـ timer - المستخدم ما زال يكتب
                _autoReturnFocusTimer?.Stop();
                _autoReturnFocusTimer?.Start();
                return;
            }

            // إذا الكتابة ليست في textbox ومربع البحث الرئيسي ليس مفتوحاً، افتحه
            if (TopBar?.SearchBox != null && !TopBar.SearchBox.IsFocused)
            {
                TopBar.SearchBox.Focus();
            }
        }

        /// <summary>
        /// Any element gaining focus within the screen, the search box included, stops the
        /// countdown, so the timer only runs while no focus gain has followed the last restart.
        /// </summary>
        private void OnAnyControlGotFocus(object sender, RoutedEventArgs e)
        {
            // إلغاء الـ timer عند التركيز على أي عنصر
            _autoReturnFocusTimer?.Stop();
        }

        private void OnAnyControlLostFocus(object sender, RoutedEventArgs e)
        {
            // عند فقدان الفوكس من textbox، ابدأ الـ timer
            if (e.OriginalSource is TextBox tb)
            {
                // Leaving the search box itself never starts the timer; leaving any other TextBox
                // does, read-only ones included.
                if (TopBar?.SearchBox != null && tb != TopBar.SearchBox)
                {
                    _autoReturnFocusTimer?.Stop();
                    _autoReturnFocusTimer?.Start();
                }
            }
        }

        /// <summary>
        /// Refuses to pull focus away from an editable TextBox, so a user mid-entry elsewhere keeps
        /// the caret; read-only boxes and non-text controls give way.
        /// </summary>
        private void ReturnFocusToSearchBox()
        {
            // لا تعيد الفوكس إذا المستخدم ما زال يكتب في textbox آخر
            if (Keyboard.FocusedElement is TextBox tb && !tb.IsReadOnly)
            {
                return;
            }

            // أعد الفوكس إلى مربع البحث
            if (TopBar?.SearchBox != null)
            {
                TopBar.SearchBox.Focus();
            }
        }
        // ==================== END SMART AUTO-FOCUS SYSTEM ====================

        private void InventoryScreen_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Track screen visibility for static access
            InventoryProductTableViewModel.IsScreenVisible = this.IsVisible;
            // Both static flags are written before the early returns, so hiding the screen clears
            // them as well.
            _screenVisible = this.IsVisible;

            if (!this.IsVisible)
            {
                return;
            }
            if (!(e.NewValue is bool isVisible && isVisible))
            {
                return;
            }

            // Deferred at Input priority so the focus call runs after the visibility change has
            // been processed; SelectAll lets the next keystroke replace the previous query.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (TopBar?.SearchBox != null)
                {
                    TopBar.SearchBox.Focus();
                    TopBar.SearchBox.SelectAll();
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        public void OpenAuditFromInventory()
        {
            // Reset to list view first
            var vm = AuditDialogContent?.DataContext as InventoryAuditDialogViewModel;
            // If the audit view model is showing a selected audit, BackToListCommand returns it to
            // the list first; otherwise the overlay opens in whatever state it was left.
            if (vm != null && vm.IsAuditSelected)
            {
                vm.BackToListCommand.Execute(null);
            }
            ShowAuditOverlay();
        }

        public void ShowAuditOverlay()
        {
            if (AuditOverlay != null)
            {
                AuditOverlay.Visibility = Visibility.Visible;
                IsAuditOverlayOpen = true; // Set flag when overlay opens
            }
        }

        public void HideAuditOverlay()
        {
            if (AuditOverlay != null)
            {
                AuditOverlay.Visibility = Visibility.Collapsed;
                IsAuditOverlayOpen = false; // Clear flag when overlay closes
            }
        }

        public void ShowTransferTypeSelection()
        {
            if (TransferTypeOverlay != null)
            {
                // Load branch management data
                if (BranchMgmtSection != null)
                {
                    // A fresh BranchManagementViewModel on every open, so branch data is rebuilt
                    // each time the selection overlay appears.
                    BranchMgmtSection.DataContext = new BranchManagementViewModel();
                }
                TransferTypeOverlay.Visibility = Visibility.Visible;
                // The overlay is Focusable in XAML; giving it keyboard focus takes focus off the
                // search box so Enter is routed through this overlay.
                TransferTypeOverlay.Focus();
                IsTransferOverlayOpen = true;
            }
        }

        public void ShowTransferOverlay(string transferType = "خروج")
        {
            if (TransferOverlay != null)
            {
                // Close the selection overlay first
                if (TransferTypeOverlay != null)
                {
                    // Collapsed directly rather than through HideTransferTypeSelection, which
                    // would clear IsTransferOverlayOpen and refocus the search box during the
                    // handoff.
                    TransferTypeOverlay.Visibility = Visibility.Collapsed;
                }

                // The dialog gets HideTransferOverlay as its exit callback, so it closes itself
                // through this screen; the default transfer type is the same label the out button
                // passes.
                TransferDialogContent?.Initialize(
                    closeAction: () => HideTransferOverlay(),
                    transferType: transferType);
                TransferOverlay.Visibility = Visibility.Visible;
                IsTransferOverlayOpen = true;
            }
        }

        public void HideTransferOverlay()
        {
            if (TransferOverlay != null)
            {
                TransferOverlay.Visibility = Visibility.Collapsed;
                IsTransferOverlayOpen = false;
                TopBar?.SearchBox?.Focus();
            }
        }

        private void HideTransferTypeSelection()
        {
            if (TransferTypeOverlay != null)
            {
                TransferTypeOverlay.Visibility = Visibility.Collapsed;
                IsTransferOverlayOpen = false;
                ReturnFocusToSearchBox();
            }
        }

        // Transfer type selection event handlers
        private void TransferOut_Click(object sender, RoutedEventArgs e)
        {
            // Passes the label shown on BtnTransferOut; TransferIn_Click passes BtnTransferIn's
            // label.
            ShowTransferOverlay("خروج");
        }

        private void TransferIn_Click(object sender, RoutedEventArgs e)
        {
            ShowTransferOverlay("دخول");
        }

        private void TransferTypeOverlay_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                HideTransferTypeSelection();
                e.Handled = true;
            }
        }

        private void TransferTypeOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // OriginalSource equals the overlay only when the click lands on the dimmed backdrop;
            // clicks inside the white panel hit its children and leave the overlay open.
            if (e.OriginalSource == TransferTypeOverlay)
            {
                HideTransferTypeSelection();
            }
        }

        private void TransferTypeClose_Click(object sender, RoutedEventArgs e)
        {
            HideTransferTypeSelection();
        }

        // Called when a dialog closes — prevents the Enter that triggered
        // the close from also closing the audit overlay.
        public static void NotifyDialogClosed()
        {
            // Uses wall-clock DateTime.Now, matching the subtraction in HandleAuditKeyUp.
            _lastDialogClosedTime = DateTime.Now;
        }


        // Screen-level handler: route keys to whichever overlay is active
        private void InventoryScreen_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Overlays are checked in a fixed priority: transfer type selection, then transfer,
            // then audit. The damaged goods overlay is not routed here and gets keys only through
            // its own PreviewKeyDown. As an ancestor, this screen's preview handler runs before
            // the overlays' own handlers on the tunnel.
            if (TransferTypeOverlay?.Visibility == Visibility.Visible)
            {
                // Handle Enter to close the overlay
                if (e.Key == Key.Enter)
                {
                    HideTransferTypeSelection();
                    e.Handled = true;
                }
            }
            else if (TransferOverlay?.Visibility == Visibility.Visible)
            { HandleTransferKeyDown(e); }
            else if (AuditOverlay?.Visibility == Visibility.Visible)
            { HandleAuditKeyDown(e); }
        }

        private void InventoryScreen_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (AuditOverlay?.Visibility != Visibility.Visible) return;
            // Enter and Ctrl are marked handled inside, so the audit overlay's own PreviewKeyUp,
            // later in the tunnel, does not run again for them.
            HandleAuditKeyUp(e);
        }

        private void AuditOverlay_PreviewKeyDown(object sender, KeyEventArgs e)
        { HandleAuditKeyDown(e); }

        private void AuditOverlay_PreviewKeyUp(object sender, KeyEventArgs e)
        { HandleAuditKeyUp(e); }

        private void HandleAuditKeyDown(KeyEventArgs e)
        {
            // Enter is handled on KeyUp
        }

        private void HandleAuditKeyUp(KeyEventArgs e)
        {
            // Alt combinations arrive as Key.System with the real key in SystemKey; unwrapping it
            // lets Alt+Enter count as Enter.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            // Enter = close the audit overlay (ignored right after a dialog closed)
            if (key == Key.Enter)
            {
                // Example: a dialog closes at time T and the key-up arrives at T+300 ms, under
                // 500, so it is ignored and left unhandled; at T+650 ms the overlay closes.
                if ((DateTime.Now - _lastDialogClosedTime).TotalMilliseconds < 500)
                    return;
                e.Handled = true;
                HideAuditOverlay();
                return;
            }

            // Ctrl = pass to the solo Ctrl tap handler
            if (SoloCtrlTap.IsCtrl(key))
            {
                // Keys that SoloCtrlTap.IsCtrl accepts are consumed and forwarded to
                // _auditCtrlTap; every other key passes through untouched.
                e.Handled = true;
                _auditCtrlTap.OnKeyUp(e);
                return;
            }
        }

        // ==================== STOCK TRANSFER OVERLAY HANDLERS ====================
        private void TransferOverlay_PreviewKeyDown(object sender, KeyEventArgs e)
        { HandleTransferKeyDown(e); }

        private void HandleTransferKeyDown(KeyEventArgs e)
        {
            // Whether the key is marked handled is left entirely to the dialog.
            TransferDialogContent?.HandleKeyDown(e);
        }
        // ==================== END STOCK TRANSFER OVERLAY HANDLERS ====================

        // ==================== DAMAGED GOODS OVERLAY (مزيل الضرر) ====================
        public void ShowDamagedOverlay()
        {
            if (DamagedOverlay != null)
            {
                // Re-initialized on every open with HideDamagedOverlay as its exit callback, so
                // the dialog closes itself through this screen.
                DamagedDialogContent?.Initialize(
                    closeAction: () => HideDamagedOverlay());
                DamagedOverlay.Visibility = Visibility.Visible;
                IsDamagedOverlayOpen = true;
            }
        }

        public void HideDamagedOverlay()
        {
            if (DamagedOverlay != null)
            {
                DamagedOverlay.Visibility = Visibility.Collapsed;
                IsDamagedOverlayOpen = false;
                TopBar?.SearchBox?.Focus();
            }
        }

        private void DamagedOverlay_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys reach the dialog only while focus is inside this overlay, since the
            // screen-level handler does not route to it.
            DamagedDialogContent?.HandleKeyDown(e);
        }
    }
}
