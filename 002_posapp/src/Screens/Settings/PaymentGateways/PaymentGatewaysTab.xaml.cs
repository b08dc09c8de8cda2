/*
 * Runs the payment-gateway settings tab. It loads the stored DPay settings into checkboxes, paired
 * password/text token boxes and mode buttons, then writes the whole settings record back after
 * every user edit. A shared _isLoading flag stops the change handlers from saving while
 * LoadSettings fills the controls. Each token sits in two mirrored boxes, and whichever box is
 * visible is the source. The simple/advanced level only shows or hides the test section and is
 * never saved. The connection test saves first, rereads the store, queries the payment methods
 * under a timeout and turns the reply into one status line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.DPay;

namespace pos_app.Screens.Settings.PaymentGateways
{
    public partial class PaymentGatewaysTab : UserControl
    {
        private readonly DPayApiClient _client = new DPayApiClient();
        /// <summary>
        /// True only while LoadSettings fills controls; every change handler returns early while it
        /// is set, so filling a checkbox or box never saves a half-filled record.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// These two flags track which box of each token pair is shown: false means the PasswordBox
        /// is shown and is the source, true means the TextBox is.
        /// </summary>
        private bool _prodTokenVisible;
        private bool _sbxTokenVisible;
        private bool _sandboxMode;
        private bool _advanced;
        /// <summary>
        /// Set once the user clicks a level button, so later reloads keep that choice instead of
        /// guessing it again from the stored settings.
        /// </summary>
        private bool _levelChosen;

        public PaymentGatewaysTab()
        {
            InitializeComponent();
            // Loaded can fire each time the tab re-enters the visual tree, so the stored settings
            // are reread on every visit.
            Loaded += (_, _) => LoadSettings();
        }

        private void LoadSettings()
        {
            _isLoading = true;
            try
            {
                // Both boxes of each pair get the same value so they start mirrored; a null token
                // becomes an empty string.
                var s = DPaySettingsStore.Get();
                _sandboxMode = s.SandboxMode;
                EdfaliEnabledCheck.IsChecked = s.EdfaliEnabled;
                MobiCashEnabledCheck.IsChecked = s.MobiCashEnabled;
                ProdTokenPasswordBox.Password = s.ProductionToken ?? "";
                ProdTokenTextBox.Text = s.ProductionToken ?? "";
                SbxTokenPasswordBox.Password = s.SandboxToken ?? "";
                SbxTokenTextBox.Text = s.SandboxToken ?? "";
                UpdateModeButtons();
                // The level is only guessed until the user picks one; on later reloads the guess
                // is skipped.
                if (!_levelChosen) _advanced = UsesAdvanced(s);
                ApplyLevel();
                ClearTestStatus();
            }
            catch (Exception ex)
            {
                // A load failure is shown in the connection-status line, because this tab has no
                // other message area.
                SetTestStatus("⚠", "#DC2626", "فَشَل تَحميل الإعدادات: " + ex.Message);
            }
            finally
            {
                _isLoading = false;
            }
        }

        private void ProductionModeButton_Click(object sender, RoutedEventArgs e)
        {
            // Clicking the mode that is already active does nothing, so it causes no extra save.
            if (!_sandboxMode) return;
            _sandboxMode = false;
            UpdateModeButtons();
            SaveSettings();
        }

        private void SandboxModeButton_Click(object sender, RoutedEventArgs e)
        {
            if (_sandboxMode) return;
            _sandboxMode = true;
            UpdateModeButtons();
            SaveSettings();
        }

        private void UpdateModeButtons()
        {
            // The ToggleChoiceButton style highlights a button when its Tag is true, so exactly
            // one mode button looks selected.
            ProductionModeButton.Tag = !_sandboxMode;
            SandboxModeButton.Tag = _sandboxMode;
            SandboxHintBorder.Visibility = _sandboxMode
                ? Visibility.Visible : Visibility.Collapsed;
        }

        // ─── مُستوى الإعدادات: بَسيط (إنتاج فَقَط) / مُتقدِّم (+ قِسم الاختبار) ───
        private void SimpleLevel_Click(object sender, RoutedEventArgs e)
        {
            _levelChosen = true;
            _advanced = false;
            ApplyLevel();
        }

        private void AdvancedLevel_Click(object sender, RoutedEventArgs e)
        {
            _levelChosen = true;
            _advanced = true;
            ApplyLevel();
        }

        private void ApplyLevel()
        {
            SimpleLevelButton.Tag = !_advanced;
            AdvancedLevelButton.Tag = _advanced;
            AdvancedPanel.Visibility = _advanced ? Visibility.Visible : Visibility.Collapsed;
        }

        // تَخمين أوَّل مَرَّة: مُتقدِّم إذا فُعِّل وَضع الاختبار أو حُفظ له رمز.
        internal static bool UsesAdvanced(DPaySettings s) =>
            s.SandboxMode || !string.IsNullOrWhiteSpace(s.SandboxToken);

        private void EdfaliEnabledCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            SaveSettings();
        }

        private void MobiCashEnabledCheck_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoading) return;
            SaveSettings();
        }

        private void ProdTokenPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Only the visible box saves. Writing the mirror raises the other box's change event,
            // and that handler returns because the flag points the other way, so one edit gives
            // one save.
            if (_isLoading || _prodTokenVisible) return;
            ProdTokenTextBox.Text = ProdTokenPasswordBox.Password;
            SaveSettings();
        }

        private void ProdTokenTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isLoading || !_prodTokenVisible) return;
            ProdTokenPasswordBox.Password = ProdTokenTextBox.Text;
            SaveSettings();
        }

        private void ProdTokenEye_Click(object sender, RoutedEventArgs e)
        {
            // The flag flips before the copy, so the box being revealed always receives the
            // current value from the box being hidden.
            _prodTokenVisible = !_prodTokenVisible;
            if (_prodTokenVisible)
            {
                ProdTokenTextBox.Text = ProdTokenPasswordBox.Password;
                ProdTokenPasswordBox.Visibility = Visibility.Collapsed;
                ProdTokenTextBox.Visibility = Visibility.Visible;
                ProdTokenEyeButton.Content = "إخفاء";
            }
            else
            {
                ProdTokenPasswordBox.Password = ProdTokenTextBox.Text;
                ProdTokenTextBox.Visibility = Visibility.Collapsed;
                ProdTokenPasswordBox.Visibility = Visibility.Visible;
                ProdTokenEyeButton.Content = "إظهار";
            }
        }

        private void SbxTokenPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_isLoading || _sbxTokenVisible) return;
            SbxTokenTextBox.Text = SbxTokenPasswordBox.Password;
            SaveSettings();
        }

        private void SbxTokenTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isLoading || !_sbxTokenVisible) return;
            SbxTokenPasswordBox.Password = SbxTokenTextBox.Text;
            SaveSettings();
        }

        private void SbxTokenEye_Click(object sender, RoutedEventArgs e)
        {
            _sbxTokenVisible = !_sbxTokenVisible;
            if (_sbxTokenVisible)
            {
                SbxTokenTextBox.Text = SbxTokenPasswordBox.Password;
                SbxTokenPasswordBox.Visibility = Visibility.Collapsed;
                SbxTokenTextBox.Visibility = Visibility.Visible;
                SbxTokenEyeButton.Content = "إخفاء";
            }
            else
            {
                SbxTokenPasswordBox.Password = SbxTokenTextBox.Text;
                SbxTokenTextBox.Visibility = Visibility.Collapsed;
                SbxTokenPasswordBox.Visibility = Visibility.Visible;
                SbxTokenEyeButton.Content = "إظهار";
            }
        }

        /// <summary>
        /// Reads whichever box is visible and trims it. For example, "  abc " is stored as "abc",
        /// and a null value becomes "".
        /// </summary>
        private string GetProdToken() =>
            (_prodTokenVisible ? ProdTokenTextBox.Text : ProdTokenPasswordBox.Password)?.Trim() ?? "";

        private string GetSbxToken() =>
            (_sbxTokenVisible ? SbxTokenTextBox.Text : SbxTokenPasswordBox.Password)?.Trim() ?? "";

        private void SaveSettings()
        {
            try
            {
                // Builds a complete record from the current controls on every call, so each save
                // replaces all five values at once rather than patching one field.
                var s = new DPaySettings
                {
                    EdfaliEnabled = EdfaliEnabledCheck.IsChecked == true,
                    MobiCashEnabled = MobiCashEnabledCheck.IsChecked == true,
                    SandboxMode = _sandboxMode,
                    ProductionToken = GetProdToken(),
                    SandboxToken = GetSbxToken()
                };
                DPaySettingsStore.Save(s);
                // This runs after every successful save, because the token or the mode may have
                // changed.
                DPayApiClient.InvalidateMethodsCache();
            }
            catch (Exception ex)
            {
                // A failed save is shown in the status line and leaves the controls as the user
                // typed them.
                SetTestStatus("⚠", "#DC2626", "فَشَل الحِفظ: " + ex.Message);
            }
        }

        private async void TestConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            // Saving first and then rereading the store makes the test use exactly what was
            // persisted, including the ActiveToken the settings expose for the current mode.
            SaveSettings();
            var settings = DPaySettingsStore.Get();
            if (string.IsNullOrWhiteSpace(settings.ActiveToken))
            {
                SetTestStatus("⚠", "#DC2626",
                    settings.SandboxMode ? "أدخل رمز الاختبار أوّلاً" : "أدخل رمز الحساب أوّلاً");
                // This return comes before the button is disabled, so the button is never left
                // unusable.
                return;
            }

            TestConnectionButton.IsEnabled = false;
            SetTestStatus("⏳", "#6B7280", "جارِ الاتِّصال بِـ DPay...");
            try
            {
                // The request is cancelled after 20 seconds; the cancellation surfaces in the
                // catch below as an unexpected error.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var result = await _client.GetPayMethodsCachedAsync(
                    settings.BaseUrl, settings.ActiveToken, cts.Token, forceRefresh: true);

                if (result.Success && result.Data != null)
                {
                    var methods = result.Data;
                    var activeCount = methods.Count(m => m.Active);
                    var edfali = methods.FirstOrDefault(m =>
                        string.Equals(m.Tag, "edfali", StringComparison.OrdinalIgnoreCase));
                    var mobicash = methods.FirstOrDefault(m =>
                        string.Equals(m.Tag, "mobicash", StringComparison.OrdinalIgnoreCase));
                    // مُفعَّلة في الإعدادات ⟺ active + (وَضع الاختبار أو enabled).
                    var edfaliReady = edfali != null && edfali.Active &&
                        (_sandboxMode || edfali.Enabled);
                    var mobiReady = mobicash != null && mobicash.Active &&
                        (_sandboxMode || mobicash.Enabled);

                    // An empty method list is treated as a warning even though the call succeeded,
                    // and the method ends before the per-gateway lines are built.
                    if (!methods.Any())
                    {
                        SetTestStatus("⚠", "#D97706",
                            "اتَّصَل بِنَجاح — لَكِن لا تُوجَد بَوّابات. أَكمِل KYC في لَوحة DPay.");
                        return;
                    }

                    // There is one entry per gateway the user enabled. When neither is enabled,
                    // the line reports only how many methods are active.
                    var wants = new List<string>();
                    if (settings.EdfaliEnabled)
                        wants.Add(edfaliReady ? "✓ ادفع لي" : "✕ ادفع لي (غَير مُتاحة في DPay)");
                    if (settings.MobiCashEnabled)
                        wants.Add(mobiReady ? "✓ موبي كاش" : "✕ موبي كاش (غَير مُتاحة في DPay)");
                    if (wants.Count == 0)
                        wants.Add($"{activeCount} بَوّابة مُتاحة (لَم تُفَعِّل أيَّاً بَعد)");

                    var modeLabel = _sandboxMode ? "اختبار" : "حقيقي";
                    var msg = $"الاتِّصال ناجِح ({modeLabel}) — " + string.Join(" · ", wants);
                    // An unchecked gateway counts as satisfied. With both unchecked the result is
                    // true and the status shows success; with edfali checked but not ready it
                    // shows a warning.
                    var allEnabledReady =
                        (!settings.EdfaliEnabled || edfaliReady) &&
                        (!settings.MobiCashEnabled || mobiReady);
                    SetTestStatus(allEnabledReady ? "✓" : "⚠",
                                  allEnabledReady ? "#16A34A" : "#D97706",
                                  msg);
                }
                else
                {
                    // The HTTP code is appended only when present, for example " [HTTP 401]" after
                    // the error text.
                    var http = result.HttpStatus.HasValue ? $" [HTTP {result.HttpStatus}]" : "";
                    SetTestStatus("✕", "#DC2626",
                        (result.ErrorMessage ?? "فَشَل الاتِّصال.") + http);
                }
            }
            catch (Exception ex)
            {
                SetTestStatus("✕", "#DC2626", "خَطأ غَير مُتَوقَّع: " + ex.Message);
            }
            finally
            {
                // Runs on success, failure and exception alike, so the test can always be run
                // again.
                TestConnectionButton.IsEnabled = true;
            }
        }

        private void ClearTestStatus()
        {
            TestStatusIcon.Text = "";
            TestStatusText.Text = "";
            TestStatusPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows an icon and message in the shared status panel. The message goes through
        /// FriendlyError.Clean first.
        /// </summary>
        private void SetTestStatus(string icon, string colorHex, string message)
        {
            TestStatusIcon.Text = icon;
            TestStatusText.Text = FriendlyError.Clean(message);
            TestStatusPanel.Visibility = Visibility.Visible;
            try
            {
                // Parses the hex colour string into a brush. If parsing throws, the catch keeps
                // the previous foreground and the text is still shown.
                var brush = (Brush?)new BrushConverter().ConvertFrom(colorHex);
                TestStatusIcon.Foreground = brush;
                TestStatusText.Foreground = brush;
            }
            catch { }
        }
    }
}
