#nullable disable

namespace pos_app.Migrations
{
    public partial class AddRecurringExpenses
        : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
