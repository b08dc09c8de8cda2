/*
 * Routes keys in a stocktake count card's quantity fields, using ScanBurstDetector to tell a
 * scanner's fast keystroke burst from typing. The field text at the burst's first character is
 * kept. An Enter that closes the burst splits the field into that text and a scanned barcode, and
 * any other Enter saves. Focus requests from the view model land on the first field with its text
 * selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using pos_app.Screens.Inventory.Dialogs.ViewModels;
using pos_app.Shared.Converters;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.Diagnostics;

namespace pos_app.Screens.Inventory.Dialogs.Components;

/// <summary>
/// بطاقة العدّ في شاشة الجرد: منتج + رصيده الحالي + حقل الكمية + أزرار زيادة/نقصان + «أضف للجرد» + حفظ.
/// </summary>
public partial class AuditCountCard : UserControl
{
    private StocktakeCountCardViewModel? _vm;
    private readonly ScanBurstDetector _burst = new();
    /// <summary>
    /// Field text that comes before the current scan burst, captured on the burst's first
    /// character.
    /// </summary>
    private string _beforeBurst = string.Empty;

    public AuditCountCard()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>حقل الكمية في العدّ المفرد.</summary>
    public TextBox QuantityTextBox => QuantityBox;

    /// <summary>حقل العلب — في العدّ بالعلب والحبّات فقط.</summary>
    public TextBox BoxCountTextBox => BoxCountBox;

    /// <summary>حقل الحبّات — في العدّ بالعلب والحبّات فقط.</summary>
    public TextBox PieceCountTextBox => PieceCountBox;

    /// <summary>الحقل الأول في ترتيب التبويب: العلب إن وُجدت، وإلّا الحبّات.</summary>
    private TextBox FirstBox => _vm?.ShowBoxFields == true ? BoxCountBox : QuantityBox;

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detach from the old view model first, or its focus requests would still move focus in
        // this card.
        if (_vm is not null)
        {
            _vm.FocusRequested -= OnFocusRequested;
            _vm.ChoiceFocusRequested -= OnChoiceFocusRequested;
        }
        _vm = e.NewValue as StocktakeCountCardViewModel;
        if (_vm is not null)
        {
            _vm.FocusRequested += OnFocusRequested;
            _vm.ChoiceFocusRequested += OnChoiceFocusRequested;
        }
    }

    private void OnFocusRequested(object? sender, EventArgs e)
    {
        // Input priority runs after pending render work, so a field just shown by ShowBoxFields
        // can take focus. FirstBox is read when the callback runs.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            FirstBox.Focus();
            FirstBox.SelectAll();   // القيمة المعروضة قابلة للاستبدال: أوّل رقم يكتبه الماسح لا يُلحَق
        });
    }

    /// <summary>ينقل التركيز لزر «إضافة» عند عرض خيار الإضافة/الاستبدال.</summary>
    private void OnChoiceFocusRequested(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () => AddButton.Focus());
    }

    private void Card_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // As a Preview handler on the card's Grid, this sees keys from every child before the
        // child does.
        if (_vm is null || !_vm.IsVisible) return;

        if (e.Key == Key.Escape)
        {
            // Escape يغلق البطاقة من أيّ عنصر فيها
            e.Handled = true;
            InventoryScreen.NotifyDialogClosed();
            _vm.Cancel();
            return;
        }

        // على زرّي «إضافة»/«استبدال»: أيّ حرف (كدفقة ماسح) يعيد التركيز إلى الحقل بدل أن يصل إلى الزرّ.
        if (e.OriginalSource is Button btn && (ReferenceEquals(btn, AddButton) || ReferenceEquals(btn, ReplaceButton)))
        {
            // Alt combinations and IME input hide the real key in SystemKey and ImeProcessedKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
            if (ScanBurstDetector.IsCharKey(key))
            {
                FirstBox.Focus();
                FirstBox.SelectAll();
            }
            else if (key is Key.Back or Key.Delete)
            {
                // مسح الكمية والعودة إلى الحقل
                e.Handled = true;
                _vm.QuantityText = string.Empty;
                FirstBox.Focus();
            }
        }
    }

    private void QuantityBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm is not { } vm || sender is not TextBox box) return;

        Key key = e.Key == Key.System ? e.SystemKey : e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
        // Modifiers return without a reset, so Shift inside scanner input keeps the burst going.
        if (ScanBurstDetector.IsModifierKey(key)) return;

        // A zero timestamp falls back to Environment.TickCount, which is also in milliseconds.
        int ts = e.Timestamp != 0 ? e.Timestamp : Environment.TickCount;

        switch (key)
        {
            case Key.Enter:
                // Enter في آخر دفقة الماسح يعني مسحًا، وإلّا فهو حفظ
                bool burst = _burst.IsScanEnter(ts);
                // The detector is reset after every Enter so the next scan starts fresh.
                if (burst && _burst.HiccupSummary is { } hiccup) AppLog.Info("Scanner", "بطاقة العدّ: " + hiccup);
                _burst.Reset();     //  الدفقة انتهت
                e.Handled = true;

                if (!burst)
                {
                    // Not awaited; the handler returns at once.
                    _vm.SaveAsync();
                    return;
                }

                // دفقة ماسح: ما قبل الدفقة يبقى في الحقل، والباقي باركود
                var text = box.Text ?? string.Empty;
                // Example: the field holds 3 with the caret at its end, so the saved prefix is 3.
                // At Enter the field reads 3ABC12, so before is 3 and scanned is ABC12. If the
                // field no longer starts with the prefix, all of it is the barcode.
                var before = text.StartsWith(_beforeBurst, StringComparison.Ordinal) ? _beforeBurst : string.Empty;
                var scanned = text[before.Length..].Trim();

                // الماسح على لوحة عربية يكتب أحرفًا عربية: تُحوَّل إلى مقابلها الإنجليزي
                if (ArabicToEnglishKeyConverter.ContainsArabic(scanned))
                    scanned = ArabicToEnglishKeyConverter.ConvertText(scanned);

                // Box fields get their pre-scan value back. For the single field, that value goes
                // to HandleScanAsync along with the barcode.
                if (ReferenceEquals(box, BoxCountBox)) vm.BoxCount = before;
                else if (ReferenceEquals(box, PieceCountBox)) vm.PieceCount = before;
                vm.HandleScanAsync(scanned, ReferenceEquals(box, QuantityBox) ? before : vm.QuantityText);
                break;

            case Key.Up or Key.Add:
                _burst.Reset();
                e.Handled = true;
                if (vm.PlusCommand.CanExecute(null)) vm.PlusCommand.Execute(null);
                // Selecting all lets the next digit replace the stepped value.
                box.SelectAll();
                break;

            case Key.Down or Key.Subtract:
                _burst.Reset();
                e.Handled = true;
                if (vm.MinusCommand.CanExecute(null)) vm.MinusCommand.Execute(null);
                box.SelectAll();
                break;

            default:
                // Any non-character key ends a burst.
                if (ScanBurstDetector.IsCharKey(key))
                {
                    if (_burst.OnChar(ts, e.IsRepeat))
                    {
                        // The selection is removed because the incoming character replaces it.
                        _beforeBurst = (box.Text ?? string.Empty).Remove(box.SelectionStart, box.SelectionLength);
                    }
                }
                else _burst.Reset();
                break;
        }
    }
}
