/*
 * Maps MobileUser to the MobileUsers table. Mobile-app accounts; a username is unique.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

public class MobileUserConfiguration : IEntityTypeConfiguration<MobileUser>
{
    public void Configure(EntityTypeBuilder<MobileUser> builder)
    {
        builder.ToTable("MobileUsers");
        builder.HasKey(x => x.Id);
        builder.HasIndex(u => u.Username).IsUnique();
    }
}
