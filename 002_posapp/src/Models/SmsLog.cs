/*
 * One SMS sent (or tried) in SmsLogs.
 */
namespace pos_app.Models
{
    public class SmsLog
    {
        public int Id { get; set; }
        public string Phone { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string MessageType { get; set; } = string.Empty;
        public string Operator { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// Starts at 1, so a new row already counts its first try.
        /// </summary>
        public int Attempts { get; set; } = 1;
        /// <summary>
        /// BalanceAfter and ErrorMessage stay null on a row where they were not filled.
        /// </summary>
        public decimal? BalanceAfter { get; set; }
        public string? ErrorMessage { get; set; }
        public string? CustomerName { get; set; }
        public DateTime SentAt { get; set; }
    }
}
