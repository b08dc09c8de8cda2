/*
 * Drives the cash count dialog around a CashCountViewModel. After load, focus goes to the first
 * count box. A count box's text is selected whenever it gets keyboard focus, and Enter moves from
 * one row's box to the next, then to the Use button after the last row. Row boxes are found
 * through the ItemsControl's generated containers after layout is forced. Use closes with Accepted
 * set only when the view model reports no errors, and Clear resets the view model and refocuses
 * the first row.
 */
using pos_app.Shared.Base;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace pos_app.Screens.Treasury.Dialogs
{
    public partial class CashCountDialog : BaseResponsiveDialog
    {
        /// <summary>
        /// Only Use_Click sets this, so closing by Cancel or the window frame leaves it false for
        /// the caller to read after the dialog closes.
        /// </summary>
        public bool Accepted { get; private set; }

        /// <summary>
        /// Sets no DataContext, so every handler that casts DataContext to CashCountViewModel does
        /// nothing.
        /// </summary>
        public CashCountDialog()
        {
            InitializeComponent();
        }

        public CashCountDialog(CashCountViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // Queued at Input priority so it runs after pending higher-priority work such as
            // layout and rendering, when the row containers exist.
            Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(() => FocusRow(0)),
                                                        System.Windows.Threading.DispatcherPriority.Input);

            // Only auto-select when focus moves between the COUNT BOXES (Tab/Enter),
            // not when the user clicks into one already focused - that keeps a plain
            // click/caret drag from collapsing an earlier selection.
            AddHandler(Keyboard.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler((_, e) =>
            {
                // Registered with handledEventsToo true, so it runs even if another element marked
                // the focus event handled; the name check leaves NewDenominationBox and other text
                // boxes alone.
                if (e.NewFocus is TextBox tb && tb.Name == "CountBox")
                    tb.SelectAll();
            }), true);

            // Preview events tunnel, so the ItemsControl sees Enter before the count box does.
            RowsHost.PreviewKeyDown += RowsHost_PreviewKeyDown;
        }

        internal TextBox? CountBoxAt(int index)
        {
            // Forcing layout makes the generator create containers for rows just added;
            // ContainerFromIndex still returns null for an index with no row.
            RowsHost.UpdateLayout();
            if (RowsHost.ItemContainerGenerator.ContainerFromIndex(index) is not ContentPresenter cp) return null;
            // Building the template ensures its named elements exist before FindName looks for
            // CountBox.
            cp.ApplyTemplate();
            return cp.ContentTemplate?.FindName("CountBox", cp) as TextBox;
        }

        internal Border? RowCardAt(int index)
        {
            RowsHost.UpdateLayout();
            if (RowsHost.ItemContainerGenerator.ContainerFromIndex(index) is not ContentPresenter cp) return null;
            return cp.ContentTemplate?.FindName("RowCard", cp) as Border;
        }

        private void FocusRow(int index)
        {
            if (DataContext is CashCountViewModel vm && vm.IsEditing) return;  // edit mode has no count boxes
            var box = CountBoxAt(index);
            if (box != null) { box.Focus(); Keyboard.Focus(box); }
        }

        private void RowsHost_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter
                || e.OriginalSource is not TextBox tb || tb.Name != "CountBox") return;

            e.Handled = true;   // never fall through to the edit boxes

            if (DataContext is not CashCountViewModel vm) return;
            // With 5 rows, Enter in row 3 focuses row 4 and Enter in row 4 goes to Use; a row not
            // found gives -1 and also goes to Use.
            int index = vm.Rows.IndexOf((CashCountRow)tb.DataContext);
            if (index >= 0 && index < vm.Rows.Count - 1)
                FocusRow(index + 1);
            else
            {
                UseButton.Focus();
                Keyboard.Focus(UseButton);
            }
        }

        private void NewDenominationBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Marking Enter handled keeps it from reaching other handlers; the add command runs
            // with a null parameter.
            e.Handled = true;
            ((DataContext as CashCountViewModel))?.AddDenominationCommand.Execute(null);
        }

        private void Use_Click(object sender, RoutedEventArgs e)
        {
            // With errors the dialog stays open and Accepted stays false.
            if (DataContext is CashCountViewModel vm && vm.HasErrors) return;
            Accepted = true;
            Close();
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as CashCountViewModel)?.Clear();
            FocusRow(0);
        }

        /// <summary>
        /// Closes without setting Accepted.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
