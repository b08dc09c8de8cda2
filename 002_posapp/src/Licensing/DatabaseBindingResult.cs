namespace pos_app.Licensing
{
    /// <summary>
    /// Result of database binding check/registration
    /// </summary>
    public class DatabaseBindingResult
    {
        /// <summary>
        /// Whether the operation was successful
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Error message if operation failed
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// Status message
        /// </summary>
        public string Message { get; set; } = string.Empty;
    }
}
