/*
 * Attached property that turns a command set on a DataGrid into row opening. Setting it hooks the
 * grid's double-click and preview-Enter handlers, and both paths go through Open, which passes the
 * row's data item to the command. Clicks on buttons inside the grid and clicks outside any row are
 * ignored. The event is marked handled only when the command actually ran.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using DataGrid = System.Windows.Controls.DataGrid;

namespace pos_app.Screens.Invoices
{
    /// <summary>
    /// Double-click / keyboard-open wiring on an invoices-screen row.
    /// </summary>
    public static class InvoiceRowOpen
    {
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.RegisterAttached(
                "Command",
                typeof(ICommand),
                typeof(InvoiceRowOpen),
                new PropertyMetadata(null, OnCommandChanged));

        public static ICommand? GetCommand(DependencyObject obj)
            => (ICommand?)obj.GetValue(CommandProperty);

        public static void SetCommand(DependencyObject obj, ICommand? value)
            => obj.SetValue(CommandProperty, value);

        private static void OnCommandChanged(
            DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DataGrid grid) return;
            // Handlers are removed before being re-added, so setting the property again never
            // subscribes twice. Setting it to a non-command value leaves the grid unhooked.
            grid.MouseDoubleClick -= OnMouseDoubleClick;
            grid.PreviewKeyDown -= OnPreviewKeyDown;
            if (e.NewValue is ICommand)
            {
                grid.MouseDoubleClick += OnMouseDoubleClick;
                grid.PreviewKeyDown += OnPreviewKeyDown;
            }
        }

        private static void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DataGrid grid || e.ChangedButton != MouseButton.Left)
                return;

            // A button must behave on its own; never also open the row.
            if (e.OriginalSource is not DependencyObject src)
                return;
            if (FindAncestor<System.Windows.Controls.Primitives.ButtonBase>(src, grid) != null)
                return;

            // Maps the clicked element to its row container; clicks on headers or empty grid space
            // give no DataGridRow and are left alone.
            var row = ItemsControl.ContainerFromElement(grid, src) as DataGridRow;
            if (row == null) return;

            if (Open(grid, row.Item))
                e.Handled = true;
        }

        private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Uses the preview event so Enter is seen before the grid acts on it. Marking it
            // handled stops the grid's own Enter handling, such as moving the selection, when a
            // row opens.
            if (sender is not DataGrid grid || e.Key != Key.Enter)
                return;

            if (Open(grid, grid.SelectedItem))
                e.Handled = true;
        }

        private static bool Open(DataGrid grid, object? item)
        {
            // The new-item placeholder is not a real item, so it is never passed to the command.
            if (item == null || ReferenceEquals(item, CollectionView.NewItemPlaceholder))
                return false;
            var command = GetCommand(grid);
            if (command == null || !command.CanExecute(item))
                return false;
            command.Execute(item);
            return true;
        }

        // Visual parents for visual nodes, logical parents otherwise.
        private static T? FindAncestor<T>(DependencyObject? node, DependencyObject stop)
            where T : DependencyObject
        {
            // The walk stops at the grid, so only buttons inside the grid can block opening.
            while (node != null && !ReferenceEquals(node, stop))
            {
                if (node is T match)
                    return match;
                // Elements such as text runs are not Visuals, and VisualTreeHelper.GetParent would
                // throw on them; the logical parent keeps the walk going.
                node = node is System.Windows.Media.Visual || node is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                    : System.Windows.LogicalTreeHelper.GetParent(node);
            }
            return null;
        }
    }
}
