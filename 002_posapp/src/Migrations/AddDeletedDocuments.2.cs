using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using pos_app.Data;

namespace pos_app.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261124001051_AddDeletedDocuments")]
    public partial class AddDeletedDocuments : Migration
    {
    }
}
