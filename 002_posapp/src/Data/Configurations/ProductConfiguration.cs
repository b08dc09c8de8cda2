/*
 * Maps Product onto its conventional table. It sets required barcode and name lengths,
 * three-decimal prices and database defaults for flags, counts and colour. The expiry parts are
 * nullable, and indexes back filtering by name, active, quick and grouped flags. Check constraints
 * enforce the price rules. A long list of derived members is kept off the table so they exist only
 * on loaded objects. Each product may belong to a Category; deleting that category clears the link
 * instead of deleting products.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using pos_app.Models;

namespace pos_app.Data.Configurations
{
    public class ProductConfiguration : IEntityTypeConfiguration<Product>
    {
        public void Configure(EntityTypeBuilder<Product> builder)
        {
            // Primary Key
            builder.HasKey(p => p.Id);

            // Barcode - Required, Max 50 characters
            builder.Property(p => p.Barcode)
                .IsRequired()
                .HasMaxLength(50);

            // Barcode - Unique Index
            builder.HasIndex(p => p.Barcode)
                .IsUnique();

            // Name - Required, Max 200 characters
            builder.Property(p => p.Name)
                .IsRequired()
                .HasMaxLength(200);

            // Purchase Price - Decimal(18,3) - نسبة الفكة الموحدة
            // يجوز 0 للعينات والعروض (لا تُحسب في الفواتير)
            builder.Property(p => p.PurchasePrice)
                .IsRequired()
                .HasColumnType("decimal(18,3)");

            // Sale Price - Decimal(18,3) - نسبة الفكة الموحدة
            // يجب أن يكون أكبر من صفر للبيع
            builder.Property(p => p.SalePrice)
                .IsRequired()
                .HasColumnType("decimal(18,3)");


            // Is Active - Default true
            builder.Property(p => p.IsActive)
                .HasDefaultValue(true)
                .ValueGeneratedNever();

            // Is Quick - Default false
            builder.Property(p => p.IsQuick)
                .HasDefaultValue(false);

            // Is Grouped - Default false
            builder.Property(p => p.IsGrouped)
                .HasDefaultValue(false);

            // Group Name - Nullable, Max 200 characters
            builder.Property(p => p.GroupName)
                .HasMaxLength(200);

            // Quantity - Default 0
            builder.Property(p => p.Quantity)
                .HasDefaultValue(0);

            // Minimum Quantity - Nullable, Default NULL (اختياري)
            builder.Property(p => p.MinimumQuantity)
                .HasDefaultValue(null)
                .IsRequired(false);

            // Reorder Boxes - Default 1
            builder.Property(p => p.ReorderBoxes)
                .HasDefaultValue(1)
                .ValueGeneratedNever();

            // QuickMenuColor - Max 20 characters
            builder.Property(p => p.QuickMenuColor)
                .HasMaxLength(20)
                .HasDefaultValue("#3498db");

            // RowNumber - Default 0
            builder.Property(p => p.RowNumber)
                .HasDefaultValue(0);

            // ExpiryDay - Nullable
            builder.Property(p => p.ExpiryDay)
                .HasDefaultValue(null)
                .IsRequired(false);

            // ExpiryMonth - Nullable
            builder.Property(p => p.ExpiryMonth)
                .HasDefaultValue(null)
                .IsRequired(false);

            // ExpiryYear - Nullable
            builder.Property(p => p.ExpiryYear)
                .HasDefaultValue(null)
                .IsRequired(false);

            // ExpiryReminderDays - Nullable
            builder.Property(p => p.ExpiryReminderDays)
                .HasDefaultValue(null)
                .IsRequired(false);

            // Index على Name للبحث الذكي
            builder.HasIndex(p => p.Name);

            // Index على IsActive للفلترة السريعة
            builder.HasIndex(p => p.IsActive);

            // Index على IsQuick للفلترة السريعة في قائمة الوصول السريع
            builder.HasIndex(p => p.IsQuick);

            // Index مركب للفلترة المركبة (IsActive + IsQuick)
            builder.HasIndex(p => new { p.IsActive, p.IsQuick });

            // Index على IsGrouped للفلترة السريعة في الجلسات المجمعة
            builder.HasIndex(p => p.IsGrouped);

            // Check Constraints
            builder.ToTable(t =>
            {
                // Zero is allowed here, so 0.000 is accepted while -0.001 is rejected by the
                // database when saving.
                t.HasCheckConstraint("CK_Product_PurchasePrice", "PurchasePrice >= 0");
                // Unlike purchase price, zero is rejected, so a product saved with SalePrice 0
                // fails with a constraint error. Both constraints use raw column names in SQL
                // text, so renaming these columns means editing these strings too.
                t.HasCheckConstraint("CK_Product_SalePrice", "SalePrice > 0");
            });

            // Ignore Computed Properties (لا تخزينها في DB)
            builder.Ignore(p => p.ProfitMargin);
            // Ignored members are neither loaded from nor saved to the table; whatever value they
            // carry comes from the object itself, not from a query.
            builder.Ignore(p => p.ProfitPercentage);
            builder.Ignore(p => p.TotalValue);
            builder.Ignore(p => p.IsLowStock); // ❌ يفضل التحقق في Repository أو ViewModel
            // Ignore Local Calculation Properties (لا يتم تخزينها في قاعدة البيانات)
            builder.Ignore(p => p.DailyProfit);
            // This group is also excluded from the table. Several names, such as RankScore,
            // PurchasePriority, CoverDays, AvailableDays, ForgottenRate, DailyProfit and
            // ProfitRecent, are columns of the separate ProductPulses table configured in this
            // document, not of Products.
            builder.Ignore(p => p.LastSaleDate);
            builder.Ignore(p => p.IsShortage);
            builder.Ignore(p => p.IsSellingNow);
            builder.Ignore(p => p.IsStockLow);
            builder.Ignore(p => p.IsProven);
            builder.Ignore(p => p.DisplayIndex);
            builder.Ignore(p => p.ProfitYear);   // موسمي — محسوب محلياً في ViewModel
            builder.Ignore(p => p.SaleDaysYear); // موسمي — محسوب محلياً في ViewModel
            builder.Ignore(p => p.StatusKind);     // حساب؛ لا عمود مستقل
            builder.Ignore(p => p.StatusText);
            builder.Ignore(p => p.IsShortageStatus);
            builder.Ignore(p => p.PurchasePriority);
            builder.Ignore(p => p.CoverDays);
            builder.Ignore(p => p.ProfitRecent);
            builder.Ignore(p => p.SaleDaysRecent);
            builder.Ignore(p => p.FirstSaleRecent);
            builder.Ignore(p => p.ProfitAll);
            builder.Ignore(p => p.SaleDaysAll);
            builder.Ignore(p => p.FirstSaleAll);
            builder.Ignore(p => p.LastPurchaseDate);
            builder.Ignore(p => p.LastCountDate);
            builder.Ignore(p => p.PulseAsOf);
            builder.Ignore(p => p.DeductedRecent);
            builder.Ignore(p => p.AvailableDays);
            builder.Ignore(p => p.Regularity);
            builder.Ignore(p => p.RankScore);
            builder.Ignore(p => p.ForgottenRate);
            builder.Ignore(p => p.ExpectedDailyProfit);
            builder.Ignore(p => p.ShelfDays);
            builder.Ignore(p => p.ExpectedScore);
            builder.Ignore(p => p.IsPromising);
            builder.Ignore(p => p.StatusFacts);
            builder.Ignore(p => p.HasForgottenRate);
            builder.Ignore(p => p.ForgottenText);
            builder.Ignore(p => p.StatusHint);
            builder.Ignore(p => p.RankHint);

            // علاقة FK → Category (نظام الأبواب الأربعة)
            builder.HasOne(p => p.Category)
                .WithMany(c => c.Products)
                .HasForeignKey(p => p.CategoryId)
                .OnDelete(DeleteBehavior.SetNull);

            // Deleting a category sets CategoryId to null on every product that points to it,
            // which requires CategoryId to be nullable. This index serves that update and category
            // filtering.
            builder.HasIndex(p => p.CategoryId);
        }
    }
}
