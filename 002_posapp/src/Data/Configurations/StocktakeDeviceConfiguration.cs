/*
 * Maps StocktakeDevice to the StocktakeDevices table. Phones paired to an inventory audit, found
 * by audit and by token hash.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

public class StocktakeDeviceConfiguration : IEntityTypeConfiguration<StocktakeDevice>
{
    public void Configure(EntityTypeBuilder<StocktakeDevice> builder)
    {
        builder.ToTable("StocktakeDevices");
        builder.HasKey(x => x.Id);
        builder.HasIndex(d => d.InventoryAuditId);
        builder.HasIndex(d => d.TokenHash);
    }
}
