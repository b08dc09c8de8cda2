/*
 * Lets the user choose the hour of the daily backup. The list has 25 entries: -1 for automatic,
 * then hours 0 to 23. The current DailyHour from SettingsService is preselected, with automatic
 * used when loading fails or the stored value matches no entry. Save writes the chosen value back
 * and closes with DialogResult true; Cancel closes with false.
 */
using System;
using System.Collections.Generic;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Settings.Backup
{
    public partial class BackupOptionsDialog : pos_app.Shared.Base.BaseResponsiveDialog
    {
        public BackupOptionsDialog()
        {
            InitializeComponent();

            var items = new List<HourItem>
            {
                new HourItem(-1, "تلقائي — أول فرصة (موصى به)")
            };
            // Hour 7 is shown as "07:00", because the format pads the hour to two digits.
            for (int h = 0; h < 24; h++)
                items.Add(new HourItem(h, $"الساعة {h:00}:00"));

            HourCombo.ItemsSource = items;

            int current = -1;
            try { current = SettingsService.Load().Backup.DailyHour; } catch { }
            // A stored value of 25, or a failed load that leaves current at -1, selects items[0],
            // the automatic entry.
            HourCombo.SelectedItem = items.Find(i => i.Value == current) ?? items[0];

            // The count shown is the constant 3 inside the text.
            KeepText.Text = $"عدد النسخ المحفوظة: {3} نسخ (حسب خطّة المحل)";
        }

        private void SaveButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var item = HourCombo.SelectedItem as HourItem;
                var settings = SettingsService.Load();
                // With no selection, -1 (automatic) is stored.
                settings.Backup.DailyHour = item?.Value ?? -1;
                SettingsService.Save(settings);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open, so the user can try again or cancel.
                DialogHelper.ShowWarning("تعذّر حفظ الإعدادات:\n\n" + ex.Message, "إعدادات النسخ");
            }
        }

        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Value is what gets stored, and Display is the text the combo shows through
        /// DisplayMemberPath.
        /// </summary>
        private sealed class HourItem
        {
            public int Value { get; }
            public string Display { get; }
            public HourItem(int v, string d) { Value = v; Display = d; }
        }
    }
}
