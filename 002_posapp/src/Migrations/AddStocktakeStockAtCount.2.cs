using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using pos_app.Data;

#nullable disable

namespace pos_app.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260925061658_AddStocktakeStockAtCount")]
    public partial class AddStocktakeStockAtCount : Migration
    {
    }
}
