/*
 * Lets the user start a purchase invoice for a supplier by hand or resume a saved draft. The
 * constructor shows the supplier name and lists the drafts that are not autosaves, each as a
 * button whose Tag holds the draft; if none remain, the empty notice shows instead. When
 * ShowDialog returns true, exactly one of ManualChosen or SelectedDraft is set. Cancel returns
 * false with neither set.
 */
using System.Collections.Generic;
using System.Linq;
using pos_app.Models;
using pos_app.Shared.Base;

namespace pos_app.Screens.Purchases.Dialogs
{
    /// <summary>
    /// حوار اختيار طريقة إنشاء فاتورة الشراء: إنشاء يدوي، أو متابعة مسودة محفوظة.
    /// </summary>
    public partial class NewPurchaseModeDialog : BaseResponsiveDialog
    {
        /// <summary>هل اختار المستخدم الإنشاء اليدوي؟</summary>
        public bool ManualChosen { get; private set; }
        /// <summary>المسودة التي اختارها المستخدم من القائمة.</summary>
        public AiPurchaseDraft? SelectedDraft { get; private set; }
        /// <summary>مسار التقاط الصورة (فحص + كاميرا) — مستبعد من هذا الحوار بالتصميم، مُبقى لوحدة الاختبار.</summary>
        public bool CaptureChosen => false;

        public NewPurchaseModeDialog()
        {
            InitializeComponent();
        }

        public NewPurchaseModeDialog(string supplierName, List<AiPurchaseDraft> drafts) : this()
        {
            SupplierLabel.Text = supplierName ?? string.Empty;
            // A null list is treated as empty, and autosave drafts are never offered.
            var list = (drafts ?? new List<AiPurchaseDraft>())
                .Where(d => !d.IsAutoSave)
                .ToList();
            if (list.Count == 0)
            {
                EmptyPanel.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                DraftsList.ItemsSource = list;
            }
        }

        private void Manual_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ManualChosen = true;
            DialogResult = true;
            Close();
        }

        private void Draft_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // A click whose sender has no draft in its Tag is ignored, and the dialog stays open.
            if (sender is System.Windows.FrameworkElement fe && fe.Tag is AiPurchaseDraft draft)
            {
                SelectedDraft = draft;
                DialogResult = true;
                Close();
            }
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
