/*
 * Maps device trial anchors keyed by DeviceKey itself, so each device key has at most one row, and
 * both the key and TrialId are capped at 64 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations
{
    public class DeviceAnchorConfiguration : IEntityTypeConfiguration<DeviceAnchor>
    {
        public void Configure(EntityTypeBuilder<DeviceAnchor> builder)
        {
            builder.ToTable("DeviceAnchors");
            builder.HasKey(a => a.DeviceKey);

            builder.Property(a => a.DeviceKey).HasMaxLength(64);
            builder.Property(a => a.TrialId).HasMaxLength(64);
        }
    }
}
