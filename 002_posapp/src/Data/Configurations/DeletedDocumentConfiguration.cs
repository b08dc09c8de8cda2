/*
 * Maps an archive of deleted documents, where each row keeps the document's type, number, party,
 * amounts and a JSON snapshot. No foreign keys are declared, so DocumentId and PartyId are plain
 * values and nothing here blocks deleting the source rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations
{
    public class DeletedDocumentConfiguration : IEntityTypeConfiguration<DeletedDocument>
    {
        public void Configure(EntityTypeBuilder<DeletedDocument> builder)
        {
            builder.ToTable("DeletedDocuments");
            builder.HasKey(d => d.Id);

            builder.Property(d => d.DocumentType).IsRequired().HasMaxLength(30);
            builder.Property(d => d.DocumentId).IsRequired();
            builder.Property(d => d.DocumentNumber).IsRequired().HasMaxLength(50);
            builder.Property(d => d.PartyType).HasMaxLength(10);
            builder.Property(d => d.PartyName).HasMaxLength(200);
            builder.Property(d => d.DocumentDate).IsRequired();
            builder.Property(d => d.TotalAmount).HasColumnType("decimal(18,3)").IsRequired();
            builder.Property(d => d.PaymentMethod).HasMaxLength(20);
            builder.Property(d => d.BalanceDelta).HasColumnType("decimal(18,3)").IsRequired();
            // Required with no length limit, so the snapshot goes into an unbounded text column.
            builder.Property(d => d.SnapshotJson).IsRequired();
            builder.Property(d => d.PaymentReference).HasMaxLength(100);
            builder.Property(d => d.DeletionKey).IsRequired().HasMaxLength(36);
            builder.Property(d => d.DeletedAt).IsRequired();
            builder.Property(d => d.DeletedByName).HasMaxLength(100);

            // A second row with the same DeletionKey fails on insert.
            builder.HasIndex(d => d.DeletionKey).IsUnique()
                   .HasDatabaseName("UX_DeletedDocuments_DeletionKey");
            // PartyType leads this index, so it helps lookups by type alone or by type plus id,
            // but not by PartyId alone.
            builder.HasIndex(d => new { d.PartyType, d.PartyId })
                   .HasDatabaseName("IX_DeletedDocuments_Party");
            builder.HasIndex(d => new { d.DocumentType, d.DocumentNumber })
                   .HasDatabaseName("IX_DeletedDocuments_TypeNumber");
        }
    }
}
