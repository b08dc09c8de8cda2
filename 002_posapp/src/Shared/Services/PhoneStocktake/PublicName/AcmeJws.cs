/*
 * The JSON Web Signature pieces ACME (RFC 8555) needs, with an ECDSA P-256 account key: the
 * flattened JWS body (ES256), the public JWK and its thumbprint (RFC 7638), the key
 * authorization and the dns-01 TXT value.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace pos_app.Shared.Services.PhoneStocktake.PublicName;

public static class AcmeJws
{
    /// <summary>Compact JSON for request bodies.</summary>
    public static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

    public static ECDsa NewAccountKey() => ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static string Base64Url(string text) => Base64Url(Encoding.UTF8.GetBytes(text));

    /// <summary>The public half of the account key, members in the order RFC 7638 hashes them.</summary>
    public static JsonObject PublicJwk(ECDsa key)
    {
        var p = key.ExportParameters(false);
        return new JsonObject
        {
            ["crv"] = "P-256",
            ["kty"] = "EC",
            ["x"] = Base64Url(p.Q.X!),
            ["y"] = Base64Url(p.Q.Y!),
        };
    }

    public static string Thumbprint(ECDsa key) =>
        Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(PublicJwk(key).ToJsonString(JsonOpts))));

    public static string KeyAuthorization(string token, ECDsa key) => token + "." + Thumbprint(key);

    public static string Dns01TxtValue(string keyAuthorization) =>
        Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(keyAuthorization)));

    /// <summary>
    /// A flattened JWS. Without a kid the public key goes in the header (newAccount); a null
    /// payload is ACME's POST-as-GET, signed over an empty payload.
    /// </summary>
    public static string Sign(ECDsa key, string url, string nonce, string? kid, JsonNode? payload)
    {
        var header = new JsonObject { ["alg"] = "ES256", ["nonce"] = nonce, ["url"] = url };
        if (kid is null) header["jwk"] = PublicJwk(key);
        else header["kid"] = kid;
        var protectedB64 = Base64Url(header.ToJsonString(JsonOpts));
        var payloadB64 = payload is null ? string.Empty : Base64Url(payload.ToJsonString(JsonOpts));
        var signature = key.SignData(Encoding.ASCII.GetBytes(protectedB64 + "." + payloadB64),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return new JsonObject
        {
            ["protected"] = protectedB64,
            ["payload"] = payloadB64,
            ["signature"] = Base64Url(signature),
        }.ToJsonString(JsonOpts);
    }
}
