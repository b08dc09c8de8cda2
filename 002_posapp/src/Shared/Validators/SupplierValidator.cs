/*
 * Checks a supplier's name and optional phone and returns every failure together. Unlike the
 * customer check, the phone is neither normalized nor written back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using pos_app.Models;

namespace pos_app.Shared.Validators
{
    /// <summary>
    /// مدقق بيانات الموردين
    /// </summary>
    public class SupplierValidator : IValidator<Supplier>
    {
        public ValidationResult Validate(Supplier supplier)
        {
            var errors = new List<string>();

            // التحقق من الاسم
            if (string.IsNullOrWhiteSpace(supplier.Name))
            {
                errors.Add("اسم المورد مطلوب");
            }
            else if (supplier.Name.Length > 200)
            {
                errors.Add("اسم المورد طويل جداً (الحد الأقصى 200 حرف)");
            }
            else if (supplier.Name.Length < 2)
            {
                errors.Add("اسم المورد قصير جداً (الحد الأدنى حرفين)");
            }

            // التحقق من رقم الهاتف
            if (!string.IsNullOrWhiteSpace(supplier.Phone))
            {
                // Lengths count every character, separators included.
                if (supplier.Phone.Length > 50)
                {
                    errors.Add("رقم الهاتف طويل جداً (الحد الأقصى 50 حرف)");
                }
                else if (supplier.Phone.Length < 7)
                {
                    errors.Add("رقم الهاتف قصير جداً (الحد الأدنى 7 أرقام)");
                }

                // التحقق من أن الهاتف يحتوي على أرقام فقط (مع مسافات وشرطات مسموحة)
                string phonePattern = @"^[\d\s\+\-\(\),،]+$";
                // In .NET, \d matches any Unicode decimal digit, so Arabic-Indic digits pass. The
                // pattern also allows whitespace, plus, minus, parentheses and the Latin and
                // Arabic commas. This check runs whatever the length result, so one phone can add
                // two errors.
                if (!Regex.IsMatch(supplier.Phone, phonePattern))
                {
                    errors.Add("رقم الهاتف يحتوي على أحرف غير صحيحة (مسموح فقط: أرقام + - ( ) ومسافات وفواصل)");
                }
            }

            return errors.Any() ? ValidationResult.Failure(errors) : ValidationResult.Success();
        }
    }
}
