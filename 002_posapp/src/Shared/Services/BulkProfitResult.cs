/*
 * Holds counters for each outcome of a bulk profit-margin update, and the first error message, so
 * callers can report results.
 */
using System.Text.Json;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services;

public sealed class BulkProfitResult
{
    public int Updated { get; set; }
    public int Unchanged { get; set; }
    public int SkippedNoCost { get; set; }
    public int Missing { get; set; }
    public int Failed { get; set; }
    public string? FirstError { get; set; }
    public int Locked { get; set; }
    public int LockedNow { get; set; }
}
