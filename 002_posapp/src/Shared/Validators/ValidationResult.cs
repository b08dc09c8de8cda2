/*
 * Carries a validator's outcome: a flag, each error message, and those messages joined into one
 * string.
 */
using System.Collections.Generic;

namespace pos_app.Shared.Validators
{
    /// <summary>
    /// نتيجة التحقق من صحة البيانات
    /// </summary>
    public class ValidationResult
    {
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public List<string> Errors { get; set; } = new List<string>();

        public static ValidationResult Success()
        {
            // Errors and ErrorMessage stay empty on success.
            return new ValidationResult { IsValid = true };
        }

        public static ValidationResult Failure(string errorMessage)
        {
            return new ValidationResult 
            { 
                IsValid = false, 
                ErrorMessage = errorMessage,
                Errors = new List<string> { errorMessage }
            };
        }

        /// <summary>
        /// Joins the messages with newlines once and keeps the caller's list itself as Errors, so
        /// later changes to that list do not reach ErrorMessage.
        /// </summary>
        public static ValidationResult Failure(List<string> errors)
        {
            return new ValidationResult 
            { 
                IsValid = false, 
                ErrorMessage = string.Join("\n", errors),
                Errors = errors
            };
        }
    }
}
