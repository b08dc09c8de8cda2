namespace pos_app.Licensing
{
    /// <summary>
    /// Result of database/laptop binding validation.
    /// This tells the app whether access should be allowed (IsValid)
    /// and whether this is the first-time DB registration (IsFirstTimeUse).
    /// </summary>
    public class DatabaseBindingValidationResult
    {
        /// <summary>
        /// Whether the laptop is allowed to use this database.
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// True when this machine is being registered as the owner for the first time.
        /// </summary>
        public bool IsFirstTimeUse { get; set; }

        /// <summary>
        /// Detailed status/error message.
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;

        public bool IsDamage { get; set; }
    }
}
