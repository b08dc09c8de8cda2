/*
 * Defines the data passed between phones and the stocktaking service: a registered device's
 * status, the answer to a barcode lookup, a request to save a counted quantity, and the outcome of
 * that save. Every property is init-only, so each object is filled once when built and only read
 * afterwards. A device's DeviceId and AuditId reappear in the count request, which ties each
 * submission to its device and audit.
 */
using System;
using System.Text.Json;

namespace pos_app.Shared.Services;

/// <summary>معلومات الجهاز المسجّل.</summary>
public sealed record PhoneDeviceInfo(
    int DeviceId,
    int AuditId,
    string Name,
    bool IsRevoked,
    bool AuditOpen,
    string AuditName,
    int CountsSaved,
    bool IsSupervisor = false);

/// <summary>نتيجة البحث عن صنف بالباركود.</summary>
public sealed class PhoneLookupResult
{
    public bool Found { get; init; }
    public string Message { get; init; } = "";
    public int ProductId { get; init; }
    public string Name { get; init; } = "";
    public string Barcode { get; init; } = "";
    /// <summary>
    /// Defaults to 1 when not set, unlike the other integer fields here, which default to 0.
    /// </summary>
    public int PackagingUnits { get; init; } = 1;
    public int GroupedVariants { get; init; }
    public double StockQuantity { get; init; }
    /// <summary>
    /// Nullable, so a missing value stays distinct from a stock of zero; StockQuantity has no such
    /// case.
    /// </summary>
    public double? StockBeforeCount { get; init; }
    public bool AlreadyCounted { get; init; }
    public double CountedQuantity { get; init; }
    public string CountedByName { get; init; }
    public bool CountedByMe { get; init; }
    public DateTime? CountedAt { get; init; }
    public string MergedAfterCount { get; init; }
    public bool ConnectionLost { get; init; }
    public bool Failed { get; init; }
}

/// <summary>طلب حفظ العدّ.</summary>
public sealed class PhoneCountRequest
{
    public int AuditId { get; init; }
    public int DeviceId { get; init; }
    public string DeviceName { get; init; } = "";
    public int ProductId { get; init; }
    public double Quantity { get; init; }
    public bool Replace { get; init; }
    /// <summary>
    /// The nullable Seen values can be left null, so a request may omit them instead of sending
    /// zero.
    /// </summary>
    public double? SeenQuantity { get; init; }
    public string SeenName { get; init; }

    public bool AddToExisting { get; init; }
    public double? SeenStock { get; init; }
    public double? SeenBeforeOld { get; init; }
    public string Uuid { get; init; } = "";
}

/// <summary>نتيجة حفظ العدّ.</summary>
public sealed class PhoneCountResult
{
    public bool Success { get; init; }
    public bool Retry { get; init; }
    public double StoredQuantity { get; init; }
    /// <summary>
    /// These nullable numbers stay null unless the save sets them, so a zero here is a real value.
    /// </summary>
    public double? NewStock { get; init; }
    public bool AlreadySaved { get; init; }
    public bool Replaced { get; init; }
    public string ReplacedName { get; init; }
    public double? ReplacedQuantity { get; init; }
    public double? AddedQuantity { get; init; }
    public bool Conflict { get; init; }
    public bool Stale { get; init; }
    public string CountedByName { get; init; }
    public bool CountedByMe { get; init; }
    public double? OtherQuantity { get; init; }
    public DateTime? OtherAt { get; init; }
    public bool SessionClosed { get; init; }
    public bool Permanent { get; init; }
    public string Message { get; init; } = "";
}
