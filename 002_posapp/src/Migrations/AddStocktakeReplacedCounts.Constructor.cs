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
    public partial class AddStocktakeReplacedCounts : Migration
    {
        /// <summary>
        /// EF Core creates migrations by reflection, which needs this parameterless constructor.
        /// </summary>
        public AddStocktakeReplacedCounts() { }
    }
}
