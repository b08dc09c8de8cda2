/*
 * Maps TelecomCompany to the TelecomCompanies table. Telecom companies whose prepaid cards are
 * sold; their denominations, batches and cards are configured from the card side.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

public class TelecomCompanyConfiguration : IEntityTypeConfiguration<TelecomCompany>
{
    public void Configure(EntityTypeBuilder<TelecomCompany> builder)
    {
        builder.ToTable("TelecomCompanies");
        builder.HasKey(x => x.Id);
    }
}
