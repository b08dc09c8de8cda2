/*
 * Checks a customer's name and optional phone before saving and gathers every failure into one
 * ValidationResult. A valid phone is written back in normalized form.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using pos_app.Models;

namespace pos_app.Shared.Validators
{
    /// <summary>
    /// مدقق بيانات الزبائن
    /// </summary>
    public class CustomerValidator : IValidator<Customer>
    {
        public ValidationResult Validate(Customer customer)
        {
            var errors = new List<string>();

            // التحقق من الاسم
            if (string.IsNullOrWhiteSpace(customer.Name))
            {
                errors.Add("اسم الزبون مطلوب");
            }
            else if (customer.Name.Length > 200)
            {
                errors.Add("اسم الزبون طويل جداً (الحد الأقصى 200 حرف)");
            }
            else if (customer.Name.Length < 2)
            {
                errors.Add("اسم الزبون قصير جداً (الحد الأدنى حرفين)");
            }

            // A blank phone is allowed. For example, '٠٩١٢-٣٤٥ ٦٧٨' normalizes to 0912345678,
            // which matches and replaces customer.Phone. An invalid phone is left as entered.
            if (!string.IsNullOrWhiteSpace(customer.Phone))
            {
                var normalized = NormalizePhone(customer.Phone);
                if (!Regex.IsMatch(normalized, @"^09\d{8}$"))
                    errors.Add("رقم الهاتف يجب أن يبدأ بـ 09 ويتكون من 10 أرقام بالضبط");
                else
                    customer.Phone = normalized;
            }

            return errors.Any() ? ValidationResult.Failure(errors) : ValidationResult.Success();
        }

        /// <summary>يوحّد الأرقام العربية الهندية إلى أرقام لاتينية ويُزيل كل ما عداها (+ - () مسافات فواصل).</summary>
        public static string NormalizePhone(string raw)
        {
            // Validate never reaches this case, because it skips blank phones before calling.
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            var sb = new System.Text.StringBuilder(raw.Length);
            foreach (var ch in raw)
            {
                // Arabic-Indic digits U+0660–U+0669 map by offset to 0–9. Every other character,
                // letters included, is dropped, so 'a09' becomes 09.
                if (ch >= '0' && ch <= '9') sb.Append(ch);
                else if (ch >= '\u0660' && ch <= '\u0669') sb.Append((char)('0' + (ch - '\u0660')));
            }
            return sb.ToString();
        }
    }
}
