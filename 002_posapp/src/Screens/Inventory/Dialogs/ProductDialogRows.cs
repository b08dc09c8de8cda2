/*
 * Three row view models back the grids of inventory dialogs. PackagingRowViewModel keeps units,
 * price and margin as text; each edit parses the text, may reprice through PackagingListRule,
 * recomputes the margin text and reports to its owner through callbacks: _changed after edits,
 * _pieceChanged when the piece row's price moves, and _trySetVisibility for toggle requests. The
 * owner pushes a new piece price to other rows through UpdatePieceBasis and answers visibility
 * requests with ApplyVisibility. PhoneRow exposes a StocktakeDevice as display text and reuses the
 * parent dialog's commands. ProductBarcodeRow tracks barcode and name edits against the last saved
 * values and stays silent while it is being synced.
 */
using System;
using System.Globalization;
using System.Windows.Input;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;

namespace pos_app.Screens.Inventory.Dialogs
{
    /// <summary>صف في جدول التعبئة — البيعة والشراء كلتاهما عليه.</summary>
    public class PackagingRowViewModel : BaseViewModel
    {
        /// <summary>
        /// Item purchase cost, fixed for the row's lifetime; every margin and margin-lock price
        /// uses it, and locking is refused while it is zero or less.
        /// </summary>
        private readonly decimal _purchase;
        /// <summary>
        /// Current piece price basis; unlocked packaging rows reprice as Proportional(_piece,
        /// units), and it is replaced by UpdatePieceBasis or, on the piece row, by its own price
        /// edits.
        /// </summary>
        private decimal _piece;
        /// <summary>
        /// Used only as the last argument to PackagingListRule.PriceForMargin.
        /// </summary>
        private readonly decimal _step;
        /// <summary>
        /// When true, CanLock is false, price and margin are read-only, and the constructor
        /// discards any incoming margin lock or price lock.
        /// </summary>
        private readonly bool _readOnlyPricing;
        private readonly Action _changed;
        /// <summary>
        /// Receives the row and the requested sales and purchases flags; the commands discard its
        /// result, so the row's flags change only when the owner calls ApplyVisibility.
        /// </summary>
        private readonly Func<PackagingRowViewModel, bool, bool, bool> _trySetVisibility;
        private readonly Action<decimal> _pieceChanged;
        /// <summary>
        /// Non-null exactly when IsLocked is true; every path that sets or clears one also sets or
        /// clears the other.
        /// </summary>
        private decimal? _lockedMargin;

        private string _unitsText;
        private string _priceText;
        private string _marginText;
        private string _barcode;
        private bool _isDefault;
        private bool _isDefaultPurchases;
        private bool _isLocked;
        private bool _isPriceLocked;
        private bool _isLoss;

