/*
 * EF Core entity for a sales branch: a required name of up to 200 characters, an active flag and
 * two required timestamps.
 */
using System.ComponentModel.DataAnnotations;

namespace pos_app.Models;

/// <summary>
/// يمثل فرعاً من فروع البيع.
/// </summary>
public class Branch
{
    [Key]
    public int Id { get; set; }

    /// <summary>اسم الفرع مثل "الفرع الرئيسي" أو "فرع السوق".</summary>
    [Required]
    [MaxLength(200)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The timestamps have no initializer, so they hold DateTime.MinValue until set.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>تاريخ الإنشاء.</summary>
    [Required]
    public DateTime CreatedAt { get; set; }

    /// <summary>تاريخ آخر تحديث.</summary>
    [Required]
    public DateTime UpdatedAt { get; set; }
}
