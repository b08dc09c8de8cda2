/*
 * Drives keyboard entry for a product form: Enter in each field moves focus along a fixed chain of
 * visible fields, and Enter in the last field runs the save command. The constructor builds the
 * view model and wires its callbacks, so that a generated barcode, filled catalog data, a save or
 * a validation failure each put the cursor in the right box. Most of these focus moves go through
 * the dispatcher. View-model changes that add or remove fields queue a refit of the dialog.
 * Closing disposes the view model and raises the inventory search-box focus event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.Dialogs;

public partial class ProductDialog : BaseResponsiveDialog
{
    /// <summary>
    /// Set once in the constructor from whether a product was passed, and read in
    /// OnDialogInitialized to choose the starting field.
    /// </summary>
    private readonly bool _isEditMode;

    /// <summary>
    /// Shared PreviewKeyDown handler for every text box wired in AttachEnterKeyHandlers; any key
    /// other than Enter passes through untouched.
    /// </summary>
    private void OnTextBoxEnterPressed(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        // Enter is marked handled before anything else, so the text box never processes it itself.
        e.Handled = true;

        if (sender is not TextBox currentTextBox)
            return;

        // Visibility flags are read from the view model at key time; if DataContext is not a
        // ProductDialogViewModel, every optional field counts as hidden.
        var viewModel = DataContext as ProductDialogViewModel;

        var isQuantityVisible = viewModel?.ShowQuantityField ?? false;

        // Picks the next box after name or pack units: with quantity visible and box fields on it
        // is BoxCountTextBox, with quantity visible and box fields off it is QuantityTextBox, and
        // with quantity hidden it skips straight to PurchasePriceTextBox.
        void GoToQuantityOrPurchase()
        {
            TextBox target = isQuantityVisible
                ? viewModel?.ShowBoxFields ?? false ? BoxCountTextBox : QuantityTextBox
                : PurchasePriceTextBox;
            target.Focus();
            target.SelectAll();
        }

        var isCategoryVisible = viewModel?.ShouldShowCategoryField ?? false;
        var isMinimumVisible = viewModel?.ShouldShowMinimumQuantityField ?? false;
        var isExpiryVisible = viewModel?.ShouldShowExpiryDateField ?? false;

        if (currentTextBox == BarcodeTextBox)
        {
            // The name box only gets focus here, with no SelectAll call.
            ProductNameTextBox.Focus();
        }
        else if (currentTextBox == ProductNameTextBox)
        {
            if (viewModel?.ShowPackUnitsField ?? false)
            {
                PackUnitsTextBox.Focus();
                PackUnitsTextBox.SelectAll();
            }
            else
            {
                GoToQuantityOrPurchase();
            }
        }
        else if (currentTextBox == BoxCountTextBox)
        {
            // In box mode the chain runs box count, then piece count, then purchase price; the
            // next branch sends QuantityTextBox to purchase price as well, so both quantity modes
            // rejoin the same path.
            PieceCountTextBox.Focus();
            PieceCountTextBox.SelectAll();
        }
        else if (currentTextBox == QuantityTextBox || currentTextBox == PieceCountTextBox)
        {
            PurchasePriceTextBox.Focus();
            PurchasePriceTextBox.SelectAll();
        }
        else if (currentTextBox == PackUnitsTextBox)
        {
            GoToQuantityOrPurchase();
        }
        else if (currentTextBox == PurchasePriceTextBox)
        {
            SalePriceTextBox.Focus();
            SalePriceTextBox.SelectAll();
        }
        else if (currentTextBox == SalePriceTextBox)
        {
            // After sale price, each optional step (category, then minimum quantity, then expiry)
            // is skipped when hidden; if none is visible, Enter here saves.
            if (isCategoryVisible)
            {
                CategoryComboBox.Focus();
            }
            else if (isMinimumVisible)
            {
                MinimumQuantityTextBox.Focus();
                MinimumQuantityTextBox.SelectAll();
            }
            else
            {
                GoToExpiryOrSave(isExpiryVisible);
            }
        }
        else if (currentTextBox == MinimumQuantityTextBox)
        {
            GoToExpiryOrSave(isExpiryVisible);
        }
        else if (currentTextBox == ExpiryDayTextBox)
        {
            ExpiryMonthTextBox.Focus();
            ExpiryMonthTextBox.SelectAll();
        }
        else if (currentTextBox == ExpiryMonthTextBox)
        {
            ExpiryYearTextBox.Focus();
            ExpiryYearTextBox.SelectAll();
        }
        else if (currentTextBox == ExpiryYearTextBox)
        {
            ExpiryReminderDaysTextBox.Focus();
            ExpiryReminderDaysTextBox.SelectAll();
        }
        else if (currentTextBox == ExpiryReminderDaysTextBox)
        {
            // The reminder-days box is the end of the chain.
            ExecuteSaveCommand();
        }
    }

    /// <summary>
    /// Shared by sale price, minimum quantity and the category combo box: a visible expiry section
    /// starts at the day box, otherwise the form is saved.
    /// </summary>
    private void GoToExpiryOrSave(bool isExpiryVisible)
    {
        if (isExpiryVisible)
        {
            ExpiryDayTextBox.Focus();
            ExpiryDayTextBox.SelectAll();
        }
        else
        {
            ExecuteSaveCommand();
        }
    }

    /// <summary>
    /// With no product, the dialog opens in add mode.
    /// </summary>
    public ProductDialog() : this(null)
    {
    }

    public ProductDialog(Product? product)
    {
        // Must run first, because the named controls used below are created here.
        InitializeComponent();

        _isEditMode = product != null;

        var viewModel = new ProductDialogViewModel(this, product);
        DataContext = viewModel;

        // Unlike the other callbacks, this focus happens at once and is not queued on the
        // dispatcher.
        viewModel.OnBarcodeGenerated = () => ProductNameTextBox.Focus();

        viewModel.OnCatalogDataFilled = () =>
        {
            // The dialog is still settling after the fill; focus it once it has.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                QuantityTextBox.Focus();
                QuantityTextBox.SelectAll();
            }));
        };

        // A product was saved and the dialog is staying open for the next one —
        // hand the keyboard straight to the barcode field.
        viewModel.OnProductSaved = () =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                BarcodeTextBox.Focus();
                BarcodeTextBox.SelectAll();
            }));
        };

        // Validation failures focus the mapped box; a field with no box, or a box that is not
        // currently visible, is left alone.
        viewModel.OnFieldErrors = field => Dispatcher.BeginInvoke(new Action(() =>
        {
            var box = FieldBox(field, viewModel);
            if (box == null || !box.IsVisible)
                return;
            box.Focus();
            box.SelectAll();
        }));

        // These changes alter which fields are on screen, so refit the dialog.
        viewModel.PropertyChanged += (_, e) =>
        {
            // Refitting is queued at Loaded priority, so it runs after the dispatcher's pending
            // layout and render work for the changed fields.
            if (e.PropertyName is nameof(ProductDialogViewModel.HasFieldErrors)
                or nameof(ProductDialogViewModel.SavedNotice)
                or nameof(ProductDialogViewModel.HasPackView)
                or nameof(ProductDialogViewModel.PackUnitsError))
                Dispatcher.BeginInvoke(new Action(RefitToScreen), System.Windows.Threading.DispatcherPriority.Loaded);
        };

        // Focuses pack units only while that box is visible.
        viewModel.OnPackUnitsError = () => Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!PackUnitsTextBox.IsVisible)
                return;
            PackUnitsTextBox.Focus();
            PackUnitsTextBox.SelectAll();
        }));

        // Opens the existing product in a nested modal edit dialog owned by this one. ShowDialog
        // blocks until it closes, and only then does focus return to the barcode box here.
        viewModel.OnOpenExistingProduct = existing =>
        {
            var dialog = new ProductDialog(existing) { Owner = this };
            dialog.ShowDialog();
            BarcodeTextBox.Focus();
            BarcodeTextBox.SelectAll();
        };

        ApplyTextBoxBehaviors();
        AttachEnterKeyHandlers();
    }

    /// <summary>The input a field lives in, for focusing it. With BOX on, quantity
    /// focuses the box count — the visible entry — not the hidden single-piece box.</summary>
    private TextBox? FieldBox(ProductField field, ProductDialogViewModel vm) => field switch
    {
        ProductField.Barcode => BarcodeTextBox,
        ProductField.Name => ProductNameTextBox,
        ProductField.Quantity => vm.ShowBoxFields ? BoxCountTextBox : QuantityTextBox,
        ProductField.PurchasePrice => PurchasePriceTextBox,
        ProductField.SalePrice => SalePriceTextBox,
        ProductField.MinimumQuantity => MinimumQuantityTextBox,
        ProductField.Expiry => vm.ExpiryDayError.Length > 0 ? ExpiryDayTextBox
            : vm.ExpiryMonthError.Length > 0 ? ExpiryMonthTextBox : ExpiryYearTextBox,
        ProductField.ExpiryReminderDays => ExpiryReminderDaysTextBox,
        _ => null,
    };

    /// <summary>
    /// The start field depends on the mode: edit mode starts in the name box, add mode starts in
    /// the barcode box.
    /// </summary>
    protected override void OnDialogInitialized()
    {
        base.OnDialogInitialized();

        // Critical for barcode scanners - focus AFTER dialog is fully initialized.
        if (_isEditMode)
        {
            ProductNameTextBox.Focus();
            // Caret placement is queued so it runs after the focus change has been processed,
            // leaving the caret after the existing name.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ProductNameTextBox.CaretIndex = ProductNameTextBox.Text.Length;
            }));
        }
        else
        {
            BarcodeTextBox.Focus();
        }
    }

    private void ApplyTextBoxBehaviors()
    {
        // Space normalisation is applied to the name box only.
        TextBoxHelper.SetNormalizeSpaces(ProductNameTextBox, true);

        // The expiry day, month and year boxes and the name box get no select-all-on-focus, which
        // is why the Enter chain calls SelectAll explicitly.
        TextBoxHelper.SetSelectAllOnFocus(BarcodeTextBox, true);
        TextBoxHelper.SetSelectAllOnFocus(QuantityTextBox, true);
        TextBoxHelper.SetSelectAllOnFocus(BoxCountTextBox, true);
        TextBoxHelper.SetSelectAllOnFocus(PieceCountTextBox, true);
        TextBoxHelper.SetSelectAllOnFocus(PackUnitsTextBox, true);
        TextBoxHelper.SetSelectAllOnFocus(PurchasePriceTextBox, true);
        TextBoxHelper.SetSelectAllOnFocus(SalePriceTextBox, true);
        TextBoxHelper.SetSelectAllOnFocus(MinimumQuantityTextBox, true);
        TextBoxHelper.SetSelectAllOnFocus(ExpiryReminderDaysTextBox, true);
    }

    /// <summary>
    /// Every text box shares one Enter handler, while the category combo box has its own.
    /// </summary>
    private void AttachEnterKeyHandlers()
    {
        BarcodeTextBox.PreviewKeyDown += OnTextBoxEnterPressed;
        ProductNameTextBox.PreviewKeyDown += OnTextBoxEnterPressed;
        QuantityTextBox.PreviewKeyDown += OnTextBoxEnterPressed;
        BoxCountTextBox.PreviewKeyDown += OnTextBoxEnterPressed;
        PieceCountTextBox.PreviewKeyDown += OnTextBoxEnterPressed;
        PackUnitsTextBox.PreviewKeyDown += OnTextBoxEnterPressed;
        PurchasePriceTextBox.PreviewKeyDown += OnTextBoxEnterPressed;
        SalePriceTextBox.PreviewKeyDown += OnTextBoxEnterPressed;
        MinimumQuantityTextBox.PreviewKeyDown += OnTextBoxEnterPressed;
        ExpiryDayTextBox.PreviewKeyDown += OnTextBoxEnterPressed;
        ExpiryMonthTextBox.PreviewKeyDown += OnTextBoxEnterPressed;
        ExpiryYearTextBox.PreviewKeyDown += OnTextBoxEnterPressed;
        ExpiryReminderDaysTextBox.PreviewKeyDown += OnTextBoxEnterPressed;
        CategoryComboBox.PreviewKeyDown += OnCategoryComboBoxKeyDown;
    }

    /// <summary>
    /// Space toggles the drop-down, and Up and Down are left to the ComboBox's own selection
    /// handling.
    /// </summary>
    private void OnCategoryComboBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not ComboBox comboBox) return;

        if (e.Key == Key.Space)
        {
            e.Handled = true;
            comboBox.IsDropDownOpen = !comboBox.IsDropDownOpen;
            return;
        }

        if (e.Key == Key.Up || e.Key == Key.Down)
            return;

        if (e.Key == Key.Enter)
        {
            e.Handled = true;

            // With the drop-down open, Enter commits the highlighted item by scanning the item
            // containers. Items without a generated container are skipped, and if none is
            // highlighted the selection stays as it was.
            if (comboBox.IsDropDownOpen)
            {
                for (int i = 0; i < comboBox.Items.Count; i++)
                {
                    var container = comboBox.ItemContainerGenerator.ContainerFromIndex(i) as ComboBoxItem;
                    if (container != null && container.IsHighlighted)
                    {
                        comboBox.SelectedIndex = i;
                        break;
                    }
                }

                comboBox.IsDropDownOpen = false;
            }
            else
            {
                // With the drop-down closed, Enter continues the chain as sale price would, minus
                // the category step.
                var viewModel = DataContext as ProductDialogViewModel;
                if (viewModel?.ShouldShowMinimumQuantityField ?? false)
                {
                    MinimumQuantityTextBox.Focus();
                    MinimumQuantityTextBox.SelectAll();
                }
                else
                {
                    GoToExpiryOrSave(viewModel?.ShouldShowExpiryDateField ?? false);
                }
            }
        }
    }

    private void ExecuteSaveCommand()
    {
        // Saving happens only when a command is bound and CanExecute returns true; otherwise Enter
        // on the last field does nothing.
        if (SaveButton.Command?.CanExecute(null) == true)
        {
            SaveButton.Command.Execute(null);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);

        // The view model is disposed here, after base closing, since it was created by this
        // dialog.
        if (DataContext is ProductDialogViewModel viewModel)
        {
            viewModel.Dispose();
        }

        // Raised on every close, including nested dialogs opened for an existing product.
        InventoryEvents.RaiseRequestSearchBoxFocus();
    }
}
