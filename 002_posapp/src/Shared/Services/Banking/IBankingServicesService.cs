/*
 * Contract for reading banking movements over a half-open range, where from is included and
 * toExclusive is not.
 */
namespace pos_app.Shared.Services.Banking;

public interface IBankingServicesService
{
    /// <summary>
    /// Movements between <paramref name="from"/> and <paramref name="toExclusive"/>.
    /// </summary>
    Task<List<BankingMovement>> GetMovementsAsync(DateTime from, DateTime toExclusive);
}