        public PackagingRowViewModel(int id, bool isPiece, int? units, decimal? price, string barcode,
            bool isDefault, bool showInSales, bool showInPurchases, decimal? lockedMargin, bool priceLocked,
            decimal purchase, decimal piece, decimal step, bool readOnlyPricing, Action changed,
            Func<PackagingRowViewModel, bool, bool, bool> trySetVisibility, bool isDefaultPurchases = false,
            Action<decimal> pieceChanged = null)
        {
            Id = id;
            IsPiece = isPiece;
            _purchase = purchase;
            _piece = piece;
            _step = step;
            _readOnlyPricing = readOnlyPricing;
            _changed = changed;
            _trySetVisibility = trySetVisibility;
            _pieceChanged = pieceChanged;

            // The piece row always has one unit, while a packaging row with no unit count starts
            // blank, and blank text later fails TryUnits.
            _unitsText = isPiece ? "1" : (units?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
            // The piece row falls back to the piece price when no price is given; a packaging row
            // without a price stays blank, so its margin is blank too.
            _priceText = isPiece
                ? Money(price ?? piece)
                : (price.HasValue ? Money(price.Value) : string.Empty);
            _barcode = barcode ?? string.Empty;
            _isDefault = isDefault;
            _isDefaultPurchases = isDefaultPurchases;
            ShowInSales = showInSales;
            ShowInPurchases = showInPurchases;
            // The two locks exclude each other: a margin lock wins over a price lock, and
            // read-only pricing clears both, so lockedMargin 20 with priceLocked true gives
            // IsLocked true and IsPriceLocked false.
            _lockedMargin = readOnlyPricing ? null : lockedMargin;
            _isLocked = _lockedMargin.HasValue;
            _isPriceLocked = !readOnlyPricing && !_isLocked && priceLocked;
            _marginText = string.Empty;
            // Margin text is never taken from input at construction; it is always computed from
            // the price and units.
            RefreshMargin();

            // تبديل الظهور يسرى فوراً (زر التعديل) — لا يمرّ بالحفظ.
            ToggleSalesCommand = new RelayCommand(_ =>
                _ = _trySetVisibility(this, !ShowInSales, ShowInPurchases));
            TogglePurchasesCommand = new RelayCommand(_ =>
                _ = _trySetVisibility(this, ShowInSales, !ShowInPurchases));
        }

        public int Id { get; }
        public bool IsPiece { get; }
        public bool CanLock => !_readOnlyPricing;
        /// <summary>صف القطعة لا يُحذف.</summary>
        public bool CanDelete => !IsPiece;
        public bool IsUnitsReadOnly => IsPiece;
        public bool IsPriceReadOnly => _readOnlyPricing || IsLocked;
        public bool IsMarginReadOnly => _readOnlyPricing || IsLocked;
        /// <summary>ربحية الصف ثابتة: تتغيّر المبيعات تتبعها بين حدَّي تَسعيرها.</summary>
        public decimal? LockedMargin => _lockedMargin;
        public string LockedMarginText => _lockedMargin.HasValue ? Percent(_lockedMargin.Value) : string.Empty;

        public string UnitsText
        {
            get => _unitsText;
            set
            {
                // The piece row's units stay fixed at 1, so assignments are ignored without
                // raising a change.
                if (IsPiece) return;
                if (!SetProperty(ref _unitsText, value)) return;
                // Only valid positive units reprice. A margin lock recomputes the price at the
                // locked margin, a price lock keeps the price, and otherwise the price scales from
                // the piece price. Invalid text is still stored and reported through _changed, but
                // price and margin stay as they were.
                if (TryUnits(value, out var units) && units > 0)
                {
                    if (IsLocked)
                        SetPriceSilently(PackagingListRule.PriceForMargin(_purchase, units, _lockedMargin.GetValueOrDefault(), _step));
                    else if (!IsPriceLocked)
                        SetPriceSilently(PackagingListRule.Proportional(_piece, units));
                    RefreshMargin();
                }
                _changed();
            }
        }

        public string PriceText
        {
            get => _priceText;
            set
            {
                // Writes are dropped silently while pricing is read-only or margin-locked, so a
                // bound editor cannot override a locked price.
                if (IsPriceReadOnly) return;
                if (!SetProperty(ref _priceText, value)) return;
                // A parsed non-negative price may become a manual price lock, and on the piece row
                // it becomes the new piece basis pushed to the owner. Unparsable text is kept as
                // typed, and RefreshMargin then blanks the margin.
                if (TryMoney(value, out var price) && price >= 0)
                {
                    LockPriceIfManual(price);
                    NotifyPieceChanged(price);
                }
                RefreshMargin();
                _changed();
            }
        }

        public string MarginText
        {
            get => _marginText;
            set
            {
                // Typing a margin sets the price, not the other way round; read-only or
                // margin-locked rows ignore it.
                if (IsMarginReadOnly) return;
                if (!SetProperty(ref _marginText, value)) return;
                // Needs a non-negative margin, valid units and a value from PriceForMargin.
                // RefreshMargin is not called here, so the user's margin text stays as typed
                // instead of being rewritten from the computed price.
                if (TryMoney(value, out var margin) && margin >= 0
                    && TryUnits(IsPiece ? "1" : _unitsText, out var units) && units > 0
                    && PackagingListRule.PriceForMargin(_purchase, units, margin, _step) is decimal price)
                {
                    SetPriceSilently(price);
                    LockPriceIfManual(price);
                    NotifyPieceChanged(price);
                    IsLoss = false;
                }
                _changed();
            }
        }

        public string Barcode
        {
            get => _barcode;
            // Only an actual change reaches the owner through _changed.
            set { if (SetProperty(ref _barcode, value)) _changed(); }
        }

        public bool IsDefault
        {
            get => _isDefault;
            // Unlike the priced fields, the two default flags do not call _changed when set.
            set => SetProperty(ref _isDefault, value);
        }

        public bool IsDefaultPurchases
        {
            get => _isDefaultPurchases;
            set => SetProperty(ref _isDefaultPurchases, value);
        }

        /// <summary>
        /// IsPriceReadOnly, IsMarginReadOnly and LockedMarginText depend on this flag, so each is
        /// re-raised whenever it changes.
        /// </summary>
        public bool IsLocked { get => _isLocked; private set { if (!SetProperty(ref _isLocked, value)) return; OnPropertyChanged(nameof(IsPriceReadOnly)); OnPropertyChanged(nameof(IsMarginReadOnly)); OnPropertyChanged(nameof(LockedMarginText)); } }
        public bool IsPriceLocked { get => _isPriceLocked; private set => SetProperty(ref _isPriceLocked, value); }
        public bool IsLoss { get => _isLoss; private set => SetProperty(ref _isLoss, value); }
        public bool ShowInSales { get; private set; }
        public bool ShowInPurchases { get; private set; }
        public ICommand ToggleSalesCommand { get; }
        public ICommand TogglePurchasesCommand { get; }

        /// <summary>يطبّق الظهور المحسوب دون إطلاق إعادة الحفظ.</summary>
        public void ApplyVisibility(bool sales, bool purchases)
        {
            // Assigns directly instead of through SetProperty, so both notifications and _changed
            // fire even when the values are unchanged.
            ShowInSales = sales;
            ShowInPurchases = purchases;
            OnPropertyChanged(nameof(ShowInSales));
            OnPropertyChanged(nameof(ShowInPurchases));
            _changed();
        }

        /// <summary>
        /// زر القفل: النسبة الظاهرة تصبح ربحية الصف الثابتة — تُقرأ من شاشة الشراء
        /// ولا يُسمح بكتابتها لاحقاً (الصف يحسبها من هامشه).
        /// يُرجع سبب الرفض أو null عند النجاح.
        /// </summary>
        public string ToggleLock()
        {
            if (!CanLock) return null;
            // Unlocking clears the margin and returns a packaging row's price to the proportional
            // piece basis.
            if (IsLocked)
            {
                IsLocked = false;
                _lockedMargin = null;
                OnPropertyChanged(nameof(LockedMarginText));
                ResetToProportional();
                _changed();
                return null;
            }
            // Locking needs a positive purchase cost and a parsable non-negative margin taken from
            // the current margin text; on failure a message for the UI is returned and nothing
            // changes.
            if (_purchase <= 0) return "سعر شراء الصنف صفر — سجّله أولاً ثم أقفل النسبة";
            if (!TryMoney(_marginText, out var margin)) return "اكتب نسبة الربح أولاً";
            if (margin < 0) return "النسبة لا تكون سالبة";
            // Rounded to two places; the visible margin uses at most one decimal, so a displayed
            // 12.5 is stored as 12.50.
            _lockedMargin = Math.Round(margin, 2);
            // The price lock is cleared before the margin lock is set, so the two locks never hold
            // together.
            IsPriceLocked = false;
            IsLocked = true;
            RepriceFromLock();
            _changed();
            return null;
        }

        /// <summary>
        /// زر «حدّد السعر»: قفل يدوي — ربحية الصف تتبع هذا السعر
        /// يثابر على السعر والنسبة في الحفظ.
        /// </summary>
        public string TogglePriceLock()
        {
            if (!CanLock) return null;
            if (IsPriceLocked)
            {
                IsPriceLocked = false;
                ResetToProportional();
                _changed();
                return null;
            }
            // A price lock replaces any margin lock; the current price text must parse and must
            // not be negative.
            if (!TryMoney(_priceText, out var price)) return "اكتب سعر البيع أولاً";
            if (price < 0) return "سعر البيع لا يكون سالباً";
            if (IsLocked)
            {
                _lockedMargin = null;
                IsLocked = false;
                OnPropertyChanged(nameof(LockedMarginText));
            }
            IsPriceLocked = true;
            RefreshMargin();
            _changed();
            return null;
        }

        /// <summary>ضبط نسبة ربح الصف المقفول من إدارة حدود الربح (الشاشة قابلة للضغط).</summary>
        public string SetLockedMargin(decimal margin)
        {
            // Returns null and does nothing when the row is not margin-locked, so callers cannot
            // tell a skipped call from a successful one.
            if (!IsLocked || !CanLock) return null;
            if (margin < 0) return "النسبة لا تكون سالبة";
            if (_purchase <= 0) return "سعر شراء الصنف صفر — سجّله أولاً";
            _lockedMargin = Math.Round(margin, 2);
            OnPropertyChanged(nameof(LockedMarginText));
            RepriceFromLock();
            _changed();
            return null;
        }

        /// <summary>يعيد حساب السعر من ربحية الصف الثابتة وعدد قطعه.</summary>
        private void RepriceFromLock()
        {
            // On the piece row _unitsText is always "1", so the piece row reprices here as well.
            if (_lockedMargin is decimal margin && TryUnits(_unitsText, out var units) && units > 0)
                SetPriceSilently(PackagingListRule.PriceForMargin(_purchase, units, margin, _step));
            RefreshMargin();
        }

        /// <summary>إلغاء قفل ولا قفل: السعر يعود إلى أساس القطعة الحالي.</summary>
        private void ResetToProportional()
        {
            // The piece row has no proportional basis, so its price is kept and only its margin is
            // recomputed.
            if (IsPiece) { RefreshMargin(); return; }
            if (TryUnits(_unitsText, out var units) && units > 0)
                SetPriceSilently(PackagingListRule.Proportional(_piece, units));
            RefreshMargin();
        }

        /// <summary>قفل السعر: أي تغيير يدوي لصف تعبئة في السعر يصير قفلاً يدوياً.</summary>
        private void LockPriceIfManual(decimal price)
        {
            // Only unlocked packaging rows can turn a price edit into a lock. A price equal to the
            // proportional value does not lock, so retyping the computed price keeps the row
            // following the piece.
            if (!CanLock || IsLocked || IsPriceLocked || IsPiece) return;
            if (TryUnits(_unitsText, out var units) && units > 0 && price != PackagingListRule.Proportional(_piece, units))
                IsPriceLocked = true;
        }

        /// <summary>تغيير سعر القطعة (يدوياً أو من أي صف تعبئة) يعيد حساب أسعار الصفوف غير المقفولة.</summary>
        private void NotifyPieceChanged(decimal price)
        {
            // Only the piece row's price becomes the basis; packaging rows never move _piece from
            // here.
            if (!IsPiece) return;
            _piece = price;
            _pieceChanged?.Invoke(price);
        }

        /// <summary>
        /// إعادة أساس الأسعار: سعر القطعة يتبع شراء الصنف (من المهايأة) و«سعر قطعة التعبئة».
        /// صف التعبئة المقفول على ربح يتبع التغيير تلقائياً؛ المقفول على ربح ثابت يحسب ما بين حديه.
        /// </summary>
        public void UpdatePieceBasis(decimal piece)
        {
            // The piece row only stores the basis; its own price text is left as it is.
            if (IsPiece)
            {
                _piece = piece;
                return;
            }

            _piece = piece;
            // Locked rows keep their price text; only their margin is recomputed.
            if (IsLocked || IsPriceLocked)
            {
                RefreshMargin();
                return;
            }
            if (TryUnits(_unitsText, out var units) && units > 0)
                SetPriceSilently(PackagingListRule.Proportional(_piece, units));
            RefreshMargin();
        }

        public bool TryUnitsValue(out int units)
            => TryUnits(IsPiece ? "1" : _unitsText, out units);

        /// <summary>يبني صف التغليف ويُرجع سبب فشل التحويل. حقول الظهور تخرج بقيمها الفعلية دائماً.</summary>
        public bool TryToPackRow(int number, out PackRow row, out string error)
        {
            row = null;
            error = null;
            // The piece row always reports 1 unit; number is used only to label the error message.
            if (!TryUnitsValue(out var units) || units < 1)
            {
                error = $"الصفّ {number}: عدد القطع رقم صحيح";
                return false;
            }
            if (!TryMoney(_priceText, out var price))
            {
                error = IsPiece ? "سعر بيع القطعة رقم" : $"التعبئة {units}: سعر البيع رقم";
                return false;
            }
            // Only the active lock is exported: the locked margin only while IsLocked, and the
            // price-lock flag only when no margin lock is set.
            row = new PackRow(Id, units, price, Barcode, IsDefault, ShowInSales, ShowInPurchases,
                IsLocked ? _lockedMargin : null, IsPriceLocked && !IsLocked, IsDefaultPurchases);
            return true;
        }

        private void SetPriceSilently(decimal? price)
        {
            // A null from a PackagingListRule call leaves the price as it was.
            if (price is not decimal value) return;
            // Writes the backing field to bypass the PriceText setter's read-only check and lock
            // logic, then raises PriceText so bindings still update; on the piece row the new
            // price also becomes the basis.
            _priceText = Money(value);
            OnPropertyChanged(nameof(PriceText));
            NotifyPieceChanged(value);
        }

        private void RefreshMargin()
        {
            // Writes the backing field so the MarginText setter is not re-entered; IsLoss is true
            // only for a computed negative margin, and blank margins clear it.
            if (TryUnits(IsPiece ? "1" : _unitsText, out var units) && units > 0
                && TryMoney(_priceText, out var price)
                && PackagingListRule.MarginOf(_purchase, units, price) is decimal margin)
            {
                _marginText = Percent(margin);
                IsLoss = margin < 0;
            }
            else
            {
                _marginText = string.Empty;
                IsLoss = false;
            }
            OnPropertyChanged(nameof(MarginText));
        }

        /// <summary>
        /// Money always shows two decimals with a dot, so 5 becomes "5.00"; Percent shows at most
        /// one, so 12.34 becomes "12.3".
        /// </summary>
        private static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
        private static string Percent(decimal value) => value.ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>
        /// Integer style allows a leading sign, so "-3" parses, and callers reject it through their
        /// units &gt; 0 checks.
        /// </summary>
        public static bool TryUnits(string text, out int units)
            => int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out units);

