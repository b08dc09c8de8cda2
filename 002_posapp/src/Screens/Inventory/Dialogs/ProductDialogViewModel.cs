/*
 * Backs the add and edit product dialog. The constructor reads inventory settings and starts
 * background loads of categories, the largest packaging and grouped barcodes. Typed text lives in
 * string properties, but prices pass through `_pack` (a `ProductPackPrices`), which keeps
 * per-piece prices and the chosen smallest or largest view. Quantity is mirrored into box and
 * piece fields, and the minimum into a shown unit, with guard flags stopping the mirrors from
 * feeding back into each other. Saving runs a guard, collects field errors, checks barcode owners
 * and price warnings, then calls the product service; edits send only the changed fields plus a
 * snapshot, and can retry with forced fields after a conflict. In add mode, every barcode change
 * starts a debounced lookup of an existing product, a deleted product, then the catalog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Catalog;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Shared.Services.Diagnostics;
using pos_app.Shared.Validators;

namespace pos_app.Screens.Inventory.Dialogs
{
    /// <summary>
    /// A null product puts the dialog in add mode, which stays open after each save for the next
    /// item; a product puts it in edit mode, which closes after a successful save. Dispose cancels
    /// a pending catalog search.
    /// </summary>
    public class ProductDialogViewModel : BaseViewModel, IDisposable
    {
        // وحدة الصندوق: عدد القطع في الصندوق
        private int _boxUnits;
        // اسم وحدة الصندوق من التعبئة الفعلية، وإلا «صندوق»
        private string _boxPackName;
        /// <summary>
        /// The hosting window, closed by Cancel and after an edit is saved, and the owner of the
        /// barcodes dialog.
        /// </summary>
        private readonly Window _dialog;
        private readonly IProductService _productService;
        private readonly ProductValidator _validator;
        /// <summary>
        /// Null in add mode; in edit mode its Id identifies the product in every service call.
        /// </summary>
        private readonly Product _originalProduct;
        /// <summary>
        /// Fixed at construction. All mode-dependent titles, defaults and save paths branch on it.
        /// </summary>
        private readonly bool _isEditMode;
        private string _barcode = string.Empty;
        private string _productName = string.Empty;
        private string _quantity = string.Empty;
        private string _purchasePrice = string.Empty;
        private string _salePrice = string.Empty;
        private string _minimumQuantity = string.Empty;
        private string _expiryDay = string.Empty;
        private string _expiryMonth = string.Empty;
        private string _expiryYear = string.Empty;
        private string _expiryReminderDays = string.Empty;
        private string _boxCount = string.Empty; // حقل الصندوق
        private string _pieceCount = string.Empty; // حقل القطع المعروض مع حقل الصندوق
        // هل الفئة المحمّلة موجودة في القائمة
        private bool _loadedCategoryListed = true;
        // حارس الحفظ: يمنع حفظين متزامنين بنقرتين سريعتين
        private bool _isSaving;
        // الباركودات التي وافق المستخدم على نقلها من صنف قائم
        private readonly HashSet<string> _authorizedBarcodeMoves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set only by FillFromCatalogAsync. It is cleared when the barcode moves away from the
        /// catalog barcode or the fields are cleared; at add time its packagings decide whether
        /// packagings are saved.
        /// </summary>
        private pos_app.Shared.Catalog.CatalogHit _catalogHit;
        /// <summary>
        /// Reported by PreSaveErrors when the product is grouped but has no variant barcodes.
        /// </summary>
        internal const string GroupedNeedsBarcodeMessage = "أضف باركوداً واحداً على الأقل للمنتج المجمع";
        // إشعار بعد حفظ صنف جديد: تأكيد أن الحفظ نجح وأن الحقول فُرغت
        internal const string AddedPrefix = "أُضيف: ";
        /// <summary>
        /// Baseline texts of the product as loaded. PlanEdit compares the current texts against
        /// them to find the changed fields, and LoadPackViewAsync uses them to spot prices typed
        /// before the packaging arrived.
        /// </summary>
        private ProductFormTexts _loadedTexts;
        /// <summary>
        /// Snapshot of the stored product, sent as Seen with every edit so the service can report
        /// fields that someone else changed. Unchanged prices for the price warning are also read
        /// from it.
        /// </summary>
        private Product _seen;
        /// <summary>
        /// Set when the barcodes dialog is accepted or the catalog fills variants. An edit saves
        /// variants only while this is set, and resets it after they are stored.
        /// </summary>
        private bool _variantsEdited;
        /// <summary>
        /// Product that already owns the typed barcode, found by BarcodeTakenAsync. It drives
        /// HasExistingProduct and OpenExistingProductCommand, and is dropped whenever the barcode
        /// error is cleared or errors are shown again.
        /// </summary>
        private Product _existingProduct;
        private ICommand _openExistingProductCommand;

        // الحد الأدنى يُعرض بالصناديق في عرض الأكبر ويُحفظ بالقطع
        private bool _minInBoxes;
        /// <summary>
        /// True once the user typed in MinimumShown. A change of box size then recomputes the
        /// pieces from the typed boxes instead of re-showing the stored pieces.
        /// </summary>
        private bool _minTouched;
        /// <summary>
        /// True while code writes MinimumShown, so its setter does not treat the write as typing.
        /// </summary>
        private bool _minSyncing;
        /// <summary>
        /// True while MinimumShown or the shop default writes MinimumQuantity, so
        /// OnMinimumTextChanged does not reset the minimum state.
        /// </summary>
        private bool _fromMinShown;
        /// <summary>
        /// Pieces per box used to convert the minimum. It is zero outside the largest view, which
        /// keeps the minimum in pieces.
        /// </summary>
        private int _minUnits;
        private bool _minFollowsDefault; // الحد الأدنى يتبع الافتراضي ما لم يلمسه المستخدم
        internal const string SmallestName = "الأصغر";
        internal const string LargestName = "الأكبر";
        internal const string PackUnitsBadMessage = "عدد القطع رقمٌ صحيح من 2 فأكثر — أو اتركه فارغاً";
        /// <summary>
        /// Replaced, never mutated back to default, by LoadPackSettings, LoadPackViewAsync and
        /// ResetPackPrices. Any reference held elsewhere would go stale after those calls.
        /// </summary>
        private ProductPackPrices _pack = new ProductPackPrices(PackView.Smallest); // عرض السعر المختار
        /// <summary>
        /// True while code copies `_pack` values into PurchasePrice, SalePrice or PackUnits, so
        /// their setters do not write the same value back into `_pack`.
        /// </summary>
        private bool _packPush;
        /// <summary>
        /// Mirrors the EnablePackaging setting. When false, no pack view is shown and no typed pack
        /// is saved.
        /// </summary>
        private bool _packagingEnabled;
        private bool _preferLargest;
        // _catalogPack يميّز التعبئة القادمة من الكتالوج
        private bool _catalogPack;
        private ICommand _setPackViewCommand;
        /// <summary>
        /// At most one message per field. Every *Error property reads from here.
        /// </summary>
        private readonly Dictionary<ProductField, string> _fieldErrors = new Dictionary<ProductField, string>();
        private string _catalogNotice = string.Empty;
        private string _savedNotice = string.Empty;
        private string _minimumShown = string.Empty; // الحد بالوحدة المعروضة
        private string _packUnits = string.Empty;
        private string _packUnitsError = string.Empty;

        /// <summary>
        /// The call order matters: LoadCategoryButtonSettings builds `_pack` for the preferred view
        /// before LoadProductData pushes prices into it.
        /// </summary>
        public ProductDialogViewModel(Window dialog, Product? product = null)
        {
            _dialog = dialog;
            _originalProduct = product;
            _isEditMode = product != null;
            _productService = App.ServiceProvider.GetRequiredService<IProductService>();
            _validator = new ProductValidator();
            LoadCategoryButtonSettings();
            // Not awaited. The category list is filled through the dispatcher queue, so the loaded
            // category is selected only after the constructor has stored `_loadedTexts`.
            _ = LoadCategoriesAsync();
            if (_isEditMode && product != null)
            {
                LoadProductData(product);
                // Not awaited. When the product has a packaging above one unit, the piece prices
                // shown here are later replaced by a pack view that keeps anything typed
                // meanwhile.
                _ = LoadPackViewAsync(product);
            }
            else
            {
                // A new product gets the default reminder days only when the setting is positive;
                // zero or less leaves the field empty.
                int reminderDays = SettingsService.Load().Inventory.DefaultExpiryReminderDays;
                if (reminderDays > 0)
                {
                    ExpiryReminderDays = reminderDays.ToString();
                }
                // Going through the setter lets OnMinimumTextChanged recognise the shop default
                // and mark the minimum as following it.
                MinimumQuantity = NewProductMinimumText();
            }

            GenerateBarcodeCommand = new RelayCommand(async () => await GenerateBarcodeAsync());
            SaveCommand = new RelayCommand(async () => await SaveAsync());
            CancelCommand = new RelayCommand(Cancel);
            OpenGroupDialogCommand = new RelayCommand(_ => OpenGroupDialog());

            // The grouped flag is set at once so the form shows grouped mode. The variants arrive
            // later, and GroupButtonText is refreshed then.
            if (_isEditMode && product != null && product.IsGrouped)
            {
                IsGrouped = true;
                _ = LoadVariantsAsync(product.Id);
            }
        }

        #region خصائص الأزرار المشروطة

        // زر «التصانيف» حسب إعداد الشاشة
        private bool _showCategoriesButton;

        /// <summary>
        /// Shown only for a box of 2 or more pieces, and only while the user is typing in the box
        /// fields or the quantity is a whole number that PackQuantity.CanSplit accepts. A
        /// fractional quantity therefore hides the fields unless the user started in them.
        /// </summary>
        public bool ShowBoxFields =>
            _boxUnits >= 2 && (_boxTouched || Whole(_quantity) != null);

        /// <summary>اسم وحدة الصندوق الظاهر لحقل الصندوق.</summary>
        public string BoxUnitName => PackQuantity.BoxName(_boxPackName);

        /// <summary>اسم القطعة الظاهر.</summary>
        public string PieceUnitName => "قطعة";

        /// <summary>
        /// The single "piece" label belongs to the smallest view; the largest view uses box fields
        /// or the piece note instead.
        /// </summary>
        public bool ShowSinglePieceUnit => IsSmallestView;

        /// <summary>
        /// True after the user typed in the box or piece field. It is reset when the quantity
        /// changes from elsewhere or the box size disappears.
        /// </summary>
        private bool _boxTouched;
        /// <summary>
        /// True while SplitFromQuantity writes both fields, so their setters do not rebuild the
        /// quantity from a half-written pair.
        /// </summary>
        private bool _boxSyncing;

        /// <summary>عدد الصناديق المكتوب — يُركّب في الكمية مع القطع المكتوبة.</summary>
        public string BoxCount
        {
            get => _boxCount;
            set
            {
                // A null from the binding is stored as empty, so the later parsing never sees
                // null.
                if (SetProperty(ref _boxCount, value ?? string.Empty) && !_boxSyncing)
                {
                    BoxFieldsTyped();
                }
            }
        }

        /// <summary>القطع المكتوبة في حقل الصندوق — يُركّب في الكمية مع عدد الصناديق.</summary>
        public string PieceCount
        {
            get => _pieceCount;
            set
            {
                if (SetProperty(ref _pieceCount, value ?? string.Empty) && !_boxSyncing)
                {
                    BoxFieldsTyped();
                }
            }
        }

        /// <summary>ملاحظة مجموع القطع تحت الحقلين.</summary>
        public string PiecesTotalNote
        {
            get
            {
                if (!ShowBoxFields)
                {
                    return string.Empty;
                }
                // An empty quantity counts as zero here, so the note can read as a zero total
                // after the user clears both fields.
                double? qty = ProductEditForm.ReadDouble(Blank(Quantity));
                return qty == null ? string.Empty : $"المجموع {QuantityDisplay.Text(qty.Value)} قطعة";
            }
        }

        /// <summary>
        /// Changes only the box name and its label. It does not recompute any quantity.
        /// </summary>
        internal void SetBoxPackName(string name)
        {
            _boxPackName = name;
            OnPropertyChanged(nameof(BoxUnitName));
        }

        /// <summary>
        /// Empty or whitespace fields read as zero, so a lone box count or a lone piece count still
        /// adds up.
        /// </summary>
        private static string Blank(string text)
        {
            return string.IsNullOrWhiteSpace(text) ? "0" : text;
        }

        /// <summary>الكمية عدداً صحيحاً قابلاً للتقسيم إلى صناديق، وإلا null.</summary>
        private static long? Whole(string text)
        {
            // Rounds only after CanSplit accepted the value, so the cast does not cut off a real
            // fraction.
            double? v = ProductEditForm.ReadDouble(Blank(text));
            return v != null && PackQuantity.CanSplit(v.Value, 2)
                ? (long)Math.Round(v.Value)
                : null;
        }

        /// <summary>
        /// Marks the box fields as the source, then rewrites the quantity from them.
        /// </summary>
        private void BoxFieldsTyped()
        {
            _boxTouched = true;
            PushTypedBoxes();
        }

        // يركّب الكمية من الحقلين
        private void PushTypedBoxes()
        {
            // Blank fields count as zero here. The raw fields are checked again below to tell
            // "both empty" apart from an explicit zero.
            double? boxes = ProductEditForm.ReadDouble(Blank(_boxCount));
            double? pieces = ProductEditForm.ReadDouble(Blank(_pieceCount));
            string q;
            if (boxes != null && pieces != null)
            {
                // Two empty fields give an empty quantity rather than "0". Otherwise boxes and
                // pieces are combined with the current box size by PackQuantity.Join.
                q = string.IsNullOrWhiteSpace(_boxCount) && string.IsNullOrWhiteSpace(_pieceCount)
                    ? string.Empty
                    : QuantityDisplay.Text(PackQuantity.Join(boxes.Value, pieces.Value, _boxUnits));
            }
            else
            {
                // When either text does not parse, both texts are passed on as typed, so the bad
                // input reaches Quantity and its validation instead of being dropped.
                q = (_boxCount + " " + _pieceCount).Trim();
            }
            // Without this flag OnQuantityTextChanged would re-split at once and overwrite the
            // typing. For example, a "0" typed in pieces would be blanked, because Split shows
            // zero parts as empty.
            _fromBoxFields = true;
            try
            {
                Quantity = q;
            }
            finally
            {
                _fromBoxFields = false;
            }
            RaiseBoxFields();
        }

        // يملأ حقلي الصندوق من الكمية إن أمكن تقسيمها، وإلا فارغَين
        private void SplitFromQuantity()
        {
            _boxSyncing = true;
            try
            {
                // Splits only with a real box size and a whole quantity. Otherwise it falls
                // through and empties both fields.
                if (_boxUnits >= 2)
                {
                    long? whole = Whole(_quantity);
                    if (whole != null)
                    {
                        var (b, p) = PackQuantity.Split(whole.Value, _boxUnits);
                        // Zero parts are shown as empty fields, not as "0".
                        BoxCount = b > 0 ? b.ToString(CultureInfo.InvariantCulture) : string.Empty;
                        PieceCount = p > 0 ? p.ToString(CultureInfo.InvariantCulture) : string.Empty;
                        return;
                    }
                }
                BoxCount = string.Empty;
                PieceCount = string.Empty;
            }
            finally
            {
                _boxSyncing = false;
            }
        }

        private bool _fromBoxFields;

        /// <summary>الكمية تغيّرت من خارج الحقلين → أعِد تقسيم الحقلين من الكمية.</summary>
        private void OnQuantityTextChanged()
        {
            // A change that came from the box fields must not be split back into them.
            if (_fromBoxFields)
            {
                return; // التغيير من داخل الحقلين
            }
            // An outside change, such as loading, clearing or the catalog, makes the quantity the
            // source again.
            _boxTouched = false;
            SplitFromQuantity();
            RaiseBoxFields();
        }

        /// <summary>يحدّث عدد القطع في الصندوق من عرض السعر الحالي.</summary>
        private void RefreshBoxFields()
        {
            // Only the largest view with a pack gives a box size; the smallest view uses 0, which
            // hides the box fields.
            int units = IsLargestView ? _pack.Units : 0;
            OnPropertyChanged(nameof(ShowSinglePieceUnit));
            // With an unchanged size only the piece label is refreshed; the fields keep their
            // text.
            if (units == _boxUnits)
            {
                return;
            }
            _boxUnits = units;
            // With a new size, typed boxes keep their count and the total in pieces is recomputed;
            // otherwise the existing quantity is re-split at the new size.
            if (units >= 2 && _boxTouched)
            {
                PushTypedBoxes();
            }
            else
            {
                _boxTouched = false;
                SplitFromQuantity();
            }
            RaiseBoxFields();
        }

        /// <summary>
        /// The five notified properties all derive from the box size and the quantity, so they are
        /// refreshed together.
        /// </summary>
        private void RaiseBoxFields()
        {
            OnPropertyChanged(nameof(ShowBoxFields));
            OnPropertyChanged(nameof(PiecesTotalNote));
            OnPropertyChanged(nameof(PieceUnitNote));
            OnPropertyChanged(nameof(BoxUnitName));
            OnPropertyChanged(nameof(ShowSinglePieceUnit));
        }

        /// <summary>يُستدعى بعد توليد باركود جديد.</summary>
        public Action OnBarcodeGenerated { get; set; }

        /// <summary>يُستدعى بعد ملء الحقول من الكتالوج أو من صنف محذوف.</summary>
        public Action OnCatalogDataFilled { get; set; }

        /// <summary>يُستدعى بعد حفظ صنف جديد.</summary>
        public Action OnProductSaved { get; set; }

        #endregion

        #region خصائص Bindable

        /// <summary>
        /// الباركود
        /// </summary>
        public string Barcode
        {
            get => _barcode;
            set
            {
                // Each real change starts a new delayed lookup and cancels the previous delay; in
                // edit mode the lookup returns at once.
                if (SetProperty(ref _barcode, value))
                {
                    // البحث في الكتالوج عند تغيير الباركود مع إلغاء الطلبات السابقة
                    _ = DebouncedSearchCatalogAsync(value);
                }
            }
        }

        /// <summary>
        /// اسم المنتج
        /// </summary>
        public string ProductName
        {
            get => _productName;
            set => SetProperty(ref _productName, value);
        }

        /// <summary>
        /// الكمية
        /// </summary>
        public string Quantity
        {
            get => _quantity;
            set
            {
                if (SetProperty(ref _quantity, value))
                {
                    OnQuantityTextChanged();
                }
            }
        }

        /// <summary>
        /// سعر الشراء
        /// </summary>
        public string PurchasePrice
        {
            get => _purchasePrice;
            set
            {
                if (SetProperty(ref _purchasePrice, value))
                {
                    // Typed text goes into `_pack` in the visible unit. Values pushed from `_pack`
                    // are not fed back, and the profit badge always compares the two visible
                    // prices, so the largest view shows profit per pack.
                    if (!_packPush) { _pack.TypePurchase(value); RaisePackView(); }
                    UpdateProfitPercentage();
                }
            }
        }

        /// <summary>
        /// سعر البيع
        /// </summary>
        public string SalePrice
        {
            get => _salePrice;
            set
            {
                if (SetProperty(ref _salePrice, value))
                {
                    // Same rule as the purchase price: typing updates `_pack`, pushes do not, and
                    // profit is recomputed in both cases.
                    if (!_packPush) { _pack.TypeSale(value); RaisePackView(); }
                    UpdateProfitPercentage();
                }
            }
        }

        /// <summary>
        /// الحد الأدنى بالقطع
        /// </summary>
        public string MinimumQuantity
        {
            // Always in pieces. MinimumShown holds the same limit in the displayed unit, and this
            // value is what CurrentTexts saves.
            get => _minimumQuantity;
            set
            {
                if (SetProperty(ref _minimumQuantity, value))
                {
                    // Each change is checked against the shop default and mirrored into
                    // MinimumShown.
                    OnMinimumTextChanged();
                }
            }
        }

        public string ExpiryDay
        {
            get => _expiryDay;
            set => SetProperty(ref _expiryDay, value);
        }

        public string ExpiryMonth
        {
            get => _expiryMonth;
            set => SetProperty(ref _expiryMonth, value);
        }

        public string ExpiryYear
        {
            get => _expiryYear;
            set => SetProperty(ref _expiryYear, value);
        }

        public string ExpiryReminderDays
        {
            get => _expiryReminderDays;
            set => SetProperty(ref _expiryReminderDays, value);
        }

        public bool ShowQuantityField
        {
            get => _showQuantityField;
            set => SetProperty(ref _showQuantityField, value);
        }

        /// <summary>
        /// إظهار تاريخ الانتهاء في واجهة الصلاحية
        /// </summary>
        public bool ShouldShowExpiryDateField => ShowExpiryDate;

        /// <summary>
        /// Both mode flags derive from the constructor argument and never change afterwards.
        /// </summary>
        public bool IsEditMode => _isEditMode;
        public bool IsAddMode => !_isEditMode;

        public string WindowTitle => _isEditMode ? "تعديل منتج" : "إضافة منتج جديد";

        public string SaveButtonText => _isEditMode ? "حفظ التعديلات" : "حفظ";

        /// <summary>
        /// هل المنتج مجمع
        /// </summary>
        public bool IsGrouped
        {
            // The OnPropertyChanged override also clears a barcode error whenever this flag
            // changes.
            get => _isGrouped;
            set
            {
                if (SetProperty(ref _isGrouped, value))
                {
                    OnPropertyChanged(nameof(IsNotGrouped));
                    OnPropertyChanged(nameof(GroupButtonText));
                }
            }
        }

        /// <summary>
        /// عكس حالة المجمع لقيود التمكين
        /// </summary>
        public bool IsNotGrouped => !IsGrouped;

        /// <summary>
        /// نص زر المجمع
        /// </summary>
        public string GroupButtonText => IsGrouped ? $"مجمع ({_variants.Count})" : "مجمع";

        /// <summary>
        /// قائمة الباركودات المجمعة
        /// </summary>
        public ObservableCollection<ProductVariant> Variants
        {
            get => _variants;
            set => SetProperty(ref _variants, value);
        }

        #endregion

        #region أوامر

        public ICommand GenerateBarcodeCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand OpenGroupDialogCommand { get; }

        /// <summary>
        /// After loading, the first entry is always the null-Id "no category" choice, so clearing
        /// the selection means no category.
        /// </summary>
        public ObservableCollection<CategoryItem> Categories { get; } = [];

        #endregion

        #region متغيرات خاصة

        private int? _selectedCategoryId;
        private bool _hasCategories;
        private bool _isGrouped;
        private bool _showQuantityField = true;
        /// <summary>
        /// Replaced, not refilled, by the loader, the barcodes dialog and the catalog, so bindings
        /// follow the Variants property notification.
        /// </summary>
        private ObservableCollection<ProductVariant> _variants = [];
        private CancellationTokenSource? _searchCancellationTokenSource;
        private string _profitValueText = "-";
        private string _profitPercentageText = "-";
        private string _profitPercentageColor = "#6B7280";
        private string _profitLabel = "-";
        private string _profitBadgeBackground = "#F3F4F6";
        private string _profitBadgeBorder = "#E5E7EB";

        #endregion

        #region خصائص الربح والنسبة

        /// <summary>
        /// قيمة الربح (نقود)
        /// </summary>
        public string ProfitValueText
        {
            get => _profitValueText;
            set => SetProperty(ref _profitValueText, value);
        }

        /// <summary>
        /// نسبة الربح/الخسارة
        /// </summary>
        public string ProfitPercentageText
        {
            get => _profitPercentageText;
            set => SetProperty(ref _profitPercentageText, value);
        }

        /// <summary>
        /// لون نسبة الربح (أخضر/أحمر)
        /// </summary>
        public string ProfitPercentageColor
        {
            get => _profitPercentageColor;
            set => SetProperty(ref _profitPercentageColor, value);
        }

        /// <summary>
        /// تسمية الربح/الخسارة
        /// </summary>
        public string ProfitLabel
        {
            get => _profitLabel;
            set => SetProperty(ref _profitLabel, value);
        }

        /// <summary>
        /// لون خلفية الشارة
        /// </summary>
        public string ProfitBadgeBackground
        {
            get => _profitBadgeBackground;
            set => SetProperty(ref _profitBadgeBackground, value);
        }

        /// <summary>
        /// لون حدود الشارة
        /// </summary>
        public string ProfitBadgeBorder
        {
            get => _profitBadgeBorder;
            set => SetProperty(ref _profitBadgeBorder, value);
        }

        /// <summary>
        /// تحديث حسابات الربح والنسبة
        /// </summary>
        private void UpdateProfitPercentage()
        {
            // A missing, unreadable or non-positive purchase price resets the badge, which also
            // avoids dividing by zero. Parsing uses the current culture.
            if (!decimal.TryParse(PurchasePrice, out decimal purchasePrice) || purchasePrice <= 0)
            {
                ProfitValueText = "-";
                ProfitPercentageText = "-";
                ProfitPercentageColor = "#6B7280";
                ProfitLabel = "-";
                ProfitBadgeBackground = "#F3F4F6";
                ProfitBadgeBorder = "#E5E7EB";
                return;
            }

            // An unreadable sale price also resets the badge; a sale price of zero is still
            // computed and shows a full loss.
            if (!decimal.TryParse(SalePrice, out decimal salePrice))
            {
                ProfitValueText = "-";
                ProfitPercentageText = "-";
                ProfitPercentageColor = "#6B7280";
                ProfitLabel = "-";
                ProfitBadgeBackground = "#F3F4F6";
                ProfitBadgeBorder = "#E5E7EB";
                return;
            }

            // Example: purchase 8 and sale 10 give 2.00 and "+25.0%" as profit; sale 6 gives -2.00
            // and "-25.0%" as a loss.
            decimal profit = salePrice - purchasePrice;
            decimal profitPercent = ((salePrice - purchasePrice) / purchasePrice) * 100m;

            string sign = profitPercent >= 0 ? "+" : "";

            ProfitValueText = $"{profit:N2}";
            ProfitPercentageText = $"{sign}{profitPercent:N1}%";

            // Zero counts as profit, so equal prices show "+0.0%" with the profit colours.
            if (profitPercent >= 0)
            {
                ProfitPercentageColor = "#16a34a";
                ProfitLabel = "ربح";
                ProfitBadgeBackground = "#F0FDF4";
                ProfitBadgeBorder = "#BBF7D0";
            }
            else
            {
                ProfitPercentageColor = "#dc2626";
                ProfitLabel = "خسارة";
                ProfitBadgeBackground = "#FEF2F2";
                ProfitBadgeBorder = "#FECACA";
            }
        }

        public int? SelectedCategoryId
        {
            get => _selectedCategoryId;
            set => SetProperty(ref _selectedCategoryId, value);
        }

        /// <summary>
        /// هل توجد فئات
        /// </summary>
        public bool HasCategories
        {
            get => _hasCategories;
            set
            {
                if (SetProperty(ref _hasCategories, value))
                {
                    OnPropertyChanged(nameof(ShouldShowCategoryField));
                }
            }
        }

        public bool ShowCategoriesButton
        {
            get => _showCategoriesButton;
            set
            {
                if (SetProperty(ref _showCategoriesButton, value))
                {
                    OnPropertyChanged(nameof(ShouldShowCategoryField));
                }
            }
        }

        /// <summary>
        /// Depends only on the setting. HasCategories raises it too, but an empty category list
        /// does not hide the field.
        /// </summary>
        public bool ShouldShowCategoryField => ShowCategoriesButton;

        public bool ShowMinimumQuantityField
        {
            get => _showMinimumQuantityField;
            set
            {
                if (SetProperty(ref _showMinimumQuantityField, value))
                {
                    OnPropertyChanged(nameof(ShouldShowMinimumQuantityField));
                }
            }
        }

        private bool _showMinimumQuantityField;
        public bool ShouldShowMinimumQuantityField => ShowMinimumQuantityField;

        /// <summary>
        /// إظهار تاريخ الانتهاء في واجهة الصلاحية
        /// </summary>
        public bool ShowExpiryDate
        {
            get => _showExpiryDate;
            set
            {
                if (SetProperty(ref _showExpiryDate, value))
                {
                    OnPropertyChanged(nameof(ShouldShowExpiryDateField));
                }
            }
        }

        private bool _showExpiryDate;

        #endregion

        #region التحميل والحفظ

        /// <summary>
        /// Also rebuilds `_pack` through LoadPackSettings, so it must run before any price is set.
        /// </summary>
        private void LoadCategoryButtonSettings()
        {
            AppSettings settings = SettingsService.Load();
            ShowCategoriesButton = settings.Inventory.ShowCategoriesButton;
            ShowMinimumQuantityField = settings.Inventory.ShowMinimumQuantityField;
            ShowQuantityField = settings.Inventory.ShowQuantityColumn;
            ShowExpiryDate = settings.Inventory.ShowExpiryDate;
            LoadPackSettings(settings);
        }

        /// <summary>
        /// Re-reads the settings but refreshes only the expiry date flag; the other flags keep
        /// their values from construction.
        /// </summary>
        public void RefreshFeatureVisibility()
        {
            AppSettings settings = SettingsService.Load();
            ShowExpiryDate = settings.Inventory.ShowExpiryDate;
        }

        /// <summary>
        /// The snapshot and the baseline texts are taken before any field is set.
        /// `~ProductField.None` sets every flag bit, so every field is applied.
        /// </summary>
        private void LoadProductData(Product product)
        {
            _seen = ProductEditRule.Snapshot(product);
            _loadedTexts = ProductEditForm.FromProduct(product);
            ApplyTexts(_loadedTexts, ~ProductField.None);
        }

        /// <summary>
        /// Prices come from `_pack` as per-piece texts, not from the visible fields, so the largest
        /// view still saves and compares piece prices.
        /// </summary>
        private ProductFormTexts CurrentTexts()
        {
            return new ProductFormTexts(
                Barcode ?? string.Empty,
                ProductName ?? string.Empty,
                Quantity ?? string.Empty,
                _pack.PiecePurchaseText,
                _pack.PieceSaleText,
                MinimumQuantity ?? string.Empty,
                ExpiryDay ?? string.Empty,
                ExpiryMonth ?? string.Empty,
                ExpiryYear ?? string.Empty,
                ExpiryReminderDays ?? string.Empty,
                SelectedCategoryId);
        }

        /// <summary>
        /// Only the fields whose bits are set are written; this is how a refused conflict refreshes
        /// just the conflicting fields.
        /// </summary>
        private void ApplyTexts(ProductFormTexts texts, ProductField fields)
        {
            if ((fields & ProductField.Barcode) != 0)
            {
                Barcode = texts.Barcode;
            }
            if ((fields & ProductField.Name) != 0)
            {
                ProductName = texts.Name;
            }
            if ((fields & ProductField.Quantity) != 0)
            {
                Quantity = texts.Quantity;
            }
            // Both prices go through one SetPiecePrices call with null for the untouched price, so
            // `_pack` pushes once and the untouched price keeps its text.
            if ((fields & (ProductField.PurchasePrice | ProductField.SalePrice)) != 0)
            {
                SetPiecePrices(
                    (fields & ProductField.PurchasePrice) != 0 ? texts.PurchasePrice : null,
                    (fields & ProductField.SalePrice) != 0 ? texts.SalePrice : null);
            }
            if ((fields & ProductField.CategoryId) != 0)
            {
                SelectedCategoryId = texts.CategoryId;
            }
            if ((fields & ProductField.MinimumQuantity) != 0)
            {
                MinimumQuantity = texts.MinimumQuantity;
            }
            if ((fields & ProductField.Expiry) != 0)
            {
                ExpiryDay = texts.ExpiryDay;
                ExpiryMonth = texts.ExpiryMonth;
                ExpiryYear = texts.ExpiryYear;
            }
            if ((fields & ProductField.ExpiryReminderDays) != 0)
            {
                ExpiryReminderDays = texts.ExpiryReminderDays;
            }
        }

        /// <summary>
        /// The category service comes from a fresh scope. The collection is changed on the UI
        /// dispatcher because it is bound to the view.
        /// </summary>
        private async Task LoadCategoriesAsync()
        {
            try
            {
                using IServiceScope scope = App.ServiceProvider.CreateScope();
                List<Category> categories = await scope.ServiceProvider
                    .GetRequiredService<ICategoryService>().GetAllCategoriesAsync();
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Categories.Clear();
                    Categories.Add(new CategoryItem { Id = null, Name = "-- بدون تصنيف --" });
                    foreach (Category category in categories)
                    {
                        Categories.Add(new CategoryItem { Id = category.Id, Name = category.Name });
                    }
                    HasCategories = categories.Count > 0;
                    // A loaded category missing from the list stays unselected. The flag recording
                    // this is handed to PlanEdit, since the combo then shows no category although
                    // the product has one.
                    if (_isEditMode && _loadedTexts != null)
                    {
                        int? loadedId = _loadedTexts.CategoryId;
                        _loadedCategoryListed = loadedId == null || Categories.Any(c => c.Id == loadedId);
                        if (_loadedCategoryListed)
                        {
                            SelectedCategoryId = loadedId;
                        }
                    }
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only a non-empty barcode is written into the field. Any failure plays the error sound
        /// and leaves the field untouched.
        /// </summary>
        private async Task GenerateBarcodeAsync()
        {
            string? barcode = await NextBarcodeOrNullAsync(async () =>
            {
                using IServiceScope scope = App.ServiceProvider.CreateScope();
                return await scope.ServiceProvider.GetRequiredService<IProductService>()
                    .NextInternalBarcodeAsync(null);
            });
            if (barcode == null)
            {
                SoundManager.PlayError();
                DialogHelper.ShowWarning(
                    "تعذّر توليد باركودٍ جديد الآن (لم يُكتب أي باركود) — أعد المحاولة بعد لحظة، أو امسح باركود الصنف أو اكتبه بيدك.",
                    "توليد الباركود");
                return;
            }
            Barcode = barcode;
            OnBarcodeGenerated?.Invoke();
        }

        /// <summary>
        /// Trims the result. Null, blank or a thrown exception all become null, so callers need
        /// only one failure check; for example, "  ABC " becomes "ABC".
        /// </summary>
        internal static async Task<string?> NextBarcodeOrNullAsync(Func<Task<string>> next)
        {
            try
            {
                string? barcode = (await next())?.Trim();
                return string.IsNullOrEmpty(barcode) ? null : barcode;
            }
            catch (Exception ex)
            {
                AppLog.Warn("Inventory", "تعذّر توليد باركودٍ جديد", ex);
                return null;
            }
        }

        /// <summary>
        /// Rejects a second save while one is awaiting, for example after a quick double click; the
        /// finally block releases the guard even when saving throws.
        /// </summary>
        private async Task SaveAsync()
        {
            if (_isSaving)
            {
                return;
            }
            _isSaving = true;
            try
            {
                await SaveAsyncCore();
            }
            finally
            {
                _isSaving = false;
            }
        }

        private async Task SaveAsyncCore()
        {
            // The old "added" notice is cleared before validation, so a failed save never leaves
            // it showing.
            SavedNotice = string.Empty;
            Dictionary<ProductField, string> preErrors = PreSaveErrors();
            // The name is captured before saving, because ClearFields empties ProductName before
            // the notice is built.
            string addedName = ArabicTextHelper.CollapseSpaces(ProductName ?? string.Empty);
            bool saved = _isEditMode
                ? await SaveEditAsync(preErrors)
                : await AddProductAsync(preErrors);
            if (!saved)
            {
                return;
            }
            // Add mode sends a null Id, since the new product's Id is not known on this path.
            InventoryEvents.RaiseProductsChanged(_isEditMode ? _originalProduct?.Id : null);
            if (_isEditMode)
            {
                // An edit closes the dialog with a true result where the window type supports it;
                // an add keeps the dialog open, empties it and reports the name.
                if (_dialog is BaseResponsiveDialog responsiveDialog)
                {
                    responsiveDialog.SafeClose(true);
                }
                else
                {
                    _dialog.Close();
                }
            }
            else
            {
                ClearFields();
                SavedNotice = AddedPrefix + addedName;
                OnProductSaved?.Invoke();
            }
        }

        /// <summary>
        /// Checks the piece prices first. Only when they pass and a pack of more than one unit is
        /// given, the pack sale is checked against the piece purchase times the units, rounded to 3
        /// places; for example, purchase 1.25 with 12 units is compared as 15.000. Returns true
        /// when there is no warning or the user confirms.
        /// </summary>
        private bool ConfirmPriceWarning(decimal salePrice, decimal purchasePrice, decimal? packSale = null, int packUnits = 0)
        {
            bool warn = _validator.HasPriceWarning(new Product { SalePrice = salePrice, PurchasePrice = purchasePrice });
            if (!warn && packSale != null && packUnits > 1)
            {
                warn = _validator.HasPriceWarning(new Product
                {
                    SalePrice = packSale.Value,
                    PurchasePrice = Math.Round(purchasePrice * packUnits, 3)
                });
            }
            if (!warn)
            {
                return true;
            }
            return DialogHelper.ConfirmDanger(_validator.GetPriceWarningMessage(), "تحذير السعر", "احفظ رغم ذلك", null);
        }

        private async Task<bool> AddProductAsync(IReadOnlyDictionary<ProductField, string> pre)
        {
            // The plan holds parsed values and per-field errors for all current texts, including
            // the per-piece prices.
            ProductFormPlan plan = ProductEditForm.ReadNew(CurrentTexts(), !IsGrouped);
            bool packUnitsValid = ValidatePackUnits();
            // Both checks have already run; the single bar only combines their results. Field
            // errors and the pack units error are shown in the same pass.
            if (ShowFieldErrors(pre, plan.FieldErrors, PackSaleErrors()) | !packUnitsValid)
            {
                // When only the pack units field is wrong, no field error exists to move focus, so
                // the view is told through OnPackUnitsError.
                if (!HasFieldErrors)
                {
                    OnPackUnitsError?.Invoke();
                }
                return false;
            }
            // Only a normal product's barcode is checked here; the barcodes of a grouped product
            // are stored by SaveGroupedProductAsync together with the moves the user approved.
            if (!IsGrouped && await BarcodeTakenAsync(plan.Values.Barcode, 0, moveFocus: true))
            {
                return false;
            }
            // A pack sale is checked only while a pack view exists.
            if (!ConfirmPriceWarning(plan.Values.SalePrice, plan.Values.PurchasePrice,
                    HasPackView ? _pack.PackSale : null, _pack.Units))
            {
                return false;
            }

            // The parsed plan values themselves become the saved entity, with the status flags and
            // both timestamps set here.
            Product product = plan.Values;
            product.IsActive = true;
            product.IsQuick = false;
            product.CreatedAt = DateTime.Now;
            product.UpdatedAt = DateTime.Now;

            using IServiceScope scope = App.ServiceProvider.CreateScope();
            IProductService productService = scope.ServiceProvider.GetRequiredService<IProductService>();
            // Item3 of the grouped result is used as the new product's Id for its packagings.
            if (IsGrouped && Variants.Count > 0)
            {
                var grouped = await productService.SaveGroupedProductAsync(product, Variants.ToList(), _authorizedBarcodeMoves);
                if (!grouped.Item1)
                {
                    DialogHelper.ShowError(grouped.Item2, "خطأ");
                    return false;
                }
                // A packaging failure only shows a warning; the product is already stored, so the
                // add still counts as saved.
                await SaveNewPackagingsOrSayAsync(productService, grouped.Item3, product);
                return true;
            }

            var added = await productService.AddProductAsync(product);
            if (!added.Item1)
            {
                DialogHelper.ShowError(added.Item2, "خطأ");
                return false;
            }
            // The add result gives no Id, so the new product is found again by its barcode before
            // packagings from the catalog or the typed pack are saved.
            if ((_catalogHit != null && _catalogHit.Item.Packagings.Count > 0) || HasPackView)
            {
                BarcodeMatch? match = await productService.ResolveBarcodeAsync(product.Barcode, true);
                if (match?.Product != null)
                {
                    await SaveNewPackagingsOrSayAsync(productService, match.Product.Id, product);
                }
            }
            return true;
        }

        private async Task<bool> SaveEditAsync(IReadOnlyDictionary<ProductField, string> pre)
        {
            Product original = _originalProduct;
            bool isNowGrouped = IsGrouped && Variants.Count > 0;
            // Converting means a stored grouped product now has no variants and must become a
            // normal product.
            bool converting = original.IsGrouped && !isNowGrouped;
            // Without baseline texts, the stored product is read again as the baseline, so only
            // the differences from it are saved.
            ProductFormPlan plan = ProductEditForm.PlanEdit(
                _loadedTexts ?? ProductEditForm.FromProduct(original),
                CurrentTexts(),
                _loadedCategoryListed,
                !isNowGrouped && !converting);
            if (ShowFieldErrors(pre, plan.FieldErrors, PackSaleErrors()))
            {
                return false;
            }

            // A barcode is checked when it changed or when converting, because conversion gives
            // the product the typed barcode.
            bool checkBarcode = (plan.Fields & ProductField.Barcode) != 0 || converting;
            if (checkBarcode && await BarcodeTakenAsync(Barcode, original.Id, moveFocus: true))
            {
                return false;
            }

            // Unchanged prices come from the snapshot, so the price warning always sees a full
            // price pair.
            decimal salePrice = (plan.Fields & ProductField.SalePrice) != 0 ? plan.Values.SalePrice : _seen.SalePrice;
            decimal purchasePrice = (plan.Fields & ProductField.PurchasePrice) != 0 ? plan.Values.PurchasePrice : _seen.PurchasePrice;
            // PackSaleToSave gets the sale price used here and yields null when there is no pack
            // sale to save.
            PackSaleEdit? packSale = HasPackView ? _pack.PackSaleToSave(salePrice) : null;
            // An edit that leaves the prices alone and saves no pack sale never shows the price
            // warning.
            if (plan.PricesChanged || packSale != null)
            {
                if (!ConfirmPriceWarning(salePrice, purchasePrice, packSale?.Price, packSale?.Units ?? 0))
                {
                    return false;
                }
            }

            using IServiceScope scope = App.ServiceProvider.CreateScope();
            IProductService productService = scope.ServiceProvider.GetRequiredService<IProductService>();
            // Conversion runs before the field update. If the update then fails, its error message
            // says the conversion already happened.
            if (converting)
            {
                var converted = await productService.ConvertGroupedToNormalProductAsync(original.Id, (Barcode ?? string.Empty).Trim());
                if (!converted.Item1)
                {
                    DialogHelper.ShowError(converted.Item2, "خطأ");
                    return false;
                }
            }
            if (!await SaveChangedFieldsAsync(productService, plan, converting, packSale))
            {
                return false;
            }
            // Variants are written only after the fields are saved and only when they were edited.
            // A failure says the product data was saved when any field had changed.
            if (isNowGrouped && _variantsEdited)
            {
                var variantsResult = await productService.UpdateProductVariantsAsync(original.Id, Variants.ToList(), _authorizedBarcodeMoves);
                if (!variantsResult.Item1)
                {
                    DialogHelper.ShowError(
                        (plan.Fields != ProductField.None ? "حُفظت بيانات الصنف، ولم تُحفظ الباركودات:\n" : "") + variantsResult.Item2,
                        "خطأ");
                    return false;
                }
                _variantsEdited = false;
            }
            // Reloads the stored product so the stock event carries the saved barcode and quantity
            // rather than the typed text.
            Product? saved = await productService.GetProductByIdAsync(original.Id);
            if (saved != null)
            {
                InventoryEvents.RaiseStockQuantityChanged(saved.Barcode, saved.Quantity);
            }
            return true;
        }

        /// <summary>
        /// Loops until success, a plain error or a refusal. On conflicts the user may confirm, and
        /// the conflicting fields are then added to Force and the same edit is sent again; a new
        /// conflict on other fields asks again.
        /// </summary>
        private async Task<bool> SaveChangedFieldsAsync(IProductService productService, ProductFormPlan plan,
            bool afterConversion, PackSaleEdit? packSale = null)
        {
            Product original = _originalProduct;
            ProductField force = ProductField.None;
            ProductEditResult result;
            while (true)
            {
                result = await productService.UpdateProductFieldsAsync(new ProductEdit
                {
                    ProductId = original.Id,
                    Fields = plan.Fields,
                    Values = plan.Values,
                    Seen = _seen,
                    Force = force,
                    PackSale = packSale
                });
                if (result.Success)
                {
                    return true;
                }
                if (!result.HasConflicts)
                {
                    DialogHelper.ShowError(
                        (afterConversion ? "حُوّل الصنف إلى عادي، ولم تُحفظ بقيّة التعديلات:\n" : "") + result.Message,
                        "خطأ");
                    return false;
                }
                // Refusing leaves the loop with the last result, whose conflicts and Before values
                // drive the refresh below.
                if (!DialogHelper.ConfirmDestructive(result.Message, "تغيّر الصنف أثناء تعديلك", "احفظ ما كتبتُ"))
                {
                    break;
                }
                foreach (ProductEditConflict conflict in result.Conflicts)
                {
                    force |= conflict.Field;
                }
            }
            // المستخدم رفض الكتابة فوق تغييرات غيره: تُعرض القيم الحالية للحقول المتعارضة
            if (result.Before != null && _loadedTexts != null && _seen != null)
            {
                foreach (ProductEditConflict conflict in result.Conflicts)
                {
                    _loadedTexts = ProductEditForm.WithField(_loadedTexts, conflict.Field, result.Before);
                    ProductEditRule.Copy(conflict.Field, result.Before, _seen);
                    ApplyTexts(_loadedTexts, conflict.Field);
                }
            }
            return false;
        }

        /// <summary>
        /// Closes with a false result; no unsaved state is kept.
        /// </summary>
        private void Cancel()
        {
            _dialog.DialogResult = false;
            _dialog.Close();
        }

        /// <summary>
        /// Written with the invariant culture so it matches the text that OnMinimumTextChanged
        /// compares it with. Null from the settings gives an empty text.
        /// </summary>
        private static string NewProductMinimumText()
        {
            return SettingsService.Load().Inventory.NewProductMinimumQuantity()
                ?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        }

        #endregion

        #region عرض التعبئة

        /// <summary>
        /// The parameter "Largest" selects the largest view and anything else the smallest. The
        /// command does nothing without a pack.
        /// </summary>
        public ICommand SetPackViewCommand =>
            _setPackViewCommand ??= new RelayCommand(p =>
            {
                if (!HasPackView)
                {
                    return;
                }
                // Switching only changes which unit `_pack` exposes. Pushing rewrites both visible
                // prices and refreshes the box and minimum units.
                _pack.SwitchTo(p as string == "Largest" ? PackView.Largest : PackView.Smallest);
                PushPackTexts();
            });

        public Action OnPackUnitsError { get; set; }

        /// <summary>
        /// A pack needs both the setting and a pack in `_pack`; the two view flags are false
        /// without one.
        /// </summary>
        public bool HasPackView => _packagingEnabled && _pack.HasPack;
        public bool IsLargestView => HasPackView && _pack.IsLargest;
        public bool IsSmallestView => HasPackView && !_pack.IsLargest;

        public string SmallestChoiceText => "الأصغر (قطعة)";
        public string LargestChoiceText => $"{LargestName} ({_pack.Units})";

        public string PriceViewNote => HasPackView
            ? (_pack.IsLargest ? $"({LargestName})" : $"({SmallestName})")
            : string.Empty;

        /// <summary>
        /// Marks the quantity as pieces in the largest view while the box fields are hidden.
        /// </summary>
        public string PieceUnitNote => !IsLargestView || ShowBoxFields ? string.Empty : "(بالقطعة)";

        /// <summary>
        /// سعر الوحدة الأخرى عند التبديل
        /// </summary>
        public string OtherPurchaseTag => OtherTag(_pack.OtherPurchase);
        public string OtherSaleTag => OtherTag(_pack.OtherSale);

        /// <summary>
        /// Shows the other unit's price with that unit's name, for example the smallest price while
        /// the largest view is showing; empty without a pack or value.
        /// </summary>
        private string OtherTag(string value) =>
            HasPackView && value.Length > 0
                ? $"{(_pack.IsLargest ? SmallestName : LargestName)} {value}"
                : string.Empty;

        /// <summary>
        /// إظهار حقل عدد القطع في الحزمة عند إضافة صنف بعرض الأكبر.
        /// </summary>
        public bool ShowPackUnitsField => IsAddMode && _packagingEnabled && _preferLargest && !_catalogPack;

        /// <summary>
        /// عدد القطع في الصندوق
        /// </summary>
        public string PackUnits
        {
            get => _packUnits;
            set
            {
                // Any change clears the old error. Pushed values stop here, and typed text sets
                // the units, where blank or invalid input becomes 0.
                if (!SetProperty(ref _packUnits, value ?? string.Empty))
                {
                    return;
                }
                PackUnitsError = string.Empty;
                if (_packPush)
                {
                    return;
                }
                // A new unit count changes the pack prices, so both visible prices are pushed
                // again.
                _pack.SetUnits(ReadPackUnits(_packUnits) ?? 0);
                PushPackTexts();
            }
        }

        public string PackUnitsError
        {
            get => _packUnitsError;
            private set => SetProperty(ref _packUnitsError, value);
        }

        /// <summary>
        /// Accepts only whole numbers from 2 to 100000; "1", "0" or unreadable text give null, and
        /// blank gives null too.
        /// </summary>
        internal static int? ReadPackUnits(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            int? units = ProductEditForm.ReadInt(text);
            return units != null && units.Value >= 2 && units.Value <= 100000 ? units : null;
        }

        private void LoadPackSettings(AppSettings settings)
        {
            _packagingEnabled = settings.Inventory.EnablePackaging;
            _preferLargest = settings.Inventory.ProductDialogUseLargestPackaging;
            // A fresh `_pack` starts in the preferred view, and that preference is carried into
            // later rebuilds.
            _pack = new ProductPackPrices(_preferLargest ? PackView.Largest : PackView.Smallest);
        }

        /// <summary>
        /// يحمّل أكبر تعبئة للصنف ويبني منها عرض الأسعار.
        /// </summary>
        private async Task LoadPackViewAsync(Product product)
        {
            // Without packaging enabled the edit form keeps plain piece prices.
            if (!_packagingEnabled)
            {
                return;
            }
            try
            {
                // The service is called on the thread pool in its own scope. The packaging with
                // the most units above one is taken; a product with only single units keeps plain
                // prices.
                List<ProductPackaging> packs = await Task.Run(async () =>
                {
                    using IServiceScope scope = App.ServiceProvider.CreateScope();
                    IProductService service = scope.ServiceProvider.GetRequiredService<IProductService>();
                    return await service.GetProductPackagingsAsync(product.Id, PackagingAudience.All);
                });
                ProductPackaging? top = packs
                    .Where(p => p.UnitsCount > 1)
                    .OrderByDescending(p => p.UnitsCount)
                    .FirstOrDefault();
                if (top == null)
                {
                    return;
                }
                // The pack is applied on the UI thread because it sets bound properties; on that
                // thread it runs directly.
                Dispatcher? dispatcher = Application.Current?.Dispatcher;
                if (dispatcher != null && !dispatcher.CheckAccess())
                {
                    await dispatcher.InvokeAsync(Apply);
                    return;
                }
                Apply();

                void Apply()
                {
                    // The pack price is locked when the packaging rule says so, or when a
                    // fixed-price product's stored pack sale, rounded to 2 places, differs from
                    // the proportional price for its units.
                    bool locked =
                        PackagingListRule.IsLocked(top)
                        || (product.IsFixedPrice
                            && Math.Round(top.SalePrice, 2)
                            != PackagingListRule.Proportional(
                                product.SalePrice, top.UnitsCount));
                    ProductPackPrices restored = ProductPackPrices.ForProduct(
                        product.PurchasePrice, product.SalePrice, top.UnitsCount,
                        top.SalePrice, locked, _pack.Preferred);
                    // ما عدّله المستخدم قبل وصول التعبئة يبقى
                    if (_loadedTexts != null)
                    {
                        // A piece price that differs from the loaded text was typed before the
                        // packaging arrived, so it overrides the restored value.
                        if (!string.Equals(_pack.PiecePurchaseText,
                                _loadedTexts.PurchasePrice, StringComparison.Ordinal))
                        {
                            restored.SetPiecePurchase(_pack.PiecePurchaseText);
                        }
                        if (!string.Equals(_pack.PieceSaleText,
                                _loadedTexts.SalePrice, StringComparison.Ordinal))
                        {
                            restored.SetPieceSale(_pack.PieceSaleText);
                        }
                    }
                    // The box label takes the packaging's own name from here on.
                    _boxPackName = top.Name;
                    _pack = restored;
                    PushPackTexts();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// يكتب أسعار العرض الحالي في حقلي الشراء والبيع.
        /// </summary>
        private void PushPackTexts()
        {
            // Setting `_packPush` stops both price setters from writing the pushed text back into
            // `_pack`; the finally block releases it even if a setter throws.
            _packPush = true;
            try
            {
                PurchasePrice = _pack.VisiblePurchase;
                SalePrice = _pack.VisibleSale;
            }
            finally
            {
                _packPush = false;
            }
            RaisePackView();
        }

        private void RaisePackView()
        {
            foreach (string p in new[]
            {
                nameof(HasPackView), nameof(IsLargestView),
                nameof(IsSmallestView), nameof(LargestChoiceText), nameof(PriceViewNote),
                nameof(PieceUnitNote), nameof(OtherPurchaseTag),
                nameof(OtherSaleTag), nameof(ShowPackUnitsField),
            })
            {
                OnPropertyChanged(p);
            }
            // The box size and the minimum unit both follow the view, so they are refreshed after
            // every pack change.
            RefreshBoxFields();
            RefreshMinimumUnit();
        }

        /// <summary>
        /// يضبط سعري القطعة (ما ليس null) ثم يحدّث الحقول.
        /// </summary>
        private void SetPiecePrices(string? purchase, string? sale)
        {
            // A null price leaves that piece price unchanged.
            if (purchase != null)
            {
                _pack.SetPiecePurchase(purchase);
            }
            if (sale != null)
            {
                _pack.SetPieceSale(sale);
            }
            PushPackTexts();
        }

        /// <summary>
        /// يعيد عرض الأسعار إلى حالته الأولى.
        /// </summary>
        private void ResetPackPrices()
        {
            // Back to the preferred empty view with the default box name. PackUnits is cleared
            // under `_packPush` so its setter does not set units on the new `_pack`.
            _catalogPack = false;
            _boxPackName = null; // «صندوق» حتى تحمل التعبئة
            _pack = new ProductPackPrices(_preferLargest ? PackView.Largest : PackView.Smallest);
            _packPush = true;
            try { PackUnits = string.Empty; } finally { _packPush = false; }
            PackUnitsError = string.Empty;
            PushPackTexts();
        }

        /// <summary>
        /// يستعمل أكبر تعبئة من الكتالوج: عددها وسعر بيعها.
        /// </summary>
        private void UseCatalogPack(IReadOnlyList<CatalogPackaging> packagings)
        {
            // Only catalog packagings above one unit count, and the largest wins. Nothing is used
            // when packaging is disabled.
            CatalogPackaging? largest = packagings
                .Where(k => k.Units > 1)
                .OrderByDescending(k => k.Units)
                .FirstOrDefault();
            if (largest == null || !_packagingEnabled)
            {
                return;
            }
            _catalogPack = true;
            _packPush = true;
            // The count is shown under `_packPush`, so the setter does not also set the units;
            // SetCatalogPack sets both the units and the catalog sale price.
            try { PackUnits = largest.Units.ToString(CultureInfo.InvariantCulture); }
            finally { _packPush = false; }
            _boxPackName = largest.Name;
            _pack.SetCatalogPack(largest.Units, largest.SalePrice);
            PushPackTexts();
        }

        /// <summary>
        /// يزيل تعبئة الكتالوج إن كانت مستعملة.
        /// </summary>
        private void DropCatalogPack()
        {
            // Only a pack that came from the catalog is removed; a pack typed by the user stays.
            if (!_catalogPack)
            {
                return;
            }
            _catalogPack = false;
            _packPush = true;
            try { PackUnits = string.Empty; } finally { _packPush = false; }
            _pack.RemovePack();
            PushPackTexts();
        }

        /// <summary>
        /// يرفض عدد قطع غير صالح في حقل الحزمة.
        /// </summary>
        private bool ValidatePackUnits()
        {
            // Passes when the field is hidden, blank or in range; for example, "1" or "abc" shows
            // the error and stops the add.
            if (!ShowPackUnitsField || string.IsNullOrWhiteSpace(_packUnits)
                || ReadPackUnits(_packUnits) != null)
            {
                return true;
            }
            PackUnitsError = PackUnitsBadMessage;
            return false;
        }

        private Dictionary<ProductField, string> PackSaleErrors()
        {
            var errors = new Dictionary<ProductField, string>();
            // Only an invalid pack sale in a pack view adds an error, filed under the sale price
            // field.
            if (HasPackView && _pack.PackSaleInvalid)
            {
                errors[ProductField.SalePrice] = "الرجاء إدخال سعر البيع — رقماً أكبر من صفر";
            }
            return errors;
        }

        private async Task SaveNewPackagingsOrSayAsync(IProductService productService, int productId, Product product)
        {
            string? error = await SaveNewProductPackagingsAsync(productService, productId, product);
            if (error != null)
            {
                DialogHelper.ShowWarning(
                    "أُضيف المنتج، ولم تُحفظ تعبئته:\n" + error + "\n\nأضفها من عمود «التعبئة» في المخزون.",
                    "التعبئة");
            }
        }

        /// <summary>
        /// يحفظ تعبئات الصنف الجديد من الكتالوج ومن حقل عدد القطع؛ يعيد رسالة الخطأ أو null.
        /// </summary>
        private async Task<string?> SaveNewProductPackagingsAsync(IProductService productService,
            int productId, Product product)
        {
            IReadOnlyList<CatalogPackaging> packagings = (IReadOnlyList<CatalogPackaging>)_catalogHit?.Item.Packagings ?? Array.Empty<CatalogPackaging>();
            bool typedPack = _packagingEnabled && _pack.HasPack;
            // The `&&` binds first: nothing is saved when there are neither catalog packagings nor
            // a typed pack, or when the product Id is not positive.
            if (packagings.Count == 0 && !typedPack || productId <= 0)
            {
                return null;
            }
            try
            {
                // Keyed by units, so each count appears once and in ascending order.
                var seenUnits = new SortedDictionary<int, (string Name, decimal Price)>();
                foreach (CatalogPackaging k in packagings.Where(k => k.Units > 1))
                {
                    seenUnits[k.Units] = (k.Name, k.SalePrice);
                }
                // A typed pack sets its own price, or the proportional price when none is set. It
                // keeps the catalog name for the same unit count, otherwise it is named by its
                // count.
                if (typedPack)
                {
                    decimal sale = _pack.PackSale ?? PackagingListRule.Proportional(
                        product.SalePrice, _pack.Units);
                    string name = seenUnits.TryGetValue(_pack.Units, out var k)
                        ? k.Name
                        : _pack.Units.ToString(CultureInfo.InvariantCulture);
                    seenUnits[_pack.Units] = (name, sale);
                }
                // The list always starts with a one-piece entry at the product sale price. For
                // example, catalog 6 and 24 plus a typed 12 give piece, 6, 12 and 24 with sort
                // orders 0 to 3.
                var list = new List<ProductPackaging>
                {
                    new() { Name = "قطعة", UnitsCount = 1, SalePrice = product.SalePrice, IsActive = true, SortOrder = 0 }
                };
                int sort = 1;
                foreach (KeyValuePair<int, (string Name, decimal Price)> u in seenUnits)
                {
                    list.Add(new ProductPackaging { Name = u.Value.Name, UnitsCount = u.Key, SalePrice = u.Value.Price, IsActive = true, SortOrder = sort++ });
                }
                var sv = await productService.SaveProductPackagingsAsync(productId, list, product.SalePrice);
                return sv.Item1 ? null : sv.Item2;
            }
            catch (Exception ex)
            {
                // A thrown error becomes a message for the warning; the product itself stays
                // saved.
                return pos_app.Shared.Helpers.FriendlyError.Clean(ex.Message);
            }
        }

        #endregion

        #region الحد الأدنى

        /// <summary>
        /// Applies only while the minimum still follows the shop default and was not typed. In the
        /// largest view the default counts boxes: a default of 2 with 12 per box stores 24 pieces
        /// and shows 2.
        /// </summary>
        private bool ApplyShopDefaultMinimum()
        {
            if (!_minFollowsDefault || _minTouched)
            {
                return false;
            }
            double? shopDefault = ProductEditForm.ReadDouble(NewProductMinimumText());
            if (shopDefault == null || shopDefault.Value <= 0)
            {
                return false;
            }
            _minInBoxes = _minUnits >= 2;
            string pieces = QuantityDisplay.Text(_minInBoxes ? shopDefault.Value * _minUnits : shopDefault.Value);
            // The write is flagged so OnMinimumTextChanged does not recompute the following state
            // from the scaled value.
            _fromMinShown = true;
            try
            {
                MinimumQuantity = pieces;
            }
            finally
            {
                _fromMinShown = false;
            }
            _minSyncing = true;
            try
            {
                MinimumShown = QuantityDisplay.Text(shopDefault.Value);
            }
            finally
            {
                _minSyncing = false;
            }
            return true;
        }

        /// <summary>
        /// الحد الأدنى بالوحدة المعروضة
        /// </summary>
        public string MinimumShown
        {
            get => _minimumShown;
            set
            {
                // Only a change typed by the user marks the minimum as touched and converts it
                // back to pieces.
                if (SetProperty(ref _minimumShown, value ?? string.Empty) && !_minSyncing)
                {
                    MinimumTyped();
                }
            }
        }

        /// <summary>
        /// The unit label appears only when a pack view exists.
        /// </summary>
        public bool ShowMinimumUnit => HasPackView;

        public string MinimumUnitName => _minInBoxes ? BoxUnitName : "قطعة";

        private void MinimumTyped()
        {
            _minTouched = true;
            _minFollowsDefault = false;
            PushMinimum();
            RaiseMinimum();
        }

        /// <summary>
        /// In box mode the shown value times the box size is saved as pieces; for example, 3 boxes
        /// of 10 become 30. Blank or unreadable text is passed on unchanged.
        /// </summary>
        private void PushMinimum()
        {
            string text = _minimumShown;
            if (_minInBoxes && !string.IsNullOrWhiteSpace(text))
            {
                double? shown = ProductEditForm.ReadDouble(text);
                if (shown != null)
                {
                    text = QuantityDisplay.Text(shown.Value * _minUnits);
                }
            }
            _fromMinShown = true;
            try
            {
                MinimumQuantity = text;
            }
            finally
            {
                _fromMinShown = false;
            }
        }

        /// <summary>
        /// Shows the pieces divided by the box size, which can be fractional: 30 pieces with 12 per
        /// box show 2.5. Without a box, or with unreadable text, the text is shown as stored.
        /// </summary>
        private void ShowMinimumFromPieces()
        {
            double? pieces = string.IsNullOrWhiteSpace(_minimumQuantity)
                ? null
                : ProductEditForm.ReadDouble(_minimumQuantity);
            _minInBoxes = _minUnits >= 2;
            _minSyncing = true;
            try
            {
                MinimumShown = _minInBoxes && pieces != null
                    ? QuantityDisplay.Text(pieces.Value / _minUnits)
                    : _minimumQuantity ?? string.Empty;
            }
            finally
            {
                _minSyncing = false;
            }
        }

        /// <summary>
        /// Runs for outside changes such as loading, clearing or filling from a deleted product.
        /// The minimum follows the shop default only in add mode and only when the text equals the
        /// default exactly.
        /// </summary>
        private void OnMinimumTextChanged()
        {
            if (_fromMinShown)
            {
                return;
            }
            _minTouched = false;
            string shopDefault = IsAddMode ? NewProductMinimumText() : string.Empty;
            _minFollowsDefault = shopDefault.Length > 0
                && string.Equals(_minimumQuantity, shopDefault, StringComparison.Ordinal);
            if (!ApplyShopDefaultMinimum())
            {
                ShowMinimumFromPieces();
            }
            RaiseMinimum();
        }

        private void RefreshMinimumUnit()
        {
            // Same rule as the box size: only the largest view converts the minimum.
            int units = IsLargestView ? _pack.Units : 0;
            if (units != _minUnits)
            {
                _minUnits = units;
                if (!ApplyShopDefaultMinimum())
                {
                    // A typed box minimum keeps its box count under a new size; otherwise the
                    // stored pieces are shown again in the new unit.
                    if (_minInBoxes && _minTouched && units >= 2)
                    {
                        PushMinimum();
                    }
                    else
                    {
                        _minTouched = false;
                        ShowMinimumFromPieces();
                    }
                }
            }
            RaiseMinimum();
        }

        private void RaiseMinimum()
        {
            OnPropertyChanged(nameof(MinimumUnitName));
            OnPropertyChanged(nameof(ShowMinimumUnit));
        }

        #endregion

        #region طرق

        /// <summary>
        /// ترتيب الحقول لنقل التركيز إلى أول خطأ
        /// </summary>
        private static readonly ProductField[] FieldOrder =
        {
            ProductField.Barcode, ProductField.Name, ProductField.Quantity,
            ProductField.PurchasePrice, ProductField.SalePrice, ProductField.MinimumQuantity,
            ProductField.Expiry, ProductField.ExpiryReminderDays,
        };

        /// <summary>
        /// تفريغ الحقول بعد إضافة صنف جديد
        /// </summary>
        private void ClearFields()
        {
            // Runs after a successful add. The pack reset comes before the minimum default, so the
            // default is computed for the reset view.
            Barcode = string.Empty;
            ProductName = string.Empty;
            Quantity = string.Empty;
            ResetPackPrices();
            MinimumQuantity = NewProductMinimumText();
            ExpiryDay = string.Empty;
            ExpiryMonth = string.Empty;
            ExpiryYear = string.Empty;
            int reminderDays = SettingsService.Load().Inventory.DefaultExpiryReminderDays;
            ExpiryReminderDays = reminderDays > 0 ? reminderDays.ToString() : string.Empty;
            SelectedCategoryId = null;
            IsGrouped = false;
            Variants.Clear();
            _catalogHit = null;
            CatalogNotice = string.Empty;
        }

        private async Task LoadVariantsAsync(int productId)
        {
            try
            {
                // Uses the service resolved in the constructor. An unnamed first variant is given
                // the original-barcode label.
                var variants = await _productService.GetProductVariantsAsync(productId);
                if (variants.Count > 0 && string.IsNullOrWhiteSpace(variants[0].VariantName))
                {
                    variants[0].VariantName = "أصلي";
                }
                Variants = new ObservableCollection<ProductVariant>(variants);
                OnPropertyChanged(nameof(GroupButtonText));
            }
            catch (Exception ex)
            {
                // Editing a grouped product without its stored variants could overwrite them, so
                // the dialog is closed after telling the user.
                AppLog.Warn("Inventory", "تعذّر تحميل باركودات المنتج المجمع", ex);
                DialogHelper.ShowWarning(
                    "تعذّر تحميل باركودات المنتج المجمع — أعد فتح التعديل بعد لحظة.",
                    "تعديل منتج");
                _dialog.Dispatcher.BeginInvoke(new Action(_dialog.Close));
            }
        }

        /// <summary>
        /// Opens the barcodes dialog modally. Accepting replaces the variants and records the
        /// barcode moves the user approved; cancelling restores the earlier state.
        /// </summary>
        private void OpenGroupDialog()
        {
            string productName = string.IsNullOrWhiteSpace(ProductName) ? "منتج جديد" : ProductName;
            int? productId = _isEditMode ? _originalProduct?.Id : null;

            // نسخة للاسترجاع عند الإلغاء
            var variantsCopy = new ObservableCollection<ProductVariant>(
                Variants.Select(v => new ProductVariant { Id = v.Id, ProductId = v.ProductId, Barcode = v.Barcode, VariantName = v.VariantName, SoldQuantity = v.SoldQuantity }));

            bool wasGrouped = IsGrouped;
            string originalBarcode = Barcode;
            var variantsForDialog = new ObservableCollection<ProductVariant>(Variants);
            // When editing a normal product, its own barcode is offered as the first variant, so
            // grouping it keeps that barcode.
            if (_isEditMode && !IsGrouped && !string.IsNullOrWhiteSpace(Barcode)
                && !variantsForDialog.Any(v => v.Barcode == Barcode))
            {
                variantsForDialog.Insert(0, new ProductVariant
                {
                    Barcode = Barcode,
                    VariantName = "أصلي",
                    SoldQuantity = 0
                });
            }

            string? primaryBarcode = IsGrouped ? null : Barcode;
            bool lockStatus = true;

            // The sale price is parsed with the current culture, and an unreadable one is passed
            // as 0.
            var dialog = new ProductBarcodesDialog(productName, variantsForDialog, primaryBarcode, lockStatus, productId ?? 0, decimal.TryParse(SalePrice, out decimal sp) ? sp : 0m);
            dialog.Owner = _dialog;
            if (dialog.ShowDialog() == true)
            {
                Variants = dialog.GetVariants();
                _variantsEdited = true;
                foreach (string code in dialog.GetAuthorizedMoves())
                {
                    _authorizedBarcodeMoves.Add(code);
                }

                // With variants the product becomes grouped and the single barcode is emptied,
                // since grouped barcodes live in the variants.
                if (Variants.Count > 0)
                {
                    IsGrouped = true;
                    Barcode = string.Empty;
                }
                else
                {
                    IsGrouped = false;
                    if (_isEditMode)
                    {
                        // Removing every variant while editing restores the stored barcode, unless
                        // it starts with either of the two marker prefixes.
                        if (!string.IsNullOrEmpty(_originalProduct?.Barcode) && !_originalProduct.Barcode.StartsWith("_MERGED_") && !_originalProduct.Barcode.StartsWith("_DELETED_"))
                        {
                            Barcode = _originalProduct.Barcode;
                        }
                    }
                }

                OnPropertyChanged(nameof(GroupButtonText));
                OnPropertyChanged(nameof(IsNotGrouped));
            }
            else
            {
                // الإلغاء يعيد الحالة السابقة
                Variants = variantsCopy;
                IsGrouped = wasGrouped;
                Barcode = originalBarcode;
                OnPropertyChanged(nameof(GroupButtonText));
                OnPropertyChanged(nameof(IsNotGrouped));
            }
        }

        /// <summary>
        /// تأجيل البحث في الكتالوج مع إلغاء الطلب السابق
        /// </summary>
        private async Task DebouncedSearchCatalogAsync(string barcode)
        {
            // Each change cancels the previous wait. Only a barcode left alone for 150 ms is
            // searched, and the cancelled wait ends in the catch below.
            _searchCancellationTokenSource?.Cancel();
            _searchCancellationTokenSource = new CancellationTokenSource();
            var token = _searchCancellationTokenSource.Token;
            try
            {
                await Task.Delay(150, token);
                // A search that has started is no longer cancelled, so the lookups below check
                // again that the barcode is unchanged.
                await SearchCatalogAsync(barcode);
            }
            catch (TaskCanceledException)
            {
                // تم إلغاء الطلب
            }
        }

        /// <summary>
        /// البحث في الكتالوج عن طريق الباركود
        /// </summary>
        private async Task SearchCatalogAsync(string barcode)
        {
            // Lookups serve only new products. The order is: drop stale catalog data, stop on an
            // existing owner, fill from a deleted product, then from the catalog.
            if (_isEditMode)
            {
                return;
            }
            // تغيّر الباركود عن باركود الكتالوج: تُزال بيانات الكتالوج
            if (_catalogHit != null && !IsGrouped && _catalogHit.Matched.Barcode != (barcode ?? string.Empty).Trim())
            {
                _catalogHit = null;
                CatalogNotice = string.Empty;
                DropCatalogPack();
            }

            if (string.IsNullOrWhiteSpace(barcode))
            {
                return;
            }

            try
            {
                // An owner found while typing is only marked on the field; focus stays where it
                // is.
                if (!IsGrouped && await BarcodeTakenAsync(barcode, 0, moveFocus: false))
                {
                    return;
                }

                // منتج محذوف سابقاً بنفس الباركود
                if (await TryFillFromDeletedProductAsync(barcode))
                {
                    return;
                }
                CatalogHit? hit = await pos_app.Shared.Catalog.CatalogStore.FindAsync(barcode);
                // The hit is used only if the field still holds the searched barcode after all the
                // awaits.
                if (hit != null && !_isEditMode
                    && string.Equals(Barcode.Trim(), barcode.Trim(), StringComparison.Ordinal))
                {
                    await FillFromCatalogAsync(hit);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// ملاحظة الحقول التي ملأها الكتالوج
        /// </summary>
        public string CatalogNotice
        {
            get => _catalogNotice;
            private set => SetProperty(ref _catalogNotice, value);
        }

        /// <summary>
        /// تعبئات الكتالوج بانتظار الحفظ
        /// </summary>
        internal IReadOnlyList<CatalogPackaging> PendingCatalogPackagings =>
            (IReadOnlyList<CatalogPackaging>)_catalogHit?.Item.Packagings ?? Array.Empty<CatalogPackaging>();

        /// <summary>يملأ حقول الصنف الجديد من الكتالوج.</summary>
        private async Task FillFromCatalogAsync(CatalogHit hit)
        {
            CatalogItem item = hit.Item;
            _catalogHit = hit;
            ProductName = item.Name;
            // Any earlier catalog pack is removed before the new prices are set. A purchase price
            // of zero is left empty, and prices are written with 3 and 2 decimals in the invariant
            // culture.
            DropCatalogPack();
            SetPiecePrices(
                item.PurchasePrice > 0 ? item.PurchasePrice.ToString("F3", CultureInfo.InvariantCulture) : string.Empty,
                item.SalePrice.ToString("F2", CultureInfo.InvariantCulture));
            UseCatalogPack(item.Packagings);

            var parts = new List<string> { "الاسم", "سعر البيع" };
            if (item.PurchasePrice > 0)
            {
                parts.Insert(1, "سعر الشراء");
            }
            // Only barcodes not found in this shop are kept; a lookup error counts as free.
            // Grouping happens only with more than one free barcode, which also clears the single
            // barcode.
            if (item.IsGrouped)
            {
                // الباركودات غير المستعملة عندنا فقط
                var free = new List<ProductVariant>();
                foreach (CatalogBarcode b in item.Barcodes)
                {
                    bool takenHere = false;
                    try
                    {
                        using IServiceScope scope = App.ServiceProvider.CreateScope();
                        var match = await scope.ServiceProvider.GetRequiredService<IProductService>()
                            .ResolveBarcodeAsync(b.Barcode, true);
                        takenHere = match != null;
                    }
                    catch { }
                    if (!takenHere)
                    {
                        free.Add(new ProductVariant { Barcode = b.Barcode, VariantName = b.VariantName });
                    }
                }
                if (free.Count > 1)
                {
                    Variants = new ObservableCollection<ProductVariant>(free);
                    _variantsEdited = true;
                    IsGrouped = true;
                    Barcode = string.Empty;
                    parts.Add($"{free.Count} باركودات (مجمَّع)");
                }
            }
            if (item.Packagings.Count > 0)
            {
                parts.Add("تعبئة: " + string.Join("، ", item.Packagings.Select(k => $"{k.Name} ×{k.Units}")));
            }
            // The notice lists what was filled: name, prices, grouped barcodes and packagings.
            CatalogNotice = "من الكتالوج: " + string.Join(" · ", parts);
            OnCatalogDataFilled?.Invoke();
        }

        /// <summary>
        /// Restores a deleted product's name, prices, minimum, reminder days and listed category.
        /// Quantity and expiry start empty, and true stops the catalog lookup.
        /// </summary>
        private async Task<bool> TryFillFromDeletedProductAsync(string barcode)
        {
            try
            {
                Product? old;
                using (IServiceScope scope = App.ServiceProvider.CreateScope())
                {
                    IProductService productService = scope.ServiceProvider.GetRequiredService<IProductService>();
                    old = await productService.GetDeletedProductByOriginalBarcodeAsync(barcode);
                }
                if (old == null)
                {
                    return false;
                }
                // تغيّر الباركود أثناء البحث
                if (!string.Equals((Barcode ?? string.Empty).Trim(), barcode.Trim(), StringComparison.Ordinal))
                {
                    return true;
                }
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    ProductName = old.Name;
                    SetPiecePrices(old.PurchasePrice.ToString("F3", CultureInfo.InvariantCulture),
                        old.SalePrice.ToString("F2", CultureInfo.InvariantCulture));
                    // A null stored minimum falls back to the shop default for new products.
                    MinimumQuantity = old.MinimumQuantity?.ToString(CultureInfo.InvariantCulture) ?? NewProductMinimumText();
                    ExpiryReminderDays = old.ExpiryReminderDays?.ToString() ?? string.Empty;
                    if (old.CategoryId != null && Categories.Any(c => c.Id == old.CategoryId))
                    {
                        SelectedCategoryId = old.CategoryId;
                    }
                    Quantity = string.Empty;
                    ExpiryDay = string.Empty;
                    ExpiryMonth = string.Empty;
                    ExpiryYear = string.Empty;
                    OnCatalogDataFilled?.Invoke();
                });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Dispose()
        {
            // Stops a pending catalog wait so no lookup fires after the dialog is gone.
            _searchCancellationTokenSource?.Cancel();
            _searchCancellationTokenSource?.Dispose();
        }

        #endregion

        #region أخطاء الحقول

        /// <summary>
        /// يُستدعى بأول حقل فيه خطأ لنقل التركيز إليه
        /// </summary>
        public Action<ProductField>? OnFieldErrors { get; set; }

        /// <summary>
        /// يفتح الصنف المالك للباركود المكرر
        /// </summary>
        public Action<Product>? OnOpenExistingProduct { get; set; }

        /// <summary>
        /// Each error property is empty when its field has no message.
        /// </summary>
        public string BarcodeError => ErrorOf(ProductField.Barcode);
        public string NameError => ErrorOf(ProductField.Name);
        public string QuantityError => ErrorOf(ProductField.Quantity);
        public string PurchasePriceError => ErrorOf(ProductField.PurchasePrice);
        public string SalePriceError => ErrorOf(ProductField.SalePrice);
        public string MinimumQuantityError => ErrorOf(ProductField.MinimumQuantity);
        public string ExpiryError => ErrorOf(ProductField.Expiry);
        public string ExpiryReminderError => ErrorOf(ProductField.ExpiryReminderDays);

        // خطأ الصلاحية يُعرض على الجزء غير الصالح منها
        public string ExpiryDayError => ExpiryError.Length > 0 && ProductEditForm.BadOptionalInt(ExpiryDay) ? ExpiryError : string.Empty;
        /// <summary>
        /// A shared expiry error is shown only on the parts that BadOptionalInt rejects.
        /// </summary>
        public string ExpiryMonthError => ExpiryError.Length > 0 && ProductEditForm.BadOptionalInt(ExpiryMonth) ? ExpiryError : string.Empty;
        public string ExpiryYearError => ExpiryError.Length > 0 && ProductEditForm.BadOptionalInt(ExpiryYear) ? ExpiryError : string.Empty;

        /// <summary>
        /// هل توجد أخطاء في الحقول
        /// </summary>
        public bool HasFieldErrors => _fieldErrors.Count > 0;

        /// <summary>
        /// هل الباركود مستعمل لصنف قائم
        /// </summary>
        public bool HasExistingProduct => _existingProduct != null;

        /// <summary>
        /// أمر فتح الصنف المالك للباركود
        /// </summary>
        public ICommand OpenExistingProductCommand =>
            _openExistingProductCommand ??= new RelayCommand(_ =>
            {
                Product? existing = _existingProduct;
                if (existing != null)
                {
                    OnOpenExistingProduct?.Invoke(existing);
                }
            });

        /// <summary>
        /// إشعار بعد حفظ صنف جديد
        /// </summary>
        public string SavedNotice
        {
            get => _savedNotice;
            private set => SetProperty(ref _savedNotice, value);
        }

        private string ErrorOf(ProductField field) =>
            _fieldErrors.TryGetValue(field, out var message) ? message : string.Empty;

        /// <summary>
        /// يعرض أخطاء الحقول من عدة مصادر؛ يعيد true إن وُجد خطأ.
        /// </summary>
        private bool ShowFieldErrors(params IReadOnlyDictionary<ProductField, string>[] sources)
        {
            // Rebuilds all errors from scratch. For the same field, the first source wins, so the
            // barcode and name checks run before the plan and pack errors.
            _fieldErrors.Clear();
            _existingProduct = null;
            foreach (var source in sources)
            {
                foreach (var entry in source)
                {
                    _fieldErrors.TryAdd(entry.Key, entry.Value);
                }
            }
            RaiseFieldErrors();

            if (_fieldErrors.Count == 0)
            {
                return false;
            }
            // Focus moves to the first field with an error in FieldOrder.
            OnFieldErrors?.Invoke(FieldOrder.FirstOrDefault(_fieldErrors.ContainsKey));
            return true;
        }

        /// <summary>
        /// يزيل خطأ الحقل عند تعديله
        /// </summary>
        private void ClearFieldError(ProductField field)
        {
            // Does nothing when the field had no error; a cleared barcode error also drops the
            // owning product.
            if (!_fieldErrors.Remove(field))
            {
                return;
            }
            if (field == ProductField.Barcode)
            {
                _existingProduct = null;
            }
            RaiseFieldErrors();
        }

        private void RaiseFieldErrors()
        {
            foreach (string p in new[]
            {
                nameof(BarcodeError), nameof(NameError), nameof(QuantityError),
                nameof(PurchasePriceError), nameof(SalePriceError), nameof(MinimumQuantityError),
                nameof(ExpiryError), nameof(ExpiryDayError), nameof(ExpiryMonthError), nameof(ExpiryYearError),
                nameof(ExpiryReminderError), nameof(HasFieldErrors), nameof(HasExistingProduct),
            })
            {
                OnPropertyChanged(p);
            }
        }

        protected override void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // With no errors, nothing needs clearing. Otherwise a change clears only its own
            // field's error.
            if (_fieldErrors.Count == 0)
            {
                return;
            }
            switch (propertyName)
            {
                case nameof(Barcode):
                // Changing the variants or the grouped flag also clears the barcode error, since a
                // grouped product's barcode errors concern its variants.
                case nameof(Variants):
                case nameof(IsGrouped):
                    ClearFieldError(ProductField.Barcode);
                    break;
                case nameof(ProductName):
                    ClearFieldError(ProductField.Name);
                    break;
                case nameof(Quantity):
                    ClearFieldError(ProductField.Quantity);
                    break;
                case nameof(PurchasePrice):
                    ClearFieldError(ProductField.PurchasePrice);
                    break;
                case nameof(SalePrice):
                    ClearFieldError(ProductField.SalePrice);
                    break;
                case nameof(MinimumQuantity):
                    ClearFieldError(ProductField.MinimumQuantity);
                    break;
                case nameof(ExpiryDay):
                case nameof(ExpiryMonth):
                case nameof(ExpiryYear):
                    ClearFieldError(ProductField.Expiry);
                    break;
                case nameof(ExpiryReminderDays):
                    ClearFieldError(ProductField.ExpiryReminderDays);
                    break;
            }
        }

        /// <summary>
        /// أخطاء الباركود والاسم قبل الحفظ
        /// </summary>
        private Dictionary<ProductField, string> PreSaveErrors()
        {
            var errors = new Dictionary<ProductField, string>();
            // A grouped product needs at least one variant, and a normal one a non-blank barcode.
            // The name is always required.
            if (IsGrouped)
            {
                if (Variants == null || Variants.Count == 0)
                {
                    errors[ProductField.Barcode] = GroupedNeedsBarcodeMessage;
                }
            }
            else if (string.IsNullOrWhiteSpace(Barcode))
            {
                errors[ProductField.Barcode] = "الرجاء إدخال الباركود";
            }
            if (string.IsNullOrWhiteSpace(ProductName))
            {
                errors[ProductField.Name] = "الرجاء إدخال اسم المنتج";
            }
            return errors;
        }

        /// <summary>
        /// رسالة الصنف المالك للباركود
        /// </summary>
        internal static string BarcodeOwnerMessage(Shared.Helpers.BarcodeMatch match) =>
            (match.IsPackaging
                ? "هذا الباركود تعبئةٌ للمنتج «"
                : "هذا الباركود للمنتج «")
            + match.Product.Name + "»";

        /// <summary>
        /// Blank codes never count as taken. A match on the excluded Id, or a barcode changed
        /// during the lookup, returns false, so a stale result never marks the field.
        /// </summary>
        private async Task<bool> BarcodeTakenAsync(string barcode, int exceptProductId, bool moveFocus)
        {
            string code = (barcode ?? string.Empty).Trim();
            if (code.Length == 0)
            {
                return false;
            }
            Shared.Helpers.BarcodeMatch? match;
            using (IServiceScope scope = App.ServiceProvider.CreateScope())
            {
                match = await scope.ServiceProvider.GetRequiredService<IProductService>()
                    .ResolveBarcodeAsync(code, true);
            }
            if (match == null || match.Product.Id == exceptProductId)
            {
                return false;
            }
            // تغيّر الباركود أثناء البحث
            if (!string.Equals((Barcode ?? string.Empty).Trim(), code, StringComparison.Ordinal))
            {
                return false;
            }
            // Overwrites only the barcode error and keeps the others; the owner is stored for the
            // open-owner command.
            _fieldErrors[ProductField.Barcode] = BarcodeOwnerMessage(match);
            _existingProduct = match.Product;
            RaiseFieldErrors();
            if (moveFocus)
            {
                OnFieldErrors?.Invoke(ProductField.Barcode);
            }
            return true;
        }

        #endregion
    }
}
