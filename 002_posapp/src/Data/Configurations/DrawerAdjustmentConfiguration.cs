/*
 * Maps a log of cash-drawer adjustments, each recording the amount, the change kind and a copy of
 * the document it came from. Document fields are stored as plain values rather than foreign keys,
 * so no delete rule ties these rows to the source documents.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations
{
    public class DrawerAdjustmentConfiguration : IEntityTypeConfiguration<DrawerAdjustment>
    {
        public void Configure(EntityTypeBuilder<DrawerAdjustment> builder)
        {
            builder.ToTable("DrawerAdjustments");
            builder.HasKey(d => d.Id);

            builder.Property(d => d.CreatedAt).IsRequired();
            // Landing is stored as its integer value, so the numbers behind its values must stay
            // fixed or existing rows will read back as something else.
            builder.Property(d => d.Landing).HasConversion<int>().IsRequired();
            builder.Property(d => d.Amount).HasColumnType("decimal(18,3)").IsRequired();
            builder.Property(d => d.ChangeKind).IsRequired().HasMaxLength(20);
            builder.Property(d => d.DocumentType).IsRequired().HasMaxLength(30);
            builder.Property(d => d.DocumentId).IsRequired();
            builder.Property(d => d.DocumentNumber).IsRequired().HasMaxLength(50);
            builder.Property(d => d.DocumentDate).IsRequired();
            builder.Property(d => d.PartyName).HasMaxLength(200);
            builder.Property(d => d.Summary).HasMaxLength(400);
            builder.Property(d => d.PerformedByName).HasMaxLength(100);

            // فهرس سريع للاستعلام حسب المستخدم والتاريخ
            builder.HasIndex(d => new { d.UserId, d.CreatedAt })
                   .HasDatabaseName("IX_DrawerAdjustments_User_Created");
            // Lets all adjustments of one session be fetched without scanning the table.
            builder.HasIndex(d => d.SessionId)
                   .HasDatabaseName("IX_DrawerAdjustments_Session");
        }
    }
}
