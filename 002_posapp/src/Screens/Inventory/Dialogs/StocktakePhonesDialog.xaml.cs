/*
 * Hosts the stocktake phones view for one inventory audit. The public constructor creates the view
 * model and binds it as DataContext. It starts the model when the window loads and stops it on
 * close. The model's promote callback closes the dialog with SafeClose(true). The internal
 * constructor only binds a ready view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using pos_app.Models;
using pos_app.Shared.Base;

namespace pos_app.Screens.Inventory.Dialogs
{
    /// <summary>
    /// نافذة ربط هواتف الجرد: تعرض رمز QR وعنوان الاتصال ورمز الجلسة وقائمة الهواتف
    /// المتصلة بجلسة الجرد.
    /// </summary>
    public partial class StocktakePhonesDialog : BaseResponsiveDialog
    {
        /// <summary>
        /// Stays null when the window is built by the parameterless or the internal constructor.
        /// </summary>
        private readonly StocktakePhonesDialogViewModel? _vm;

        [Obsolete("XAML self-test only")]
        public StocktakePhonesDialog() { InitializeComponent(); }

        /// <summary>
        /// Constructs a new StocktakePhonesDialog configured for the specified inventory audit.
        /// </summary>
        /// <param name="audit">The inventory audit to associate with this session.</param>
        public StocktakePhonesDialog(InventoryAudit audit)
        {
            InitializeComponent();
            _vm = new StocktakePhonesDialogViewModel(audit, onPromote: () => SafeClose(true));
            DataContext = _vm;
            // Starting waits for Loaded, so the model begins its work only once the window is
            // shown.
            Loaded += async (_, _) =>
            {
                if (_vm != null)
                    await _vm.StartAsync();
            };
            // Closed fires on every close path, including promotion, so Stop always runs.
            Closed += (_, _) => _vm?.Stop();
        }

        internal StocktakePhonesDialog(StocktakePhonesDialogViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
