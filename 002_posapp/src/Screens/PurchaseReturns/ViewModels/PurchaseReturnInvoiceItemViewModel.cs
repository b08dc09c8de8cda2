/*
 * Each instance is one editable line of a purchase-return invoice. It fills product fields from a
 * barcode lookup, keeps quantity, unit price and total in step, converts them when the packaging
 * changes, and reports whether the line is valid. The linked setters and the packaging methods
 * share the _isCalculating flag. While that flag is set, the public Quantity, UnitPrice and Total
 * setters ignore writes, so a derived value written back never starts another round. The screen
 * learns of changes through TotalChanged, ProductFound and DeleteRequested. For saving,
 * CloneForSave copies the fields without running setter logic, and TakeSaveResultFrom later copies
 * only the id and line failure back.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using pos_app.Models;
using pos_app.Screens.Purchases.ViewModels;
using pos_app.Shared.Base;
using pos_app.Shared.Services;


namespace pos_app.Screens.PurchaseReturns.ViewModels
{
    public class PurchaseReturnInvoiceItemViewModel : BaseViewModel
    {
        // ✅ الحقول الخاصة - الحاسبة
        private bool _isCalculating = false;


        #region Properties

        private int _rowNumber;
        public int RowNumber
        {
            get => _rowNumber;
            set => SetProperty(ref _rowNumber, value);
        }

        private int? _productId;
        public int? ProductId
        {
            get => _productId;
            set => SetProperty(ref _productId, value);
        }

        /// <summary>
        /// Set only by the barcode lookup and cleared when the lookup finds nothing; a lookup that
        /// throws leaves the previous product here.
        /// </summary>
        private Product? _currentProduct;
        public Product? CurrentProduct
        {
            get => _currentProduct;
            private set => SetProperty(ref _currentProduct, value);
        }

        private string _barcode = string.Empty;
        public string Barcode
        {
            get => _barcode;
            set => SetProperty(ref _barcode, value);
        }

        private string _productName = string.Empty;
        public string ProductName
        {
            get => _productName;
            set => SetProperty(ref _productName, value);
        }

        // ✅ الكمية - تؤثر على Total
        private decimal _quantity;
        public decimal Quantity
        {
            get => _quantity;
            set
            {
                // A write arriving while another setter or a packaging method is recalculating is
                // dropped entirely, not just left unrecalculated.
                if (_isCalculating)
                    return;

                if (SetProperty(ref _quantity, value))
                {
                    // حساب الإجمالي عند تغيير الكمية
                    if (value > 0)
                    {
                        // Zero or negative quantities are stored but recalculate nothing, so Total
                        // and UnitPrice keep their old values. A known unit price wins over a
                        // known total: with unit price 2.5 and quantity 4 the total becomes
                        // RoundToQuarter(10). Only when the unit price is zero is the price
                        // derived from the total instead.
                        _isCalculating = true;

                        // إذا كان سعر الشراء موجود، نحسب الإجمالي
                        if (_unitPrice > 0)
                        {
                            CalculateTotalFromUnitPrice();
                        }
                        // وإلا إذا كان الإجمالي موجود، نحسب سعر الشراء
                        else if (_total > 0)
                        {
                            CalculateUnitPriceFromTotal();
                        }

                        _isCalculating = false;
                    }
                }
            }
        }

        // سعر الشراء - يؤثر على الإجمالي
        private decimal _unitPrice;
        public decimal UnitPrice
        {
            get => _unitPrice;
            set
            {
                if (_isCalculating)
                    return;

                // Any accepted unit price recomputes the total as quantity × price, replacing
                // whatever total was there before.
                if (SetProperty(ref _unitPrice, value))
                {
                    _isCalculating = true;
                    CalculateTotalFromUnitPrice();
                    _isCalculating = false;
                }
            }
        }

        private decimal _salePrice;
        public decimal SalePrice
        {
            get => _salePrice;
            set
            {
                // rounding the value to the nearest 2 decimal places to avoid floating point precision issues
                if (!SetProperty(ref _salePrice, Math.Round(value, 2)))
                    return;

                // Propagate base→pack for multi-packaging lines only (single-packaging items unaffected).
                // _isCalculating guard prevents propagation while prices are being set internally.
                if (_isCalculating) return;
                // Only lines with two or more packagings, a positive entered value and positive
                // units spread the price; a single-packaging line keeps just the rounded value.
                if (!HasMultiplePackagings || value <= 0 || PackagingUnits <= 0) return;

                if (IsFixedPrice)
                {
                    // Fixed price: the entered value IS the price for the selected packaging only.
                    AvailablePackagings[CurrentPackagingIndex].SalePrice = Math.Round(value, 2);
                    return;
                }

                // Dynamic pricing: derive all packaging prices from the current selected packaging price.
                decimal basePrice = value / PackagingUnits;
                // The entered price belongs to the selected packaging, so it is divided back to a
                // per-piece price and multiplied out by each packaging's units. For example, 40 on
                // a 20-unit packaging gives 2 per piece, so a 6-unit packaging gets 12 and the
                // base unit gets 2. The list entries are changed in place.
                for (int i = 0; i < AvailablePackagings.Count; i++)
                    AvailablePackagings[i].SalePrice = Math.Round(basePrice * AvailablePackagings[i].UnitsCount, 2);
            }
        }

        private decimal _stockQuantity;
        public decimal StockQuantity
        {
            get => _stockQuantity;
            set => SetProperty(ref _stockQuantity, value);
        }

        /// <summary>
        /// Auto-property with no change notification; it decides how the SalePrice setter and
        /// CycleToNextPackaging pick packaging prices.
        /// </summary>
        public bool IsFixedPrice { get; set; }

        private bool _isNewProduct;
        public bool IsNewProduct
        {
            get => _isNewProduct;
            set => SetProperty(ref _isNewProduct, value);
        }

        private int? _linkedToProductId;
        public int? LinkedToProductId
        {
            get => _linkedToProductId;
            set => SetProperty(ref _linkedToProductId, value);
        }

        /// <summary>
        /// True only for a positive linked id; zero counts as not linked.
        /// </summary>
        public bool IsLinkedToProduct => LinkedToProductId.HasValue && LinkedToProductId.Value > 0;

        private bool _isDuplicateAlert;
        public bool IsDuplicateAlert
        {
            get => _isDuplicateAlert;
            set
            {
                // RowState is computed from this flag alone, so its change is announced here.
                if (SetProperty(ref _isDuplicateAlert, value))
                {
                    // @@ STATE - notify computed properties
                    OnPropertyChanged(nameof(RowState));
                }
            }
        }

        // @@ STATE - Returns the row visual state
        public string RowState => IsDuplicateAlert ? "مكرر" : "عادي";

        /// <summary>
        /// Line-level failure stored during save so the item can be fixed and retried.
        /// </summary>
        public string? SaveProblem { get; set; }




        private decimal _total;
        public decimal Total
        {
            get => _total;
            set
            {
                // ✅ إذا كنا في عملية حساب، نتجاهل التحديث
                if (_isCalculating)
                    return;

                // تقريب القيمة
                decimal roundedTotal = RoundToQuarter(value);

                // The typed total is rounded through RoundToQuarter first, and the rounded value
                // is what gets stored, compared and divided. A total of 10 with quantity 4 gives
                // unit price 2.5. TotalChanged is raised only after the price has been updated.
                if (SetProperty(ref _total, roundedTotal))
                {
                    _isCalculating = true;
                    CalculateUnitPriceFromTotal();
                    _isCalculating = false;

                    // إصدار حدث لتوليد كرت جديد عند تغيير الإجمالي
                    TotalChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }








        /// <summary>
        /// Raised when the stored total changes through the Total setter,
        /// CalculateTotalFromUnitPrice or CycleToNextPackaging; ResetToBasePackaging and
        /// SafeUpdateProductData never touch the total.
        /// </summary>
        public event EventHandler? TotalChanged;


        /// <summary>
        /// Raised by DeleteCommand; the line does not remove itself from any collection.
        /// </summary>
        public event EventHandler? DeleteRequested;


        #region Packaging Properties

        private int? _packagingId;
        /// <summary>Selected packaging ID (null = base unit "قطعة")</summary>
        public int? PackagingId
        {
            get => _packagingId;
            set => SetProperty(ref _packagingId, value);
        }

        private string _packagingName = "قطعة";
        /// <summary>Display name of selected packaging (e.g. "كرتونة", "قطعة")</summary>
        public string PackagingName
        {
            // A null or empty name reads and stores as the base unit name, so this property never
            // returns an empty string.
            get => string.IsNullOrEmpty(_packagingName) ? "قطعة" : _packagingName;
            set
            {
                var v = string.IsNullOrEmpty(value) ? "قطعة" : value;
                if (SetProperty(ref _packagingName, v))
                    OnPropertyChanged(nameof(PackagingDisplayName));
            }
        }

        private int _packagingUnits = 1;
        /// <summary>How many base units per packaging (1 = قطعة, 20 = كرتونة)</summary>
        public int PackagingUnits
        {
            get => _packagingUnits;
            set
            {
                // Values derived from the units count are re-announced here, since they have no
                // setters of their own.
                if (SetProperty(ref _packagingUnits, value))
                {
                    OnPropertyChanged(nameof(PurchasedUnits));
                    OnPropertyChanged(nameof(StockByPackaging));
                    OnPropertyChanged(nameof(PackagingDisplayName));
                }
            }
        }

        private List<ProductPackaging> _availablePackagings = new();
        /// <summary>All packagings defined for the current product</summary>
        public List<ProductPackaging> AvailablePackagings
        {
            get => _availablePackagings;
            set => SetProperty(ref _availablePackagings, value);
        }

        /// <summary>
        /// Kept by the packaging methods as the position of the selected entry in
        /// AvailablePackagings, or 0 when no entry matches; the SalePrice setter and
        /// CycleToNextPackaging index the list with it.
        /// </summary>
        private int _currentPackagingIndex = 0;
        /// <summary>Current packaging index (for cycling with shortcut)</summary>
        public int CurrentPackagingIndex
        {
            get => _currentPackagingIndex;
            set => SetProperty(ref _currentPackagingIndex, value);
        }

        /// <summary>Check if product has multiple packagings</summary>
        public bool HasMultiplePackagings => AvailablePackagings.Count > 1;

        /// <summary>Display text for packaging (units count, e.g. "20", "1")</summary>
        public string PackagingDisplayName => PackagingUnits.ToString();

        /// <summary>Purchased Units = Quantity × PackagingUnits</summary>
        public decimal PurchasedUnits => Quantity * PackagingUnits;

        // @@ STATE - Returned Units = PurchasedUnits
        public decimal ReturnedUnits => PurchasedUnits;


        /// <summary>Stock displayed in current packaging format</summary>
        public decimal StockByPackaging =>
            PackagingUnits > 0 ? StockQuantity / PackagingUnits : StockQuantity;

        #endregion

        #region Commands

        /// <summary>
        /// Only raises DeleteRequested; the owner of the line performs the removal.
        /// </summary>
        public ICommand DeleteCommand { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// A line built this way has no product service, so SearchProductByBarcodeAsync returns at
        /// once; CloneForSave also uses this constructor.
        /// </summary>
        public PurchaseReturnInvoiceItemViewModel()
        {
            // Initialize commands
            DeleteCommand = new RelayCommand(_ => RequestDelete());
        }

        public PurchaseReturnInvoiceItemViewModel(IProductService productService) : this()
        {
            _productService = productService;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Cycle to next packaging for the product, converting quantity, prices and total
        /// to the newly selected packaging.
        /// </summary>
        public void CycleToNextPackaging()
        {
            if (!HasMultiplePackagings)
                return;

            // Captured before PackagingUnits changes, because every conversion below is relative
            // to the packaging being left.
            int oldUnits = PackagingUnits;

            // Advances with wrap-around: with three packagings, index 2 goes back to 0.
            CurrentPackagingIndex = (CurrentPackagingIndex + 1) % AvailablePackagings.Count;
            var pkg = AvailablePackagings[CurrentPackagingIndex];

            PackagingId = pkg.Id;
            PackagingName = pkg.Name;
            PackagingUnits = pkg.UnitsCount;

            // From here on, prices, quantity and total are written to fields directly, so no
            // setter recalculation or price propagation runs in the middle of the conversion.
            _isCalculating = true;

            // سعر البيع للتعبئة الجديدة
            if (IsFixedPrice)
                _salePrice = Math.Round(pkg.SalePrice, 2);
            else if (pkg.SalePrice > 0)
                _salePrice = Math.Round(pkg.SalePrice, 2);
            else if (_salePrice > 0)
                _salePrice = Math.Round(_salePrice * pkg.UnitsCount / oldUnits, 2);
            // The new sale price is the packaging's own price when the product is fixed-price
            // (even if zero) or when that price is positive. Otherwise the old sale price is
            // scaled by the unit ratio, so 5 per piece becomes 100 on a 20-unit packaging.
            OnPropertyChanged(nameof(SalePrice));

            // سعر الشراء بالنسبة لعدد القطع
            if (_unitPrice > 0 && oldUnits > 0)
                _unitPrice = Math.Round(_unitPrice * pkg.UnitsCount / oldUnits, 6);

            // تحويل الكمية مع الحفاظ على إجمالي القطع
            if (_quantity > 0)
            {
                // Quantity is converted through the piece count so the returned pieces stay the
                // same. Quantity 40 of a 1-unit packaging becomes 2 of a 20-unit one, while 30
                // pieces give a fractional 1.5. The unit price above scales by the same ratio, so
                // 1.5 per piece becomes 30.
                decimal totalPieces = _quantity * oldUnits;
                _quantity = totalPieces / pkg.UnitsCount;
                OnPropertyChanged(nameof(Quantity));
            }

            // The scaled price, the new units count and the converted quantity go to
            // PurchaseLinePrefillRule.CleanDerivedPackPrice, and its result is the price the line
            // keeps.
            _unitPrice = PurchaseLinePrefillRule.CleanDerivedPackPrice(_unitPrice, pkg.UnitsCount, _quantity);
            OnPropertyChanged(nameof(UnitPrice));

            // The total is rebuilt from quantity × price only when both are positive; otherwise
            // the previous total is kept as it was.
            if (_quantity > 0 && _unitPrice > 0)
            {
                _total = RoundToQuarter(_quantity * _unitPrice);
                OnPropertyChanged(nameof(Total));
                TotalChanged?.Invoke(this, EventArgs.Empty);
            }

            _isCalculating = false;

            OnPropertyChanged(nameof(HasMultiplePackagings));
            OnPropertyChanged(nameof(PurchasedUnits));
            OnPropertyChanged(nameof(StockByPackaging));
            OnPropertyChanged(nameof(PackagingDisplayName));
        }


        /// <summary>Computed property — true if the row has no valid product/barcode.</summary>
        public bool IsEmpty
        {
            get
            {
                // A line counts as empty only when it has neither a barcode nor a product id; a
                // typed barcode alone makes it non-empty even before any lookup.
                if (string.IsNullOrWhiteSpace(Barcode))
                    return !ProductId.HasValue;
                return false;
            }
        }

        /// <summary>
        /// Computed property — a line is valid when it has a product, quantity and price fields
        /// are positive and packaging units > 0.
        /// </summary>
        public bool IsValid
        {
            get
            {
                // All five amounts must be strictly positive. A typed barcode without a looked-up
                // product still passes the emptiness check.
                if (IsEmpty) return false;
                if (Quantity <= 0) return false;
                if (UnitPrice <= 0) return false;
                if (SalePrice <= 0) return false;
                if (Total <= 0) return false;

                if (PackagingUnits <= 0) return false;
                return true;
            }
        }


        /// <summary>
        /// سبب عدم صلاحية البند (للتشخيص)
        /// يعرض علة عدم الصلاحية بشكل تفصيلي للمستخدم
        /// </summary>
        public string InvalidReason
        {
            get
            {
                // Runs the same checks as IsValid plus a blank-barcode check and returns only the
                // first failing reason, or an empty string when nothing fails.
                if (IsEmpty) return "المنتج غير محدد";
                if (string.IsNullOrWhiteSpace(Barcode)) return "الباركود مطلوب";
                if (Quantity <= 0)
                    return $"الكمية يجب أن تكون أكبر من صفر (القيمة الحالية: {Quantity})";
                if (UnitPrice <= 0)
                    return $"سعر الشراء يجب أن يكون أكبر من صفر (القيمة الحالية: {UnitPrice})";
                if (SalePrice <= 0)
                    return $"سعر البيع يجب أن يكون أكبر من صفر (القيمة الحالية: {SalePrice})";
                if (Total <= 0)
                    return $"الإجمالي يجب أن يكون أكبر من صفر (القيمة الحالية: {Total})";
                if (PackagingUnits <= 0)
                    return "عدد قطع التعبئة غير صالح";
                return string.Empty;
            }
        }


        /// <summary>
        /// ✅ التحقق الشامل من صحة الصنف
        /// يتحقق من جميع الخصائص المطلوبة (المنتج، الكمية، الأسعار) ويضيف تحذيراً إذا كان سعر البيع أقل من سعر الشراء
        /// </summary>
        public (bool IsValid, System.Collections.Generic.List<string> Issues) ValidateComprehensive()
        {
            // Unlike InvalidReason, every failing check is collected here, so the user sees all
            // problems at once.
            var issues = new System.Collections.Generic.List<string>();

            // التحقق من المنتج والباركود
            if (IsEmpty)
                issues.Add("المنتج غير محدد");

            if (string.IsNullOrWhiteSpace(Barcode))
                issues.Add("الباركود مطلوب");

            // التحقق من الكمية والأسعار
            if (Quantity <= 0)
                issues.Add($"الكمية ({Quantity}) يجب أن تكون أكبر من صفر");

            if (UnitPrice <= 0)
                issues.Add($"سعر الشراء ({UnitPrice}) يجب أن يكون أكبر من صفر");

            if (SalePrice <= 0)
                issues.Add($"سعر البيع ({SalePrice}) يجب أن يكون أكبر من صفر");

            if (Total <= 0)
                issues.Add($"الإجمالي ({Total}) يجب أن يكون أكبر من صفر");

            if (PackagingUnits <= 0)
                issues.Add("عدد قطع التعبئة غير صالح");

            // التحقق من العلاقات المنطقية بين الأسعار (اختياري - أسعار التحذير)
            if (SalePrice > 0 && UnitPrice > 0 && SalePrice < UnitPrice)
                issues.Add($"⚠️ تحذير: سعر البيع ({SalePrice}) أقل من سعر الشراء ({UnitPrice})");

            // Any entry, including the sale-below-purchase warning, makes the returned flag false.
            bool isValid = issues.Count == 0;
            return (isValid, issues);
        }
        
                #endregion

        #region Events
        
        public event EventHandler? ProductFound;
        #endregion
        
        #region Backing Fields (Search methods)
        private readonly IProductService? _productService;
        #endregion
         
         #region Search Methods
         /// <summary>
         /// البحث عن المنتج بالباركود وتحديث الخصائص
         /// </summary>
         public async System.Threading.Tasks.Task SearchProductByBarcodeAsync()
         {
             // A blank barcode or a missing service returns quietly without changing the line.
             if (string.IsNullOrWhiteSpace(Barcode))
                 return;

             if (_productService == null)
                 return;

             try
             {
                 // The lookup uses the trimmed barcode text.
                 var product = await _productService.GetProductByBarcodeAsync(Barcode.Trim());

                 if (product != null)
                 {
                     // Product fields are filled before ProductFound is raised, so handlers see
                     // them. Quantity, unit price and packagings are not loaded here.
                     CurrentProduct = product;
                     ProductId = product.Id;
                     // ✅ توحيد الباركود: يُفرض الباركود الرسمي من قاعدة البيانات
                     // حتى لو أدخل المستخدم باركوداً مؤقتاً في الـ AutoComplete
                     Barcode = product.Barcode;
                     ProductName = product.Name;
                     SalePrice = product.SalePrice;
                     IsFixedPrice = product.IsFixedPrice;
                     StockQuantity = (decimal)product.Quantity;
                     
                     // إرسال الحدث
                     ProductFound?.Invoke(this, EventArgs.Empty);
                 }
                 else
                 {
                     // When nothing is found, the product reference, id and name are cleared, but
                     // the typed barcode and the prices stay.
                     CurrentProduct = null;
                     ProductId = null;
                     ProductName = string.Empty;
                 }
             }
             catch (Exception)
             {
                 // A failing lookup is swallowed; only the id and name are cleared, and
                 // CurrentProduct and the other fields are left as they were.
                 ProductId = null;
                 ProductName = string.Empty;
             }
         }
         #endregion

        #region Calculated Properties

        /// <summary>Calculate total from unit price and quantity</summary>
        private void CalculateTotalFromUnitPrice()
        {
            // Multiplies the stored quantity and price and rounds via RoundToQuarter. Writing
            // _total through SetProperty notifies Total without running the Total setter, so no
            // price is re-derived from the new total.
            decimal newTotal = RoundToQuarter(_quantity * _unitPrice);
            if (SetProperty(ref _total, newTotal))
            {
                // Fire event to trigger new card generation
                TotalChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Round value to nearest quarter (0.25)</summary>
        private static decimal RoundToQuarter(decimal value) =>
            pos_app.Shared.Services.PurchaseEdit.PurchaseEditPlanner.RoundToQuarter(value);

        /// <summary>Calculate unit price from total and quantity</summary>
        private void CalculateUnitPriceFromTotal()
        {
            // A zero quantity leaves the unit price unchanged, which avoids dividing by zero.
            // Otherwise, a total of 10 over quantity 3 gives 3.333.
            if (_quantity > 0)
            {
                // تقريب سعر الشراء إلى 3 منازل عشرية
                decimal calculatedUnitPrice = Math.Round(_total / _quantity, 3);
                SetProperty(ref _unitPrice, calculatedUnitPrice);
            }
        }

        #endregion

        #region Pending product state (New Product Dialog flow)

        /// <summary>Packaging name entered in Step 2, saved in Step 3.</summary>

        public string? PendingPackagingName { get; set; }
        /// <summary>Packaging units entered in Step 2, saved in Step 3.</summary>
        public int? PendingPackagingUnits { get; set; }

        /// <summary>Variants entered in New Product Dialog Step 4.</summary>
        public List<ProductVariant>? PendingVariants { get; set; }

        #endregion

        #region Clear & Safe-Update

        /// <summary>Reset every field to its empty/default state.</summary>
        public void Clear()
        {
            // Uses the public setters, so their recalculations and TotalChanged can run while the
            // line is reset. IsFixedPrice, IsNewProduct, LinkedToProductId and CurrentProduct are
            // left untouched.
            ProductId = null;
            Barcode = string.Empty;
            ProductName = string.Empty;
            Quantity = 0;
            UnitPrice = 0;
            SalePrice = 0;
            StockQuantity = 0;
            Total = 0;
            PackagingId = null;
            PackagingName = "قطعة";
            PackagingUnits = 1;
            AvailablePackagings = new List<ProductPackaging>();
            CurrentPackagingIndex = 0;
        }

        /// <summary>
        /// Update only product-metadata fields that are safe to refresh while the row is visible.
        /// Does NOT recalc Total, Quantity or UnitPrice — preserves UI/user edits.
        /// </summary>
        public void SafeUpdateProductData(bool isFixedPrice, List<ProductPackaging> freshPackagings)
        {
            // IsFixedPrice is applied even when the fresh list is null or empty; in that case
            // nothing else changes.
            IsFixedPrice = isFixedPrice;

            if (freshPackagings == null || freshPackagings.Count == 0)
                return;

            // The guard is raised before the list and packaging fields are replaced, so the
            // SalePrice setter does not spread prices during the refresh.
            _isCalculating = true;

            int matchIdx;
            // Matching tries the stored packaging id first. It then falls back to the first
            // packaging with the same units count, so a 20-unit line whose id is null or unknown
            // still selects a 20-unit entry.
            var currentPkgId = PackagingId ?? -1;
            AvailablePackagings = freshPackagings;

            if (currentPkgId > 0)
                matchIdx = freshPackagings.FindIndex(p => p.Id == currentPkgId);
            else
                matchIdx = -1;

            if (matchIdx < 0)
                matchIdx = freshPackagings.FindIndex(p => p.UnitsCount == PackagingUnits);

            // On a match, the selected packaging's fields and sale price come from the fresh
            // entry, and quantity, unit price and total stay as they are. Without a match, the
            // index goes back to 0 and the id is cleared, but the name and units keep their old
            // values.
            if (matchIdx >= 0)
            {
                CurrentPackagingIndex = matchIdx;
                var pkg = freshPackagings[matchIdx];
                PackagingId = pkg.Id;
                PackagingName = pkg.Name;
                PackagingUnits = pkg.UnitsCount;
                _salePrice = Math.Round(pkg.SalePrice, 2);
            }
            else
            {
                CurrentPackagingIndex = 0;
                PackagingId = null;
            }

            OnPropertyChanged(nameof(SalePrice));

            _isCalculating = false;

            OnPropertyChanged(nameof(HasMultiplePackagings));
            OnPropertyChanged(nameof(PackagingDisplayName));
            OnPropertyChanged(nameof(PurchasedUnits));
            OnPropertyChanged(nameof(StockByPackaging));
        }

        /// <summary>
        /// Reset packaging back to the product's base unit (قطعة), converting quantity and prices
        /// to per-piece values. An optional piece sale price overrides the converted sale price.
        /// </summary>
        public void ResetToBasePackaging(decimal? cardPieceSalePrice = null)
        {
            // A non-positive units count is treated as 1, so no conversion happens.
            int oldUnits = PackagingUnits > 0 ? PackagingUnits : 1;

            _isCalculating = true;

            PackagingId = null;
            PackagingName = "قطعة";
            PackagingUnits = 1;

            // Points at the first packaging of one unit, or at 0 when the list has none.
            int baseIndex = AvailablePackagings.FindIndex(p => p.UnitsCount == 1);
            CurrentPackagingIndex = baseIndex >= 0 ? baseIndex : 0;

            if (oldUnits != 1)
            {
                
                // Converts to pieces. From a 12-unit packaging, quantity 2 becomes 24, unit price
                // 36 becomes 3 and sale price 48 becomes 4. The total is left alone because 24 × 3
                // equals 2 × 36.
                if (_quantity > 0) _quantity *= oldUnits;
                if (_unitPrice > 0) _unitPrice = Math.Round(_unitPrice / oldUnits, 6);
                if (_salePrice > 0) _salePrice = Math.Round(_salePrice / oldUnits, 2);
            }

            // A positive carried piece price replaces the converted sale price; null or zero keeps
            // the converted one.
            if (cardPieceSalePrice is { } carriedPiecePrice && carriedPiecePrice > 0)
                _salePrice = Math.Round(carriedPiecePrice, 2);

            _isCalculating = false;

            OnPropertyChanged(nameof(Quantity));
            OnPropertyChanged(nameof(UnitPrice));
            OnPropertyChanged(nameof(SalePrice));
            OnPropertyChanged(nameof(HasMultiplePackagings));
            OnPropertyChanged(nameof(PurchasedUnits));
            OnPropertyChanged(nameof(StockByPackaging));
            OnPropertyChanged(nameof(PackagingDisplayName));
        }

        #endregion

        #endregion

        #region Save Result Methods

        /// <summary>
        /// Create a new ViewModel instance with the same data for saving operations.
        /// This preserves data integrity when updating UI.
        /// </summary>
        public PurchaseReturnInvoiceItemViewModel CloneForSave()
        {
            // The object initializer writes private fields directly, so no setter recalculation,
            // propagation or event runs on the copy. The packaging list is a new list holding the
            // same packaging objects. Event handlers, the product service, CurrentProduct,
            // SaveProblem and PendingVariants are not copied.
            return new PurchaseReturnInvoiceItemViewModel
            {
                _rowNumber = this._rowNumber,
                _productId = this._productId,
                _barcode = this._barcode,
                _productName = this._productName,
                _quantity = this._quantity,
                _unitPrice = this._unitPrice,
                _salePrice = this._salePrice,
                _stockQuantity = this._stockQuantity,
                IsFixedPrice = this.IsFixedPrice,
                _isNewProduct = this._isNewProduct,
                _linkedToProductId = this._linkedToProductId,
                _total = this._total,
                _packagingId = this._packagingId,
                _packagingName = this._packagingName,
                _packagingUnits = this._packagingUnits,
                _availablePackagings = new List<ProductPackaging>(this._availablePackagings),
                _currentPackagingIndex = this._currentPackagingIndex,
                PendingPackagingName = this.PendingPackagingName,
                PendingPackagingUnits = this.PendingPackagingUnits
            };
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// Copy only the immutable save-result fields back onto this VM.
        /// Do NOT touch editable fields (ProductName, packaging) — the user may have changed
        /// them while the save was in flight, and overwriting would lose their in-progress edits.
        /// </summary>
        /// <summary>تحديث المرجع فقط بعد الحفظ الناجح مع الحفاظ على جميع قيم المستخدم</summary>
        public void TakeSaveResultFrom(PurchaseReturnInvoiceItemViewModel saved)
        {
            // Null or the same instance does nothing; otherwise only ProductId and SaveProblem are
            // taken over, through their setters.
            if (saved == null || ReferenceEquals(saved, this)) return;

            ProductId    = saved.ProductId;         // preserve DB id assigned during save
            SaveProblem  = saved.SaveProblem;       // persist line failure for retry UX
        }

        private void RequestDelete()
        {
            DeleteRequested?.Invoke(this, EventArgs.Empty);
        }

        #endregion


    }
}
