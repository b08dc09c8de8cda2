/*
 * Manages a product's barcode list and prints shelf labels for the selected barcode. A view model
 * owns the rows, the barcode search and the copy count, while this code-behind routes keyboard,
 * paste and scanner input to it, builds the label preview and runs printing. Every public
 * constructor except the parameterless one ends in the private constructor, which creates the view
 * model, subscribes Refresh to its PreviewChanged event, loads the saved label size and show
 * options, and waits for Loaded to draw the first preview. The preview and the print job both
 * build their label from the same BarcodeLabelData.
 */
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Helpers.Printing;
using pos_app.Shared.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace pos_app.Screens.Inventory.Dialogs
{
    /// <summary>إدارة باركودات المنتج/الخدمة (+ طباعة ملصقات مخصّصة).</summary>
    public partial class ProductBarcodesDialog : BaseResponsiveDialog
    {
        /// <summary>
        /// Stops a second print from starting while one is running, because Enter in the copies box
        /// and the Print button both call PrintLabelsAsync.
        /// </summary>
        private bool _printing;
        /// <summary>
        /// Null only after the parameterless constructor, so every handler checks it first and then
        /// does nothing.
        /// </summary>
        private readonly ProductBarcodesDialogViewModel? _vm;
        /// <summary>
        /// Set once at construction and copied into every label; a null _expiry also disables the
        /// show-expiry box.
        /// </summary>
        private readonly decimal _price;
        private readonly string? _expiry;

        // ── نسخ الملصق: زرّا −/+ ومفاتيح التدرّج مع العرض كمدخل حرّ ──
        internal TextBox CopiesBox => CopiesRow.CopiesBox;
        internal StackPanel CopiesPanel => CopiesRow.CopiesPanel;

        /// <summary>
        /// Must run after InitializeComponent because CopiesBox comes from the CopiesRow control.
        /// The scan gate sends scans to AdoptSearchBox only while barcodes can be added and that
        /// box is visible; otherwise resolve returns null.
        /// </summary>
        private void WireCopies()
        {
            CopiesBox.PreviewKeyDown += CopiesBox_PreviewKeyDown;
            CopiesBox.PreviewTextInput += CopiesBox_PreviewTextInput;
            CopiesBox.PreviewMouseLeftButtonDown += CopiesBox_PreviewMouseLeftButtonDown;
            CopiesBox.GotKeyboardFocus += CopiesBox_GotKeyboardFocus;
            CopiesBox.LostKeyboardFocus += CopiesBox_LostKeyboardFocus;
            // المسح داخل خانة النسخ يُسلَّم لحقل البحث عن باركود.
            new Shared.Helpers.FieldScanGateHost(CopiesPanel,
                resolve: () => _vm?.CanAddBarcodes == true && AdoptSearchBox.IsVisible ? AdoptSearchBox : null,
                dialogScansCodes: () => false,
                onScan: OnScanInCopies);
            // A paste skips PreviewTextInput, so it needs its own check.
            DataObject.AddPastingHandler(CopiesBox, CopiesBox_Pasting);
        }

        /// <summary>مسح وصل إلى خانة النسخ، فيُسلَّم لحقل البحث عن باركود جديد.</summary>
        private void OnScanInCopies(string code, bool submit)
        {
            if (_vm == null) return;

            // لا يوجد حقل بحث يستقبله: يُرى المستبعَد، لا يُهدر في صمت.
            if (!_vm.CanAddBarcodes || !AdoptSearchBox.IsVisible) { _vm.NoteScanInCopies(); return; }
            // Focus moves first so that the caret placement below applies to the box that now
            // holds the code; the caret goes to the end so later characters are appended.
            AdoptSearchBox.Focus();
            _vm.SearchText = code;
            AdoptSearchBox.CaretIndex = AdoptSearchBox.Text.Length;
            // When submit is true, the search runs at once, the same as pressing Enter in the
            // search box.
            if (submit) _vm.SubmitSearchCommand.Execute(null);
        }

        private void CopiesBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_vm == null) return;
            // The arrow keys step the count by 1 and the page keys by 10. For example, 3 copies
            // followed by PageDown calls StepCopies(-10), and any lower limit is left to the view
            // model.
            int delta = e.Key switch
            {
                Key.Up          => 1,
                Key.Down        => -1,
                Key.PageUp      => 10,
                Key.PageDown    => -10,
                _               => 0
            };
            if (delta != 0)
            {
                // Marking the key handled keeps the TextBox from moving its caret on Up or Down.
                e.Handled = true;
                _vm.StepCopies(delta);
                CopiesBox.SelectAll(); // عرض الرقم الجديد محدداً للكتابة فوراً
                return;
            }
            // Enter يطبع الملصق مباشرة.
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // The task is discarded on purpose, because PrintLabelsAsync catches its own
                // exceptions and shows them.
                _ = PrintLabelsAsync();
            }
        }

        private void CopiesBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only typed characters are filtered here; pasted text is checked in
            // CopiesBox_Pasting.
            if (!LabelCopies.IsDigits(e.Text)) e.Handled = true;
        }

        private void CopiesBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Only Unicode text is read, with format conversion allowed; any other kind of data
            // gives null, and IsPlausiblePaste decides whether to accept it.
            var text = e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true)
                ? e.SourceDataObject.GetData(DataFormats.UnicodeText, true) as string : null;
            if (!LabelCopies.IsPlausiblePaste(text)) e.CancelCommand();
        }

        // تحديد الرقم كاملاً عند التركيز ليُستبدل بالكتابة.
        private void CopiesBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
            => CopiesBox.SelectAll();

        private void CopiesBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The first click on an unfocused box is swallowed and focus is set directly, so the
            // click's caret placement does not undo the SelectAll from GotKeyboardFocus. Clicks on
            // a box that already has focus work normally.
            if (CopiesBox.IsKeyboardFocusWithin) return;
            e.Handled = true;
            CopiesBox.Focus();
        }

        /// <summary>
        /// Leaving the box lets the view model rewrite the typed text into its normal form.
        /// </summary>
        private void CopiesBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
            => _vm?.NormalizeCopiesText();

        // ── زر الطباعة ──
        private async void Print_Click(object sender, RoutedEventArgs e)
            => await PrintLabelsAsync();

        private async Task PrintLabelsAsync()
        {
            if (_printing || _vm == null) return;
            _printing = true;
            try
            {
                // A barcode must be selected before anything else runs, and large copy counts need
                // confirmation next. The label data is captured before the await, so later changes
                // to the fields do not alter the job.
                if (string.IsNullOrWhiteSpace(_vm.SelectedBarcode))
                {
                    DialogHelper.ShowError("اختر باركوداً من القائمة أولاً.", "خطأ");
                    return;
                }
                if (!_vm.ConfirmLargeCopies()) return;

                var data = LabelData();
                double w = BarcodeRenderer.Mm(_wMm), h = BarcodeRenderer.Mm(_hMm);
                string docName = "ملصق - " + _vm.SelectedLabelName;

                // Send builds the label from the captured data only when the target asks for it,
                // at the size converted from millimetres.
                var outcome = await PrintDoor.PrintAsync(new PrintJob
                {
                    DocumentName = docName,
                    Printer = SettingsService.Load().Print.LabelPrinter ?? "",
                    Rule = PrinterRule.Ask,
                    Copies = _vm.Copies,
                    Send = target => target.Labels(() => BarcodeLabelBuilder.Build(data), w, h, docName),
                });

                // The choices are saved for every outcome except Cancelled. The view model's copy
                // count changes only when Printed is true, using the count the outcome reports.
                if (outcome.Outcome != PrintOutcome.Cancelled) RememberChoices();
                if (outcome.Printed) _vm.ApplyPrintedCopies(outcome.Copies);
                PrintDoor.Announce(outcome, PrintContext.Manual, null, null);
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("تعذّرت طباعة الملصق:\n" + ex.Message, "خطأ");
            }
            finally
            {
                // Runs on every exit, including the early return for a missing barcode, so
                // printing is never left blocked; the text is reselected so the next typed number
                // replaces it.
                _printing = false;
                if (CopiesBox.IsKeyboardFocusWithin) CopiesBox.SelectAll();
            }
        }

        /// <summary>
        /// The 35 × 25 mm defaults remain when settings are missing, out of range, or fail to load.
        /// </summary>
        private double _wMm = 35, _hMm = 25;

        /// <summary>
        /// _vm is not created here, so Refresh and the input handlers do nothing in this instance.
        /// </summary>
        public ProductBarcodesDialog()
        {
            InitializeComponent();
            WidthBox.Text  = "35";
            HeightBox.Text = "25";
        }

        /// <summary>باركودات منتج محفوظ مع متغيّراته.</summary>
        public ProductBarcodesDialog(Product product, List<ProductVariant> variants)
            : this(product, variants, product?.Name ?? "", product?.Barcode,
                   product?.SalePrice ?? 0, ExpiryOf(product?.ExpiryYear, product?.ExpiryMonth, product?.ExpiryDay))
        { }

        /// <summary>
        /// With no product and no variants, this starts the dialog in non-draft mode.
        /// </summary>
        public ProductBarcodesDialog(string name, string? barcode, decimal price, string? expiry)
            : this(null, null, name, barcode, price, expiry) { }

        /// <summary>نسخة المسوّدة (إضافة منتج جديد): باركودات مؤقتة بلا قاعدة بيانات.</summary>
        public ProductBarcodesDialog(string productName, IEnumerable<ProductVariant> variants,
            string? ownBarcode, bool draft, int existingProductId = 0, decimal price = 0)
            : this(null, variants == null ? null : new List<ProductVariant>(variants),
                   productName, ownBarcode, price, null, true, existingProductId)
        { }

        /// <summary>باركودات المسوّدة بعد الضغط على حفظ (المنتج الجديد يحفظها مع الحفظ).</summary>
        public ObservableCollection<ProductVariant> GetVariants() =>
            _vm?.BuildDraftVariants() ?? new ObservableCollection<ProductVariant>();

        /// <summary>باركودات نُقلت من منتج آخر، أكّدها المشغّل، لتحفظ لحائزها.</summary>
        public HashSet<string> GetAuthorizedMoves() =>
            _vm?.AuthorizedMoves ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>هل أُضيفت باركودات لمنتج محفوظ؟ (للتحديث وإعادة الطباعة).</summary>
        public bool SavedToDatabase => _vm?.HasChanges == true;

        private ProductBarcodesDialog(Product? product, List<ProductVariant>? variants,
            string name, string? barcode, decimal price, string? expiry,
            bool draft = false, int existingProductId = 0)
        {
            InitializeComponent();
            _price  = price;
            _expiry = expiry;

            // The view model closes the dialog through CloseDraftAware so that draft mode can
            // report a result.
            _vm = new ProductBarcodesDialogViewModel(() => CloseDraftAware(), product, variants,
                                                     name, barcode, draft, existingProductId);
            _vm.PreviewChanged += Refresh;
            // بعد الإضافة: يجب التركيز في الحقل فوراً ليمسح الماسح المكتشف وتستمر القراءة
            // المتتالية بلا فأرة — لا عند أول عرض فقط (كان الباركود التالي يذهب هدراً).
            _vm.RequestFocusNewBarcode = () =>
            {
                AdoptSearchBox.Focus();
                AdoptSearchBox.SelectAll();
            };
            // Scrolling is queued at Background priority so that it runs after pending layout has
            // created the row.
            _vm.RowSpotlightRequested += row =>
                Dispatcher.BeginInvoke(DispatcherPriority.Background,
                    new Action(() => BarcodeList.ScrollIntoView(row)));

            DataContext = _vm;

            // ↑/↓/Enter تعمل من داخل حقل البحث (كالـ POS): التركيز للحقل لا للقائمة،
            // فأحداث ListBox لا تصل إليها.
            AdoptSearchBox.PreviewKeyDown += SearchBox_PreviewKeyDown;
            // حقل البحث هو الذي يستلم مسح القارئ عند الحاجة.
            Loaded += (_, _) => { if (_vm.CanAddBarcodes) AdoptSearchBox.Focus(); };

            // Called after DataContext is set, so the copies handlers can reach a ready view
            // model.
            WireCopies();
            try
            {
                var print = SettingsService.Load().Print;
                // Saved sizes are accepted only within the same ranges as Size_Changed. For
                // example, a saved width of 10 keeps 35. If loading throws, the defaults and the
                // checkbox states from the markup remain.
                if (print.LabelWidthMm  is >= 15 and <= 120) _wMm = print.LabelWidthMm;
                if (print.LabelHeightMm is >= 10 and <= 120) _hMm = print.LabelHeightMm;
                ShowPriceBox.IsChecked  = print.LabelShowPrice;
                ShowExpiryBox.IsChecked = print.LabelShowExpiry;
            } catch { }
            // "0.#" shows 35 as "35" and 35.5 as "35.5". The TextChanged this causes is ignored
            // because the window has not loaded yet.
            WidthBox.Text  = _wMm.ToString("0.#");
            HeightBox.Text = _hMm.ToString("0.#");

            // بلا تاريخ صلاحية تُعطَّل خانة إظهاره.
            bool hasExpiry = _expiry != null;
            ShowExpiryBox.IsEnabled = hasExpiry;
            if (!hasExpiry) ShowExpiryBox.IsChecked = false;
            NoExpiryHint.Visibility = hasExpiry ? Visibility.Collapsed : Visibility.Visible;

            // The first preview is drawn here because Size_Changed and Option_Changed ignore
            // events until IsLoaded is true.
            Loaded += (_, _) => Refresh();
        }

        public bool HasChanges => _vm?.HasChanges == true;

        /// <summary>إغلاق منضبط في نسخة المسوّدة: يعيد نجاح/فشل الحفظ.</summary>
        private void CloseDraftAware()
        {
            if (_vm?.IsDraft == true)
            {
                // DialogResult is set only in draft mode; WPF throws if the window was not opened
                // with ShowDialog, and that exception is swallowed so Close still runs.
                try { DialogResult = _vm.DraftAccepted; } catch { }
            }
            Close();
        }

        private static string? ExpiryOf(int? year, int? month, int? day)
        {
            // Year and month are both required. A missing day uses 1 only to check that the date
            // is valid, and the result is formatted as year/month. An invalid value such as month
            // 13 throws inside the try and returns null.
            if (year == null || month == null) return null;
            try
            {
                var d = new DateTime(year.Value, month.Value, day ?? 1);
                return day != null
                    ? d.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture)
                    : d.ToString("yyyy/MM", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { return null; }
        }

        // ── دوال مساعدة مشتركة بين المعاينة والطباعة ──
        private FrameworkElement BuildLabel() => BarcodeLabelBuilder.Build(LabelData());

        /// <summary>
        /// Reads the checkboxes at the moment of the call, so a preview or print uses the current
        /// ticks.
        /// </summary>
        private BarcodeLabelData LabelData() => new()
        {
            Name      = _vm?.SelectedLabelName ?? "",
            Barcode   = _vm?.SelectedBarcode ?? "",
            Price     = _price,
            Expiry    = _expiry,
            WidthMm   = _wMm,
            HeightMm  = _hMm,
            ShowPrice  = ShowPriceBox.IsChecked == true,
            ShowExpiry = ShowExpiryBox.IsChecked == true,
        };

        private void Refresh()
        {
            if (_vm == null) return;
            PreviewHost.Children.Clear();
            PreviewHost.Children.Add(BuildLabel());
            // Any symbology other than EAN-13 or EAN-8 is labelled Code128.
            string sym = BarcodeRenderer.Pick(_vm.SelectedBarcode) switch
            { BarcodeRenderer.Symbology.Ean13 => "EAN-13", BarcodeRenderer.Symbology.Ean8 => "EAN-8", _ => "Code128" };
            SizeText.Text = $"{_wMm:0.#} × {_hMm:0.#} مم · {sym}";
        }

        private void Size_Changed(object sender, TextChangedEventArgs e)
        {
            if (!IsLoaded) return;
            // Unparseable or out-of-range text keeps the previous size, but the preview still
            // refreshes. For example, retyping the width as 40 passes through "", then "4" (below
            // 15, so the old width is kept), and "40" applies.
            if (double.TryParse(WidthBox.Text,  out var w) && w is >= 15 and <= 120) _wMm = w;
            if (double.TryParse(HeightBox.Text, out var h) && h is >= 10 and <= 120) _hMm = h;
            Refresh();
        }

        private void Option_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            Refresh();
        }

        /// <summary>تذكّر خيارات الطباعة (المقاس والإظهار) — لا بيانات الباركود.</summary>
        private void RememberChoices()
        {
            try
            {
                // Settings are loaded again just before saving, so only the label fields change
                // and all other settings stay as they are.
                var settings = SettingsService.Load();
                settings.Print.LabelWidthMm  = _wMm;
                settings.Print.LabelHeightMm = _hMm;
                settings.Print.LabelShowPrice = ShowPriceBox.IsChecked == true;
                // Show-expiry is saved only when its box is enabled, so a product without an
                // expiry does not overwrite the stored choice with the forced false.
                if (ShowExpiryBox.IsEnabled)
                    settings.Print.LabelShowExpiry = ShowExpiryBox.IsChecked == true;
                SettingsService.Save(settings);
            }
            catch { }
        }

        /// <summary>Enter داخل خانة الباركود/الاسم يطبّقه.</summary>
        private void RowField_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || sender is not TextBox tb) return;
            e.Handled = true;
            // Both row fields update their source on LostFocus, so Enter commits the value without
            // leaving the field.
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_vm == null) return;
            switch (e.Key)
            {
                case Key.Enter:
                    e.Handled = true;
                    _vm.SubmitSearchCommand?.Execute(null);
                    break;

                case Key.Down:
                    // Arrow keys and Escape are taken only while results are shown; otherwise the
                    // key is left unhandled and the TextBox behaves normally.
                    if (!_vm.HasSearchResults) return;
                    NavigateResults(+1);
                    e.Handled = true;
                    break;

                case Key.Up:
                    if (!_vm.HasSearchResults) return;
                    NavigateResults(-1);
                    e.Handled = true;
                    break;

                case Key.Escape:
                    if (!_vm.HasSearchResults) return;
                    // Escape hides the result list and clears its selection but keeps the search
                    // text.
                    _vm.HasSearchResults     = false;
                    _vm.SelectedSearchResult = null;
                    e.Handled = true;
                    break;
            }
        }

        private void NavigateResults(int direction)
        {
            if (_vm == null || _vm.SearchResults.Count == 0) return;
            // No selection counts as -1, so Down picks the first result. The ends clamp instead of
            // wrapping: Up with no selection gives -2, which becomes 0.
            int cur = _vm.SelectedSearchResult != null
                      ? _vm.SearchResults.IndexOf(_vm.SelectedSearchResult) : -1;
            int next = cur + direction;
            if (next < 0) next = 0;
            if (next >= _vm.SearchResults.Count) next = _vm.SearchResults.Count - 1;

            _vm.SelectedSearchResult = _vm.SearchResults[next];
            SearchResultsList?.ScrollIntoView(_vm.SelectedSearchResult);
        }
    }

    internal static class PrintQueueExtensions
    {
        /// <summary>First item that satisfies <paramref name="match"/>; an item whose check throws counts as no match.</summary>
        public static T? FirstOrDefaultSafe<T>(this IEnumerable<T> items, Func<T, bool> match) where T : class
        {
            foreach (var item in items)
            {
                try { if (match(item)) return item; } catch { }
            }
            // An empty sequence and a sequence with no match both return null.
            return null;
        }
    }
}
