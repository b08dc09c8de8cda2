/*
 * Edits the debt-reminder schedule kept in the WhatsApp section of the loaded settings, either
 * globally or for one customer, depending on whether a customer id was given. The constructor
 * records the mode and hooks Loaded to Load, which fills the controls from settings and switches
 * the labels and message panel for that mode. The auto-send checkbox then shows or hides the
 * scheduling controls. Typed input is limited to digits, ValidateRequiredFields gathers one
 * message per bad field, and the window pulls itself back inside the screen work area whenever its
 * size changes.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using pos_app.Shared.Base;
using pos_app.Shared.Services;
using pos_app.Models;

namespace pos_app.Screens.Customers.Dialogs;

public partial class DebtReminderSettingsDialog : Window
{
    /// <summary>
    /// Null selects global mode; a value selects that customer's entry in the per-customer reminder
    /// map.
    /// </summary>
    private readonly int? _customerId;
    private readonly string _customerName;

    public DebtReminderSettingsDialog() : this(null, null) { }

    public DebtReminderSettingsDialog(int? customerId, string? customerName)
    {
        InitializeComponent();
        _customerId = customerId;
        _customerName = customerName ?? string.Empty;
        // Caps the window at the work-area size, so SizeToContent cannot grow it past the screen.
        MaxWidth = SystemParameters.WorkArea.Width;
        MaxHeight = SystemParameters.WorkArea.Height;
        Loaded += (_, _) => Load();
        // Re-clamps after every size change, because content sizing can push the window past a
        // screen edge.
        SizeChanged += (_, _) => ClampToScreen();
    }

    private void ClampToScreen()
    {
        var wa = SystemParameters.WorkArea;
        if (Left < wa.Left) Left = wa.Left;
        if (Top < wa.Top) Top = wa.Top;
        // With a 1920-wide work area, a 500-wide window at Left 1600 moves to 1420; Math.Max keeps
        // the left edge on screen when the window is wider than the work area.
        if (Left + ActualWidth > wa.Right) Left = Math.Max(wa.Left, wa.Right - ActualWidth);
        if (Top + ActualHeight > wa.Bottom) Top = Math.Max(wa.Top, wa.Bottom - ActualHeight);
    }

    /// <summary>
    /// Only the display text م maps to PM, and anything else, including null, becomes AM;
    /// PeriodIndexFromCode likewise sends everything but PM to the first combo item.
    /// </summary>
    private static string PeriodCodeFromArabic(string? display) => display == "م" ? "PM" : "AM";
    private static int PeriodIndexFromCode(string? code) => code == "PM" ? 1 : 0;

    private void Load()
    {
        var wa = SettingsService.Load().WhatsApp;

        if (_customerId.HasValue)
        {
            HeaderTitle.Text = "إعدادات مطالبة هذا الزبون";
            PerCustomerBanner.Visibility = Visibility.Visible;
            PerCustomerLabel.Text = "الزبون: " + _customerName;
            AutoTitle.Text = "تفعيل الإرسال الآلي عبر الواتساب";
            AutoSubtitle.Text = "يُرسَل لهذا الزبون مطالبات تلقائية وفق الجدولة المحدَّدة أدناه";
            EveryDaysTitle.Text = "الفاصل بين كل مطالبة (بالأيام)";
            // The message text is edited only in global mode.
            TemplatePanel.Visibility = Visibility.Collapsed;

            // A missing or null entry falls back to a fresh config, so unset overrides appear as
            // empty boxes.
            var per = wa.DebtReminderPerCustomer.TryGetValue(_customerId.Value, out var p) && p != null ? p : new PerCustomerDebtReminderConfig();
            AutoEnabledCheck.IsChecked = per.AutoEnabled;
            EveryDaysBox.Text = per.EveryDaysOverride?.ToString() ?? string.Empty;
            HourBox.Text = per.Hour12Override?.ToString() ?? string.Empty;
            // D2 pads the minute, so 5 shows as 05.
            MinuteBox.Text = per.MinuteOverride?.ToString("D2") ?? string.Empty;
            PeriodCombo.SelectedIndex = PeriodIndexFromCode(per.PeriodOverride);
        }
        else
        {
            HeaderTitle.Text = "إعدادات المطالبة العامة";
            PerCustomerBanner.Visibility = Visibility.Collapsed;
            AutoTitle.Text = "تفعيل الإرسال الآلي عبر الواتساب";
            AutoSubtitle.Text = "يُرسَل لكل زبون عليه دين مطالبات تلقائية وفق الجدولة";
            EveryDaysTitle.Text = "الفاصل بين كل مطالبة (بالأيام)";
            TemplatePanel.Visibility = Visibility.Visible;

            AutoEnabledCheck.IsChecked = wa.DebtReminderAutoEnabled;
            EveryDaysBox.Text = wa.DebtReminderEveryDays.ToString();
            HourBox.Text = wa.DebtReminderHour12.ToString();
            MinuteBox.Text = wa.DebtReminderMinute.ToString("D2");
            PeriodCombo.SelectedIndex = PeriodIndexFromCode(wa.DebtReminderPeriod);
            TemplateBox.Text = wa.DebtReminderTemplate;
        }

        // Applies the loaded checkbox state even when no Checked or Unchecked event fired, as when
        // the stored value is false and the box starts unchecked.
        UpdateConfigPanelVisibility();
    }

    private void AutoToggle_Changed(object sender, RoutedEventArgs e) => UpdateConfigPanelVisibility();

    private void UpdateConfigPanelVisibility()
    {
        // Checkbox events wired in XAML can fire while InitializeComponent is still assigning
        // named elements, so this returns until ConfigPanel exists.
        if (ConfigPanel == null) return;
        ConfigPanel.Visibility = AutoEnabledCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private static readonly Regex DigitRegex = new Regex(@"^[0-9٠-٩]+$", RegexOptions.Compiled);
    /// <summary>
    /// Input that is not made up entirely of ASCII or Arabic-Indic digits is marked handled, so the
    /// text box never receives it.
    /// </summary>
    private void DigitsOnly_PreviewTextInput(object sender, TextCompositionEventArgs e) => e.Handled = !DigitRegex.IsMatch(e.Text);

    private static bool IsValidInRange(string? text, int min, int max, out int value)
    {
        value = 0;
        if (text != null) text = new string(Array.ConvertAll(text.ToCharArray(), c => c >= '٠' && c <= '٩' ? (char)('0' + (c - '٠')) : c));
        return int.TryParse(text, out value) && value >= min && value <= max;
    }

    /// <summary>
    /// Returns one bullet line per failing field, in check order, and an empty list means every
    /// field passed. The template is required only when includeTemplate is true. For example, hour
    /// 13 with minute 75 gives two entries.
    /// </summary>
    private System.Collections.Generic.List<string> ValidateRequiredFields(bool includeTemplate)
    {
        var errors = new System.Collections.Generic.List<string>();
        if (!IsValidInRange(EveryDaysBox.Text, 1, 365, out _))
            errors.Add("• الفاصل بين كل مطالبة (1-365 يوم)");
        if (!IsValidInRange(HourBox.Text, 1, 12, out _))
            errors.Add("• الساعة (1-12)");
        if (!IsValidInRange(MinuteBox.Text, 0, 59, out _))
            errors.Add("• الدقيقة (0-59)");
        if (PeriodCombo.SelectedIndex < 0)
            errors.Add("• الفترة (ص أو م)");
        if (includeTemplate && string.IsNullOrWhiteSpace(TemplateBox.Text))
            errors.Add("• نص الرسالة");
        return errors;
    }

    /// <summary>
    /// Writes the controls back to where Load read them: the global schedule and message, or this
    /// customer's entry. The schedule fields are checked only while auto-send is on (they are
    /// hidden otherwise); a bad field keeps the dialog open with one line per field.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        bool auto = AutoEnabledCheck.IsChecked == true;
        if (auto)
        {
            var errors = ValidateRequiredFields(includeTemplate: !_customerId.HasValue);
            if (errors.Count > 0)
            {
                pos_app.Shared.Helpers.DialogHelper.ShowWarning("يرجى تصحيح الحقول التالية:\n" + string.Join("\n", errors));
                return;
            }
        }

        var settings = SettingsService.Load();
        var wa = settings.WhatsApp;
        int? everyDays = IsValidInRange(EveryDaysBox.Text, 1, 365, out var d) ? d : null;
        int? hour = IsValidInRange(HourBox.Text, 1, 12, out var h) ? h : null;
        int? minute = IsValidInRange(MinuteBox.Text, 0, 59, out var m) ? m : null;
        string period = PeriodCodeFromArabic((PeriodCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content as string);

        if (_customerId.HasValue)
        {
            wa.DebtReminderPerCustomer[_customerId.Value] = new PerCustomerDebtReminderConfig
            {
                AutoEnabled = auto,
                EveryDaysOverride = everyDays,
                Hour12Override = hour,
                MinuteOverride = minute,
                PeriodOverride = PeriodCombo.SelectedIndex >= 0 ? period : null,
            };
        }
        else
        {
            wa.DebtReminderAutoEnabled = auto;
            if (everyDays.HasValue) wa.DebtReminderEveryDays = everyDays.Value;
            if (hour.HasValue) wa.DebtReminderHour12 = hour.Value;
            if (minute.HasValue) wa.DebtReminderMinute = minute.Value;
            if (PeriodCombo.SelectedIndex >= 0) wa.DebtReminderPeriod = period;
            if (!string.IsNullOrWhiteSpace(TemplateBox.Text)) wa.DebtReminderTemplate = TemplateBox.Text;
        }

        SettingsService.Save(settings);
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
