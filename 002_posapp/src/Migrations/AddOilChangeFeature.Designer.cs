using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using pos_app.Data;

#nullable disable

namespace pos_app.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260503111236_AddOilChangeFeature")]
    public partial class AddOilChangeFeature : Migration
    {
        
    }
}
