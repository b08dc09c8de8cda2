/*
 * Collects one extra packaging for a product and hands it to the window. ConfirmCommand validates
 * the typed name and units count, builds a ProductPackaging priced from the per-piece sale price,
 * and raises SaveRequested with it. SkipCommand raises SkipRequested instead. Problems are shown
 * through ErrorMessage, and the view model never stores anything itself.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using pos_app.Models;
using pos_app.Shared.Base;

namespace pos_app.Screens.PurchaseReturns.ViewModels
{
    /// <summary>
    /// ViewModel for the Quick Packaging Dialog — lightweight replacement for the 4-step NewProductDialog.
    /// User adds one packaging row: name + units count → confirm or skip entirely.
    /// </summary>
    public class ReturnQuickPackagingDialogViewModel : BaseViewModel
    {
        // ── Read-only product context ────────────────────────────────────────

        public string ProductName { get; }
        public int ProductId { get; }
        public decimal UnitSalePrice { get; }

        // ── Editable fields ──────────────────────────────────────────────────

        private string _newPackagingName = string.Empty;
        public string NewPackagingName
        {
            get => _newPackagingName;
            set => SetProperty(ref _newPackagingName, value);
        }

        /// <summary>
        /// Kept as text so any input can be typed; it is parsed only on confirm.
        /// </summary>
        private string _newUnitsCount = string.Empty;
        public string NewUnitsCount
        {
            get => _newUnitsCount;
            set => SetProperty(ref _newUnitsCount, value);
        }

        private string _errorMessage = string.Empty;
        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        // ── Events raised to the Window ──────────────────────────────────────

        /// <summary>Fires with the list holding the new packaging to save.</summary>
        public event Action<List<ProductPackaging>>? SaveRequested;

        /// <summary>Fires when user skips — product saves with base unit only.</summary>
        public event Action? SkipRequested;

        // ── Commands ─────────────────────────────────────────────────────────

        public ICommand ConfirmCommand { get; }
        public ICommand SkipCommand { get; }

        // ── Constructor ──────────────────────────────────────────────────────

        public ReturnQuickPackagingDialogViewModel(int productId, string productName, decimal unitSalePrice)
        {
            ProductId = productId;
            ProductName = productName;
            UnitSalePrice = unitSalePrice;

            ConfirmCommand = new RelayCommand(_ => AddAndSave());
            SkipCommand = new RelayCommand(_ => Skip());
        }

        // ── Private methods ──────────────────────────────────────────────────

        private void AddAndSave()
        {
            // Cleared on every attempt, so an earlier message never lingers after a successful
            // confirm.
            ErrorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(NewPackagingName))
            {
                ErrorMessage = "الرجاء إدخال اسم التعبئة";
                return;
            }

            // The units count must parse as an integer above 1: a count of 1 is rejected, and so
            // is non-integer or empty text such as 12.5.
            if (!int.TryParse(NewUnitsCount, out var units) || units <= 1)
            {
                ErrorMessage = "عدد القطع يجب أن يكون أكبر من 1";
                return;
            }

            // The packaging price is the piece price times the units, without rounding: 2.5 × 12
            // gives 30.
            var salePrice = UnitSalePrice * units;   
            var pkg = new ProductPackaging
            {
                ProductId = ProductId,
                Name = NewPackagingName.Trim(),
                UnitsCount = units,
                SalePrice = salePrice,
                IsDefault = false,
                SortOrder = 1
            };

            // The packaging goes out as a one-item list; the handler decides how to save it, and
            // nothing happens if no handler is attached.
            SaveRequested?.Invoke(new List<ProductPackaging> { pkg });
        }

        private void Skip()
        {
            SkipRequested?.Invoke();
        }
    }
}
