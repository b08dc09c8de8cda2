/*
 * Maps damage write-off headers, each owning a list of DamagedGoodsItem rows and optionally the
 * user who recorded it. No table name is set here, so EF Core's naming convention decides it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations
{
    public class DamagedGoodsConfiguration : IEntityTypeConfiguration<DamagedGoods>
    {
        public void Configure(EntityTypeBuilder<DamagedGoods> builder)
        {
            builder.HasKey(d => d.Id);

            builder.Property(d => d.DamageNumber)
                .IsRequired()
                .HasMaxLength(50);

            builder.Property(d => d.Notes)
                .HasMaxLength(500)
                .IsRequired(false);

            builder.Property(d => d.TotalAmount)
                .HasColumnType("decimal(18,3)")  // ✅ 3 خانات عشرية
                .IsRequired();

            builder.Property(d => d.DamageDate)
                .IsRequired();

            // Damage numbers are unique, and reusing one makes the insert fail.
            builder.HasIndex(d => d.DamageNumber).IsUnique();
            builder.HasIndex(d => d.DamageDate);
            builder.HasIndex(d => d.UserId);
            // Serves queries that filter by date and then read or sort by total, in that column
            // order.
            builder.HasIndex(d => new { d.DamageDate, d.TotalAmount });

            // Deleting a header deletes its items. The same relationship is also configured from
            // the item side, and both settings must stay the same.
            builder.HasMany(d => d.Items)
                .WithOne(i => i.DamagedGoods)
                .HasForeignKey(i => i.DamagedGoodsId)
                .OnDelete(DeleteBehavior.Cascade);

            builder.HasOne(d => d.User)
                .WithMany()
                .HasForeignKey(d => d.UserId)
                .OnDelete(DeleteBehavior.SetNull);

            builder.ToTable(t =>
            {
                t.HasCheckConstraint("CK_DamagedGoods_TotalAmount", "TotalAmount >= 0");
            });

            builder.Ignore(d => d.ItemsCount);
            builder.Ignore(d => d.TotalQuantity);
        }
    }
}
