/*
 * EF Core entity for an imported card batch of one telecom company and denomination. TotalCards
 * and SoldCards are stored counters, not counted from Cards, and the computed RemainingCards and
 * UsagePercentage are derived from them without EF Core mapping. Example: 200 total and 50 sold
 * give 150 remaining and 25 percent. A batch with a total of zero reports 0 percent rather than
 * dividing by zero.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Generic;

namespace pos_app.Models;

/// <summary>
/// دفعة كروت
/// </summary>
public class CardBatch
{
    /// <summary>المعرف الفريد للدفعة</summary>
    public int Id { get; set; }

    /// <summary>معرف شركة الاتصالات</summary>
    public int TelecomCompanyId { get; set; }

    /// <summary>معرف الفئة</summary>
    public int CardDenominationId { get; set; }

    /// <summary>اسم الدفعة</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>وصف الدفعة</summary>
    public string? Description { get; set; }

    /// <summary>العدد الإجمالي للكروت</summary>
    public int TotalCards { get; set; }

    /// <summary>العدد المباع</summary>
    public int SoldCards { get; set; }

    /// <summary>تاريخ الاستيراد</summary>
    public DateTime ImportedAt { get; set; } = DateTime.Now;

    /// <summary>معرف المستخدم الذي استورد الدفعة</summary>
    public int? ImportedByUserId { get; set; }

    /// <summary>حالة الدفعة</summary>
    public bool IsActive { get; set; } = true;

    // العلاقات
    public virtual TelecomCompany TelecomCompany { get; set; } = null!;
    /// <summary>
    /// The importing user is optional, like ImportedByUserId, and Cards starts as an empty list, so
    /// it is never null on a new batch.
    /// </summary>
    public virtual CardDenomination CardDenomination { get; set; } = null!;
    public virtual User? ImportedByUser { get; set; }
    public virtual ICollection<Card> Cards { get; set; } = new List<Card>();

    /// <summary>
    /// Get number of remaining available cards
    /// </summary>
    public int RemainingCards => TotalCards - SoldCards;

    /// <summary>
    /// Get usage percentage
    /// </summary>
    public double UsagePercentage => TotalCards > 0 ? (double)SoldCards / TotalCards * 100 : 0;
}
