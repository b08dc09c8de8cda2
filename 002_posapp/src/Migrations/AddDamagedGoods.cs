using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using pos_app.Data;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace pos_app.Migrations
{
    /// <inheritdoc />
    public partial class AddDamagedGoods : Migration
    {
    }
}