        public static bool TryMoney(string text, out decimal value)
        {
            // Both the Arabic comma and the Latin comma become decimal points before parsing, so
            // "12,5" and "12،5" both read as 12.5.
            var normalized = (text ?? string.Empty).Trim().Replace('،', '.').Replace(',', '.');
            return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }
    }
    /// <summary>
    /// صف هاتف في نافذة الهواتف المقترنة — يغلّف نموذج StocktakeDevice مع ترجمة
    /// عربية للحالة والتسمية، ويحمل أمر الفصل بنفسه (أمر الشاشة مشترك) لكي يتلوّن
    /// زر الفصل بمجرد تفعيله.
    /// </summary>
    public class PhoneRow : BaseViewModel
    {
        /// <summary>
        /// Properties read the device live but raise no change notifications; only IsRevoking does.
        /// </summary>
        private readonly pos_app.Models.StocktakeDevice _device;
        private bool _isRevoking;

        public PhoneRow(pos_app.Models.StocktakeDevice d, StocktakePhonesDialogViewModel parent)
        {
            _device = d;
            // The row holds the parent's shared command instances rather than its own.
            RevokeCommand = parent.RevokeCommand;
            RoleCommand = parent.RoleCommand;
        }

        public int Id => _device.Id;
        public string Name => _device.Name;
        public bool IsSupervisor => _device.IsSupervisor;

