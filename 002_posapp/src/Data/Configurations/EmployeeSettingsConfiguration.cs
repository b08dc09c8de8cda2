/*
 * Stores one JSON settings text per user in EmployeeSettings. If SettingsJson is null on insert,
 * the database writes an empty JSON object, and deleting the user deletes the row. UserId is
 * marked optional, so a row may exist without a user.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations
{
    public class EmployeeSettingsConfiguration : IEntityTypeConfiguration<EmployeeSettings>
    {
        public void Configure(EntityTypeBuilder<EmployeeSettings> builder)
        {
            builder.ToTable("EmployeeSettings");
            
            builder.HasKey(es => es.Id);
            
            // Unique index on UserId - each user has one settings record
            builder.HasIndex(es => es.UserId)
                .IsUnique();
            
            // JSON settings stored as text
            builder.Property(es => es.SettingsJson)
                .IsRequired()
                .HasDefaultValue("{}");
            
            // One-to-one relationship with User
            builder.HasOne(es => es.User)
                .WithOne(u => u.Settings)
                .HasForeignKey<EmployeeSettings>(es => es.UserId)
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired(false);
        }
    }
}
