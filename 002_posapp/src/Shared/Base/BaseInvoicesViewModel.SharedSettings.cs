/*
 * Display toggles for the invoice list. Each defaults to true and is copied from InvoicesSettings
 * by UpdateSharedSettings, which the constructor calls with the saved settings.
 */
using pos_app.Models;
using pos_app.Screens.Invoices.Models;
using pos_app.Shared.Services;

namespace pos_app.Shared.Base
{
    public abstract partial class BaseInvoicesViewModel
    {
        private bool _showPrintColumn = true;
        public bool ShowPrintColumn
        {
            get => _showPrintColumn;
            set => SetProperty(ref _showPrintColumn, value);
        }

        private bool _showSummaryBar = true;
        public bool ShowSummaryBar
        {
            get => _showSummaryBar;
            set => SetProperty(ref _showSummaryBar, value);
        }

        /// <summary>
        /// Only the settings half of ShowPaymentMethodFilter; a change raises the combined property
        /// so the row's visibility is recomputed.
        /// </summary>
        private bool _settingsShowPaymentMethodFilter = true;
        public bool SettingsShowPaymentMethodFilter
        {
            get => _settingsShowPaymentMethodFilter;
            set
            {
                if (SetProperty(ref _settingsShowPaymentMethodFilter, value))
                    OnPropertyChanged(nameof(ShowPaymentMethodFilter));
            }
        }

        private bool _showPhoneColumn = true;
        public bool ShowPhoneColumn
        {
            get => _showPhoneColumn;
            set => SetProperty(ref _showPhoneColumn, value);
        }

        private bool _showProductCountColumn = true;
        public bool ShowProductCountColumn
        {
            get => _showProductCountColumn;
            set => SetProperty(ref _showProductCountColumn, value);
        }

        /// <summary>
        /// Copies each toggle through its property; it can be called again whenever the settings
        /// change.
        /// </summary>
        public void UpdateSharedSettings(InvoicesSettings settings)
        {
            ShowPrintColumn = settings.ShowPrintColumn;
            ShowSummaryBar = settings.ShowSummaryBar;
            SettingsShowPaymentMethodFilter = settings.ShowPaymentMethodFilter;
            ShowPhoneColumn = settings.ShowPhoneColumn;
            ShowProductCountColumn = settings.ShowProductCountColumn;
        }
    }
}
