/*
 * Maps ProductBarcode to the ProductBarcodes table. Extra barcodes of products, looked up by
 * barcode and by product.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

public class ProductBarcodeConfiguration : IEntityTypeConfiguration<ProductBarcode>
{
    public void Configure(EntityTypeBuilder<ProductBarcode> builder)
    {
        builder.ToTable("ProductBarcodes");
        builder.HasKey(x => x.Id);
        builder.HasIndex(b => b.Barcode);
        builder.HasIndex(b => b.ProductId);
    }
}
