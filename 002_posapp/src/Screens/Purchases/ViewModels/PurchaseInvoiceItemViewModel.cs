/*
 * Keeps one editable purchase-invoice row consistent. Quantity, pack purchase price and total
 * recompute each other under the _isCalculating guard. Sale price is held both per piece
 * (_pieceSalePrice) and per current packaging (_salePrice), with an optional typed or fixed box
 * price on top. Changing packaging through SelectPackagingAt, SafeUpdateProductData or
 * ResetToBasePackaging rescales quantity, purchase price and sale price by the ratio of unit
 * counts, writing fields directly and raising notifications by hand. Saving works on a
 * CloneForSave copy whose link outcome returns through TakeSaveResultFrom, and IsSalePriceEdited
 * drives the save-sale-price cell.
 */
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace pos_app.Screens.Purchases.ViewModels
{
    /// <summary>
    /// ?? ???? ??? ??? ?????? ? ??? ?????? (ViewModel)
    /// </summary>
    public class PurchaseInvoiceItemViewModel : BaseViewModel
    {
        #region ????? ????????

        /// <summary>
        /// Assigned only by the constructor that takes a service. With the parameterless
        /// constructor it stays null, and SearchProductByBarcodeAsync then returns without
        /// searching.
        /// </summary>
        private readonly IProductService _productService;
        /// <summary>
        /// Re-entrancy guard. While it is true, the Quantity, UnitPrice and Total setters drop the
        /// incoming value and SalePrice stops pushing prices into packagings. This keeps the
        /// internal recalculations from feeding back into each other.
        /// </summary>
        private bool _isCalculating;

        #endregion

        #region سعر بيع الكرتون

        /// <summary>
        /// Snapshot of a hand-typed box price, together with the unit count and piece price in
        /// force when it was typed. PackSaleTyped compares against these and drops the typed value
        /// once either one moves.
        /// </summary>
        private decimal? _packSaleTyped;
        private int _packSaleTypedUnits;
        private decimal _packSaleTypedPiece;

        /// <summary>
        /// يظهر سعر الكرتون عند تفعيل وضع كميات الكرتون والوحدة أكبر من قطعة
        /// </summary>
        public bool ShowBoxSale => PackQuantityMode.On && PackagingUnits > 1;

        /// <summary>
        /// The piece columns are shown exactly when the box column is hidden, so the two always
        /// toggle together.
        /// </summary>
        public bool ShowPiecePrices => !ShowBoxSale;

        /// <summary>
        /// سعر الكرتون المكتوب يدوياً، ما دامت الوحدة وسعر القطعة كما كانا عند كتابته
        /// </summary>
        public decimal? PackSaleTyped =>
            _packSaleTyped is decimal typed
            && PackagingUnits > 1
            && _packSaleTypedUnits == PackagingUnits
            && _packSaleTypedPiece == PieceSalePrice
                ? typed
                : null;

        /// <summary>
        /// سعر بيع الكرتون: المكتوب يدوياً، أو الثابت، أو سعر القطعة × عدد القطع
        /// </summary>
        public decimal BoxSalePrice
        {
            // Precedence is typed box price, then the stored fixed box price, then the piece price
            // times the unit count. Example with no typed or fixed price: piece 2.50 and 12 units
            // gives 30.00. Max(1, …) keeps a zero unit count from producing 0.
            get => PackSaleTyped ?? FixedPackPrice() ?? System.Math.Round(PieceSalePrice * System.Math.Max(1, PackagingUnits), 2);
            set
            {
                // The value is rounded first, so equality with the displayed price is tested at
                // two decimals. A re-bind of the same value therefore does not mark the row as
                // edited.
                decimal box = System.Math.Round(value, 2);
                // Non-positive prices are ignored. Single-piece packagings are ignored because a
                // box price is only meaningful when the packaging holds more than one piece.
                if (box <= 0 || PackagingUnits <= 1 || box == BoxSalePrice) return;

                // For a flexible box, the piece price is derived from the box. Example: 25.00 / 12
                // = 2.0833, rounded to 2.08. The getter still shows 25.00 rather than 24.96,
                // because the snapshot below records 2.08 as the matching piece price.
                if (FixedPackPrice() == null)
                    PieceSalePrice = System.Math.Round(box / PackagingUnits, 2);

                // The snapshot is taken after PieceSalePrice has been updated, so
                // _packSaleTypedPiece equals the current piece price and PackSaleTyped stays
                // valid.
                _packSaleTyped = box;
                _packSaleTypedUnits = PackagingUnits;
                _packSaleTypedPiece = PieceSalePrice;
                // Marks the edit explicitly. The PieceSalePrice setter above only flags an edit
                // when the piece value actually changes, and for a fixed box it is not called at
                // all.
                IsSalePriceEdited = true;
                // Raised by hand because a typed value equal to the derived piece price would not
                // otherwise trigger a change notification.
                OnPropertyChanged(nameof(BoxSalePrice));
            }
        }

        /// <summary>
        /// سعر الكرتون مستقل عن سعر القطعة (كرتون ثابت السعر)
        /// </summary>
        internal bool IsBoxPriceIndependent => FixedPackPrice().HasValue;

        /// <summary>
        /// سعر الكرتون المقابل لسعر قطعة البطاقة
        /// </summary>
        public decimal CardBoxSalePrice(decimal cardPiece)
            => FixedPackPrice() ?? System.Math.Round(cardPiece * System.Math.Max(1, PackagingUnits), 2);

        /// <summary>
        /// يعيد سعر كرتون مكتوباً سابقاً إلى هذا السطر
        /// </summary>
        internal void RestoreTypedBoxSale(decimal box)
        {
            // Unlike the setter, this leaves the piece price untouched and skips the equality
            // check. The stored box is re-attached to whatever piece price the row already has.
            box = System.Math.Round(box, 2);
            if (box <= 0 || PackagingUnits <= 1) return;

            _packSaleTyped = box;
            _packSaleTypedUnits = PackagingUnits;
            _packSaleTypedPiece = PieceSalePrice;
            IsSalePriceEdited = true;
            OnPropertyChanged(nameof(BoxSalePrice));
        }

        /// <summary>
        /// Called from the parameterless constructor, so every instance, including clones made by
        /// CloneForSave, gets these handlers.
        /// </summary>
        private void HookBoxSale()
        {
            PropertyChanged += OnOwnChangeForBoxSale;
            // Toggling the shared PackQuantityMode re-raises the visibility and box-price
            // properties of this row.
            PackQuantityMode.Instance.PropertyChanged += (_, _) => RaiseBoxSale();
        }

        private void OnOwnChangeForBoxSale(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only changes that feed ShowBoxSale or BoxSalePrice cause the three box properties to
            // be re-raised.
            if (e.PropertyName is nameof(PackagingUnits) or nameof(PieceSalePrice) or nameof(SalePrice) or nameof(IsFixedPrice))
                RaiseBoxSale();
        }

        private void RaiseBoxSale()
        {
            // ShowBoxSale and ShowPiecePrices are computed properties with no change notification
            // of their own, so they are raised here.
            OnPropertyChanged(nameof(ShowBoxSale));
            OnPropertyChanged(nameof(ShowPiecePrices));
            OnPropertyChanged(nameof(BoxSalePrice));
        }

        #endregion

        #region ??????? ???????

        private int _rowNumber;
        /// <summary>
        /// ??? ?????? ? ???????
        /// </summary>
        public int RowNumber
        {
            get => _rowNumber;
            set => SetProperty(ref _rowNumber, value);
        }

        private bool _isSelected;
        /// <summary>
        /// ???? ?????? ???
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        private int? _productId;
        /// <summary>
        /// ?????? ??????
        /// </summary>
        public int? ProductId
        {
            get => _productId;
            set
            {
                // IsLinked, NeedsLink and RowState are derived from ProductId, so they are raised
                // only when the id actually changes.
                if (SetProperty(ref _productId, value))
                {
                    OnPropertyChanged(nameof(IsLinked));   // IsLinked = ProductId > 0
                    OnPropertyChanged(nameof(NeedsLink));
                    OnPropertyChanged(nameof(RowState));
                }
            }
        }

        /// <summary>
        /// السطر مربوط بمنتج موجود
        /// </summary>
        public bool IsLinked => ProductId.GetValueOrDefault() > 0;

        private bool _isGrouped;
        /// <summary>
        /// ??? ?????? ?? ???? ????? ??????? (?? ???????)
        /// </summary>
        public bool IsGrouped
        {
            get => _isGrouped;
            set => SetProperty(ref _isGrouped, value);
        }

        #endregion

        #region ????? ???????

        /// <summary>
        /// Filled only by a successful barcode search through the private setter. A failed lookup
        /// resets it to null.
        /// </summary>
        private Product? _currentProduct;
        /// <summary>
        /// ??????? ?????? (??? ???????)
        /// </summary>
        public Product? CurrentProduct
        {
            get => _currentProduct;
            private set => SetProperty(ref _currentProduct, value);
        }

        private string _barcode = string.Empty;
        /// <summary>
        /// ???????
        /// </summary>
        public string Barcode
        {
            get => _barcode;
            set => SetProperty(ref _barcode, value);
        }

        private string _productName = string.Empty;
        /// <summary>
        /// ??? ??????
        /// </summary>
        public string ProductName
        {
            get => _productName;
            set => SetProperty(ref _productName, value);
        }

        private decimal _quantity;
        /// <summary>
        /// ?????
        /// </summary>
        public decimal Quantity
        {
            get => _quantity;
            set
            {
                // A value arriving during an internal recalculation is discarded rather than
                // stored.
                if (_isCalculating) return;

                if (SetProperty(ref _quantity, value))
                {
                    // A zero or negative quantity is stored but triggers no recomputation, so the
                    // unit price and total keep their last values.
                    if (value > 0)
                    {
                        _isCalculating = true;
                        // A known unit price takes priority over the total. Example: quantity 10
                        // and unit price 4.10 give a total of 41.00. When the unit price is 0 and
                        // the total is 41.00, the unit price becomes 4.1 instead.
                        if (_unitPrice > 0)
                        {
                            CalculateTotalFromUnitPrice();
                        }
                        else if (_total > 0)
                        {
                            CalculateUnitPriceFromTotal();
                        }
                        _isCalculating = false;
                    }
                }
            }
        }

        private decimal _unitPrice;
        /// <summary>
        /// ??? ?????? (???? ???????)
        /// </summary>
        public decimal UnitPrice
        {
            get => _unitPrice;
            set
            {
                if (_isCalculating) return;

                // The total follows every change to the pack purchase price, rounded to the
                // nearest quarter by CalculateTotalFromUnitPrice.
                if (SetProperty(ref _unitPrice, value))
                {
                    _isCalculating = true;
                    CalculateTotalFromUnitPrice();
                    _isCalculating = false;
                    // PiecePurchasePrice is derived from _unitPrice and has no notification of its
                    // own.
                    OnPropertyChanged(nameof(PiecePurchasePrice));
                }
            }
        }

        private decimal _salePrice;
        /// <summary>
        /// ?????? (??? ????????? - ??? ???? ??????)
        /// </summary>
        public decimal SalePrice
        {
            get => _salePrice;
            set
            {
                // SetProperty compares the rounded value, so a new value that rounds to the
                // current one changes nothing and propagates nothing.
                if (SetProperty(ref _salePrice, System.Math.Round(value, 2))) // تقريب دائماً
                {
                    // Prices are pushed into packagings only when the product has more than one
                    // packaging and the change is not internal.
                    if (!_isCalculating && HasMultiplePackagings && value > 0 && PackagingUnits > 0)
                    {
                        if (IsFixedPrice)
                        {
                            // ثابت: الكرتون الحالي يأخذ الرقم المُدخل
                            AvailablePackagings[CurrentPackagingIndex].SalePrice = System.Math.Round(value, 2);
                        }
                        else
                        {
                            // مرن: يُشتقّ سعر كل وحدة من سعر قطعة الوحدة الحالية
                            decimal basePricePerUnit = value / PackagingUnits;
                            // For a flexible price, every packaging is rescaled from the unrounded
                            // per-piece base. Example: 30.00 on a 12-piece box gives 2.5 per
                            // piece, so a 1-piece packaging gets 2.50 and a 24-piece one gets
                            // 60.00.
                            for (int i = 0; i < AvailablePackagings.Count; i++)
                            {
                                AvailablePackagings[i].SalePrice = System.Math.Round(basePricePerUnit * AvailablePackagings[i].UnitsCount, 2);
                            }
                        }
                    }
                    // The piece price shown may be derived from _salePrice, so it is raised
                    // whenever _salePrice changes.
                    OnPropertyChanged(nameof(PieceSalePrice));
                }
            }
        }

        private decimal _pieceSalePrice; // 0 = لم يُعرف بعد (يُحسب من السعر)
        /// <summary>
        /// ?????? ??????? (?? ???????) ? ??? ?????: ???? = ?????? ÷ ??? ???? ??????, ???????? ??? ????? ?????? "????".
        /// </summary>
        public decimal PieceSalePrice
        {
            get
            {
                // A stored piece price wins. Otherwise the price is derived from the packaging
                // price, for example 30.00 / 12 = 2.50. A zero unit count returns the packaging
                // price unchanged.
                if (_pieceSalePrice > 0) return _pieceSalePrice;
                if (PackagingUnits > 0) return System.Math.Round(_salePrice / PackagingUnits, 2);
                return _salePrice;
            }
            set
            {
                // The previously displayed value is captured first. Example: typing 2.50 where
                // 2.50 was only derived stores it (changed) but does not count as an edit, because
                // the rounded value equals oldPiece.
                decimal oldPiece = PieceSalePrice;
                if (ApplyPieceSalePrice(value, force: false)
                    && System.Math.Round(value, 2) != oldPiece)
                    IsSalePriceEdited = true;
            }
        }

        /// <summary>
        /// Backing flag that controls the save icon. It is written through the private setter so
        /// that OnOwnChangeForSaveSale reacts to it.
        /// </summary>
        private bool _isSalePriceEdited;
        /// <summary>
        /// أيقونة الحفظ الملوّنة تشتعل فقط عند تعديل المستخدم لسعر البيع.
        /// </summary>
        public bool IsSalePriceEdited
        {
            get => _isSalePriceEdited;
            private set => SetProperty(ref _isSalePriceEdited, value);
        }

        /// <summary>
        /// أول بطاقة للمنتج: السعر الرسمي يغطّي الكرتون ولا نَعدّها تعديلاً
        /// </summary>
        public void SetCardSalePrice(decimal cardPiece)
        {
            // Clearing the flag before applying means loading a card price never counts as a user
            // edit.
            IsSalePriceEdited = false;
            _packSaleTyped = null;        // قالب جديد من البطاقة، لا كتابة سابقة له
            // force makes packagings and SalePrice resync even when the card price equals the
            // stored piece price.
            ApplyPieceSalePrice(cardPiece, force: true);
            // Raised because clearing _packSaleTyped alone sends no notification.
            OnPropertyChanged(nameof(BoxSalePrice));  // الخانة تعرض المحسوب لا كتابة سابقة منه
        }

        /// <summary>
        /// بند محفوظ أو كرت احتفظ بتعديل: السعر المعروض هو المخزَّن، تبقى الأيقونة مشتعلة عند السعر الموجب
        /// </summary>
        public void RestoreEditedSalePrice(decimal piece)
        {
            // Forced so the stored price propagates even if it equals the current one.
            ApplyPieceSalePrice(piece, force: true);
            // The icon stays lit only for a positive stored price. A restored 0 leaves the row
            // unedited.
            IsSalePriceEdited = System.Math.Round(piece, 2) > 0;
        }

        /// <summary>
        /// يوحّد سعر ثمن القطعة والكرتون
        /// </summary>
        public void AlignSalePriceToPiece()
        {
            // Only an explicit piece price is re-applied. A row whose piece price is still derived
            // from the packaging price is left as it is.
            if (_pieceSalePrice <= 0)
                return;
            ApplyPieceSalePrice(_pieceSalePrice, force: true);
        }

        /// <summary>
        /// Returns whether the stored piece price changed. With force, propagation happens even
        /// without a change, but the return value stays false.
        /// </summary>
        private bool ApplyPieceSalePrice(decimal value, bool force)
        {
            decimal v = System.Math.Round(value, 2);
            bool changed = SetProperty(ref _pieceSalePrice, v);
            if (!changed && !force) return false;

            // The single-piece packaging always carries the piece price, so switching to it later
            // shows the same value.
            ProductPackaging? unitPack = AvailablePackagings.FirstOrDefault(p => p.UnitsCount == 1);
            if (unitPack != null && v > 0)
                unitPack.SalePrice = v;

            // A fixed box keeps its own price. _salePrice is written directly, bypassing the
            // SalePrice setter, so the flexible rescaling of every packaging from the piece price
            // does not run.
            if (FixedPackPrice() is decimal fixedPack)
            {
                _salePrice = fixedPack;
                OnPropertyChanged(nameof(SalePrice));
            }
            else
                SalePrice = System.Math.Round(v * System.Math.Max(1, PackagingUnits), 2);
            // Reports only the piece change, not whether SalePrice moved.
            return changed;
        }

        /// <summary>
        /// سعر الكرتون الثابت المحفوظ
        /// </summary>
        private decimal? FixedPackPrice(ProductPackaging? pkg = null)
        {
            // Returns a value only when the product is fixed-price and the packaging holds more
            // than one piece with a positive stored price. Any other case returns null, so callers
            // fall back to piece × units.
            if (!IsFixedPrice) return null;
            // Without an argument, the current packaging is used, but only when
            // CurrentPackagingIndex lies inside the list.
            pkg ??= (CurrentPackagingIndex >= 0 && CurrentPackagingIndex < AvailablePackagings.Count)
                ? AvailablePackagings[CurrentPackagingIndex] : null;
            if (pkg == null || pkg.UnitsCount <= 1 || pkg.SalePrice <= 0)
                return null;
            return System.Math.Round(pkg.SalePrice, 2);
        }

        /// <summary>
        /// 8?????? ??? ?????? ?????? ???? ??????? (?? ???????) ???????? ?? UnitPrice ÷ ??? ???? ?????? (3 ?????? ????? ???????).
        /// ????? ????????? ???? ?? ?????? ? ??? ??? ??? ??? ???? ???? ??? ?????? ?? ???.
        /// </summary>
        public decimal PiecePurchasePrice
        {
            // Three decimals keep per-piece precision. Example: 41.00 / 12 = 3.417. A unit count
            // of 0 returns the pack price as is.
            get => PackagingUnits > 0 ? System.Math.Round(_unitPrice / PackagingUnits, 3) : _unitPrice;
            set
            {
                // Compared at the displayed precision so that re-binding the shown value causes no
                // write.
                if (System.Math.Round(value, 3) == PiecePurchasePrice) return;
                // The piece price is scaled back to a pack price, rounded to three decimals, and
                // passed through PurchaseLinePrefillRule.CleanDerivedPackPrice with the unit count
                // and quantity. Its result is used exactly as returned.
                int units = System.Math.Max(1, PackagingUnits);
                decimal next = PurchaseLinePrefillRule.CleanDerivedPackPrice(
                    System.Math.Round(value * units, 3), units, _quantity);
                if (next == _unitPrice) return;
                // Assigned through the UnitPrice setter so that the total recalculates and
                // TotalChanged can fire.
                UnitPrice = next;
            }
        }

        private decimal _stockQuantity;
        /// <summary>
        /// ?????? ????????? (??? ???????)
        /// </summary>
        public decimal StockQuantity
        {
            get => _stockQuantity;
            set => SetProperty(ref _stockQuantity, value);
        }

        /// <summary>
        /// سعر الكرتون ثابت لا يُشتق من سعر القطعة
        /// </summary>
        public bool IsFixedPrice { get; set; }

        private bool _isNewProduct;
        /// <summary>
        /// ??? ?????
        /// </summary>
        public bool IsNewProduct
        {
            get => _isNewProduct;
            set
            {
                // NeedsLink and RowState depend on this flag.
                if (SetProperty(ref _isNewProduct, value))
                {
                    OnPropertyChanged(nameof(NeedsLink));
                    OnPropertyChanged(nameof(RowState));
                }
            }
        }

        private int? _linkedToProductId;
        /// <summary>
        /// ?????? ?????? ??????? ??????
        /// </summary>
        public int? LinkedToProductId
        {
            get => _linkedToProductId;
            set => SetProperty(ref _linkedToProductId, value);
        }

        /// <summary>
        /// ??? ??? ??? ?????? ?? ????? ?????? ???????
        /// </summary>
        public bool IsLinkedToProduct => LinkedToProductId.HasValue && LinkedToProductId.Value > 0;

        private decimal _total;
        /// <summary>
        /// ?????????
        /// </summary>
        public decimal Total
        {
            get => _total;
            set
            {
                if (_isCalculating) return;

                // Totals are kept on quarter steps. Example: 41.13 × 4 = 164.52, which rounds to
                // 165, giving 41.25.
                decimal rounded = RoundToQuarter(value);
                if (SetProperty(ref _total, rounded))
                {
                    _isCalculating = true;
                    // The unit price follows the rounded total. Example: quantity 12 and total
                    // 41.25 give 3.4375, rounded to 3.438.
                    CalculateUnitPriceFromTotal();
                    _isCalculating = false;
                    // Fires only when the rounded total actually changes.
                    TotalChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        #endregion

        #region ????? ??????

        private int? _packagingId;
        /// <summary>
        /// ?????? ?????? ??????
        /// </summary>
        public int? PackagingId
        {
            get => _packagingId;
            set => SetProperty(ref _packagingId, value);
        }

        /// <summary>
        /// The piece name is the default packaging name.
        /// </summary>
        private string _packagingName = "قطعة";
        /// <summary>
        /// ??? ?????? (??: ?????? / ?????? / ????)
        /// </summary>
        public string PackagingName
        {
            // An empty or null name always reads back as the piece name, so the display never
            // shows a blank unit.
            get => string.IsNullOrEmpty(_packagingName) ? "قطعة" : _packagingName;
            set
            {
                // Normalized before storing, so clearing the name resets it to the piece name
                // rather than to empty.
                var v = string.IsNullOrEmpty(value) ? "قطعة" : value;
                if (SetProperty(ref _packagingName, v)) OnPropertyChanged(nameof(PackagingDisplayName));
            }
        }

        private int _packagingUnits = 1;
        /// <summary>
        /// ??? ???? ?? ?????? (UnitsCount) ? ?????? ??????
        /// </summary>
        public int PackagingUnits
        {
            get => _packagingUnits;
            set
            {
                // Changing the unit count here only re-raises dependants. Rescaling of quantity
                // and prices happens in SelectPackagingAt and ResetToBasePackaging.
                if (SetProperty(ref _packagingUnits, value))
                {
                    OnPropertyChanged(nameof(PurchasedUnits));
                    OnPropertyChanged(nameof(StockByPackaging));
                    OnPropertyChanged(nameof(PackagingDisplayName));
                    OnPropertyChanged(nameof(PiecePurchasePrice));
                }
            }
        }

        /// <summary>
        /// Replacing the list raises the count-dependent properties. The items themselves are
        /// edited in place by the sale-price code without replacing the list.
        /// </summary>
        private List<ProductPackaging> _availablePackagings = new();
        /// <summary>
        /// ???????? ????? ????? (???kg?? / ???? / ????) ? ???? ?????? ???????
        /// </summary>
        public List<ProductPackaging> AvailablePackagings
        {
            get => _availablePackagings;
            set
            {
                if (SetProperty(ref _availablePackagings, value))
                {
                    OnPropertyChanged(nameof(HasMultiplePackagings));
                    OnPropertyChanged(nameof(HasTooManyPackagings));
                    OnPropertyChanged(nameof(PackagingDisplayName));
                    OnPropertyChanged(nameof(StockByPackaging));
                    OnPropertyChanged(nameof(PurchasedUnits));
                }
            }
        }

        /// <summary>
        /// Not range-checked here. Readers such as FixedPackPrice and SelectPackagingAt check
        /// bounds themselves.
        /// </summary>
        private int _currentPackagingIndex;
        /// <summary>
        /// ????? ??????? ??? ???????
        /// </summary>
        public int CurrentPackagingIndex
        {
            get => _currentPackagingIndex;
            set => SetProperty(ref _currentPackagingIndex, value);
        }

        /// <summary>
        /// ?? ???? ??? ??????? (????)?
        /// </summary>
        public bool HasMultiplePackagings => AvailablePackagings.Count > 1;

        /// <summary>
        /// 7?? ???? ??????? ?? ???? (??????? ?????????)
        /// </summary>
        public bool HasTooManyPackagings => AvailablePackagings.Count > 2;

        /// <summary>
        /// ???? ??????? ??????? ? ???? ?? ?????? ???????
        /// </summary>
        public string PackagingDisplayName => PackagingUnits.ToString();

        /// <summary>
        /// ????? ?????? ? ?????? ??????
        /// </summary>
        public decimal PurchasedUnits => Quantity * PackagingUnits;

        /// <summary>
        /// ?????? ?????? ??????
        /// </summary>
        public decimal StockByPackaging => PackagingUnits > 0 ? StockQuantity / PackagingUnits : StockQuantity;

        /// <summary>
        /// يقلّب للوحدة التالية دورياً (وبعد الأخيرة يعود إلى الأولى)
        /// </summary>
        public void CycleToNextPackaging()
        {
            // A product with a single packaging does nothing.
            if (!HasMultiplePackagings) return;
            // Wraps around. Example: with three packagings, index 2 moves to 0.
            SelectPackagingAt((CurrentPackagingIndex + 1) % AvailablePackagings.Count);
        }

        /// <summary>
        /// يختار هذه الوحدة تحديداً كما يختارها النقر في القائمة.
        /// تُعيد false إن لم تكن من وحدات المنتج.
        /// </summary>
        public bool SelectPackaging(ProductPackaging packaging)
        {
            // Saved packagings match by Id. Unsaved ones (Id 0) match by unit count instead.
            int idx = AvailablePackagings.FindIndex(p =>
                p.Id != 0 ? p.Id == packaging.Id : p.UnitsCount == packaging.UnitsCount);
            if (idx < 0) return false;
            // Skips recalculation when this packaging is already the current one and the unit
            // count agrees.
            if (idx == CurrentPackagingIndex && PackagingUnits == AvailablePackagings[idx].UnitsCount)
                return true;    // الوحدة قائمة: لا شيء ينبغي أن يُضبط
            SelectPackagingAt(idx);
            return true;
        }

        private bool _isPackagingMenuOpen;
        /// <summary>
        /// قائمة الوحدات مفتوحة لهذا السطر
        /// </summary>
        public bool IsPackagingMenuOpen
        {
            get => _isPackagingMenuOpen;
            set => SetProperty(ref _isPackagingMenuOpen, value);
        }

        /// <summary>
        /// يبدّل إلى وحدة مُعطاة (فهرس) مع إعادة حساب الأسعار والكمية للوحدة الجديدة.
        /// </summary>
        private void SelectPackagingAt(int index)
        {
            // An out-of-range index is ignored with no change.
            if (index < 0 || index >= AvailablePackagings.Count)
                return;

            // Captured before PackagingUnits changes, because every rescale below divides by the
            // old unit count.
            int oldUnits = PackagingUnits;
            CurrentPackagingIndex = index;
            var pkg = AvailablePackagings[CurrentPackagingIndex];

            // These setters raise their own notifications but do not rescale anything.
            PackagingId = pkg.Id;
            PackagingName = pkg.Name;
            PackagingUnits = pkg.UnitsCount;

            // Fields are written directly from here on. The guard also silences any setter that
            // gets reached.
            _isCalculating = true; // منع transient update

            // للسطر القديم فقط: إن لم يملك سعر قطعة صريحاً، اشتقّه من
            // سعر بيع الوحدة القديمة
            if (_pieceSalePrice <= 0 && _salePrice > 0 && oldUnits > 0)
                _pieceSalePrice = System.Math.Round(_salePrice / oldUnits, 2);

            // سعر البيع للوحدة الجديدة: كرتون ثابت يؤخذ كما هو، وإلا سعر القطعة × عدد القطع
            _salePrice = FixedPackPrice(pkg) ?? System.Math.Round(_pieceSalePrice * pkg.UnitsCount, 2);
            // SalePrice and PieceSalePrice are raised by hand because the fields were set
            // directly.
            OnPropertyChanged(nameof(SalePrice));
            OnPropertyChanged(nameof(PieceSalePrice));

            // نقل سعر الشراء إلى الوحدة الجديدة بنسبة عدد القطع
            if (_unitPrice > 0 && oldUnits > 0)
                _unitPrice = System.Math.Round(_unitPrice * pkg.UnitsCount / oldUnits, 6);
            if (_quantity > 0)
            {
                // تحويل الكمية من الوحدة القديمة إلى الجديدة
                decimal totalPieces = _quantity * oldUnits;
                // The piece count is preserved. Example: 10 boxes of 12 are 120 pieces, which is 5
                // boxes of 24. The result can be fractional.
                _quantity = totalPieces / pkg.UnitsCount;
                OnPropertyChanged(nameof(Quantity));
            }
            // Applied even when the purchase price was not rescaled, with the new quantity taken
            // into account.
            _unitPrice = PurchaseLinePrefillRule.CleanDerivedPackPrice(_unitPrice, pkg.UnitsCount, _quantity);
            OnPropertyChanged(nameof(UnitPrice));

            // The total is recomputed directly and rounded to a quarter, without going through
            // CalculateTotalFromUnitPrice.
            if (_quantity > 0 && _unitPrice > 0)
            {
                _total = RoundToQuarter(_quantity * _unitPrice);
                OnPropertyChanged(nameof(Total));
                TotalChanged?.Invoke(this, EventArgs.Empty);
            }

            _isCalculating = false;

            // These properties depend on the packaging or on fields written directly above.
            OnPropertyChanged(nameof(HasMultiplePackagings));
            OnPropertyChanged(nameof(PurchasedUnits));
            OnPropertyChanged(nameof(StockByPackaging));
            OnPropertyChanged(nameof(PackagingDisplayName));
            OnPropertyChanged(nameof(PiecePurchasePrice));
        }

        #endregion

        #region ???? AI

        private bool _isAiLine;
        /// <summary>
        /// ??? ????? ?? ??????? ? ? ??? ?????? ?? Word (?????) ?? تعديل يدوي
        /// </summary>
        public bool IsAiLine
        {
            get => _isAiLine;
            set
            {
                // NeedsLink and RowState depend on this flag, so they are raised when it changes.
                if (SetProperty(ref _isAiLine, value))
                {
                    OnPropertyChanged(nameof(NeedsLink));
                    OnPropertyChanged(nameof(RowState));
                }
            }
        }

        /// <summary>
        /// كود المنتج في فاتورة المورد (SKU المكتوب في الفاتورة)
        /// </summary>
        public string SupplierCode
        {
            get => _supplierCode;
            set => SetProperty(ref _supplierCode, value);
        }

        private string _supplierCode = string.Empty;

        public string SupplierItemName
        {
            get => _supplierItemName;
            set => SetProperty(ref _supplierItemName, value);
        }
        private string _supplierItemName = string.Empty;

        public string MatchVerdict
        {
            get => _matchVerdict;
            // RowState compares the verdict text, so it is refreshed whenever the verdict changes.
            set { if (SetProperty(ref _matchVerdict, value)) OnPropertyChanged(nameof(RowState)); }
        }
        private string _matchVerdict = string.Empty; // "مؤكّد"/"مرجّح"/"جديد؟"

        public string MatchReason
        {
            get => _matchReason;
            set => SetProperty(ref _matchReason, value);
        }
        private string _matchReason = string.Empty;

        private bool _isScanned;
        /// <summary>
        /// السطر مُؤكَّد بالمسح (حالة عرض فقط)
        /// </summary>
        public bool IsScanned
        {
            get => _isScanned;
            set { if (SetProperty(ref _isScanned, value)) OnPropertyChanged(nameof(RowState)); }
        }

        private bool _isDuplicateAlert;
        /// <summary>
        /// مسح/حجز ثاني لنفس المنتج — تنبيه فقط (لا يؤثّر على الحفظ أبداً)
        /// </summary>
        public bool IsDuplicateAlert
        {
            get => _isDuplicateAlert;
            set { if (SetProperty(ref _isDuplicateAlert, value)) OnPropertyChanged(nameof(RowState)); }
        }

        /// <summary>
        /// سبب تعذّر حفظ هذا السطر (إن وُجد) — يبقى في الشبكة بدل أن يُضاع
        /// </summary>
        public string? SaveProblem { get; set; }

        private int? _draftLineId;
        /// <summary>
        /// DraftLineId — لتحديث القرار في المسودة عند الربط/كأنه جديد
        /// </summary>
        public int? DraftLineId
        {
            get => _draftLineId;
            set => SetProperty(ref _draftLineId, value);
        }

        /// <summary>
        /// حالة السطر الموحّدة (تعرض فقط — لا تؤثّر على الحفظ): بلا ربط/مكرر/ممسوح/مؤكّد/مرجّح/انتبه/عادي
        /// </summary>
        public string RowState =>
            IsDuplicateAlert ? "مكرر" :
            !IsAiLine ? "عادي" :
            NeedsLink ? "بلا ربط" :
            IsScanned ? "ممسوح" :
            MatchVerdict == "مؤكّد" ? "مؤكّد" :
            (MatchVerdict == "جديد؟" || MatchVerdict == "غير مؤكّد") ? "انتبه" : "مرجّح";

        /// <summary>
        /// ??? ??? ?????? ?? ???? ?? ??????? ?????
        /// </summary>
        public bool ShowSupplierName =>
            IsAiLine && !string.IsNullOrWhiteSpace(SupplierItemName);

        /// <summary>
        /// سطر مستورد (IsAiLine=true) لم يُربط بمنتج ولم يُعلَّم كمنتج جديد بعد.
        /// </summary>
        public bool NeedsLink => IsAiLine && !IsLinked && !IsNewProduct;


        #endregion

        #region ????? ???????

        /// <summary>
        /// ??? ?????? ??????
        /// </summary>
        public bool IsEmpty => string.IsNullOrWhiteSpace(Barcode) && !ProductId.HasValue;

        /// <summary>
        /// ?? ???? ????? ??????? ??? (?? ??? ???? ??? ???????? ??????? ???????
        /// </summary>
        public bool IsValid
        {
            get
            {
                // Checks in this order and stops at the first failure. The barcode is not checked
                // here, only emptiness.
                if (IsEmpty) return false;
                if (Quantity <= 0) return false;
                if (UnitPrice <= 0) return false;

                // التحقق من أن السعر كافي
                if (SalePrice <= 0) return false;

                // التحقق من الإجمالي
                if (Total <= 0) return false;

                // التحقق من عدد قطع التعبئة
                if (PackagingUnits <= 0) return false;

                // All checks passed.
                return true;
            }
        }

        /// <summary>
        /// ?????? ??? ????? ?? ???? ??????? ??? ??????
        /// </summary>
        public string InvalidReason
        {
            // Returns the first failing reason as text, or an empty string when every check
            // passes. Unlike IsValid, a row with a product id but a blank barcode fails here.
            get
            {
                if (IsEmpty) return "المنتج غير محدد";
                if (string.IsNullOrWhiteSpace(Barcode)) return "الباركود مطلوب";
                if (Quantity <= 0) return $"الكمية يجب أن تكون أكبر من صفر (القيمة الحالية: {Quantity})";
                if (UnitPrice <= 0) return $"سعر الشراء يجب أن يكون أكبر من صفر (القيمة الحالية: {UnitPrice})";
                if (SalePrice <= 0) return $"سعر البيع يجب أن يكون أكبر من صفر (القيمة الحالية: {SalePrice})";
                if (Total <= 0) return $"الإجمالي يجب أن يكون أكبر من صفر (القيمة الحالية: {Total})";
                if (PackagingUnits <= 0) return "عدد قطع التعبئة غير صالح";

                return string.Empty;
            }
        }

        /// <summary>
        /// ?????? ????????? ???????? ? ???????? ???? ?? ??????
        /// </summary>
        public (bool IsValid, List<string> Errors) ValidateComprehensive()
        {
            // Collects every failure instead of stopping at the first.
            var errors = new List<string>();

            if (IsEmpty)
                errors.Add("المنتج غير محدد");
            if (string.IsNullOrWhiteSpace(Barcode))
                errors.Add("الباركود مطلوب");
            if (Quantity <= 0)
                errors.Add($"الكمية ({Quantity}) يجب أن تكون أكبر من صفر");
            if (UnitPrice <= 0)
                errors.Add($"سعر الشراء ({UnitPrice}) يجب أن يكون أكبر من صفر");
            if (SalePrice <= 0)
                errors.Add($"سعر البيع ({SalePrice}) يجب أن يكون أكبر من صفر");
            if (Total <= 0)
                errors.Add($"الإجمالي ({Total}) يجب أن يكون أكبر من صفر");
            if (PackagingUnits <= 0)
                errors.Add("عدد قطع التعبئة غير صالح");

            // التحقق من الربح (تحذير فقط)
            if (SalePrice > 0 && UnitPrice > 0 && SalePrice < UnitPrice)
            {
                // The loss warning goes into the same list, so the returned IsValid is false for a
                // row selling below its pack purchase price. Both prices refer to the current
                // packaging.
                errors.Add($"⚠️ تحذير: سعر البيع ({SalePrice}) أقل من سعر الشراء ({UnitPrice})");
            }

            // The tuple's IsValid is simply whether the list stayed empty.
            return (errors.Count == 0, errors);
        }

        #endregion

        #region ?????? ?????? ?????? (ViewModel-only, NOT in DB)

        /// <summary>
        /// Plain fields with no change notifications. CloneForSave copies them and
        /// TakeSaveResultFrom brings back PendingVariants.
        /// </summary>
        private string? _pendingPackagingName;
        public string? PendingPackagingName { get => _pendingPackagingName; set => _pendingPackagingName = value; }
        private int? _pendingPackagingUnits;
        public int? PendingPackagingUnits { get => _pendingPackagingUnits; set => _pendingPackagingUnits = value; }
        private List<ProductVariant>? _pendingVariants;
        public List<ProductVariant>? PendingVariants { get => _pendingVariants; set => _pendingVariants = value; }

        #endregion

        #region ?????

        /// <summary>
        /// ???? ?????? ???????
        /// </summary>
        public ICommand DeleteCommand { get; }

        /// <summary>
        /// TotalChanged fires from every path that changes the rounded total. DeleteRequested fires
        /// from DeleteCommand, and ProductFound fires after a successful barcode search.
        /// </summary>
        public event EventHandler? TotalChanged;
        public event EventHandler? DeleteRequested;
        public event EventHandler? ProductFound;

        #endregion

        #region ?????? ????????

        /// <summary>
        /// Constructor ????????? (?????? ??? parameterless ??????? ???? AccuratePurchaseInvoice)
        /// </summary>
        public PurchaseInvoiceItemViewModel()
        {
            // Both hooks are installed here. The second constructor chains to this one, so every
            // instance gets them.
            DeleteCommand = new RelayCommand(_ => RequestDelete());
            HookBoxSale();
            HookSaveSale();
        }

        /// <summary>
        /// Constructor ??? ???? ??? ??????? (?????????)
        /// </summary>
        public PurchaseInvoiceItemViewModel(IProductService productService) : this()
        {
            // Set after the hooks are installed.
            _productService = productService;
        }

        #endregion

        #region ??????? ??????

        /// <summary>
        /// ?????? ?? ?????? ???????
        /// </summary>
        public async Task SearchProductByBarcodeAsync()
        {
            // A blank barcode or a missing service ends the search silently.
            if (string.IsNullOrWhiteSpace(Barcode)) return;
            if (_productService == null) return;

            try
            {
                // The barcode is trimmed for the lookup and then replaced by the product's own
                // barcode on a hit.
                var product = await _productService.GetProductByBarcodeAsync(Barcode.Trim());
                if (product != null)
                {
                    CurrentProduct = product;
                    ProductId = product.Id;
                    Barcode = product.Barcode;
                    ProductName = product.Name;
                    // IsFixedPrice is assigned after SalePrice, so any packaging update inside the
                    // SalePrice setter uses the previous IsFixedPrice value.
                    SalePrice = product.SalePrice;
                    IsFixedPrice = product.IsFixedPrice;
                    StockQuantity = (decimal)product.Quantity;

                    // Raised only after every field has been filled.
                    ProductFound?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    // On a miss the typed barcode is kept while the product identity is cleared.
                    CurrentProduct = null;
                    ProductId = null;
                    ProductName = string.Empty;
                }
            }
            catch
            {
                // Any exception from the lookup clears the id and name, but CurrentProduct keeps
                // its previous value.
                ProductId = null;
                ProductName = string.Empty;
            }
        }

        #endregion

        #region ??????? ???????

        /// <summary>
        /// ?????? ?????????
        /// </summary>
        private void CalculateTotalFromUnitPrice()
        {
            // Example: quantity 3 and unit price 4.10 give 12.30, which rounds to 12.25.
            // TotalChanged fires only if that value differs from the current total.
            decimal newTotal = RoundToQuarter(_quantity * _unitPrice);
            if (SetProperty(ref _total, newTotal))
            {
                TotalChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// تقريب إلى أقرب ربع.
        /// </summary>
        private static decimal RoundToQuarter(decimal value)
            => System.Math.Round(value * 4, System.MidpointRounding.AwayFromZero) / 4;

        /// <summary>
        /// ?????? ??? ?????? ?? ?????????
        /// </summary>
        private void CalculateUnitPriceFromTotal()
        {
            // A zero quantity leaves the unit price unchanged and avoids dividing by zero.
            if (_quantity > 0)
            {
                // Written through SetProperty without touching PiecePurchasePrice, so a dependent
                // view may not refresh that column here.
                decimal newUnitPrice = System.Math.Round(_total / _quantity, 3); // 3 decimal digits for pack precision
                SetProperty(ref _unitPrice, newUnitPrice);
            }
        }

        #endregion

        #region ????? ????????

        /// <summary>
        /// ?????? ?????? ???????
        /// </summary>
        public void Clear()
        {
            // Goes through the setters, so notifications fire. Quantity is cleared before Total,
            // so clearing Total does not divide a unit price from it.
            ProductId = null;
            Barcode = string.Empty;
            ProductName = string.Empty;
            Quantity = 0;
            UnitPrice = 0;
            SalePrice = 0;
            StockQuantity = 0;
            Total = 0;

            // ???? ??????? ??? ??????
            PackagingId = null;
            // Packaging is reset to a single piece with an empty packaging list.
            PackagingName = "قطعة";
            PackagingUnits = 1;
            AvailablePackagings = new List<ProductPackaging>();
            CurrentPackagingIndex = 0;
        }

        /// <summary>
        /// ?????? ? ??????? ??? ???? ??????? (????????? ??? SearchBarcodeAsync)
        /// </summary>
        public void SafeUpdateProductData(
            bool isFixedPrice,
            List<ProductPackaging> freshPackagings,
            decimal? cardPieceSalePrice = null)
        {
            // IsFixedPrice has no notification, so the box-price properties are refreshed only
            // through the other changes below.
            IsFixedPrice = isFixedPrice;

            // البطاقة بعد التعديل: الظاهر سعر قطعتها لا الرسمي
            // ولا نَعدّها تعديلاً
            if (!IsSalePriceEdited && cardPieceSalePrice is decimal piece && piece > 0)
                _pieceSalePrice = System.Math.Round(piece, 2);

            // منتج بلا وحدات تعبئة: يتبع سعر البطاقة ولا تُبدّل الوحدة
            if (freshPackagings == null || freshPackagings.Count == 0)
            {
                // A product with no packagings only takes the card piece price, and only when the
                // row was not edited by the user.
                if (!IsSalePriceEdited && cardPieceSalePrice is decimal p && p > 0)
                    SetCardSalePrice(p);   // قالب جديد لا كتابة سابقة له
                // The packaging selection is left untouched on this path.
                return;
            }

            // Guards the property writes that follow.
            _isCalculating = true;

            // -1 stands for no saved packaging.
            int currentPkgId = PackagingId ?? -1;

            // The fresh list replaces the old one. Its items are the ones edited from here on.
            AvailablePackagings = freshPackagings;

            // A user-edited piece price is written into the fresh single-piece packaging so that
            // it is not lost to the refreshed data.
            if (IsSalePriceEdited && _pieceSalePrice > 0)
            {
                var unitPack = freshPackagings.FirstOrDefault(p => p.UnitsCount == 1);
                if (unitPack != null) unitPack.SalePrice = _pieceSalePrice;
            }

            // The current packaging is found by Id first, then by unit count when there is no Id
            // or the Id is no longer present.
            int newIndex = currentPkgId > 0
                ? freshPackagings.FindIndex(p => p.Id == currentPkgId) : -1;

            if (newIndex < 0)
                newIndex = freshPackagings.FindIndex(p => p.UnitsCount == PackagingUnits);

            // pkg stays null when no packaging matches.
            ProductPackaging? pkg = null;
            if (newIndex >= 0)
            {
                pkg = freshPackagings[newIndex];
                // The setters raise the packaging notifications, but no quantity or price
                // rescaling happens here.
                CurrentPackagingIndex = newIndex;
                PackagingId = pkg.Id;
                PackagingName = pkg.Name;
                PackagingUnits = pkg.UnitsCount;
            }
            else
            {
                // Nothing matched. The index falls back to 0 and the Id is cleared, while the name
                // and unit count are kept.
                CurrentPackagingIndex = 0;
                PackagingId = null;
            }

            // A missing piece price is derived from the matched packaging. Example: 30.00 for 12
            // pieces gives 2.50.
            if (_pieceSalePrice <= 0 && pkg != null && pkg.UnitsCount > 0)
                _pieceSalePrice = System.Math.Round(pkg.SalePrice / pkg.UnitsCount, 2);

            // A fixed box on the matched packaging keeps its own price. Otherwise the price is
            // piece × units, for example 2.50 × 12 = 30.00.
            _salePrice = (pkg != null ? FixedPackPrice(pkg) : null) ?? System.Math.Round(_pieceSalePrice * System.Math.Max(1, PackagingUnits), 2);
            // Raised by hand because the fields were written directly.
            OnPropertyChanged(nameof(SalePrice));
            OnPropertyChanged(nameof(PieceSalePrice));
            OnPropertyChanged(nameof(PiecePurchasePrice));

            // Released before the count-dependent notifications below.
            _isCalculating = false;

            OnPropertyChanged(nameof(HasMultiplePackagings));
            OnPropertyChanged(nameof(PackagingDisplayName));
            OnPropertyChanged(nameof(PurchasedUnits));
            OnPropertyChanged(nameof(StockByPackaging));
        }

        /// <summary>
        /// ??? ???? ?? ?????? ?????? ?????? (?????? ?????).
        /// </summary>
        public void ResetToBasePackaging(decimal? cardPieceSalePrice = null)
        {
            // A non-positive unit count is treated as 1 so the divisions below are always defined.
            int oldUnits = PackagingUnits > 0 ? PackagingUnits : 1;

            // The piece price is derived from the old packaging price before the unit count is
            // lost.
            if (_pieceSalePrice <= 0 && _salePrice > 0)
                _pieceSalePrice = System.Math.Round(_salePrice / oldUnits, 2);

            _isCalculating = true;

            // The row switches to single pieces without a packaging Id.
            PackagingId = null;
            PackagingName = "قطعة";
            PackagingUnits = 1;

            // Points the index at the single-piece packaging when one exists, otherwise at the
            // first.
            int baseIndex = AvailablePackagings.FindIndex(p => p.UnitsCount == 1);
            CurrentPackagingIndex = baseIndex >= 0 ? baseIndex : 0;

            // Quantity and purchase price are converted to pieces. Example: 5 boxes of 12 at 41.00
            // become 60 pieces at 3.416667. The total is not recomputed.
            if (oldUnits != 1)
            {
                if (_quantity > 0) _quantity *= oldUnits;
                if (_unitPrice > 0) _unitPrice = System.Math.Round(_unitPrice / oldUnits, 6);
            }

            // Released early because only fields are written after this point.
            _isCalculating = false;

            // سطر معدَّل / سعر قطعة صريح لا تَمحوه البطاقة
            if (!IsSalePriceEdited && cardPieceSalePrice is decimal piece && piece > 0)
                _pieceSalePrice = System.Math.Round(piece, 2);
            // With one piece per unit, the sale price equals the piece price whenever that is
            // known.
            _salePrice = _pieceSalePrice > 0 ? _pieceSalePrice : _salePrice;
            var basePack = AvailablePackagings.FirstOrDefault(p => p.UnitsCount == 1);
            // The single-piece packaging carries the piece price, as in ApplyPieceSalePrice.
            if (basePack != null && _pieceSalePrice > 0) basePack.SalePrice = _pieceSalePrice;

            // Every value touched through fields is raised here.
            OnPropertyChanged(nameof(Quantity));
            OnPropertyChanged(nameof(UnitPrice));
            OnPropertyChanged(nameof(SalePrice));
            OnPropertyChanged(nameof(PieceSalePrice));
            OnPropertyChanged(nameof(PiecePurchasePrice));
            OnPropertyChanged(nameof(HasMultiplePackagings));
            OnPropertyChanged(nameof(PurchasedUnits));
            OnPropertyChanged(nameof(StockByPackaging));
            OnPropertyChanged(nameof(PackagingDisplayName));
        }

        /// <summary>
        /// نسخة من السطر للحفظ تُنسخ حقولها مباشرة دون إعادة الحساب
        /// </summary>
        public PurchaseInvoiceItemViewModel CloneForSave() => new()
        {
            _rowNumber = _rowNumber, _productId = _productId, _isGrouped = _isGrouped,
            _barcode = _barcode, _productName = _productName, _quantity = _quantity,
            _unitPrice = _unitPrice, _salePrice = _salePrice, _pieceSalePrice = _pieceSalePrice,
            _isSalePriceEdited = _isSalePriceEdited, _stockQuantity = _stockQuantity, IsFixedPrice = IsFixedPrice,
            _isNewProduct = _isNewProduct, _linkedToProductId = _linkedToProductId,
            _total = _total, _packagingId = _packagingId, _packagingName = _packagingName,
            _packagingUnits = _packagingUnits,
            _availablePackagings = new List<ProductPackaging>(_availablePackagings),
            _currentPackagingIndex = _currentPackagingIndex, _isAiLine = _isAiLine,
            _supplierCode = _supplierCode, _supplierItemName = _supplierItemName,
            _draftLineId = _draftLineId,
            PendingPackagingName = PendingPackagingName, PendingPackagingUnits = PendingPackagingUnits,
            PendingVariants = PendingVariants?.Select(v => new ProductVariant { Barcode = v.Barcode, VariantName = v.VariantName }).ToList(),
            _packSaleTyped = _packSaleTyped, _packSaleTypedUnits = _packSaleTypedUnits, _packSaleTypedPiece = _packSaleTypedPiece
        };

        /// <summary>
        /// ينقل نتيجة الحفظ من النسخة المحفوظة إلى هذا السطر
        /// </summary>
        public void TakeSaveResultFrom(PurchaseInvoiceItemViewModel? saved)
        {
            // Ignores a null argument or the row itself.
            if (saved == null || ReferenceEquals(saved, this)) return;
            // Only the link outcome, the pending variants and the save problem come back. Prices
            // and quantities in this row are left as they are, and the setters raise
            // notifications.
            ProductId = saved.ProductId;
            IsNewProduct = saved.IsNewProduct;
            LinkedToProductId = saved.LinkedToProductId;
            PendingVariants = saved.PendingVariants;
            SaveProblem = saved.SaveProblem;
        }

        /// <summary>
        /// ??? ????? ?????
        /// </summary>
        private void RequestDelete()
        {
            // The owner handles deletion. This row only raises the request.
            DeleteRequested?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region sale-price action
        
        /// <summary>
        /// تظهر الأيقونة للسطور المربوطة إلى منتج معروف
        /// </summary>
        public bool ShowSaveSalePrice
            => ProductId is int id && id > 0 && !IsNewProduct;

        /// <summary>
        /// تُفعَّل الأيقونة عند التعديل وتنطفئ بعد الحفظ إلى أن يُعدَّل السعر من جديد
        /// </summary>
        public bool CanSaveSalePriceNow
            => ShowSaveSalePrice && IsSalePriceEdited && !_isSavingSalePrice;

        /// <summary>
        /// Set after a successful save so the label reads as saved. It is cleared again by the next
        /// edit.
        /// </summary>
        private bool _salePriceSavedNow;

        /// <summary>
        /// نص خلية الحفظ: "حفظ" ثم "تمّ" بعد الحفظ مباشرة
        /// </summary>
        public string SaveSalePriceLabel
            => _salePriceSavedNow && !IsSalePriceEdited ? "تمّ" : "حفظ";

        private bool _isSavingSalePrice;
        /// <summary>
        /// قفل الضغط: يمنع تسجيل الحفظ مرّتين أثناء العملية.
        /// </summary>
        public bool IsSavingSalePrice
        {
            get => _isSavingSalePrice;
            // CanSaveSalePriceNow reads this lock, so it is refreshed whenever the lock changes.
            set { if (SetProperty(ref _isSavingSalePrice, value)) OnPropertyChanged(nameof(CanSaveSalePriceNow)); }
        }

        /// <summary>
        /// يحفظ سعر القطعة لهذا الصف، لا سعر الكرتون المكتوب المستقل
        /// </summary>
        internal bool SavesPieceSalePrice
            => !PackSaleTyped.HasValue || FixedPackPrice() == null;

        /// <summary>
        /// يُستدعى بعد SetSalePriceAsync الناجح فقط.
        /// </summary>
        public void MarkSalePriceSaved()
        {
            // Set before IsSalePriceEdited is cleared, because clearing it re-raises the label and
            // the label must already see the saved state.
            _salePriceSavedNow = true;
            // Clearing the flag also passes through OnOwnChangeForSaveSale, which raises the same
            // properties as the call below.
            IsSalePriceEdited = false; // يقفل إشارة "معدّل" على هذا الصف فقط
            RaiseSaveSale();
        }

        /// <summary>
        /// Installed once, from the constructor.
        /// </summary>
        private void HookSaveSale() => PropertyChanged += OnOwnChangeForSaveSale;

        private void OnOwnChangeForSaveSale(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the inputs of ShowSaveSalePrice, CanSaveSalePriceNow and SaveSalePriceLabel
            // matter here. All other property changes are ignored.
            if (e.PropertyName is not (nameof(IsSalePriceEdited) or nameof(ProductId) or nameof(IsNewProduct)))
                return;
            // A fresh edit removes the saved state, so the label returns to its save text.
            if (e.PropertyName == nameof(IsSalePriceEdited) && IsSalePriceEdited)
                _salePriceSavedNow = false;
            RaiseSaveSale();
        }

        private void RaiseSaveSale()
        {
            // All three are computed properties with no notifications of their own.
            OnPropertyChanged(nameof(ShowSaveSalePrice));
            OnPropertyChanged(nameof(CanSaveSalePriceNow));
            OnPropertyChanged(nameof(SaveSalePriceLabel));
        }
        #endregion
    }
}
