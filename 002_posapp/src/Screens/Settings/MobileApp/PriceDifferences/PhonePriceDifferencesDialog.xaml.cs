/*
 * Shows a manager the phone price differences report for a date range. The view model loads once
 * on creation and again whenever FromDate or ToDate actually changes. It fetches the report from
 * IPhonePriceDifferenceService in its own scope on a worker thread and drops results that arrive
 * after a newer load has started. Each finished report is copied into Rows before Report is
 * replaced.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Settings.MobileApp.PriceDifferences
{
    public partial class PhonePriceDifferencesDialog : BaseResponsiveDialog
    {
        public PhonePriceDifferencesDialog()
        {
            InitializeComponent();
            DataContext = new PhonePriceDifferencesViewModel();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    public sealed class PhonePriceDifferencesViewModel : BaseViewModel
    {
        /// <summary>
        /// Defaults go to the fields, not the properties, so they start no load of their own. The
        /// range opens on the first of the current month and runs through today.
        /// </summary>
        private DateTime? _fromDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        private DateTime? _toDate = DateTime.Today;
        private PhonePriceDifferenceReport _report = new PhonePriceDifferenceReport();

        public DateTime? FromDate
        {
            get => _fromDate;
            set
            {
                if (SetProperty(ref _fromDate, value))
                    _ = LoadAsync();
            }
        }

        public DateTime? ToDate
        {
            get => _toDate;
            set
            {
                if (SetProperty(ref _toDate, value))
                    _ = LoadAsync();
            }
        }

        public PhonePriceDifferenceReport Report
        {
            get => _report;
            private set
            {
                // HasData, HasNoData and ShopLoses are computed from Report, so they are raised
                // only when a different report is set.
                if (!SetProperty(ref _report, value)) return;
                OnPropertyChanged(nameof(HasData));
                OnPropertyChanged(nameof(HasNoData));
                OnPropertyChanged(nameof(ShopLoses));
            }
        }

        public ObservableCollection<PhonePriceDifferenceRow> Rows { get; } = new ObservableCollection<PhonePriceDifferenceRow>();
        /// <summary>
        /// Read once at construction. When it is false, LoadCoreAsync returns at once, Report stays
        /// empty and the manager-only text is shown.
        /// </summary>
        public bool CanView { get; } = AccessGate.IsAdminOrNoLogin(App.CurrentUser);
        public bool HasData => Report.Rows.Count > 0;
        public bool HasNoData => !HasData;
        public bool ShopLoses => Report.ShopEffect < 0m;
        public string EmptyText => CanView
            ? "لا توجد فروق أسعار من الهاتف في هذه الفترة"
            : "هذا التقرير للمدير فقط";
        /// <summary>
        /// Holds the task of the most recent load, so a caller can await whatever load the last
        /// date change started.
        /// </summary>
        public Task LastLoad { get; private set; } = Task.CompletedTask;

        private int _loadVersion;

        public PhonePriceDifferencesViewModel()
        {
            _ = LoadAsync();
        }

        public Task LoadAsync()
            => LastLoad = LoadCoreAsync();

        private async Task LoadCoreAsync()
        {
            // من غير مدير ما يفتح التقرير اصلا.
            if (!CanView) return;
            // Example: changing FromDate then ToDate starts loads 2 and 3. If load 2 finishes
            // last, 2 no longer equals 3 and its rows are dropped. The dates are copied so the
            // worker reads one fixed range.
            int version = ++_loadVersion;
            var from = _fromDate;
            var to = _toDate;
            try
            {
                var report = await Task.Run(async () =>
                {
                    using var scope = App.ServiceProvider.CreateScope();
                    return await scope.ServiceProvider
                        .GetRequiredService<IPhonePriceDifferenceService>()
                        .GetAsync(from, to);
                });

                // اتغيّرت الفترة وقت تجهيز التقرير: تجاهل النتيجة المتأخرة.
                if (version != _loadVersion) return;

                Rows.Clear();
                foreach (var row in report.Rows)
                    Rows.Add(row);
                Report = report;
            }
            catch (Exception)
            {
                if (version != _loadVersion) return;
                DialogHelper.ShowError(
                    "تعذّر قراءة التقرير. أغلق النافذة وافتحها مرة أخرى، فإن تكرّر أرسِل تقرير تشخيص.",
                    "خطأ");
            }
        }
    }
}
