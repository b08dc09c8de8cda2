/*
 * Contract for the publish service's Internet-facing endpoint used by phone stocktaking. It reads
 * the configuration, publishes the shop address, sets and clears the TXT record, fetches the
 * account binding and reports certificate issuance. Every call takes a CancellationToken.
 * GetEabAsync takes the account's JWK and new-account URL and returns a JsonObject.
 */
using System;
using System.Net;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace pos_app.Shared.Services.PhoneStocktake.PublicName
{
    /// <summary>
    /// Talks to the Internet-facing endpoint of the publish service: reads
    /// the configuration, publishes a shop address and a status report,
    /// applies and clears the TXT record, and requests the account binding
    /// used for certificate issuance.
    /// </summary>
    public interface IStocktakeCloud
    {
        /// <summary>
        /// Config is nullable and comes with an Error string, so callers must check both.
        /// </summary>
        Task<(StocktakeCloudConfig? Config, string Error)> GetConfigAsync(CancellationToken ct);

        /// <summary>
        /// Publishes this computer's address.
        /// </summary>
        Task<CloudResult> PublishAddressAsync(IPAddress ip, CancellationToken ct);

        /// <summary>
        /// Takes the record value, while ClearTxtAsync takes none and removes what was set.
        /// </summary>
        Task<CloudResult> SetTxtAsync(string value, CancellationToken ct);

        Task<CloudResult> ClearTxtAsync(CancellationToken ct);

        /// <summary>
        /// Asks the endpoint for the External Account Binding for this account.
        /// </summary>
        Task<JsonObject> GetEabAsync(JsonObject jwk, string newAccountUrl, CancellationToken ct);

        /// <summary>
        /// Records what the issuance reports, and when the
        /// certificate on this computer expires.
        /// </summary>
        Task ReportAsync(DateTime? notAfterUtc, string? issuer, string? error, CancellationToken ct);
    }
}
