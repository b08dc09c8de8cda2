using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using pos_app.Data;

#nullable disable

namespace pos_app.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260816121746_AddCustomShortagesEntity")]
    public partial class AddCustomShortagesEntity : Migration
    {
    }
}
