/*
 * Holds one return invoice: its number, creation time, returned items, the running total and count
 * of those items, an optional customer link and a title for display. Adding or removing items, or
 * changing an item's Total, recomputes Total and ItemsCount through UpdateCalculatedProperties.
 * Setting CustomerId or CustomerName rebuilds DisplayTitle, which prefers the customer name, then
 * a positive customer id, then the invoice number.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using pos_app.Models;
using pos_app.Shared.Base;

namespace pos_app.Screens.Returns
{
    public class ReturnInvoiceViewModel : BaseViewModel
    {
        private int _invoiceNumber;
        private ObservableCollection<ReturnItem> _items = new ObservableCollection<ReturnItem>();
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

        public ObservableCollection<ReturnItem> Items
        {
            get => _items;
            set
            {
                // Runs only when SetProperty returns true; the newly assigned collection then
                // recomputes the totals on every add, remove or reset.
                if (SetProperty(ref _items, value))
                {
                    _items.CollectionChanged += (s, e) =>
                    {
                        UpdateCalculatedProperties();

                        if (e.NewItems != null)
                        {
                            foreach (ReturnItem item in e.NewItems)
                            {
                                WatchItemTotal(item);
                            }
                        }
                    };

                    foreach (var item in _items)
                    {
                        WatchItemTotal(item);
                    }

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
                // A change also refreshes HasCustomer, which is computed and has no setter to
                // raise its own notification.
                if (SetProperty(ref _customerId, value))
                {
                    UpdateDisplayTitle();
                    OnPropertyChanged(nameof(HasCustomer));
                }
            }
        }

        /// <summary>
        /// Treats 0 the same as null, so an id of 0 counts as no customer.
        /// </summary>
        public bool HasCustomer => _customerId.HasValue && _customerId.Value > 0;

        public string? CustomerName
        {
            get => _customerName;
            set
            {
                if (SetProperty(ref _customerName, value))
                {
                    UpdateDisplayTitle();
                }
            }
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

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        /// <summary>
        /// Starts at -1 and raises no change notification when set.
        /// </summary>
        public int SelectedItemIndex { get; set; } = -1;

        public ReturnInvoiceViewModel(int invoiceNumber)
        {
            InvoiceNumber = invoiceNumber;
            // Stamped with the local clock when the invoice object is created.
            CreatedTime = DateTime.Now;
            // Needed here because the title is otherwise rebuilt only when customer fields change;
            // with no customer set, it uses the invoice number.
            UpdateDisplayTitle();
            // Hooks the starting collection, and each added item is also watched, so editing a
            // line's Total updates the invoice total.
            Items.CollectionChanged += (s, e) =>
            {
                UpdateCalculatedProperties();

                if (e.NewItems != null)
                {
                    foreach (ReturnItem item in e.NewItems)
                    {
                        WatchItemTotal(item);
                    }
                }
            };
        }

        private void UpdateDisplayTitle()
        {
            // ✅ الأولوية دائماً للاسم إذا كان موجوداً
            if (!string.IsNullOrWhiteSpace(CustomerName))
            {
                DisplayTitle = CustomerName;
            }
            // ✅ إذا لم يكن هناك اسم، استخدم معرف العميل فقط إذا كان محدداً فعلاً (وليس 0)
            else if (CustomerId.HasValue && CustomerId.Value > 0)
            {
                // A positive id is shown after a fixed prefix, so id 42 with no name gives that
                // prefix followed by 42.
                DisplayTitle = "زبون " + CustomerId.Value;
            }
            // ✅ وإلا استخدم رقم الفاتورة
            else
            {
                DisplayTitle = "مرتجع " + InvoiceNumber;
            }
        }

        private void WatchItemTotal(ReturnItem item)
        {
            item.PropertyChanged += (sender, args) =>
            {
                // Only Total matters here; changes to other item properties leave the
                // sums alone.
                if (args.PropertyName == nameof(ReturnItem.Total))
                {
                    UpdateCalculatedProperties();
                }
            };
        }

        public void UpdateCalculatedProperties()
        {
            // Sums every item's Total and counts the lines: items of 10.00 and 5.50 give Total
            // 15.50 and ItemsCount 2, and an empty list gives 0 and 0.
            Total = Items.Sum(i => i.Total);
            ItemsCount = Items.Count;
        }

        public void ClearCustomerLink()
        {
            // The id is cleared first while the name is still set, so the title keeps the name;
            // clearing the name next drops it back to the invoice-number title.
            CustomerId = null;
            CustomerName = null;
            // The phone takes no part in the title, so clearing it changes only CustomerPhone.
            CustomerPhone = null;
        }
    }
}
