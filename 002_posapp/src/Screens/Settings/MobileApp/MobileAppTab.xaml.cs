/*
 * Hosts the phone-app settings. The XAML switches its sub-views by binding each one's visibility
 * to a radio button, and the code-behind only opens the price differences dialog.
 */
using System.Windows;
using System.Windows.Controls;
using pos_app.Screens.Settings.MobileApp.PriceDifferences;

namespace pos_app.Screens.Settings.MobileApp
{
    // تبويب "تطبيق الهاتف" — حاوية صغيرة فيها ثلاثة تبويبات فرعية تحت بعض، وتوصيل الجهاز هو الافتراضي:
    //   - "توصيل الهاتف/الجهاز" — صفحة توصيل الهاتف (MobilePairTab)
    //   - "مستخدمي الهاتف" — توصيل المستخدمين بالهاتف
    //   - "مزامنة الهاتف" — آخر وقت مزامنة لكل مستخدم مع الهاتف (MobileSyncTab)
    public partial class MobileAppTab : UserControl
    {
        public MobileAppTab()
        {
            InitializeComponent();
        }

        private void PriceDifferences_Click(object sender, RoutedEventArgs e)
        {
            // Setting Owner to the hosting window keeps the modal dialog above that window.
            var dialog = new PhonePriceDifferencesDialog
            {
                Owner = Window.GetWindow(this)
            };
            dialog.ShowDialog();
        }
    }
}
