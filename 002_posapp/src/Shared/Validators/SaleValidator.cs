/*
 * Checks a sale invoice: that it has items, a positive total, a known payment method and a
 * plausible date, and that each line and the invoice total add up. All failures are returned
 * together, except an empty invoice, which stops at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pos_app.Models;

namespace pos_app.Shared.Validators
{
    /// <summary>
    /// مدقق بيانات المبيعات
    /// </summary>
    public class SaleValidator : IValidator<Sale>
    {
        public ValidationResult Validate(Sale sale)
        {
            var errors = new List<string>();

            // 1. التحقق من وجود عناصر في الفاتورة
            if (sale.Items == null || !sale.Items.Any())
            {
                errors.Add("لا توجد منتجات في الفاتورة");
                // The later checks loop over and sum Items, so they run only when it holds at
                // least one entry.
                return ValidationResult.Failure(errors); // لا معنى للفحص الباقي
            }

            // 2. التحقق من إجمالي الفاتورة
            if (sale.TotalAmount <= 0)
            {
                errors.Add("إجمالي الفاتورة يجب أن يكون أكبر من صفر");
            }

            // طريقة الدفع: مطلوبة، ضمن القيم المعروفة فقط، و«آجل» لا يتحقق بلا زبون محدد
            if (string.IsNullOrWhiteSpace(sale.PaymentMethod))
            {
                errors.Add("طريقة الدفع مطلوبة");
            }
            else
            {
                var allowedMethods = new[] { "نقدي", "آجل", "خدمات" };
                // Matching is exact string equality, so extra spaces or another spelling fail.
                if (!allowedMethods.Contains(sale.PaymentMethod))
                {
                    errors.Add($"طريقة الدفع غير صحيحة (المسموح: {string.Join(", ", allowedMethods)})");
                }
            }

            // A deferred-payment sale with no CustomerId fails; this is checked apart from the
            // allowed-method list.
            if (sale.PaymentMethod == "آجل" && !sale.CustomerId.HasValue)
                errors.Add("البيع الآجل يتطلب تحديد الزبون");

            // 3. التحقق من التاريخ
            if (sale.SaleDate == default)
            {
                errors.Add("تاريخ البيع مطلوب");
            }
            else if (sale.SaleDate > DateTime.Now.AddDays(1))
            {
                // Only a future limit of one day is checked; past dates of any age pass.
                errors.Add("تاريخ البيع لا يمكن أن يكون في المستقبل");
            }

            // 4. التحقق من كل عنصر في الفاتورة
            for (int i = 0; i < sale.Items.Count; i++)
            {
                // Positions are reported 1-based in the messages.
                var item = sale.Items.ElementAt(i);
                
                if (string.IsNullOrWhiteSpace(item.ProductName))
                {
                    errors.Add($"العنصر رقم {i + 1}: اسم المنتج مطلوب");
                }

                if (item.Quantity <= 0)
                {
                    errors.Add($"العنصر رقم {i + 1} ({item.ProductName}): الكمية يجب أن تكون أكبر من صفر");
                }

                if (item.Price <= 0)
                {
                    errors.Add($"العنصر رقم {i + 1} ({item.ProductName}): السعر يجب أن يكون أكبر من صفر");
                }

                if (item.Total <= 0)
                {
                    errors.Add($"العنصر رقم {i + 1} ({item.ProductName}): الإجمالي يجب أن يكون أكبر من صفر");
                }

                // التحقق من صحة الحساب
                var expectedTotal = (decimal)item.Quantity * item.Price;
                // Quantity is cast to decimal before multiplying. Quantity 3 at 2.50 expects 7.50:
                // a Total of 7.51 passes because the gap equals 0.01, while 7.52 fails.
                if (Math.Abs(item.Total - expectedTotal) > 0.01m)
                {
                    errors.Add($"العنصر رقم {i + 1} ({item.ProductName}): خطأ في الحساب (الإجمالي غير صحيح)");
                }
            }

            // 5. التحقق من تطابق الإجمالي مع مجموع العناصر
            var calculatedTotal = sale.Items.Sum(i => i.Total);
            // Compares against the sum of the stored line totals, not recomputed ones, with the
            // same 0.01 tolerance.
            if (Math.Abs(sale.TotalAmount - calculatedTotal) > 0.01m)
            {
                errors.Add($"إجمالي الفاتورة ({sale.TotalAmount}) لا يتطابق مع مجموع العناصر ({calculatedTotal})");
            }

            return errors.Any() ? ValidationResult.Failure(errors) : ValidationResult.Success();
        }
    }
}
