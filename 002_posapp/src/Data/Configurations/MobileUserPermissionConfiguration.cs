/*
 * Maps MobileUserPermission to the MobileUserPermissions table. Mobile-app permissions, one row
 * per account keyed by UserId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

public class MobileUserPermissionConfiguration : IEntityTypeConfiguration<MobileUserPermission>
{
    public void Configure(EntityTypeBuilder<MobileUserPermission> builder)
    {
        builder.ToTable("MobileUserPermissions");
        builder.HasKey(p => p.UserId);
    }
}
