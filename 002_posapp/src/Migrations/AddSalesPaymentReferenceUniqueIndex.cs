/*
 * Schema migration that makes non-null Sales.PaymentReference values unique and removes that rule
 * again on rollback.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using pos_app.Data;

namespace pos_app.Migrations
{
    /// <summary>Adds the filtered unique index on Sales.PaymentReference.</summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20260925000352_AddSalesPaymentReferenceUniqueIndex")]
    public partial class AddSalesPaymentReferenceUniqueIndex : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The filter leaves rows without a reference out of the index, so many such sales can
            // coexist; creation fails if two existing sales already share a reference.
            migrationBuilder.CreateIndex(
                name: "UX_Sales_PaymentReference",
                table: "Sales",
                column: "PaymentReference",
                unique: true,
                filter: "PaymentReference IS NOT NULL");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The name must match the index created in Up.
            migrationBuilder.DropIndex(
                name: "UX_Sales_PaymentReference",
                table: "Sales");
        }
    }
}
