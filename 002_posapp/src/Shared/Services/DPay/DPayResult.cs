/*
 * What DPayApiClient hands back: DPayResult wraps every call as data or a failure (message, HTTP
 * status when one arrived, and a reason code such as SESSION_NOT_FOUND). The other types are the
 * gateway's JSON shapes: the pay-method catalog entry, the open / status / verify replies and the
 * request bodies, all in the gateway's snake_case names.
 */
using System.Text.Json.Serialization;

namespace pos_app.Shared.Services.DPay
{
    public sealed class DPayResult<T>
    {
        public bool Success { get; private init; }
        public T? Data { get; private init; }
        public string? ErrorMessage { get; private init; }
        /// <summary>Null when no HTTP reply arrived (network failure, cancellation).</summary>
        public int? HttpStatus { get; private init; }
        /// <summary>Machine-readable reason of a failure (from DPayErrorMapper).</summary>
        public string? ErrorCode { get; private init; }

        public static DPayResult<T> Ok(T data) => new() { Success = true, Data = data };

        public static DPayResult<T> Fail(string message, int? httpStatus, string? reason = null) =>
            new() { Success = false, ErrorMessage = message, HttpStatus = httpStatus, ErrorCode = reason };
    }

    /// <summary>One entry of GET /pay-methods.</summary>
    public sealed class DPayMethodInfo
    {
        public string Tag { get; set; } = "";
        public string? Name { get; set; }
        /// <summary>The gateway is up on DPay's side.</summary>
        public bool Active { get; set; }
        /// <summary>The merchant account has the gateway switched on.</summary>
        public bool Enabled { get; set; }
        public decimal Fee { get; set; }
        public decimal? MinDeposit { get; set; }
        public decimal? MaxDeposit { get; set; }
    }

    /// <summary>Reply of POST /payment/sessions/open.</summary>
    public sealed class DPayOpenResponse
    {
        [JsonPropertyName("session_id")] public long SessionId { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("amount")] public decimal Amount { get; set; }
        [JsonPropertyName("expired_at")] public DateTime? ExpiredAt { get; set; }
        [JsonPropertyName("failure_reason")] public string? FailureReason { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("code")] public string? Code { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }

    /// <summary>Reply of GET /payment/sessions/{id}.</summary>
    public sealed class DPaySessionStatus
    {
        [JsonPropertyName("session_id")] public long SessionId { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("tx_id")] public string? TxId { get; set; }
        [JsonPropertyName("amount")] public decimal Amount { get; set; }
        [JsonPropertyName("expired_at")] public DateTime? ExpiredAt { get; set; }

        /// <summary>The session can no longer change: paid, or failed / declined / rejected /
        /// expired / cancelled.</summary>
        [JsonIgnore]
        public bool IsTerminal => (Status ?? "").Trim().ToLowerInvariant() is
            "paid" or "failed" or "declined" or "rejected" or "expired" or "cancelled" or "canceled";
    }

    /// <summary>Reply of POST /payment/sessions/verify.</summary>
    public sealed class DPayVerifyResponse
    {
        [JsonPropertyName("session_id")] public long SessionId { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("tx_id")] public string? TxId { get; set; }
        [JsonPropertyName("amount")] public decimal Amount { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
    }

    public sealed class DPayEdfaliOpenRequest
    {
        [JsonPropertyName("pay_method")] public string PayMethod { get; set; } = "edfali";
        [JsonPropertyName("amount")] public decimal Amount { get; set; }
        [JsonPropertyName("customer_mobile")] public string? CustomerMobile { get; set; }
    }

    public sealed class DPayMobiCashOpenRequest
    {
        [JsonPropertyName("pay_method")] public string PayMethod { get; set; } = "mobicash";
        [JsonPropertyName("amount")] public decimal Amount { get; set; }
        [JsonPropertyName("card_number")] public string? CardNumber { get; set; }
    }

    public sealed class DPayVerifyRequest
    {
        [JsonPropertyName("session_id")] public long SessionId { get; set; }
        [JsonPropertyName("otp")] public string? Otp { get; set; }
    }
}
