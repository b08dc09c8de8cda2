/*
 * Checks a product's name, barcode and prices before saving. It also offers a separate loss
 * warning that callers can show without failing validation.
 */
using System.Collections.Generic;
using System.Linq;
using pos_app.Models;

namespace pos_app.Shared.Validators
{
    /// <summary>
    /// مدقق بيانات المنتجات
    /// </summary>
    public class ProductValidator : IValidator<Product>
    {
        public ValidationResult Validate(Product product)
        {
            var errors = new List<string>();

            // التحقق من الاسم
            if (string.IsNullOrWhiteSpace(product.Name))
            {
                errors.Add("اسم المنتج مطلوب");
            }
            else if (product.Name.Length > 200)
            {
                errors.Add("اسم المنتج طويل جداً (الحد الأقصى 200 حرف)");
            }
            else if (product.Name.Length < 2)
            {
                errors.Add("اسم المنتج قصير جداً (الحد الأدنى حرفين)");
            }

            // التحقق من الباركود
            if (string.IsNullOrWhiteSpace(product.Barcode))
            {
                // Whitespace-only barcodes count as missing; only the length limit of 50 is
                // checked, not the characters.
                errors.Add("الباركود مطلوب");
            }
            else if (product.Barcode.Length > 50)
            {
                errors.Add("الباركود طويل جداً (الحد الأقصى 50 حرف)");
            }

            // التحقق من سعر البيع
            if (product.SalePrice < 0)
            {
                errors.Add("سعر البيع لا يمكن أن يكون سالباً");
            }
            else if (product.SalePrice == 0)
            {
                // Zero gets its own message here, while a purchase price of zero is allowed below.
                errors.Add("سعر البيع يجب أن يكون أكبر من صفر");
            }

            // التحقق من سعر الشراء
            if (product.PurchasePrice < 0)
            {
                errors.Add("سعر الشراء لا يمكن أن يكون سالباً");
            }

            return errors.Any() ? ValidationResult.Failure(errors) : ValidationResult.Success();
        }

        /// <summary>
        /// التحقق من سعر البيع مقابل سعر الشراء (تحذير فقط)
        /// </summary>
        public bool HasPriceWarning(Product product)
        {
            // Both prices must be positive: sale 8 against purchase 10 gives true, while a zero in
            // either price gives false.
            return product.SalePrice > 0 && 
                   product.PurchasePrice > 0 && 
                   product.SalePrice < product.PurchasePrice;
        }

        /// <summary>
        /// رسالة التحذير عند سعر بيع أقل من سعر الشراء
        /// </summary>
        public string GetPriceWarningMessage()
        {
            return "⚠\uFE0F تحذير: سعر البيع أقل من سعر الشراء\n\n" +
                   "هذا قد يؤدي إلى خسارة في المبيعات.\n\n" +
                   "هل تريد المتابعة والحفظ؟";
        }
    }
}
