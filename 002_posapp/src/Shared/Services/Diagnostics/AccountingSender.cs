/*
 * Address of the maker's support/accounting server, which receives the diagnostics bundle
 * (/api/support/diagnostics) and answers the reachability ping (/api/support/ping). Read from
 * servers.json ("support"), the maker's host by default.
 */
namespace pos_app.Shared.Services.Diagnostics;

public static class AccountingSender
{
    /// <summary>Base address without a trailing slash; paths are appended by the callers.</summary>
    public static string BaseUrl() =>
        pos_app.Services.ConfigurationService.Server("support", pos_app.Services.ConfigurationService.MakerAddress);
}
