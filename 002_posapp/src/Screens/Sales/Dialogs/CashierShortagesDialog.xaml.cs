/*
 * View models and code-behind for the shortages dialog. CashierShortageTab groups rows under a
 * header that counts them. CashierShortageRow wraps one LowStockProductItem, formats its stock,
 * price and purchase text, and takes reorder box counts and flavour choices. FlavorChip toggles go
 * up to the row, and the row passes them and its box and selection changes to its
 * CashierShortagesViewModel owner. The dialog creates that view model with itself and closes the
 * search popup when the user clicks outside it or the window loses focus. It also tells scanner
 * bursts from typing in the search box and moves keyboard focus between the reorder box fields of
 * a grid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using pos_app.Models;
using pos_app.Screens.Inventory.Dialogs;
using pos_app.Screens.Sales.Dialogs;
using pos_app.Shared.Base;
using pos_app.Shared.Behaviors;
using pos_app.Shared.Converters;
using pos_app.Shared.Helpers;
using pos_app.Shared.Helpers.Printing;
using pos_app.Shared.Services;
using pos_app.Shared.Services.Diagnostics;

namespace pos_app.Screens.Sales.Dialogs;

/// <summary>
/// One tab of shortage rows. Its header is recomputed whenever the rows or the match count change.
/// </summary>
public class CashierShortageTab : BaseViewModel
{
    public string Name { get; set; } = "بدون تصنيف";

    public int? CategoryId { get; set; }

    public ObservableCollection<CashierShortageRow> Rows { get; } = [];

    public CashierShortageTab()
    {
        // Any add or remove in Rows changes the count shown in Header, so Header is raised here.
        Rows.CollectionChanged += (_, _) => OnPropertyChanged(nameof(Header));
    }

    /// <summary>العنوان الظاهر فوق القائمة: الاسم والعدد.</summary>
    public string Header => _matchCount is int m ? $"{Name} ({m} من {Rows.Count})" : $"{Name} ({Rows.Count})";

    /// <summary>
    /// Null means no search filter is active. Header then shows only the row count; otherwise it
    /// shows the matches against the total, e.g. 3 and 10.
    /// </summary>
    private int? _matchCount;

    public int? MatchCount
    {
        get => _matchCount;
        internal set
        {
            // SetProperty returns false when the value is unchanged, so the dependent
            // notifications are skipped.
            if (!SetProperty(ref _matchCount, value, nameof(MatchCount)))
            {
                return;
            }
            OnPropertyChanged(nameof(Header));
            OnPropertyChanged(nameof(HasMatches));
        }
    }

    /// <summary>
    /// True when no filter is active (null) or when something matched; false only for exactly zero
    /// matches.
    /// </summary>
    public bool HasMatches => _matchCount != 0;
}

/// <summary>
/// One low-stock product in a tab, with its display text, reorder entry and flavour chips.
/// </summary>
public class CashierShortageRow : BaseViewModel
{
    /// <summary>
    /// May be null, in which case selection, box and flavour changes are not reported anywhere.
    /// </summary>
    private readonly CashierShortagesViewModel? _owner;
    private int _index;
    /// <summary>
    /// Digits typed but not yet committed. Null means the box shows Item.ReorderBoxes.
    /// </summary>
    private string? _boxesTyping;
    private bool _isSelected;
    private bool _isHighlighted;
    public ObservableCollection<FlavorChip> Flavors { get; } = [];

    /// <summary>
    /// Set while chips are rebuilt so their initial states are not reported as user toggles.
    /// </summary>
    private bool _buildingFlavors;

    public bool HasFlavors => Flavors.Count > 0;

    public bool IsHighlighted
    {
        get => _isHighlighted;
        internal set => SetProperty(ref _isHighlighted, value, nameof(IsHighlighted));
    }

    public LowStockProductItem Item { get; private set; }

    public Product Product => Item.Product;

    public string StockText => BoxStockText(Item.Quantity, Item.PackUnits);

    /// <summary>
    /// Uses pack text when pack mode is on and the quantity splits into packs. Otherwise it prints
    /// at most two decimals in invariant culture, e.g. 12.5 gives "12.5" and 3.0 gives "3".
    /// </summary>
    internal static string BoxStockText(double quantity, int packUnits) =>
        PackQuantityMode.On && PackQuantity.CanSplit(quantity, packUnits)
            ? PackQuantity.Text(quantity, packUnits)
            : quantity.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A zero or negative sale price shows as an empty cell instead of 0.00.
    /// </summary>
    public string SalePriceText => Product.SalePrice > 0
        ? Product.SalePrice.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)
        : string.Empty;

    public string PriceUnitText => ShortageReportRow.UnitText(Item.PackPrice, Item.PackUnits, Item.UnitPrice);

    public string BoxPriceText => ShortageReportRow.PriceText(Item.PackPrice, Item.UnitPrice);

    public string LastBuyText
    {
        get
        {
            if (!Item.HasPurchase)
            {
                return "لم يُشترَ من قبل";
            }
            string ago = Item.LastPurchaseText;
            // A whitespace-only supplier is treated as no supplier, so only the age text and tag
            // are shown.
            string supplier = string.IsNullOrWhiteSpace(Item.LastSupplier) ? "" : Item.LastSupplier;
            // With no pack price the shown price is a piece price, so a tag is appended to say so.
            string unitTag = Item.PackPrice > 0 ? "" : " · سعر قطعة";
            if (!string.IsNullOrEmpty(supplier))
            {
                return $"{supplier} · {ago}{unitTag}";
            }
            return ago + unitTag;
        }
    }

    /// <summary>
    /// Explains the box price: with no recorded pack it is the last piece price, otherwise pack
    /// units times unit price.
    /// </summary>
    public string BoxPriceTip => Item.PackPrice <= 0
        ? "لا تعبئة مسجَّلة — المعروض سعر شراء القطعة آخر مرة"
        : $"صندوق {Item.PackUnitsText} قطعة × {Item.UnitPriceText} للقطعة";

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (!SetProperty(ref _isSelected, value, nameof(IsSelected)))
            {
                return;
            }
            // Every real selection change makes the owner recount the selected rows.
            _owner?.RefreshSelectionCount();
        }
    }

    /// <summary>
    /// Non-breaking spaces keep the short age text from wrapping inside its cell.
    /// </summary>
    public string AgeText => PurchaseAgo.Short(Item.LastPurchase, DateTime.Now).Replace(' ', '\u00A0');

    public string SupplierText => (Item.LastSupplier ?? string.Empty).Trim();

    public int Index
    {
        get => _index;
        set => SetProperty(ref _index, value, nameof(Index));
    }

    /// <summary>
    /// Swaps in fresh data while keeping the row's Index and selection. Pending typed digits are
    /// discarded so the new ReorderBoxes shows. Every derived text is raised and the chips are
    /// rebuilt from the new item.
    /// </summary>
    internal void ReplaceItem(LowStockProductItem fresh)
    {
        Item = fresh;
        _boxesTyping = null;
        OnPropertyChanged(nameof(Item));
        OnPropertyChanged(nameof(Product));
        OnPropertyChanged(nameof(BoxPriceText));
        OnPropertyChanged(nameof(BoxPriceTip));
        OnPropertyChanged(nameof(LastBuyText));
        OnPropertyChanged(nameof(PriceUnitText));
        OnPropertyChanged(nameof(AgeText));
        OnPropertyChanged(nameof(SupplierText));
        OnPropertyChanged(nameof(StockText));
        OnPropertyChanged(nameof(SalePriceText));
        OnPropertyChanged(nameof(ReorderBoxesText));
        RebuildFlavors();
    }

    public string ReorderBoxesText
    {
        get => _boxesTyping ?? Item.ReorderBoxes.ToString(System.Globalization.CultureInfo.InvariantCulture);
        set
        {
            // Arabic-Indic and Extended Arabic-Indic digits are mapped to ASCII and everything
            // else is dropped, e.g. "١٢ب" becomes "12".
            var asciiDigits = new string([.. (value ?? string.Empty).Select(ch =>
                ch is >= '\u0660' and <= '\u0669' ? (char)('0' + (ch - '\u0660'))
                : ch is >= '\u06F0' and <= '\u06F9' ? (char)('0' + (ch - '\u06F0'))
                : ch).Where(char.IsAsciiDigit)]);
            // The cleaned digits are kept even when invalid, so the box shows what was typed until
            // it is committed.
            _boxesTyping = asciiDigits;
            // Only a value from 1 to 9999 that differs from the current one reaches Item and the
            // owner. "0", an empty string or a number too large for int stays as typed text only.
            if (int.TryParse(asciiDigits, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int boxes)
                && boxes is >= 1 and <= 9999
                && boxes != Item.ReorderBoxes)
            {
                Item.ReorderBoxes = boxes;
                _owner?.OnReorderBoxesChanged(this);
            }
            // Raised every time so the box drops any rejected characters straight away.
            OnPropertyChanged(nameof(ReorderBoxesText));
        }
    }

    /// <summary>
    /// Drops the typed text so the box shows the stored value again, e.g. a typed "0" reverts to
    /// the last valid count. It is called when the box loses focus.
    /// </summary>
    internal void CommitReorderBoxesText()
    {
        if (_boxesTyping is null)
        {
            return;
        }
        _boxesTyping = null;
        OnPropertyChanged(nameof(ReorderBoxesText));
    }

    internal bool IsTypingBoxes => _boxesTyping is not null;

    /// <summary>
    /// Flavour chips are built at once, so HasFlavors is correct before the row is first shown.
    /// </summary>
    public CashierShortageRow(int index, LowStockProductItem item, CashierShortagesViewModel? owner = null)
    {
        _index = index;
        Item = item;
        _owner = owner;
        RebuildFlavors();
    }

    /// <summary>
    /// Chips are shown only when the item has at least two flavours. The saved choice is parsed
    /// from Item.Flavors split on " · ". An empty choice selects every chip, e.g. flavours A, B, C
    /// with "A · C" leave B unselected.
    /// </summary>
    public void RebuildFlavors()
    {
        _buildingFlavors = true;
        try
        {
            Flavors.Clear();
            var all = Item.AllFlavors;
            if (all.Count >= 2)
            {
                var kept = new HashSet<string>((Item.Flavors ?? string.Empty).Split([" · "], StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim()));
                foreach (var name in all)
                {
                    var chip = new FlavorChip { Label = name, Owner = this };
                    // The quiet setter avoids reporting this initial state as a toggle.
                    chip.SetSelectedQuiet(kept.Count == 0 || kept.Contains(name));
                    Flavors.Add(chip);
                }
            }
        }
        finally { _buildingFlavors = false; }
        // Raised after the guard is cleared, whether or not any chips were built.
        OnPropertyChanged(nameof(Flavors));
        OnPropertyChanged(nameof(HasFlavors));
    }

    /// <summary>
    /// Passes a user toggle to the owner; toggles made during a rebuild are ignored.
    /// </summary>
    internal void OnFlavorChipToggled(FlavorChip chip)
    {
        if (_buildingFlavors)
        {
            return;
        }
        _owner?.OnFlavorToggled(this, chip);
    }

    /// <summary>
    /// Unlike the IsSelected setter, this updates the binding without asking the owner to recount.
    /// </summary>
    internal void SetSelectedQuiet(bool value)
    {
        if (_isSelected == value)
        {
            return;
        }
        _isSelected = value;
        OnPropertyChanged(nameof(IsSelected));
    }
}

/// <summary>
/// One selectable flavour of a row. New chips start selected.
/// </summary>
public class FlavorChip : BaseViewModel
{
    private bool _isSelected = true;

    /// <summary>
    /// Set by the row that built the chip, so real toggles can be reported back to it.
    /// </summary>
    internal CashierShortageRow? Owner;

    public string Label { get; set; } = string.Empty;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (!SetProperty(ref _isSelected, value, nameof(IsSelected)))
            {
                return;
            }
            Owner?.OnFlavorChipToggled(this);
        }
    }

    internal void SetSelectedQuiet(bool value)
    {
        if (_isSelected == value)
        {
            return;
        }
        _isSelected = value;
        OnPropertyChanged(nameof(IsSelected));
    }
}

public partial class CashierShortagesDialog : BaseResponsiveDialog
{
    /// <summary>
    /// Times keystrokes in the search box to tell a scanner burst from typing.
    /// </summary>
    private readonly ScanBurstDetector _burst = new();
    /// <summary>
    /// Where in the search text the current burst began, so Enter can cut out just the scanned
    /// part.
    /// </summary>
    private ScanEntrySpan _scanSpan;

    public CashierShortagesDialog()
    {
        InitializeComponent();
        // The view model receives the dialog so it can act on the window.
        var vm = new CashierShortagesViewModel(this);
        DataContext = vm;
        vm.RowRevealRequested += (_, row) => RevealRow(row);
        // Clicks outside the search border and the popup close the results. The popup child is
        // checked on its own because popup content does not sit under the dialog's visual root.
        PreviewMouseDown += (_, e) =>
        {
            if (!vm.HasSearchResults)
            {
                return;
            }
            if (e.OriginalSource is not DependencyObject node)
            {
                return;
            }
            if (!IsWithin(node, SearchBorder) && !IsWithin(node, ResultsPopup.Child))
            {
                vm.DismissSearchResults();
            }
        };
        Deactivated += (_, _) =>
        {
            if (vm.HasSearchResults)
            {
                vm.DismissSearchResults();
            }
        };
        // Each time the window becomes active again, the view model is asked to sync its data.
        Activated += (_, _) => vm.RequestLiveSync();
    }

    /// <summary>
    /// Walks up from node: visual parents for Visual and Visual3D, logical parents for other
    /// elements, such as text content, that have no visual parent. A null root always gives false.
    /// </summary>
    private static bool IsWithin(DependencyObject node, DependencyObject? root)
    {
        while (node is not null && root is not null)
        {
            if (ReferenceEquals(node, root))
            {
                return true;
            }
            node = node is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return false;
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not CashierShortagesViewModel vm)
        {
            return;
        }
        // Alt combinations arrive as Key.System and IME input as Key.ImeProcessed, so the real key
        // is unwrapped first.
        var key = e.Key == Key.System ? e.SystemKey : e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
        if (ScanBurstDetector.IsModifierKey(key))
        {
            return;
        }
        // Events without a timestamp fall back to the system tick count, so burst timing still
        // works.
        var now = e.Timestamp != 0 ? e.Timestamp : Environment.TickCount;
        if (ScanBurstDetector.IsCharKey(key))
        {
            // OnChar returns true at the start of a burst, and the text position is recorded then.
            if (_burst.OnChar(now, e.IsRepeat))
            {
                _scanSpan = ScanEntrySpan.At(ShortageSearchBox);
            }
            // Character keys are not handled, so the text still reaches the box.
            return;
        }

        switch (key)
        {
            case Key.Enter:
            {
                // Enter counts as a scan if it closes a fast burst or if the shared barcode
                // behaviour saw scanner input.
                bool scanned = _burst.IsScanEnter(now) || SmartBarcodeInputBehavior.WasLastInputFromScanner;
                if (scanned && _burst.HiccupSummary is string hiccups)
                {
                    AppLog.Info("Scanner", "نافذة النواقص: " + hiccups);
                }
                // Reset so the next entry starts a fresh burst.
                _burst.Reset();
                e.Handled = true;
                string? barcode = null;
                if (scanned)
                {
                    // Only the text typed since the burst began is taken as the barcode. It goes
                    // through ArabicToEnglishKeyConverter when it contains Arabic characters.
                    barcode = _scanSpan.Cut(ShortageSearchBox.Text ?? string.Empty);
                    if (ArabicToEnglishKeyConverter.ContainsArabic(barcode))
                    {
                        barcode = ArabicToEnglishKeyConverter.ConvertText(barcode);
                    }
                }
                // Not awaited; the key handler returns while the search runs.
                vm.SubmitSearchAsync(scanned, barcode);
                break;
            }

            // Arrows move through open results and keep the chosen one scrolled into view. Down
            // with no results open asks to reopen them.
            case Key.Down or Key.Up:
                _burst.Reset();
                if (vm.HasSearchResults)
                {
                    vm.MoveSearchSelection(key == Key.Down ? 1 : -1);
                    if (vm.SelectedSearchResult is { } moved)
                    {
                        SearchResultsList.ScrollIntoView(moved);
                    }
                    e.Handled = true;
                }
                else if (key == Key.Down && vm.ReopenSearchResults())
                {
                    e.Handled = true;
                }
                break;

            // Any other key breaks the burst, so editing keys are never taken for part of a scan.
            default:
                _burst.Reset();
                break;
        }
    }

    private void SearchResultsList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not CashierShortagesViewModel vm)
        {
            return;
        }
        if (e.OriginalSource is not DependencyObject origin)
        {
            return;
        }
        // ContainerFromElement maps whatever was clicked inside an item to its ListBoxItem. A
        // clicked result is then submitted directly and focus returns to the search box.
        if (ItemsControl.ContainerFromElement(SearchResultsList, origin) is ListBoxItem { DataContext: CashierSearchResult result })
        {
            vm.SelectedSearchResult = result;
            e.Handled = true;
            vm.SubmitSearchAsync(false, null, result);
            ShortageSearchBox.Focus();
        }
    }

    /// <summary>
    /// Escape closes the innermost thing first: the move-target dropdown, then the search results,
    /// notice or typed text, and only then the dialog.
    /// </summary>
    protected override void OnEscapePressed()
    {
        if (MoveTargetBox.IsDropDownOpen)
        {
            MoveTargetBox.IsDropDownOpen = false;
            return;
        }
        if (DataContext is CashierShortagesViewModel vm
            && (vm.HasSearchResults
                || (vm.HasSearchNotice && vm.SearchNoticeKind == default)
                || (ShortageSearchBox.IsKeyboardFocusWithin && ShortageSearchBox.Text.Length > 0)))
        {
            vm.DismissSearchResults();
            ShortageSearchBox.Focus();
            return;
        }
        base.OnEscapePressed();
    }

    /// <summary>
    /// The popup hosts its content outside the dialog's tree, so the dialog's scale is applied to
    /// it separately.
    /// </summary>
    protected override void OnScaleApplied(double scaleFactor)
    {
        if (ResultsPopup.Child is FrameworkElement popupChild)
        {
            popupChild.LayoutTransform = new ScaleTransform(scaleFactor, scaleFactor);
        }
    }

    private void RevealRow(CashierShortageRow row)
    {
        // Deferred to Loaded priority so grids have generated their rows. Only a visible grid
        // holding the row is scrolled, which skips tabs that are not shown.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            var grid = FindDescendant<DataGrid>(this, g => g.IsVisible && g.Items.Contains(row));
            grid?.ScrollIntoView(row);
        }));
    }

    private void Row_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not CashierShortagesViewModel vm)
        {
            return;
        }
        if (sender is not DataGridRow { Item: CashierShortageRow row })
        {
            return;
        }
        if (e.OriginalSource is DependencyObject origin)
        {
            // Double-clicks on a button or text box inside the row keep their own meaning and do
            // not open the editor.
            if (FindAncestor<ButtonBase>(origin) is not null || FindAncestor<TextBox>(origin) is not null)
            {
                return;
            }
        }
        if (vm.EditProductCommand?.CanExecute(row) == true)
        {
            vm.EditProductCommand.Execute(row);
            e.Handled = true;
        }
    }

    private void ReorderBoxes_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox box)
        {
            // Selecting everything on focus lets new digits replace the old count.
            box.SelectAll();
        }
    }

    private void ReorderBoxes_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The first click only focuses the box. Handling it stops the default caret placement,
        // which would clear the selection made on focus.
        if (sender is TextBox box && !box.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            box.Focus();
        }
    }

    private void ReorderBoxes_LostFocus(object sender, RoutedEventArgs e)
    {
        ((sender as FrameworkElement)?.DataContext as CashierShortageRow)?.CommitReorderBoxesText();
    }

    private void ReorderBoxes_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box)
        {
            return;
        }

        // Enter and Down move to the next row's box, Up to the previous one; other keys are left
        // alone.
        var direction = e.Key switch { Key.Enter or Key.Down => 1, Key.Up => -1, _ => 0 };
        if (direction == 0)
        {
            return;
        }

        e.Handled = true;
        MoveReorderBoxesFocus(box, direction);
    }

    /// <summary>
    /// Finds the row's position in its grid and moves by direction. At either end it reselects the
    /// current text and returns false. It scrolls and forces layout first so a virtualized target
    /// row has a container, then focuses the text box tagged "ReorderBoxes" in that row.
    /// </summary>
    internal static bool MoveReorderBoxesFocus(TextBox from, int direction)
    {
        var grid = FindAncestor<DataGrid>(from);
        if (grid is null)
        {
            return false;
        }

        var index = grid.Items.IndexOf(from.DataContext) + direction;
        if (index < 0 || index >= grid.Items.Count)
        {
            from.SelectAll();
            return false;
        }

        var target = grid.Items[index];
        grid.ScrollIntoView(target);
        grid.UpdateLayout();
        if (grid.ItemContainerGenerator.ContainerFromItem(target) is not DataGridRow container)
        {
            return false;
        }
        var next = FindDescendant<TextBox>(container, t => Equals(t.Tag, "ReorderBoxes"));
        if (next is null)
        {
            return false;
        }
        next.Focus();
        next.SelectAll();
        return true;
    }

    /// <summary>
    /// Depth-first search that checks each child before its own descendants and returns the first
    /// match, or null.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root, Func<T, bool> match) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T typed && match(typed))
            {
                return typed;
            }
            if (FindDescendant<T>(child, match) is { } nested)
            {
                return nested;
            }
        }
        return null;
    }

    /// <summary>
    /// Checks node itself first, then its visual parents, or logical parents for non-visuals.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? node) where T : DependencyObject
    {
        while (node is not null)
        {
            if (node is T typed)
            {
                return typed;
            }
            node = node is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return null;
    }
}
