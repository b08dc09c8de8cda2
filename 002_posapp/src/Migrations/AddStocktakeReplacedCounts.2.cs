/*
 * Declares an EF Core migration bound to AppDbContext; its id string sets its order among that
 * context's migrations.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace pos_app.Migrations
{
    [DbContext(typeof(pos_app.Data.AppDbContext))]
    [Migration("20261019141137_AddStocktakeReplacedCounts")]
    public partial class AddStocktakeReplacedCounts : Migration
    {
        /// <summary>
        /// EF Core creates migrations by reflection, which needs this parameterless constructor.
        /// </summary>
        public AddStocktakeReplacedCounts() { }
    }
}
