/*
 * Declares an Entity Framework Core migration that its DbContextAttribute binds to AppDbContext,
 * so it applies only to that context's database.
 */
namespace pos_app.Migrations
{
    using Microsoft.EntityFrameworkCore.Metadata;

    public partial class AddAiPurchaseEntry : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// Public parameterless constructor with no setup, leaving Entity Framework Core free to
        /// create the migration reflectively.
        /// </summary>
        public AddAiPurchaseEntry()
        {
        }
    }
}
