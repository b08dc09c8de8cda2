/*
 * Reports the outcome of saving a counted quantity as init-only values, fixed once the object is
 * built.
 */
namespace pos_app.Shared.Services
{
    public sealed class AuditCountSaveResult
    {
        public bool Success { get; init; }
        public bool WasExisting { get; init; }
        public bool AlreadySaved { get; init; }
        public double StoredQuantity { get; init; }
        /// <summary>
        /// NewStock and OtherQuantity are nullable, so an absent value stays distinct from zero.
        /// </summary>
        public double? NewStock { get; init; }
        public bool NeedsConfirm { get; init; }
        public bool Stale { get; init; }
        public string? CountedByName { get; init; }
        public double? OtherQuantity { get; init; }
        public bool ConnectionLost { get; init; }
        public string Message { get; init; } = string.Empty;
    }
}
