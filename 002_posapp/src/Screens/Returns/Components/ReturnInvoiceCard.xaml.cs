/*
 * Turns clicks on a return-invoice card into three events: selection when the toggle becomes
 * checked, and delete or link-customer from the two template buttons. Once checked, the card stays
 * checked. A preview mouse handler swallows clicks on an already-checked card, except clicks that
 * land inside either action button, which pass through so those buttons' Click handlers still run.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace pos_app.Screens.Returns.Components
{
    public partial class ReturnInvoiceCard : UserControl
    {
        /// <summary>
        /// Raised from the toggle's Checked event, so it fires on each change to checked and never
        /// for a click on a card that is already checked.
        /// </summary>
        public event EventHandler? InvoiceSelected;
        public event EventHandler? InvoiceDeleted;
        public event EventHandler? LinkCustomerRequested;

        public ReturnInvoiceCard()
        {
            InitializeComponent();

            // عندما يتغير حالة Toggle Button (يُعتبر مختاراً)
            CardButton.Checked += (s, e) => InvoiceSelected?.Invoke(this, EventArgs.Empty);

            // منع إلغاء التحديد - Toggle يكون دائماً مختاراً
            // لا نسمح للمستخدم بإلغاء التحديد عند النقر على البطاقة
            CardButton.PreviewMouseLeftButtonDown += CardButton_PreviewMouseLeftButtonDown;
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element and stops at the first parent that is
        /// not a FrameworkElement. It recognises the delete button by its exact tooltip text and
        /// the link button by its name. If either is changed in the XAML, marking the preview as
        /// handled keeps the click from reaching that button while the card is checked.
        /// </summary>
        private void CardButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // تحقق إذا كان النقر على الزر
            FrameworkElement? source = e.OriginalSource as FrameworkElement;

            if (source != null)
            {
                // البحث عن الزر في الشجرة
                FrameworkElement? current = source;
                while (current != null)
                {
                    if (current is System.Windows.Controls.Button btn)
                    {
                        // تحقق من ToolTip أو Name
                        if (btn.ToolTip?.ToString() == "حذف الفاتورة" ||
                            btn.Name == "LinkCustomerBtn")
                        {
                            return; // السماح للزر بالعمل
                        }
                    }
                    current = VisualTreeHelper.GetParent(current) as FrameworkElement;
                }
            }

            // إذا كان ToggleButton مختاراً مسبقاً، لا نسمح بإلغاء التحديد
            if (CardButton.IsChecked == true)
            {
                e.Handled = true;
            }
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // يوقف انتشار الـ Event إلى الـ ToggleButton
            e.Handled = true;
            InvoiceDeleted?.Invoke(this, EventArgs.Empty);
        }

        private void LinkCustomerButton_Click(object sender, RoutedEventArgs e)
        {
            // يوقف انتشار الـ Event إلى الـ ToggleButton
            e.Handled = true;
            LinkCustomerRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
