/*
 * The records of DPayEmergencyVault: one encrypted JSON file per wallet payment that was taken
 * but whose invoice is not saved yet. The payload holds everything needed to save the sale
 * without asking the gateway again, plus the retry and attention state the recovery worker keeps.
 */
namespace pos_app.Shared.Services.DPay
{
    public sealed class PendingSalePayload
    {
        public string PaymentReference { get; set; } = "";
        public long? DPaySessionId { get; set; }
        public string? CustomerPhone { get; set; }
        public string? Gateway { get; set; }
        /// <summary>DPayStage: Charged, Confirmed or Unverified.</summary>
        public string? Stage { get; set; }
        public DateTime? PaidAtLocal { get; set; }
        public int UserId { get; set; }

        public decimal ChargedAmount { get; set; }
        public decimal? GatewayAmount { get; set; }
        public string PaymentMethod { get; set; } = "";
        public int? CustomerId { get; set; }
        public int? ServiceId { get; set; }
        public string? Notes { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal CashAmount { get; set; }
        public decimal CreditAmount { get; set; }
        public decimal ServiceAmount { get; set; }
        public decimal TotalAmount { get; set; }
        public OilChangeInvoicePayload? OilChange { get; set; }
        public List<PendingSaleItem> Items { get; set; } = new();

        public DateTime QueuedAtUtc { get; set; }
        public int AttemptCount { get; set; }
        public DateTime? LastAttemptAtUtc { get; set; }
        public string? LastErrorMessage { get; set; }
        public DateTime? NextAttemptAtUtc { get; set; }
        public bool NeedsAttention { get; set; }
        /// <summary>Held entries are never replayed automatically.</summary>
        public bool Held { get; set; }
        public string? AttentionReason { get; set; }
        public DateTime? AttentionAtUtc { get; set; }
        public DateTime? AdminAlertedAtUtc { get; set; }
    }

    /// <summary>One invoice line as the vault keeps it.</summary>
    public sealed class PendingSaleItem
    {
        public int? ProductId { get; set; }
        public string ProductBarcode { get; set; } = "";
        public string ProductName { get; set; } = "";
        public double Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal PurchasePrice { get; set; }
        public int? PackagingId { get; set; }
        public string? PackagingName { get; set; }
        public int PackagingUnits { get; set; }
        public List<long>? CardIds { get; set; }
        public int? CardDenominationId { get; set; }
        public int? CardCompanyId { get; set; }
    }

    /// <summary>A vault file and its decrypted payload.</summary>
    public sealed class PendingSaleFile
    {
        public string FilePath { get; set; } = "";
        public PendingSalePayload Payload { get; set; } = new();
    }
}
