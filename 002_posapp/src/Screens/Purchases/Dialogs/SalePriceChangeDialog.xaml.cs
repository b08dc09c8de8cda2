/*
 * Asks, before saving, whether changed sale prices should be applied. Ask builds the message from
 * the change list, shows this dialog modally (owned by the main window when that window is
 * loaded), and returns the Decision set by whichever button closed it. If the dialog cannot be
 * created or shown, the same three choices go through DialogHelper.ConfirmWithCancel instead. When
 * DialogHelper.SelfTestSilence is set, no UI appears and the answer is Cancel.
 */
using System.Collections.Generic;
using System.Windows;
using pos_app.Screens.Purchases.ViewModels;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;

namespace pos_app.Screens.Purchases.Dialogs
{
    /// <summary>
    /// تغيير أسعار البيع في شاشة المشتريات — حوار صريح متقدّم بتبديل الاستعلام المريح (MBox→DialogHelper).
    /// ثلاثة أزرار: حفظ مع تغيير الأسعار · حفظ دون تغيير أسعار البيع · إلغاء.
    /// «إلغاء» كف، ليس حفظاً من غير تغيير: <see cref="Ask"/> تُعيده Cancel.
    /// </summary>
    public partial class SalePriceChangeDialog : BaseResponsiveDialog
    {
        /// <summary>
        /// Only the button handlers set this. Closing the window any other way, such as from the
        /// title bar, leaves the enum's default value.
        /// </summary>
        public SalePriceChangeRule.Decision Decision { get; private set; }

        public SalePriceChangeDialog()
        {
            InitializeComponent();
        }

        public SalePriceChangeDialog(string message) : this()
        {
            TitleText.Text = "تغيير أسعار البيع";
            MessageText.Text = message ?? string.Empty;
            WithButton.Content = "احفظ بأسعار البيع الجديدة";
            WithoutButton.Content = "احفظ دون تغيير أسعار البيع";
            CancelButton.Content = "إلغاء";
        }

        protected override void OnDialogInitialized()
        {
            // الآمن الموجّه — «إلغاء» تفادي الكف لا يؤدي إلى تحديث الأسعار.
            CancelButton.Focus();
        }

        private void OnWith_Click(object sender, RoutedEventArgs e)
        {
            Decision = SalePriceChangeRule.Decision.SaveWithNewPrices;
            // Both save choices close with true; Cancel closes with false.
            SafeClose(true);
        }

        private void OnWithout_Click(object sender, RoutedEventArgs e)
        {
            Decision = SalePriceChangeRule.Decision.SaveWithoutPriceChanges;
            SafeClose(true);
        }

        private void OnCancel_Click(object sender, RoutedEventArgs e)
        {
            Decision = SalePriceChangeRule.Decision.Cancel;
            SafeClose(false);
        }

        /// <summary>سؤالٌ تؤدّيه خدمة المشتريات قبل الحفظ — لا إجراء إذا تعذّر فتح الحوار، «إلغاء» الرأي الآمن.</summary>
        public static SalePriceChangeRule.Decision Ask(IReadOnlyList<SalePriceChangeRule.Change> changes)
        {
            if (DialogHelper.SelfTestSilence)
                return SalePriceChangeRule.Decision.Cancel;

            var text = SalePriceChangeRule.Message(changes);
            try
            {
                var dialog = new SalePriceChangeDialog(text);
                var main = System.Windows.Application.Current?.MainWindow;
                // The owner is only set to a main window that is loaded and is not this dialog
                // itself.
                if (main != null && main.IsLoaded && !ReferenceEquals(main, dialog))
                    dialog.Owner = main;
                dialog.ShowDialog();
                return dialog.Decision;
            }
            catch (System.Exception)
            {
                // تراجع على الاستعلام — لا حوار إلا عاقب الخطأ بحفظ دون رضا، فالرضا بالصريح السؤال
                return DialogHelper.ConfirmWithCancel(
                           text, "تغيير أسعار البيع",
                           "احفظ بأسعار البيع الجديدة",
                           "احفظ دون تغيير أسعار البيع",
                           "إلغاء — لا حفظ")
                       switch
                       {
                           // Yes maps to new prices and No to saving without price changes. Any
                           // other result, such as cancel or closing the box, maps to Cancel.
                           MessageBoxResult.No => SalePriceChangeRule.Decision.SaveWithoutPriceChanges,
                           MessageBoxResult.Yes => SalePriceChangeRule.Decision.SaveWithNewPrices,
                           _ => SalePriceChangeRule.Decision.Cancel
                       };
            }
        }
    }
}
