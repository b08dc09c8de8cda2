/*
 * Code-behind for the add/edit customer form. It only loads the layout defined in XAML.
 */
using System.Windows;
using System.Windows.Controls;
using pos_app.Shared.Helpers;

namespace pos_app.Screens.Customers.Components
{
    /// <summary>
    /// نموذج إضافة/تعديل عميل
    /// </summary>
    public partial class CustomerForm : UserControl
    {
        public CustomerForm()
        {
            InitializeComponent();
        }
    }
}
