/*
 * Code-behind that only loads the top bar's layout declared in XAML.
 */
using System.Windows.Controls;

namespace pos_app.Screens.Expenses.Components
{
    public partial class ExpensesTopBar : UserControl
    {
        public ExpensesTopBar()
        {
            InitializeComponent();
        }
    }
}
