/*
 * Code-behind that only loads the total bar's layout declared in XAML.
 */
using System.Windows.Controls;

namespace pos_app.Screens.Expenses.Components
{
    public partial class ExpensesTotalBar : UserControl
    {
        public ExpensesTotalBar()
        {
            InitializeComponent();
        }
    }
}
