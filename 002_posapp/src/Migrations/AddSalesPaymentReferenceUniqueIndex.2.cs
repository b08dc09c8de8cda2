using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using pos_app.Data;

#nullable disable

namespace pos_app.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260925000352_AddSalesPaymentReferenceUniqueIndex")]
    public partial class AddSalesPaymentReferenceUniqueIndex : Migration
    {
    }
}
