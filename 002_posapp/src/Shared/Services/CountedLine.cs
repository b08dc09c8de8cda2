/*
 * Describes one counted product line as an immutable record with an optional count time.
 */
using pos_app.Models;

namespace pos_app.Shared.Services
{
    public sealed record CountedLine(
        int ProductId,
        string ProductName,
        double Quantity,
        string CountedByName,
        bool Mine,
        DateTime? CountedAt);
}
