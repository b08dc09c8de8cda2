/*
 * Checks an expense's description, amount and date, and returns every failure together rather than
 * stopping at the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pos_app.Models;

namespace pos_app.Shared.Validators
{
    /// <summary>
    /// مدقق بيانات المصروفات
    /// </summary>
    public class ExpenseValidator : IValidator<Expense>
    {
        public ValidationResult Validate(Expense expense)
        {
            var errors = new List<string>();

            // 1. التحقق من الوصف (مطلوب)
            if (string.IsNullOrWhiteSpace(expense.Description))
            {
                errors.Add("وصف المصروف مطلوب");
            }
            else if (expense.Description.Length > 500)
            {
                errors.Add("وصف المصروف طويل جداً (الحد الأقصى 500 حرف)");
            }

            // 2. التحقق من المبلغ (أكبر من صفر)
            if (expense.Amount <= 0)
            {
                // Zero fails as well as negative amounts.
                errors.Add("المبلغ يجب أن يكون أكبر من صفر");
            }

            // 3. التحقق من التاريخ
            if (expense.ExpenseDate == default)
            {
                // An unset date is DateTime's default value.
                errors.Add("تاريخ المصروف مطلوب");
            }
            else if (expense.ExpenseDate > DateTime.Now.AddDays(1))
            {
                // Dates up to one day ahead pass, so an entry made at 10:00 accepts anything until
                // 10:00 tomorrow. Both bounds use the local clock at the time of the call.
                errors.Add("تاريخ المصروف لا يمكن أن يكون في المستقبل");
            }
            else if (expense.ExpenseDate < DateTime.Now.AddYears(-10))
            {
                errors.Add("تاريخ المصروف قديم جداً (الحد الأقصى 10 سنوات)");
            }

            return errors.Any() ? ValidationResult.Failure(errors) : ValidationResult.Success();
        }
    }
}
