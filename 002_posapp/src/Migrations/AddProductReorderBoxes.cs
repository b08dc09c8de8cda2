/*
 * Adds a required integer ReorderBoxes column to the Products table when migrating up, and removes
 * it when rolling back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using pos_app.Data;
#nullable disable
namespace pos_app.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261002233949_AddProductReorderBoxes")]
    public partial class AddProductReorderBoxes : Migration
    {
        protected override void Up(MigrationBuilder m)
        {
            // The column is non-nullable, so the default of 1 fills every existing product row.
            m.AddColumn<int>("ReorderBoxes","Products","INTEGER",null,null,false,null,false,1);
        }
        /// <summary>
        /// Dropping the column on rollback discards any stored reorder values.
        /// </summary>
        protected override void Down(MigrationBuilder m) => m.DropColumn("ReorderBoxes","Products");
    }
}
