/*
 * Maps supplier invoice drafts and their lines. Each draft points to a supplier and owns its lines
 * through DraftId. Neither link cascades, so a supplier with drafts, or a draft with lines, cannot
 * be deleted until the rows that reference it are gone. Money and quantity values use
 * decimal(18,3) with zero defaults.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

/// <summary>
/// مسودة فاتورة المورد — تهيئات EF للمسودة وأسطرها.
/// </summary>
public class AiPurchaseDraftConfiguration : IEntityTypeConfiguration<AiPurchaseDraft>
{
    public void Configure(EntityTypeBuilder<AiPurchaseDraft> builder)
    {
        builder.HasKey(d => d.Id);

        builder.Property(d => d.SupplierInvoiceNumber).HasMaxLength(50);
        // decimal(18,3) holds up to 15 integer digits and 3 decimal places.
        builder.Property(d => d.PaperTotal)
            .HasColumnType("decimal(18,3)").HasDefaultValue(0m);
        builder.Property(d => d.PaperUnits).HasDefaultValue(0);
        builder.Property(d => d.LinesCount).HasDefaultValue(0);
        builder.Property(d => d.Status).HasDefaultValue(0);
        builder.Property(d => d.Notes).HasMaxLength(500);

        // The supplier-first order serves lookups by supplier alone, or by supplier and status
        // together.
        builder.HasIndex(d => new { d.SupplierId, d.Status })
            .HasDatabaseName("IX_AiPurchaseDrafts_Supplier_Status");

        // لا يُحذف مورد له مسودات.
        builder.HasOne(d => d.Supplier).WithMany()
            .HasForeignKey(d => d.SupplierId)
            .OnDelete(DeleteBehavior.NoAction);
        // Deleting a draft that still has lines fails in the database, so its lines must be
        // deleted first.
        builder.HasMany(d => d.Lines).WithOne(l => l.Draft)
            .HasForeignKey(l => l.DraftId)
            .OnDelete(DeleteBehavior.NoAction);
    }
}

/// <summary>سطر مسودة = سطر مزود + اقتراح الربط + قرار الصاحب.</summary>
public class AiPurchaseDraftLineConfiguration : IEntityTypeConfiguration<AiPurchaseDraftLine>
{
    public void Configure(EntityTypeBuilder<AiPurchaseDraftLine> builder)
    {
        builder.HasKey(l => l.Id);

        builder.Property(l => l.SupplierCode).HasMaxLength(50);
        builder.Property(l => l.SupplierItemName).HasMaxLength(250);
        builder.Property(l => l.SuggestedBarcode).HasMaxLength(100);
        builder.Property(l => l.AltProductIds).HasMaxLength(200);
        builder.Property(l => l.MatchVerdict).HasMaxLength(20);
        builder.Property(l => l.MatchReason).HasMaxLength(300);

        // A PackagingUnits of 0 is left out of the insert, and the database stores 1.
        builder.Property(l => l.PackagingUnits).HasDefaultValue(1);
        builder.Property(l => l.PiecePrice)
            .HasColumnType("decimal(18,3)").HasDefaultValue(0m);
        builder.Property(l => l.Quantity)
            .HasColumnType("decimal(18,3)").HasDefaultValue(0m);
        builder.Property(l => l.PackPrice)
            .HasColumnType("decimal(18,3)").HasDefaultValue(0m);
        builder.Property(l => l.LineTotal)
            .HasColumnType("decimal(18,3)").HasDefaultValue(0m);
        builder.Property(l => l.MatchScore)
            .HasColumnType("decimal(18,3)").HasDefaultValue(0m);
        builder.Property(l => l.IsConfirmed).HasDefaultValue(false);

        // Lets the lines of one draft be fetched through the index instead of a table scan.
        builder.HasIndex(l => l.DraftId)
            .HasDatabaseName("IX_AiPurchaseDraftLines_DraftId");
    }
}