        /// <summary>شارة: المشرف فقط — العدّاد بلا شارة.</summary>
        public string RoleBadge => _device.IsSupervisor ? "مشرف" : string.Empty;

        /// <summary>نصّ زر الدور ينعكس: من هو مشرف يرى «اجعله عدّاداً» والعكس.</summary>
        public string RoleButtonText => _device.IsSupervisor ? "اجعله عدّاداً" : "اجعله مشرفاً";

        public ICommand RoleCommand { get; }
        /// <summary>
        /// A blank or whitespace label falls back to a fixed placeholder text.
        /// </summary>
        public string DeviceLabel => string.IsNullOrWhiteSpace(_device.DeviceLabel) ? "جهاز غير معروف" : _device.DeviceLabel;
        public string Ip => _device.IpAddress ?? string.Empty;
        public int CountsSaved => _device.CountsSaved;
        public bool IsRevoked => _device.IsRevoked;

        public string CountsText => _device.CountsSaved == 0 ? "لم يعدّ بعد" : $"عدّ {_device.CountsSaved} صنفاً";
        public string RevokeText => _device.IsRevoked ? "إعادة" : "فصل";

        // نشط الآن = متصل فعلياً (آخر مزامنة خلال ٣ دقائق) وليس مجرد «مقترن حياً».
        public string StateText  => _device.IsRevoked ? "مفصول" : (Recent(_device.LastSeenAt) ? "نشط الآن" : "متوقّف");
        /// <summary>
        /// The colour follows the same three states as StateText: revoked first, then recent
        /// activity.
        /// </summary>
        public string StateColor => _device.IsRevoked ? "#DC2626" : (Recent(_device.LastSeenAt) ? "#10B981" : "#9CA3AF");

