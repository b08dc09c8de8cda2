/*
 * Maps User to the Users table. Desktop users; a username is unique, and each user has at most one
 * permission row (key UserId) that goes with it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

public class UserConfiguration : IEntityTypeConfiguration<User>
{
    public void Configure(EntityTypeBuilder<User> builder)
    {
        builder.ToTable("Users");
        builder.HasKey(x => x.Id);
        builder.HasIndex(u => u.Username).IsUnique();
        builder.HasOne(u => u.Permission)
            .WithOne()
            .HasForeignKey<UserPermission>(p => p.UserId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
