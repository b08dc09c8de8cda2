/*
 * The expenses screen: top bar (search, dates, add, recurring, change log), the table and the
 * total. Its visibility is handed to ExpensesScreenViewModel.IsScreenVisible, so an expense
 * changed elsewhere reloads the list only while it is shown.
 */
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Expenses
{
    public partial class ExpensesScreen : UserControl
    {
        public ExpensesScreen()
        {
            InitializeComponent();
            IsVisibleChanged += (_, e) => ExpensesScreenViewModel.IsScreenVisible = (bool)e.NewValue;
        }
    }
}
