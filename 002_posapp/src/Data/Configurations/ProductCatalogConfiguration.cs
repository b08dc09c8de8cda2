/*
 * Maps the catalog mirror entity to the ProductCatalog table, keyed by a generated Id and tied to
 * products by a unique barcode. Name and both prices are stored only as their Encrypted text
 * columns. The plain Name, PurchasePrice and SalePrice members are excluded from the model, so
 * Entity Framework never reads or writes them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations
{
    /// <summary>
    /// Configuration لكتالوج المنتجات المشفر
    /// ===========================================
    /// مرآة كائن في قاعدة أم — لا يؤثر على الموظفين
    /// </summary>
    public class ProductCatalogConfiguration : IEntityTypeConfiguration<ProductCatalog>
    {
        /// <summary>
        /// Later Property calls on the same member add to the settings made earlier in this method
        /// rather than replacing them, so each encrypted column ends up required, TEXT-typed and
        /// converted.
        /// </summary>
        public void Configure(EntityTypeBuilder<ProductCatalog> builder)
        {
            // Table Name
            builder.ToTable("ProductCatalog");

            // Primary Key
            builder.HasKey(p => p.Id);

            // Id as Identity
            builder.Property(p => p.Id)
                .ValueGeneratedOnAdd();

            // Barcode - Required, Unique, Indexed (مفتاح الربط مع الموظفين)
            builder.Property(p => p.Barcode)
                .IsRequired()
                .HasMaxLength(50);

            // Because the index is unique, saving a second row with an existing barcode fails at
            // the database with a constraint error.
            builder.HasIndex(p => p.Barcode)
                .IsUnique()
                .HasDatabaseName("IX_ProductCatalog_Barcode");

            // EncryptedName - Required (اسم مشفر)
            builder.Property(p => p.EncryptedName)
                .IsRequired()
                .HasColumnName("EncryptedName")
                .HasColumnType("TEXT");

            // EncryptedPurchasePrice - Required (سعر شراء مشفر)
            builder.Property(p => p.EncryptedPurchasePrice)
                .IsRequired()
                .HasColumnName("EncryptedPurchasePrice")
                .HasColumnType("TEXT");

            // EncryptedSalePrice - Required (سعر بيع مشفر)
            builder.Property(p => p.EncryptedSalePrice)
                .IsRequired()
                .HasColumnName("EncryptedSalePrice")
                .HasColumnType("TEXT");

            // CreatedAt - Required
            builder.Property(p => p.CreatedAt)
                .IsRequired();

            // UpdatedAt - Required
            builder.Property(p => p.UpdatedAt)
                .IsRequired();

            // Indexes للأداء
            builder.HasIndex(p => p.CreatedAt)
                .HasDatabaseName("IX_ProductCatalog_CreatedAt");

            // Ignore decrypted properties (لا تخزينها في DB)
            builder.Ignore(p => p.Name);
            // Ignored members get no column, so values set on them are dropped on save and are not
            // filled on load.
            builder.Ignore(p => p.PurchasePrice);
            builder.Ignore(p => p.SalePrice);

            // Configure encrypted properties
            builder.Property(p => p.EncryptedName)
                .HasConversion<string>(
                    v => v,
                    v => v);

            // The conversion maps each string to itself, so the stored text is exactly the value
            // held in the entity.
            builder.Property(p => p.EncryptedPurchasePrice)
                .HasConversion<string>(
                    v => v,
                    v => v);

            builder.Property(p => p.EncryptedSalePrice)
                .HasConversion<string>(
                    v => v,
                    v => v);
        }
    }
}
