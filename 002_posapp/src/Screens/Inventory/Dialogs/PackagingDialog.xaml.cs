/*
 * Code-behind that binds PackagingDialog to a PackagingDialogViewModel and turns keyboard and
 * mouse input into fast entry. The constructors that take data build the view model, route its
 * CloseRequested to SafeClose, and hand it a callback that shows LockedMarginDialog. Once the
 * window is loaded, the view model loads its data, and only then does focus go to the new-units
 * box. The close button, Escape and background clicks all defer to the view model, so the window
 * is closed only through CloseRequested. The parameterless constructor leaves the view model null,
 * which is why every member checks for null.
 */
using pos_app.Models;
using pos_app.Shared.Base;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace pos_app.Screens.Inventory.Dialogs
{
  public partial class PackagingDialog : BaseResponsiveDialog
  {
    private readonly PackagingDialogViewModel _vm;

    public bool HasChanges => _vm?.HasChanges ?? false;

    /// <summary>
    /// Without a view model this returns a fresh empty list, so callers never receive null.
    /// </summary>
    public List<ProductPackaging> Packagings => _vm?.Packagings ?? new List<ProductPackaging>();

    public PackagingDialog()
    {
      InitializeComponent();
    }

    public PackagingDialog(Product product)
        : this(new PackagingDialogViewModel(product))
    {
    }

    public PackagingDialog(string productName, decimal purchasePrice, decimal piecePrice, IEnumerable<ProductPackaging> current)
        : this(new PackagingDialogViewModel(productName, purchasePrice, piecePrice, current))
    {
    }

    public PackagingDialog(PackagingDialogViewModel vm)
    {
      InitializeComponent();
      _vm = vm;
      DataContext = vm;
      vm.CloseRequested += result => SafeClose(result);
      vm.PromptLockedMargin = (units, current) => LockedMarginDialog.Ask(this, units, current);
      Loaded += async (s, e) =>
      {
        await vm.LoadAsync();
        NewUnitsBox.Focus();
      };
    }

    /// <summary>
    /// This does not close directly. The view model decides whether to close, and the dialog shuts
    /// only when it raises CloseRequested.
    /// </summary>
    protected override void OnCloseButtonClick()
    {
      _vm?.RequestCloseAsync();
    }

    protected override void OnEscapePressed()
    {
      _vm?.RequestCloseAsync();
    }

    protected override void OnBackgroundClick()
    {
      _vm?.RequestCloseAsync();
    }

    /// <summary>
    /// Marking Enter handled keeps it from reaching other handlers. Enter in the barcode box, or in
    /// the units box when IsMemoryMode is on, adds the entry and returns focus to the units box for
    /// the next one. Any other new-entry field simply advances focus.
    /// </summary>
    private void NewField_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key != Key.Enter || _vm == null)
        return;
      e.Handled = true;
      if (sender == NewBarcodeBox || (_vm.IsMemoryMode && sender == NewUnitsBox))
      {
        _vm.AddCommand.Execute(null);
        NewUnitsBox.Focus();
      }
      else
      {
        ((UIElement)sender).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
      }
    }

    private void RowField_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Enter && sender is TextBox textBox)
      {
        e.Handled = true;
        textBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
      }
    }

    /// <summary>
    /// Rows are re-sorted only when the units field loses focus, so a row does not jump around
    /// while the user is still typing in it.
    /// </summary>
    private void UnitsBox_LostFocus(object sender, RoutedEventArgs e)
    {
      _vm?.SortRows();
    }

    /// <summary>
    /// A click on the padding around a field focuses its first editable TextBox and selects all of
    /// its text. Clicks that land on a button or a TextBox pass through unchanged. Handling the
    /// event stops the click from then placing the caret and clearing the selection.
    /// </summary>
    private void Field_MouseDown(object sender, MouseButtonEventArgs e)
    {
      if (!(sender is DependencyObject source) || !(e.OriginalSource is DependencyObject origin))
      {
        return;
      }

      if (FindAncestor<Button>(origin, source) != null || FindAncestor<TextBox>(origin, source) != null)
      {
        return;
      }

      if (!(FindChild<TextBox>(source, box => !box.IsReadOnly) is TextBox textBox))
      {
        return;
      }

      textBox.Focus();
      textBox.SelectAll();
      e.Handled = true;
    }

    /// <summary>
    /// Walks up from the clicked element and stops before reaching stopAt, so the container itself
    /// is never tested. Returns null if nothing matches.
    /// </summary>
    private static T FindAncestor<T>(DependencyObject start, DependencyObject stopAt) where T : DependencyObject
    {
      for (DependencyObject current = start; current != null && current != stopAt; current = VisualTreeHelper.GetParent(current))
      {
        if (current is T result)
        {
          return result;
        }
      }
      return null;
    }

    /// <summary>
    /// Depth-first search in child order, returning the first match. Returns null when the subtree
    /// has no match.
    /// </summary>
    private static T FindChild<T>(DependencyObject parent, Func<T, bool> match) where T : DependencyObject
    {
      int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
      for (int i = 0; i < childrenCount; i++)
      {
        DependencyObject child = VisualTreeHelper.GetChild(parent, i);
        if (child is T result && match(result))
        {
          return result;
        }
        T val = FindChild(child, match);
        if (val != null)
        {
          return val;
        }
      }
      return null;
    }
  }
}
