/*
 * Models one editable item row inside a saved-document edit. The row keeps the saved quantity and
 * price next to their formatted text, and parses any edited text back into numbers. Its total
 * comes from DocumentEditPlanner.LineTotal for the row's kind. A change to quantity, price, reason
 * or packaging raises the matching property notifications and then calls the owner's changed
 * callback, so the surrounding edit can recompute. Rows built by New also carry pack options and a
 * chosen index, and SwitchPackaging cycles through these options, replacing the packaging and
 * price.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using pos_app.Models;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.DocumentEdit;
using pos_app.Shared.Services;

namespace pos_app.Shared.Dialogs.DocumentEdit
{
    /// <summary>
    /// سطر صنف داخل تعديل المستند، مع تبديل التعبئة في الأسطر الجديدة.
    /// </summary>
    public sealed class EditLineViewModel : Shared.Base.BaseViewModel
    {
        private readonly string _kind;
        private readonly Action _changed;
        /// <summary>
        /// The saved quantity is kept unrounded beside its display text. Quantity returns this
        /// exact value until the text is edited, so an unedited row never passes through the
        /// three-decimal rounding of the text.
        /// </summary>
        private readonly double _savedQuantity;
        private readonly string _savedQuantityText;
        /// <summary>
        /// These two fields are not readonly because SwitchPackaging replaces them with the newly
        /// chosen option's price.
        /// </summary>
        private decimal _savedPrice;
        private string _savedPriceText;
        private string _quantityText;
        private string _priceText;
        private int? _packagingId;
        private string _packagingName = "قطعة";
        private int _packagingUnits = 1;
        private string? _reason;

        /// <summary>التعبئات المعروضة عند فتح صنف جديد. فارغة = لا يُسمَح بفتح الاختيار.</summary>
        private IReadOnlyList<EditPackOption> _packOptions = [];

        /// <summary>
        /// مؤشّر التعبئة المختارة في <see cref="_packOptions"/>؛ يتغيّر مع كل تبديل.
        /// </summary>
        private int _packIndex;

        public string Name { get; init; } = string.Empty;

        public EditLineViewModel(string kind, Action changed,
            double quantity, decimal price)
        {
            _kind = kind;
            _changed = changed;
            _savedQuantity = quantity;
            _savedPrice = price;
            // "0.###" with the invariant culture shows at most three decimals. For example, 2.5
            // becomes "2.5" and 1.2345 becomes "1.235", while the stored saved value stays 1.2345.
            _quantityText = _savedQuantityText =
                quantity.ToString("0.###", CultureInfo.InvariantCulture);
            _priceText = _savedPriceText =
                price.ToString("0.###", CultureInfo.InvariantCulture);
            SwitchPackagingCommand = new Shared.Base.RelayCommand(_ => SwitchPackaging());
        }

        /// <summary>
        /// Builds an unsaved row: LineId stays null, quantity starts at 1 and price comes from
        /// options[chosen]. chosen must be a valid index into options, or the indexer throws.
        /// DamagedGoods rows start with a preset reason.
        /// </summary>
        public static EditLineViewModel New(string kind, Action changed,
            Shared.Services.DocumentEdit.EditProductState product,
            IReadOnlyList<EditPackOption> options, int chosen)
        {
            var option = options[chosen];
            return new EditLineViewModel(kind, changed, 1, option.Price)
            {
                ProductId = product.Id,
                Name = product.Name,
                PackagingId = option.Id,
                PackagingName = option.Name,
                PackagingUnits = option.Units,
                _reason = kind == "DamagedGoods"
                    ? "انتهاء الصلاحية"
                    : null,
                _packOptions = options,
                _packIndex = chosen
            };
        }

        public int? LineId { get; init; }
        public int? ProductId { get; init; }
        public int? PackagingId
        {
            get => _packagingId;
            init => _packagingId = value;
        }

        public string PackagingName
        {
            get => _packagingName;
            init => _packagingName = value;
        }

        public int PackagingUnits
        {
            get => _packagingUnits;
            init => _packagingUnits = value;
        }

        public bool IsLocked { get; init; }

        public string? Reason
        {
            get => _reason;
            // The owner is notified only when SetProperty reports an actual change.
            set { if (SetProperty(ref _reason, value)) _changed(); }
        }

        public IReadOnlyList<string> Reasons => DamageReasons.All;
        /// <summary>
        /// New never sets LineId, so every row it builds counts as new.
        /// </summary>
        public bool IsNew => LineId == null;
        public bool CanEdit => !IsLocked;

        public string PackagingText =>
            PackagingUnits > 1
                ? $"{PackagingName} ({PackagingUnits})"
                : PackagingName;

        public string RowTip => IsLocked
            ? "كرت شحن أو سطرٌ بلا صنف في المخزون: لا يُعدَّل ولا يُحذف"
            : (IsNew ? "صنفٌ مضاف — يُحفظ مع التعديل" : string.Empty);

        /// <summary>زر التحكم بالتعبئات على السطر الجديد.</summary>
        public System.Windows.Input.ICommand SwitchPackagingCommand { get; }

        /// <summary>
        /// الاختيار ممكن فقط في الأسطر الجديدة لصنفٍ فيه معاملان أو أكثر.
        /// </summary>
        public bool CanSwitchPackaging => IsNew && _packOptions.Count > 1;

        /// <summary>
        /// معامل السطر لا يُغيَّر: السطر موجود، أو الصنف فيه تعبئة واحدة.
        /// </summary>
        public bool IsPackagingFixed => !CanSwitchPackaging;

        public string PackagingTip =>
            "اضغط لتبديل التعبئة: " + string.Join(
                " · ", _packOptions.Select(o => o.Text));

        /// <summary>
        /// Moves to the next option and wraps at the end: with three options at index 2, the next
        /// index is (2+1)%3 = 0. Packaging fields are written to their backing fields, so
        /// notifications are raised by hand. Refresh then updates the total and tells the owner.
        /// </summary>
        private void SwitchPackaging()
        {
            if (!CanSwitchPackaging)
                return;
            _packIndex = (_packIndex + 1) % _packOptions.Count;
            var option = _packOptions[_packIndex];
            _packagingId = option.Id;
            _packagingName = option.Name;
            _packagingUnits = option.Units;
            // Both saved price and saved text are replaced, so a price typed before the switch is
            // discarded and Price returns the option price exactly. The quantity text is kept as
            // typed.
            _savedPrice = option.Price;
            _priceText = _savedPriceText =
                option.Price.ToString("0.###", CultureInfo.InvariantCulture);
            OnPropertyChanged(nameof(PackagingId));
            OnPropertyChanged(nameof(PackagingName));
            OnPropertyChanged(nameof(PackagingUnits));
            OnPropertyChanged(nameof(PackagingText));
            OnPropertyChanged(nameof(PriceText));
            Refresh();
        }

        public string QuantityText
        {
            get => _quantityText;
            // A null from the binding is stored as empty text, and only a real change refreshes
            // the total.
            set { if (SetProperty(ref _quantityText, value ?? string.Empty)) Refresh(); }
        }

        public string PriceText
        {
            get => _priceText;
            set { if (SetProperty(ref _priceText, value ?? string.Empty)) Refresh(); }
        }

        /// <summary>
        /// While the text still equals the saved text, the unrounded saved quantity is returned.
        /// Otherwise the text is parsed by MoneyInput as a decimal and converted to double, and
        /// text that fails to parse counts as 0.
        /// </summary>
        public double Quantity =>
            _quantityText == _savedQuantityText
                ? _savedQuantity
                : (MoneyInput.TryParse(_quantityText, out var quantity)
                    ? (double)quantity
                    : 0);

        public decimal Price =>
            _priceText == _savedPriceText
                ? _savedPrice
                : (MoneyInput.TryParse(_priceText, out var price)
                    ? price
                    : 0);

        /// <summary>
        /// The row kind is passed along, so the planner decides how the total is formed for each
        /// kind.
        /// </summary>
        public decimal Total =>
            DocumentEditPlanner.LineTotal(_kind, Quantity, Price);

        public string TotalText =>
            Total.ToString("N2", CultureInfo.InvariantCulture);

        /// <summary>
        /// Total and TotalText are computed properties, so they are raised explicitly before the
        /// owner is told of the change.
        /// </summary>
        private void Refresh()
        {
            OnPropertyChanged(nameof(Total));
            OnPropertyChanged(nameof(TotalText));
            _changed();
        }
    }
}
