/*
 * One line of a customer return in ReturnItems: the packaging returned, its price and the purchase
 * price of one piece. On the open return the line also carries the packagings it can cycle through
 * and the stock seen.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;

namespace pos_app.Models
{
    public class ReturnItem : INotifyPropertyChanged, pos_app.Shared.Helpers.ICartLine
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        public int Id { get; set; }
        public int ReturnId { get; set; }
        public int ProductId { get; set; }
        public string ProductBarcode { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        private double _quantity = 1;
        public double Quantity
        {
            get => _quantity;
            set { if (Set(ref _quantity, value)) { OnPropertyChanged(nameof(Total)); OnPropertyChanged(nameof(ReturnedUnits)); OnPropertyChanged(nameof(Loss)); } }
        }
        private decimal _price;
        public decimal Price
        {
            get => _price;
            set { if (Set(ref _price, value)) { OnPropertyChanged(nameof(Total)); OnPropertyChanged(nameof(Loss)); } }
        }
        private decimal _purchasePrice;
        public decimal PurchasePrice
        {
            get => _purchasePrice;
            set { if (Set(ref _purchasePrice, value)) { OnPropertyChanged(nameof(Loss)); } }
        }
        public decimal? ServerSalePriceAtSync { get; set; }
        public decimal? ServerPurchasePriceAtSync { get; set; }
        public bool HasPriceVariance { get; set; }
        public string? VarianceFlag { get; set; }
        public DateTime CreatedAt { get; set; }
        private int? _packagingId;
        public int? PackagingId { get => _packagingId; set => Set(ref _packagingId, value); }
        private string? _packagingName = "قطعة";
        public string? PackagingName { get => _packagingName; set => Set(ref _packagingName, value); }
        private int _packagingUnits = 1;
        public int PackagingUnits
        {
            get => _packagingUnits;
            set { if (Set(ref _packagingUnits, value)) { OnPropertyChanged(nameof(ReturnedUnits)); OnPropertyChanged(nameof(Loss)); } }
        }
        public decimal DiscountShare { get; set; }

        public virtual Return? Return { get; set; }
        public virtual Product? Product { get; set; }

        /// <summary>Line total: quantity times the packaging price.</summary>
        [NotMapped]
        public decimal Total => (decimal)Quantity * Price;

        /// <summary>
        /// Profit given back by the return: the line total less the purchase cost of the pieces
        /// returned. A discount on the return may not exceed the sum of these.
        /// </summary>
        [NotMapped]
        public decimal Loss => Total - (decimal)ReturnedUnits * PurchasePrice;

        // ---- packaging choice on the open document (not stored) ----

        private int _currentPackagingIndex;
        private List<ProductPackaging> _availablePackagings = new List<ProductPackaging>();

        /// <summary>The product's packagings this line can switch between, in cycling order.</summary>
        [NotMapped]
        public List<ProductPackaging> AvailablePackagings
        {
            get => _availablePackagings;
            set { _availablePackagings = value ?? new List<ProductPackaging>(); OnPropertyChanged(); OnPropertyChanged(nameof(HasMultiplePackagings)); }
        }

        [NotMapped]
        public int CurrentPackagingIndex { get => _currentPackagingIndex; set => Set(ref _currentPackagingIndex, value); }

        [NotMapped]
        public bool HasMultiplePackagings => AvailablePackagings.Count > 1;

        /// <summary>Stock of the product in pieces when the line was filled.</summary>
        private double _stockQuantity;
        [NotMapped]
        public double StockQuantity { get => _stockQuantity; set => Set(ref _stockQuantity, value); }

        /// <summary>Pieces the line moves: quantity times the units of its packaging.</summary>
        [NotMapped]
        public double ReturnedUnits => Quantity * (PackagingUnits <= 0 ? 1 : PackagingUnits);

        /// <summary>Pieces on this line, summed over a product's other lines by CartLineRule.</summary>
        [NotMapped]
        public double BaseUnits => ReturnedUnits;

        /// <summary>Pieces of the same product on the document's other lines (CartLineRule.RefreshShares).</summary>
        private double _unitsOnOtherLines;
        [NotMapped]
        public double UnitsOnOtherLines { get => _unitsOnOtherLines; set => Set(ref _unitsOnOtherLines, value); }

        /// <summary>
        /// Moves the line to the next packaging of AvailablePackagings (wrapping to the first) and
        /// takes that packaging's name, units and price.
        /// </summary>
        public void CycleToNextPackaging()
        {
            if (AvailablePackagings.Count < 2) return;
            CurrentPackagingIndex = (CurrentPackagingIndex + 1) % AvailablePackagings.Count;
            ApplyPackaging(AvailablePackagings[CurrentPackagingIndex]);
        }

        private void ApplyPackaging(ProductPackaging p)
        {
            PackagingId = p.Id > 0 ? p.Id : null;
            PackagingName = p.Name;
            PackagingUnits = p.UnitsCount <= 0 ? 1 : p.UnitsCount;
            Price = p.SalePrice;
        }

        /// <summary>Takes the packagings read for the product and points the index at the line's own packaging.</summary>
        public void AttachPackagings(List<ProductPackaging> packagings)
        {
            AvailablePackagings = packagings;
            int i = AvailablePackagings.FindIndex(p => (PackagingId.HasValue && p.Id == PackagingId) || p.UnitsCount == PackagingUnits);
            CurrentPackagingIndex = Math.Max(0, i);
        }

        /// <summary>Puts the line back on single pieces at the given piece price.</summary>
        public void ResetToBasePackaging(decimal salePrice)
        {
            PackagingId = null;
            PackagingName = "قطعة";
            PackagingUnits = 1;
            Price = salePrice;
            CurrentPackagingIndex = Math.Max(0, AvailablePackagings.FindIndex(p => p.UnitsCount == 1));
        }

        /// <summary>A detached copy of the stored columns, for saving without the view's state.</summary>
        public ReturnItem CloneForSave() => new ReturnItem
        {
            ReturnId = ReturnId,
            ProductId = ProductId,
            ProductBarcode = ProductBarcode,
            ProductName = ProductName,
            Quantity = Quantity,
            Price = Price,
            PurchasePrice = PurchasePrice,
            ServerSalePriceAtSync = ServerSalePriceAtSync,
            ServerPurchasePriceAtSync = ServerPurchasePriceAtSync,
            HasPriceVariance = HasPriceVariance,
            VarianceFlag = VarianceFlag,
            CreatedAt = CreatedAt,
            PackagingId = PackagingId,
            PackagingName = PackagingName,
            PackagingUnits = PackagingUnits,
            DiscountShare = DiscountShare,
        };
    }
}