        public string LastSeenText
        {
            get
            {
                // Falls back to the pairing time when the device has never been seen.
                var t = _device.LastSeenAt ?? _device.PairedAt;
                // Compared against local DateTime.Now; a timestamp in the future gives a negative
                // span and reads as "now".
                var ago = DateTime.Now - t;
                // Values are truncated: 119 seconds gives 1.98 minutes, which shows as 1 minute,
                // and anything from 24 hours on shows the absolute timestamp.
                if (ago.TotalSeconds < 90)   return "الآن";
                if (ago.TotalMinutes < 60)   return $"قبل {(int)ago.TotalMinutes} دقيقة";
                if (ago.TotalHours < 24)     return $"قبل {(int)ago.TotalHours} ساعة";
                return t.ToString("yyyy-MM-dd HH:mm");
            }
        }

        /// <summary>
        /// Active means seen less than 3 minutes ago; a null timestamp is never recent.
        /// </summary>
        private static bool Recent(DateTime? t) => t.HasValue && (DateTime.Now - t.Value).TotalMinutes < 3;

        public bool IsRevoking { get => _isRevoking; set => SetProperty(ref _isRevoking, value); }
        public ICommand RevokeCommand { get; }
    }

    /// <summary>
    /// صف رمز في نافذة رموز الصنف: عليه الرمز والاسم معاً، ويبلّغ عن تعديل أيّهما فوراً.
    /// </summary>
    public class ProductBarcodeRow : BaseViewModel
    {
        /// <summary>
        /// The flag is true for a barcode edit and false for a name edit.
        /// </summary>
        private readonly Action<ProductBarcodeRow, bool> _onEdited;
        /// <summary>
        /// True only inside Sync, so programmatic updates do not count as user edits.
        /// </summary>
        private bool _suppress;
        private int _number;
        private string _barcode;
        private string _name;

