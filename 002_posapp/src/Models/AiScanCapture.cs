/*
 * Entity Framework Core entity mapped to the AiScanCaptures table, holding one scanned barcode per
 * row for a supplier. Rows are grouped by BatchNo, with SupplierId as the required key behind the
 * Supplier navigation. ProductId and ProductName stay optional, so a barcode can be kept before it
 * matches a product. ScanCount, ScanOrder and CreatedAt describe repeats and position in the
 * batch, and IsProcessed separates saved batches from unsaved ones.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace pos_app.Models;

/// <summary>
/// يمثل عملية مسح واحدة من برنامج المسح (scanner) في شاشة فاتورة المشتريات الذكية.
/// </summary>
[Table("AiScanCaptures")]
public class AiScanCapture
{
    /// <summary>
    /// Single integer key; by EF Core convention the database generates it on insert.
    /// </summary>
    [Key]
    public int Id { get; set; }

    /// <summary>معرف المورد المرتبط بهذا المسح.</summary>
    [Required]
    public int SupplierId { get; set; }

    /// <summary>معرف دفعة المسح: يتوافق مع رقم الفاتورة في حالة الحفظ، وقبل الحفظ يكون صفراً.</summary>
    [Required]
    public int BatchNo { get; set; }

    /// <summary>آخر باركود تم تسجيله لهذا المورد.</summary>
    [Required]
    [MaxLength(100)]
    public string Barcode { get; set; } = string.Empty;

    /// <summary>جدول المورد المرتبط بهذا المسح.</summary>
    [ForeignKey("SupplierId")]
    public virtual Supplier Supplier { get; set; } = null!;

    /// <summary>معرف المنتج في الجدول المحلي إن وُجد (يُعبّأ بعد الحل الناجح).</summary>
    public int? ProductId { get; set; }

    /// <summary>اسم المنتج (قد يكون موجوداً حتى لو لم يُربط بمنتج بعد).</summary>
    [MaxLength(250)]
    public string? ProductName { get; set; }

    /// <summary>
    /// عدد مرات تمرير نفس الباركود في هذا الإطلاق (حل ما قبل الحفظ).
    /// يبدأ بـ 1 ويزداد مع كل إطلاق متتالي للباركود.
    /// </summary>
    [Required]
    public int ScanCount { get; set; } = 1;

    /// <summary>ترتيب الإطلاق الحالي لهذا الباركود في دفعة العرض.</summary>
    [Required]
    public int ScanOrder { get; set; }

    /// <summary>
    /// هل تم الحفظ النهائي لهذه الدفعة؟
    /// قبل الحفظ تُعتبر بيانات تجريبية يمكن حذفها دفعة واحدة.
    /// </summary>
    [Required]
    public bool IsProcessed { get; set; } = false;

    /// <summary>وقت التقاط الإطلاق (آخر إطلاق إن تكرر).</summary>
    [Required]
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
