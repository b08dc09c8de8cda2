/*
 * EF Core entity for one prepaid card that belongs to a batch, a telecom company and a
 * denomination, with Status tracking its lifecycle. Reservation fields record which user and which
 * machine reserved it. Sale fields link the selling user and an optional Sale, and print fields
 * count printings. MaskedPIN and the Is flags are computed from stored values; having no setter,
 * they are not mapped to columns by EF Core convention.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace pos_app.Models;

/// <summary>
/// كرت فردي (بطاقة كروت)
/// </summary>
public class Card
{
    /// <summary>المعرف الفريد للكرت</summary>
    public long Id { get; set; }

    /// <summary>معرف الدفعة</summary>
    public int BatchId { get; set; }

    /// <summary>معرف شركة الاتصالات</summary>
    public int TelecomCompanyId { get; set; }

    /// <summary>معرف الفئة</summary>
    public int CardDenominationId { get; set; }

    /// <summary>رقم PIN</summary>
    public string PIN { get; set; } = string.Empty;

    /// <summary>الحالة (متاح، محجوز، مباع)</summary>
    public CardStatus Status { get; set; }

    /// <summary>تاريخ الاستيراد</summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>تاريخ الحجز (للطباعة)</summary>
    public DateTime? ReservedAt { get; set; }

    /// <summary>معرف المستخدم الذي حجز الكرت</summary>
    public int? ReservedByUserId { get; set; }

    /// <summary>معرف الجهاز الذي طبع/حجز الكرت (لمنع التكرار)</summary>
    public string? ReservedByMachineId { get; set; }

    /// <summary>تاريخ البيع</summary>
    public DateTime? SoldAt { get; set; }

    /// <summary>معرف المستخدم الذي باع الكرت</summary>
    public int? SoldByUserId { get; set; }

    /// <summary>معرف الفاتورة المرتبطة</summary>
    public int? SaleId { get; set; }

    /// <summary>عدد مرات الطباعة</summary>
    public int PrintCount { get; set; }

    /// <summary>آخر طباعة</summary>
    public DateTime? LastPrintedAt { get; set; }

    // العلاقات
    public virtual CardBatch Batch { get; set; } = null!;
    /// <summary>
    /// Required navigations for the non-nullable foreign keys; null! only quiets nullability
    /// warnings until EF Core loads them.
    /// </summary>
    public virtual TelecomCompany TelecomCompany { get; set; } = null!;
    public virtual CardDenomination CardDenomination { get; set; } = null!;
    /// <summary>
    /// Optional navigations paired by naming convention with ReservedByUserId, SoldByUserId and
    /// SaleId, so they are null when those keys are.
    /// </summary>
    public virtual User? ReservedByUser { get; set; }
    public virtual User? SoldByUser { get; set; }
    public virtual Sale? Sale { get; set; }

    /// <summary>
    /// Get masked PIN for display (shows last 4 digits only)
    /// </summary>
    public string MaskedPIN
    {
        get
        {
            // Empty PINs and PINs of four characters or fewer all show as four asterisks, so short
            // values reveal neither their digits nor their length.
            if (string.IsNullOrEmpty(PIN) || PIN.Length <= 4)
                return "****";
            // Example: a 10-digit PIN ending in 7890 becomes six asterisks followed by 7890.
            return new string('*', PIN.Length - 4) + PIN.Substring(PIN.Length - 4);
        }
    }

    /// <summary>
    /// Check if card is available for sale
    /// </summary>
    public bool IsAvailable => Status == CardStatus.Available;

    /// <summary>
    /// Check if card is reserved for printing
    /// </summary>
    public bool IsReserved => Status == CardStatus.Reserved;

    /// <summary>
    /// Check if card has been sold
    /// </summary>
    public bool IsSold => Status == CardStatus.Sold;
}
