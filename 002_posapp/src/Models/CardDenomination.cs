/*
 * EF Core entity for a card value offered by one telecom company, with sale and purchase prices, a
 * display order and an active flag. DisplayName appends a currency label to Value using default
 * decimal formatting, which keeps the stored scale: 5m shows as 5 and 5.00m as 5.00.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Collections.Generic;

namespace pos_app.Models;

/// <summary>
/// فئة الكرت (قيمة الكرت)
/// </summary>
public class CardDenomination
{
    /// <summary>المعرف الفريد للفئة</summary>
    public int Id { get; set; }

    /// <summary>معرف شركة الاتصالات</summary>
    public int TelecomCompanyId { get; set; }

    /// <summary>قيمة الفئة (1, 2, 3, 4, 5 دينار)</summary>
    public decimal Value { get; set; }

    /// <summary>سعر البيع</summary>
    public decimal SalePrice { get; set; }

    /// <summary>سعر الشراء من الشركة</summary>
    public decimal PurchasePrice { get; set; }

    /// <summary>ترتيب العرض</summary>
    public int DisplayOrder { get; set; }

    /// <summary>حالة الفئة</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>تاريخ الإنشاء</summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    // العلاقات
    public virtual TelecomCompany TelecomCompany { get; set; } = null!;
    /// <summary>
    /// Both collections start empty, so a new denomination never has null Batches or Cards.
    /// </summary>
    public virtual ICollection<CardBatch> Batches { get; set; } = new List<CardBatch>();
    public virtual ICollection<Card> Cards { get; set; } = new List<Card>();

    /// <summary>
    /// Get display name: "{Value} د.ل"
    /// </summary>
    public string DisplayName => $"{Value} د.ل";
}
