/*
 * Maps OilChangeRecord to the OilChangeRecords table. Oil changes, each tied to an optional sale,
 * customer and vehicle (navigations named by the model).
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

public class OilChangeRecordConfiguration : IEntityTypeConfiguration<OilChangeRecord>
{
    public void Configure(EntityTypeBuilder<OilChangeRecord> builder)
    {
        builder.ToTable("OilChangeRecords");
        builder.HasKey(x => x.Id);
    }
}
