/*
 * One stock item in Products: barcode, name, stock quantity, unit prices, flags and the expiry date
 * kept as three parts, with its optional Category, packagings and variants. The unmapped members
 * are filled on loaded objects: the packaging summary (LargestPackaging...), the sales pulse
 * copied by ProductPulseFields, and the status derived from it through ProductStatusRule. Views
 * edit IsSelected, Quantity and prices, so those raise PropertyChanged.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;
using pos_app.Shared.Helpers;

namespace pos_app.Models
{
    public class Product : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        public int Id { get; set; }

        private string _barcode = string.Empty;
        public string Barcode { get => _barcode; set => Set(ref _barcode, value); }

        private string _name = string.Empty;
        public string Name { get => _name; set => Set(ref _name, value); }

        private double _quantity;
        /// <summary>Stock in pieces; a change also moves the value and status members.</summary>
        public double Quantity
        {
            get => _quantity;
            set
            {
                if (!Set(ref _quantity, value)) return;
                OnPropertyChanged(nameof(TotalValue));
                OnPropertyChanged(nameof(IsLowStock));
                OnPropertyChanged(nameof(StatusKind));
            }
        }

        private decimal _purchasePrice;
        public decimal PurchasePrice
        {
            get => _purchasePrice;
            set
            {
                if (!Set(ref _purchasePrice, value)) return;
                OnPropertyChanged(nameof(ProfitMargin));
                OnPropertyChanged(nameof(ProfitPercentage));
                OnPropertyChanged(nameof(TotalValue));
            }
        }

        private decimal _salePrice;
        public decimal SalePrice
        {
            get => _salePrice;
            set
            {
                if (!Set(ref _salePrice, value)) return;
                OnPropertyChanged(nameof(ProfitMargin));
                OnPropertyChanged(nameof(ProfitPercentage));
            }
        }

        public bool IsActive { get; set; } = true;

        private bool _isQuick;
        public bool IsQuick { get => _isQuick; set => Set(ref _isQuick, value); }

        public string? QuickMenuColor { get; set; } = "#3498db";
        public int RowNumber { get; set; }
        public int? ExpiryDay { get; set; }
        public int? ExpiryMonth { get; set; }
        public int? ExpiryYear { get; set; }
        public int? ExpiryReminderDays { get; set; }
        public int ReorderBoxes { get; set; } = 1;
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public DateTime? DeletedAt { get; set; }
        public int? CategoryId { get; set; }
        public double? MinimumQuantity { get; set; }
        public bool IsGrouped { get; set; }
        public string? GroupName { get; set; }
        public bool IsFixedPrice { get; set; }
        public int? MobileUserId { get; set; }
        public string? MobileUserName { get; set; }

        public virtual Category? Category { get; set; }
        public virtual ICollection<ProductPackaging> Packagings { get; set; } = new List<ProductPackaging>();
        public virtual ICollection<ProductVariant> Variants { get; set; } = new List<ProductVariant>();

        // ---- prices and stock (not stored) ----

        /// <summary>Profit of one piece: sale price less purchase price.</summary>
        [NotMapped]
        public decimal ProfitMargin => SalePrice - PurchasePrice;

        /// <summary>Profit as a percentage of the purchase price; 0 when there is no purchase price.</summary>
        [NotMapped]
        public double ProfitPercentage => PurchasePrice > 0 ? (double)((SalePrice - PurchasePrice) / PurchasePrice * 100m) : 0d;

        /// <summary>Stock value at purchase price.</summary>
        [NotMapped]
        public decimal TotalValue => (decimal)Quantity * PurchasePrice;

        [NotMapped]
        public bool IsLowStock => MinimumQuantity.HasValue && Quantity <= MinimumQuantity.Value;

        [NotMapped]
        public bool IsStockLow => ProductStatusRule.IsStockLow(Quantity, MinimumQuantity);

        private bool _isSelected;
        [NotMapped]
        public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

        [NotMapped]
        public int DisplayIndex { get; set; }

        // ---- packaging summary (filled by the inventory list and LargestPackFill) ----

        private int _largestPackaging = 1;
        /// <summary>Units in the product's largest packaging; 1 when it has none.</summary>
        [NotMapped]
        public int LargestPackaging { get => _largestPackaging; set => Set(ref _largestPackaging, value); }

        [NotMapped]
        public string? LargestPackagingName { get; set; }

        [NotMapped]
        public decimal LargestPackagingSalePrice { get; set; }

        [NotMapped]
        public bool LargestPackagingInPurchases { get; set; }

        [NotMapped]
        public int PackagingCount { get; set; }

        [NotMapped]
        public int BarcodeCount { get; set; } = 1;

        [NotMapped]
        public bool HasPackaging => LargestPackaging > 1;

        // ---- expiry ----

        /// <summary>
        /// The expiry date built from the three stored parts, or null when one is missing or they
        /// make no valid date. Setting it writes the three parts (null clears them).
        /// </summary>
        [NotMapped]
        public DateTime? ExpiryDate
        {
            get
            {
                if (ExpiryYear is not int y || ExpiryMonth is not int m || ExpiryDay is not int d) return null;
                if (y < 1 || y > 9999 || m < 1 || m > 12 || d < 1 || d > DateTime.DaysInMonth(y, m)) return null;
                return new DateTime(y, m, d);
            }
            set
            {
                ExpiryYear = value?.Year;
                ExpiryMonth = value?.Month;
                ExpiryDay = value?.Day;
            }
        }

        /// <summary>Days from today to the expiry date (negative once expired), or null without a date.</summary>
        [NotMapped]
        public int? DaysToExpiry => ExpiryDate is DateTime e ? (int)(e.Date - DateTime.Today).TotalDays : null;

        /// <summary>True when the product has a reminder and its expiry is within that many days or past.</summary>
        [NotMapped]
        public bool IsNearExpiry => ExpiryReminderDays.HasValue && DaysToExpiry is int days && days <= ExpiryReminderDays.Value;

        // ---- sales pulse (copied by ProductPulseFields) ----

        [NotMapped] public bool IsShortage { get; set; }
        [NotMapped] public int ProfitRank { get; set; }
        [NotMapped] public DateTime? LastSaleDate { get; set; }
        [NotMapped] public double DailyProfit { get; set; }
        [NotMapped] public decimal ProfitYear { get; set; }
        [NotMapped] public int SaleDaysYear { get; set; }
        [NotMapped] public double CoverDays { get; set; } = double.PositiveInfinity;
        [NotMapped] public double PurchasePriority { get; set; }
        [NotMapped] public decimal ProfitRecent { get; set; }
        [NotMapped] public int SaleDaysRecent { get; set; }
        [NotMapped] public DateTime? FirstSaleRecent { get; set; }
        [NotMapped] public decimal ProfitAll { get; set; }
        [NotMapped] public int SaleDaysAll { get; set; }
        [NotMapped] public DateTime? FirstSaleAll { get; set; }
        [NotMapped] public DateTime? LastPurchaseDate { get; set; }
        [NotMapped] public DateTime? LastCountDate { get; set; }
        [NotMapped] public DateTime? PulseAsOf { get; set; }
        [NotMapped] public decimal DeductedRecent { get; set; }
        [NotMapped] public double AvailableDays { get; set; }
        [NotMapped] public double Regularity { get; set; }
        [NotMapped] public double RankScore { get; set; }
        [NotMapped] public bool IsPromising { get; set; }
        [NotMapped] public double ForgottenRate { get; set; }
        [NotMapped] public double ExpectedDailyProfit { get; set; }
        [NotMapped] public int ShelfDays { get; set; }
        [NotMapped] public double ExpectedScore { get; set; }

        /// <summary>Set once ProductPulseFields has filled the pulse members.</summary>
        [NotMapped] public bool PulseApplied { get; set; }

        /// <summary>Tells the views that the pulse members and the status were refilled.</summary>
        public void NotifyPulseRefreshed()
        {
            OnPropertyChanged(nameof(StatusKind));
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(IsShortage));
            OnPropertyChanged(nameof(ProfitRank));
            OnPropertyChanged(nameof(DailyProfit));
            OnPropertyChanged(nameof(CoverDays));
            OnPropertyChanged(nameof(RankScore));
            OnPropertyChanged(nameof(ForgottenRate));
            OnPropertyChanged(nameof(ExpectedDailyProfit));
            OnPropertyChanged(nameof(LastSaleDate));
        }

        // ---- status (ProductStatusRule over the pulse) ----

        [NotMapped]
        public bool IsSellingNow => ProductStatusRule.IsSellingNow(LastSaleDate);

        [NotMapped]
        public bool IsProven => ProductStatusRule.IsProven(ProfitYear, DailyProfit, SaleDaysYear, LastSaleDate);

        /// <summary>The facts the status is resolved from.</summary>
        [NotMapped]
        public StatusFacts StatusFacts => new StatusFacts
        {
            ProfitYear = ProfitYear,
            DailyProfit = DailyProfit,
            SaleDaysYear = SaleDaysYear,
            LastSale = LastSaleDate,
            Quantity = Quantity,
            MinimumQuantity = MinimumQuantity,
            CreatedAt = CreatedAt == default ? null : CreatedAt,
            SalePrice = SalePrice,
            PurchasePrice = PurchasePrice,
            ProfitRecent = ProfitRecent,
            SaleDaysRecent = SaleDaysRecent,
            FirstSaleRecent = FirstSaleRecent,
            ProfitAll = ProfitAll,
            SaleDaysAll = SaleDaysAll,
            FirstSaleAll = FirstSaleAll,
            LastPurchase = LastPurchaseDate,
            LastCount = LastCountDate,
            AsOf = PulseAsOf,
            DeductedRecent = DeductedRecent,
            CoverDays = CoverDays
        };

        /// <summary>One of ProductStatusRule's labels, or NotComputed before the pulse is filled.</summary>
        [NotMapped]
        public string StatusKind => PulseApplied ? ProductStatusRule.Resolve(StatusFacts, DateTime.Now.Date) : ProductStatusRule.NotComputed;

        [NotMapped]
        public string StatusText => StatusKind;

        [NotMapped]
        public bool IsShortageStatus => StatusKind == ProductStatusRule.StatusShortage;

        [NotMapped]
        public bool HasForgottenRate => ForgottenRate > 0;

        [NotMapped]
        public string ForgottenText => HasForgottenRate ? ForgottenRate.ToString("0.#") : string.Empty;

        [NotMapped]
        public string StatusHint => StatusKind;

        [NotMapped]
        public string RankHint => ProfitRank > 0 ? ProfitRank.ToString() : string.Empty;
    }
}
