/*
 * Holds the state of one open sale-invoice tab: its lines, running total and line count, an
 * optional customer link, and the title shown on the tab. Totals are recomputed from the lines
 * when the line collection changes or when an added line raises a Total change. The title is
 * rebuilt when the customer link or slot number changes. WithSlotNumbering ties a tab collection
 * to the slot numbers, so unlinked tabs are titled by their current position rather than the
 * database invoice number.
 */
using pos_app.Models;
using pos_app.Shared.Base;
using System.Collections.ObjectModel;

namespace pos_app.Screens.Sales
{
    public class InvoiceViewModel : BaseViewModel
    {
        /// <summary>
        /// Given once by the constructor; the title uses it only while SlotNumber is still 0, and
        /// later changes to it do not rebuild the title.
        /// </summary>
        private int _invoiceNumber;
        private int _slotNumber;
        private ObservableCollection<SaleItem> _items = new();
        private decimal _total;
        private int _itemsCount;
        private DateTime _createdTime;
        private int? _customerId;
        private string? _customerName;
        private string? _customerPhone;
        private string _displayTitle = string.Empty;
        private decimal _discountAmount;
        private bool _isSelected;
        
        public int InvoiceNumber
        {
            get => _invoiceNumber;
            set => SetProperty(ref _invoiceNumber, value);
        }

        /// <summary>
        /// 1-based position of this invoice among the
        /// tabs. Shown in the display title so the cashier sees a short
        /// invoice number instead of the DB identity.
        /// </summary>
        public int SlotNumber
        {
            get => _slotNumber;
            // SetProperty reports whether the value actually changed, so renumbering a tab to its
            // existing position does not rebuild the title.
            set { if (SetProperty(ref _slotNumber, value)) UpdateDisplayTitle(); }
        }

        /// <summary>
        /// Sets <see cref="SlotNumber"/> for every invoice to its 1-based
        /// position in <paramref name="invoices"/>, and renumbers whenever
        /// the collection changes. Numbers once at subscribe time so they are
        /// correct before the first change fires. Returns the same collection.
        /// </summary>
        public static ObservableCollection<InvoiceViewModel> WithSlotNumbering(
            ObservableCollection<InvoiceViewModel>? invoices)
        {
            // A null collection comes back as null with nothing subscribed; the null-forgiving
            // operator only satisfies the non-nullable return type.
            if (invoices == null) return invoices!;
            void Renumber()
            {
                for (int i = 0; i < invoices.Count; i++)
                    invoices[i].SlotNumber = i + 1;
            }
            // Every add, remove, move or reset renumbers the whole list from 1. With tabs A, B, C,
            // removing B leaves A as 1 and C as 2, so an unlinked C changes from فاتورة 3 to
            // فاتورة 2.
            invoices.CollectionChanged += (_, _) => Renumber();
            // Numbers the tabs already present, since CollectionChanged fires only for later
            // changes.
            Renumber();
            return invoices;
        }
        public ObservableCollection<SaleItem> Items 
        { 
            get => _items;
            set 
            {
                // A replacement collection gets its own CollectionChanged hook, so adding or
                // removing lines on it recomputes Total and ItemsCount.
                if (SetProperty(ref _items, value))
                {
                    foreach (SaleItem item in _items) WatchItemTotal(item);
                    _items.CollectionChanged += (s, e) => 
                    {
                        UpdateCalculatedProperties();
                        if (e.NewItems != null)
                            foreach (SaleItem item in e.NewItems) WatchItemTotal(item);
                    };
                    UpdateCalculatedProperties();
                }
            }
        }
        
        public decimal Total
        {
            get => _total;
            set => SetProperty(ref _total, value);
        }
        
        public int ItemsCount
        {
            get => _itemsCount;
            set => SetProperty(ref _itemsCount, value);
        }
        
        public DateTime CreatedTime
        {
            get => _createdTime;
            set => SetProperty(ref _createdTime, value);
        }

        public int? CustomerId
        {
            get => _customerId;
            set
            {
                if (SetProperty(ref _customerId, value))
                {
                    UpdateDisplayTitle();
                    // HasCustomer is computed from the id, so its change must be announced here
                    // for bindings to refresh.
                    OnPropertyChanged(nameof(HasCustomer));
                }
            }
        }

        /// <summary>
        /// Zero and negative ids count as no customer, which is the same test UpdateDisplayTitle
        /// applies.
        /// </summary>
        public bool HasCustomer => _customerId.HasValue && _customerId.Value > 0;

        public string? CustomerName
        {
            get => _customerName;
            set { if (SetProperty(ref _customerName, value)) UpdateDisplayTitle(); }
        }

        public string? CustomerPhone
        {
            get => _customerPhone;
            set => SetProperty(ref _customerPhone, value);
        }

        public string DisplayTitle
        {
            get => _displayTitle;
            set => SetProperty(ref _displayTitle, value);
        }

        public decimal DiscountAmount
        {
            get => _discountAmount;
            set => SetProperty(ref _discountAmount, value);
        }
        
        /// <summary>
        /// -1 means no line is selected; as an auto-property it raises no change notification.
        /// </summary>
        public int SelectedItemIndex { get; set; } = -1;
        
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        /// <summary>
        /// In-memory state kept on the tab for retrying a failed card payment.
        /// </summary>
        internal object? PendingDPayRetry { get; set; }

        public InvoiceViewModel(int invoiceNumber)
        {
            InvoiceNumber = invoiceNumber;
            // Local clock time when the tab was opened.
            CreatedTime = DateTime.Now;
            // The InvoiceNumber setter does not touch the title, so this call gives a new tab its
            // first title. For example, invoice 1057 shows فاتورة 1057 until a slot number is
            // assigned.
            UpdateDisplayTitle();
            Items.CollectionChanged += (s, e) =>
            {
                UpdateCalculatedProperties();
                if (e.NewItems != null)
                {
                    foreach (SaleItem item in e.NewItems)
                    {
                        // Each added line is watched, so a later change to its Total also
                        // refreshes the tab total; other property changes on the line are ignored.
                        WatchItemTotal(item);
                    }
                }
            };
        }
        
        private void UpdateDisplayTitle()
        {
            // Priority order: a non-blank customer name, then زبون with the id when the id is
            // positive, then فاتورة with the slot number, or with the invoice number while no slot
            // is set. For example, customer id 42 with no name gives زبون 42.
            if (!string.IsNullOrWhiteSpace(CustomerName))
                DisplayTitle = CustomerName;
            else if (CustomerId.HasValue && CustomerId.Value > 0)
                DisplayTitle = $"زبون {CustomerId}";
            else
                DisplayTitle = $"فاتورة {(SlotNumber > 0 ? SlotNumber : InvoiceNumber)}";
        }

        public void UpdateCalculatedProperties()
        {
            // Total is the plain sum of line totals with DiscountAmount not subtracted, and
            // ItemsCount counts lines, not quantities.
            Total = Items.Sum(i => i.Total);
            ItemsCount = Items.Count;
        }

        private void WatchItemTotal(SaleItem item)
        {
            item.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(SaleItem.Total))
                    UpdateCalculatedProperties();
            };
        }

        public void ClearCustomerLink()
        {
            // Clearing the id first leaves the title on the customer name until the name is
            // cleared next, when it falls back to the فاتورة title. The phone is cleared last and
            // never affects the title.
            CustomerId = null;
            CustomerName = null;
            CustomerPhone = null;
        }
    }
}
