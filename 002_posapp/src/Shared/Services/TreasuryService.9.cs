namespace pos_app.Shared.Services;

public partial class TreasuryService : ITreasuryService
{
}
