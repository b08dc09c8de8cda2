/*
 * Maps scanned product captures: a required barcode of up to 100 characters, an index on supplier
 * then batch, and a supplier link that blocks deleting a supplier that has captures.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

/// <summary>جدول التقاط المسح للذكاء الصناعي.</summary>
public class AiScanCaptureConfiguration : IEntityTypeConfiguration<AiScanCapture>
{
    public void Configure(EntityTypeBuilder<AiScanCapture> builder)
    {
        builder.HasKey(s => s.Id);

        builder.Property(s => s.Barcode).IsRequired().HasMaxLength(100);
        builder.Property(s => s.ProductName).HasMaxLength(250);
        // EF leaves a property holding its CLR default out of an insert, so a ScanCount of 0 is
        // stored as the database default of 1.
        builder.Property(s => s.ScanCount).HasDefaultValue(1);
        builder.Property(s => s.IsProcessed).HasDefaultValue(false);

        builder.HasIndex(s => new { s.SupplierId, s.BatchNo })
            .HasDatabaseName("IX_AiScanCaptures_Supplier_Batch");

        // لا يُحذف مورد له أسطر التقاط.
        builder.HasOne(s => s.Supplier).WithMany()
            .HasForeignKey(s => s.SupplierId)
            .OnDelete(DeleteBehavior.NoAction);
    }
}
