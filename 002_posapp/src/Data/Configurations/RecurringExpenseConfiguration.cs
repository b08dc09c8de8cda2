/*
 * Maps RecurringExpense to the RecurringExpenses table. Monthly expenses posted automatically.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

/// <summary>
/// Configures the RecurringExpenses table: a three-decimal amount and an optional link to a user.
/// </summary>
public class RecurringExpenseConfiguration : IEntityTypeConfiguration<RecurringExpense>
{
    public void Configure(EntityTypeBuilder<RecurringExpense> builder)
    {
        builder.ToTable("RecurringExpenses");
        builder.HasKey(x => x.Id);
        builder.Property(e => e.Amount).HasColumnType("decimal(18,3)");
        // SetNull keeps the expense when its user is deleted and clears its UserId.
        builder.HasOne(e => e.User).WithMany().HasForeignKey(e => e.UserId).OnDelete(DeleteBehavior.SetNull);
    }
}
