using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using pos_app.Data;

namespace pos_app.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20260729154325_AddMobileUserEntities")]
public partial class AddMobileUserEntities : Migration
{
}
