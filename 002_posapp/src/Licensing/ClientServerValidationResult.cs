/*
 * Carries a validity flag plus error and status text, both defaulting to empty strings.
 */
namespace pos_app.Licensing
{
    public class ClientServerValidationResult
    {
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }
}