        public ProductBarcodeRow(int variantId, string barcode, string name, bool isOwn,
            Action<ProductBarcodeRow, bool> onEdited, bool isNew = false)
        {
            IsNew = isNew;
            VariantId = variantId;
            _barcode = barcode ?? string.Empty;
            _name = name ?? string.Empty;
            // Saved values start equal to the initial ones, so a new row counts as unedited.
            SavedBarcode = _barcode;
            SavedName = _name;
            IsOwn = isOwn;
            _onEdited = onEdited;
        }

        public int VariantId { get; }
        public bool IsNew { get; }

        public int Number
        {
            get => _number;
            set => SetProperty(ref _number, value);
        }

        /// <summary>رمز النظام: لا يُحذف من هنا.</summary>
        public bool IsOwn { get; private set; }

        /// <summary>
        /// Has no notification of its own; Sync raises it when IsOwn changes.
        /// </summary>
        public bool CanDelete => !IsOwn;

        /// <summary>
        /// Changed only by Sync, which also runs for Revert.
        /// </summary>
        public string SavedBarcode { get; private set; }
        public string SavedName { get; private set; }

        /// <summary>
        /// تحديث يعتمد على هوية الصف لا موقعه في القائمة — بعد أن تعيد القائمة نفسها
        /// ترتيب الصفوف قد يكون نفس الفهرس لغير الصف المقصود.
        /// </summary>
        public void Sync(string barcode, string name, bool isOwn)
        {
            // Setters still raise property notifications, but _onEdited is skipped; the finally
            // block resets the flag even if a handler throws.
            _suppress = true;
            try
            {
                Barcode = barcode ?? string.Empty;
                Name = name ?? string.Empty;
                // The synced values become the saved baseline, so the row counts as unedited
                // afterwards.
                SavedBarcode = _barcode;
                SavedName = _name;
                if (IsOwn != isOwn)
                {
                    IsOwn = isOwn;
                    OnPropertyChanged(nameof(IsOwn));
                    OnPropertyChanged(nameof(CanDelete));
                }
                // Placeholder depends on Barcode, but the Barcode setter never raises it, so it
                // refreshes only here.
                OnPropertyChanged(nameof(Placeholder));
            }
            finally
            {
                _suppress = false;
            }
        }

        /// <summary>يُعيد حقل صفّ تعارض إلى ما كان عليه في الحفظ الأخير.</summary>
        public void Revert(bool barcodeField)
        {
            var savedBarcode = SavedBarcode;
            var savedName = SavedName;
            Sync(
                barcodeField ? SavedBarcode : Barcode,
                barcodeField ? Name : SavedName,
                IsOwn);
            SavedBarcode = savedBarcode;
            SavedName = savedName;
        }

        public string Barcode
        {
            get => _barcode;
            set
            {
                // Null is normalized to empty before comparing, so setting null on an empty
                // barcode is not a change.
                if (!SetProperty(ref _barcode, value ?? string.Empty)) return;
                if (_suppress) return;
                _onEdited?.Invoke(this, true);
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                if (!SetProperty(ref _name, value ?? string.Empty)) return;
                if (_suppress) return;
                _onEdited?.Invoke(this, false);
            }
        }

        /// <summary>
        /// Has no change notification of its own; only Sync raises it.
        /// </summary>
        public string Placeholder => VariantFlavorHelper.BarcodeTail(Barcode, 4);
    }
}
