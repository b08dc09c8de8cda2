/*
 * Code-behind whose constructor loads markup declaring one data grid named MovementsDataGrid.
 */
using System.Windows;
using System.Windows.Controls;

namespace pos_app.Screens.Customers.Components
{
    public partial class MovementTable : UserControl
    {
        public MovementTable()
        {
            InitializeComponent();
        }
    }
}
