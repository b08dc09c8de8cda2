/*
 * Maps one cash drawer shift per row to CashRegisterSessions. Sales, returns, customer payments,
 * expenses, and the expected, actual and difference amounts are all required decimal(18,3)
 * columns, and the drawer float defaults to 0. A session keeps its row when its user is deleted,
 * because the user link is set to null. Indexes on user, period end and creation time serve
 * lookups of a cashier's shifts and of shifts by date.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations;

/// <summary>
/// Entity Framework configuration for CashRegisterSession.
/// Audit trail for daily shift cash accountability.
/// </summary>
public class CashRegisterSessionConfiguration : IEntityTypeConfiguration<CashRegisterSession>
{
    public void Configure(EntityTypeBuilder<CashRegisterSession> builder)
    {
        builder.ToTable("CashRegisterSessions");

        builder.HasKey(s => s.Id);

        // These three indexes take EF Core's default names.
        builder.HasIndex(s => s.UserId);
        builder.HasIndex(s => s.PeriodEnd);
        builder.HasIndex(s => s.CreatedAt);

        // Decimal precision for financial fields
        builder.Property(s => s.TotalCashSales)
            .HasColumnType("decimal(18,3)")
            .IsRequired();
        builder.Property(s => s.TotalCashReturns)
            .HasColumnType("decimal(18,3)")
            .IsRequired();
        builder.Property(s => s.TotalCustomerPayments)
            .HasColumnType("decimal(18,3)")
            .IsRequired();
        builder.Property(s => s.TotalExpenses)
            .HasColumnType("decimal(18,3)")
            .IsRequired();
        // Expected, actual and difference amounts are stored as independent columns. Nothing in
        // this mapping derives one from the others, so whatever closes a session writes all three.
        builder.Property(s => s.ExpectedAmount)
            .HasColumnType("decimal(18,3)")
            .IsRequired();
        builder.Property(s => s.ActualAmount)
            .HasColumnType("decimal(18,3)")
            .IsRequired();
        builder.Property(s => s.Difference)
            .HasColumnType("decimal(18,3)")
            .IsRequired();

        // HasDefaultValue(0m) applies on insert only when DrawerFloat is left at the CLR default
        // of zero.
        builder.Property(s => s.DrawerFloat)
            .HasColumnType("decimal(18,3)")
            .IsRequired()
            .HasDefaultValue(0m);

        // SetNull needs UserId to be nullable. When the user is deleted, the session rows stay
        // with no user.
        builder.HasOne(s => s.User)
            .WithMany()
            .HasForeignKey(s => s.UserId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
