/*
 * One line of a stock transfer in StockTransferItems: the packaging moved, its price and the sale
 * price. On the open transfer the line also carries the packagings it can cycle through and the
 * stock seen.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;

namespace pos_app.Models
{
    public class StockTransferItem : INotifyPropertyChanged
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
        public int StockTransferId { get; set; }
        public int? ProductId { get; set; }
        public string ProductBarcode { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        private double _quantity = 1;
        public double Quantity
        {
            get => _quantity;
            set { if (Set(ref _quantity, value)) { OnPropertyChanged(nameof(Total)); OnPropertyChanged(nameof(SoldUnits)); } }
        }
        private decimal _price;
        public decimal Price
        {
            get => _price;
            set { if (Set(ref _price, value)) { OnPropertyChanged(nameof(Total)); } }
        }
        public decimal SalePrice { get; set; }
        private int? _packagingId;
        public int? PackagingId { get => _packagingId; set => Set(ref _packagingId, value); }
        private string? _packagingName = "وحدة";
        public string? PackagingName { get => _packagingName; set => Set(ref _packagingName, value); }
        private int _packagingUnits = 1;
        public int PackagingUnits
        {
            get => _packagingUnits;
            set { if (Set(ref _packagingUnits, value)) { OnPropertyChanged(nameof(SoldUnits)); } }
        }
        public DateTime CreatedAt { get; set; }


        /// <summary>Line total: quantity times the packaging price.</summary>
        [NotMapped]
        public decimal Total => (decimal)Quantity * Price;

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
        public double SoldUnits => Quantity * (PackagingUnits <= 0 ? 1 : PackagingUnits);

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
    }
}
