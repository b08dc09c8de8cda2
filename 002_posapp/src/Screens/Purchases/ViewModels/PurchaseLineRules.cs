/*
 * Holds purchase-invoice line rules that need no database. One static rule fills a pack's purchase
 * price from the card's piece price and tidies it toward a quarter. A static saver turns an edited
 * line sale price into a ProductEdit and sends it through a caller-supplied function. A dialog
 * view model builds one new packaging and hands it to whoever handles SaveRequested. Only the
 * dialog keeps state between calls, in its own fields.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Screens.Purchases.Dialogs;
using pos_app.Shared.Base;
using pos_app.Shared.Services;
using pos_app.Shared.Services.PurchaseEdit;

using System.Windows;
using System.Windows.Threading;
using pos_app.Shared.Helpers;

namespace pos_app.Screens.Purchases.ViewModels
{
    /// <summary>تعبئة سعر شراء التعبئة مسبقاً من سعر القطعة في بطاقة الصنف.</summary>
    public static class PurchaseLinePrefillRule
    {
        private const decimal Quarter = 0.25m;

        /// <summary>
        /// A positive typed price always wins and a non-positive card price gives zero. Otherwise
        /// units below 1 count as 1, and piece × units, rounded to 3 decimals, goes through
        /// CleanPackPrice.
        /// </summary>
        public static decimal PackPurchasePrice(decimal typedPackPrice, decimal cardPiecePurchasePrice, int packagingUnits)
        {
            if (typedPackPrice > decimal.Zero)
            {
                return typedPackPrice;
            }

            if (cardPiecePurchasePrice <= decimal.Zero)
            {
                return decimal.Zero;
            }

            int units = packagingUnits > 0 ? packagingUnits : 1;
            decimal product = Math.Round(cardPiecePurchasePrice * units, 3);
            return CleanPackPrice(product, units);
        }

        /// <summary>
        /// يقرّب الرقم المستنتج بضرب سعر القطعة في عدد الوحدات إلى أقرب ربع، ما دام سعر القطعة المشتق منه لا يتغيّر
        /// ولا يشاركه في ذلك ربعٌ مجاور.
        /// </summary>
        public static decimal CleanPackPrice(decimal packPrice, int packagingUnits)
        {
            // Single pieces, non-positive prices and prices that RoundToQuarter leaves unchanged
            // are returned as they are.
            if (packagingUnits <= 1 || packPrice <= decimal.Zero)
            {
                return packPrice;
            }

            if (PurchaseEditPlanner.RoundToQuarter(packPrice) == packPrice)
            {
                return packPrice;
            }

            // The quarter is accepted only if it divides back to the same 3-decimal piece price
            // and neither neighbouring quarter does, so the choice is unambiguous. For example,
            // piece 1.333 × 12 = 15.996; if RoundToQuarter gives 16, then 16/12 rounds to 1.333
            // while 15.75 and 16.25 do not, so 16 is returned.
            decimal piece = Math.Round(packPrice / packagingUnits, 3);
            bool SamePiece(decimal price) => price > decimal.Zero && Math.Round(price / packagingUnits, 3) == piece;

            decimal quarter = PurchaseEditPlanner.RoundToQuarter(piece * packagingUnits);
            if (!SamePiece(quarter))
            {
                return packPrice;
            }

            return SamePiece(quarter - 0.25m) || SamePiece(quarter + 0.25m) ? packPrice : quarter;
        }

        /// <summary>تهذيب السعر المستنتج: يُقبل ما دام إجمالي الكمية لا يتغيّر بعد التقريب إلى الربع.</summary>
        public static decimal CleanDerivedPackPrice(decimal packPrice, int packagingUnits, decimal quantity)
        {
            // The cleaned price is kept only when quantity × price, passed through RoundToQuarter,
            // is the same with either price. A non-positive quantity skips that check and keeps
            // the cleaned price.
            decimal clean = CleanPackPrice(packPrice, packagingUnits);
            if (clean == packPrice || quantity <= decimal.Zero)
            {
                return clean;
            }

            return PurchaseEditPlanner.RoundToQuarter(quantity * clean) == PurchaseEditPlanner.RoundToQuarter(quantity * packPrice)
                ? clean
                : packPrice;
        }

        /// <summary>
        /// True exactly when PackPurchasePrice would derive the price from the card rather than
        /// return the typed price or zero.
        /// </summary>
        public static bool Prefills(decimal typedPackPrice, decimal cardPiecePurchasePrice) =>
            typedPackPrice <= decimal.Zero && cardPiecePurchasePrice > decimal.Zero;
    }

    /// <summary>
    /// حفظ سعر البيع المعدّل في سطر الفاتورة إلى بطاقة الصنف، ولا يُحفظ سعر قطعة صفر.
    /// </summary>
    public static class PurchaseLineSalePriceSaver
    {
        /// <summary>يحفظ فقط إن عدّل المستخدم سعر البيع.</summary>
        public static ProductEdit? Plan(PurchaseInvoiceItemViewModel line)
        {
            // There is no plan for a null line, for a line whose save option is hidden or whose
            // sale price was not edited, or for one with no product id.
            if (line == null || !line.ShowSaveSalePrice || !line.IsSalePriceEdited ||
                line.ProductId is not int productId)
            {
                return null;
            }

            // The piece price is compared after rounding to 2 decimals, so a value such as 0.004
            // counts as zero and blocks a piece save.
            decimal piece = Math.Round(line.PieceSalePrice, 2);
            PackSaleEdit? pack = line.PackSaleTyped is decimal p
                ? new PackSaleEdit(line.PackagingUnits, p)
                : null;

            // When the piece price is not being saved, Fields is None and the edit carries only
            // the typed pack price, if any.
            bool savesPiece = line.SavesPieceSalePrice;
            if (savesPiece && piece <= decimal.Zero)
            {
                return null;
            }

            return new ProductEdit
            {
                ProductId = productId,
                Fields = savesPiece ? ProductField.SalePrice : ProductField.None,
                Values = new Product { SalePrice = piece },
                PackSale = pack
            };
        }

        /// <summary>
        /// الطلب المرفوض يرجع رسالة، والمقبول يسجّل حفظ السعر في السطر.
        /// </summary>
        public static async Task<string?> SaveAsync(Func<ProductEdit, Task<ProductEditResult>> door, PurchaseInvoiceItemViewModel line)
        {
            // Any null plan is answered with ZeroPriceMessage. The line is marked saved only after
            // the door function reports success, and a failure without text gets a fixed message.
            ProductEdit? edit = Plan(line);
            if (edit == null)
            {
                return ZeroPriceMessage;
            }

            ProductEditResult result = await door(edit);
            if (!result.Success)
            {
                return string.IsNullOrWhiteSpace(result.Message) ? "لم يُحفظ سعر البيع" : result.Message;
            }

            line.MarkSalePriceSaved();
            return null;
        }

        public const string ZeroPriceMessage = "سعر البيع يجب أن يكون أكبر من صفر";
    }

    /// <summary>حوار سريع لإضافة تعبئة جديدة لصنف.</summary>
    public class QuickPackagingDialogViewModel : BaseViewModel
    {
        public string ProductName { get; }
        public int ProductId { get; }
        public decimal UnitSalePrice { get; }

        public string NewPackagingName
        {
            get => _newPackagingName;
            set => SetProperty(ref _newPackagingName, value);
        }

        public string NewUnitsCount
        {
            get => _newUnitsCount;
            set
            {
                // Changing the unit count also overwrites the packaging name with the trimmed
                // count text, so the name must be typed after the count to keep it.
                if (SetProperty(ref _newUnitsCount, value))
                {
                    NewPackagingName = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
                }
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        public event Action<List<ProductPackaging>>? SaveRequested;
        public event Action? SkipRequested;
        public ICommand ConfirmCommand { get; }
        public ICommand SkipCommand { get; }

        private string _newPackagingName = string.Empty;
        private string _newUnitsCount = string.Empty;
        private string _errorMessage = string.Empty;

        public QuickPackagingDialogViewModel(int productId, string productName, decimal unitSalePrice)
        {
            ProductId = productId;
            ProductName = productName;
            UnitSalePrice = unitSalePrice;

            ConfirmCommand = new RelayCommand(_ => AddAndSave());
            SkipCommand = new RelayCommand(_ => Skip());
        }

        private void AddAndSave()
        {
            ErrorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(NewPackagingName))
            {
                ErrorMessage = "الرجاء إدخال اسم التعبئة";
                return;
            }

            // Counts that do not parse, or are 1 or less, stop with a message and nothing is
            // raised.
            if (!int.TryParse(NewUnitsCount, out int unitsCount) || unitsCount <= 1)
            {
                ErrorMessage = "عدد القطع يجب أن يكون أكبر من 1";
                return;
            }

            // The pack sale price is simply proportional, e.g. unit price 2.50 × 6 pieces = 15.00.
            // The packaging is sent as a one-item list, and nothing is stored here.
            decimal salePrice = UnitSalePrice * unitsCount;

            var packaging = new ProductPackaging
            {
                ProductId = ProductId,
                Name = NewPackagingName.Trim(),
                UnitsCount = unitsCount,
                SalePrice = salePrice,
                IsDefault = false,
                SortOrder = 1
            };

            SaveRequested?.Invoke(new List<ProductPackaging> { packaging });
        }

        private void Skip()
        {
            SkipRequested?.Invoke();
        }
    }
}
