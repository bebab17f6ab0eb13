/*
 * Builds an HttpClient whose TLS callback accepts a server only when four things hold: the request
 * uses the expected scheme, it targets one of two expected hosts, the platform reports no policy
 * errors, and some certificate above the leaf has a public key whose SHA-256 is in a fixed set.
 * All four conditions are combined with short-circuit and, so the chain is only hashed for an
 * allowed host.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Resources;

namespace Alretix.Updater.Interop;

internal static class ServerCertificateValidator
{
    private static readonly HashSet<string> pinnedFingerprints = new(StringComparer.Ordinal)
    {
        StringTable.GetString243(), StringTable.GetString244(), StringTable.GetString245(), StringTable.GetString246(), StringTable.GetString247(),
        StringTable.GetString248(), StringTable.GetString249(), StringTable.GetString250(), StringTable.GetString251(), StringTable.GetString252(),
        StringTable.GetString253(), StringTable.GetString254(), StringTable.GetString255(), StringTable.GetString256(), StringTable.GetString257(),
        StringTable.GetString258(), StringTable.GetString259()
    };

    internal static HttpClient CreateHttpClient()
    {
        // Redirects are off, so every response comes from a host that passed the callback.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = static (request, _, chain, errors) =>
                request.RequestUri?.Scheme == StringTable.GetString293() &&
                (request.RequestUri.Host == StringTable.GetString531() ||
                 request.RequestUri.Host == StringTable.GetString532()) &&
                ValidateChain(chain, errors)
        };
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
    }

    internal static bool ValidateChain(
        X509Chain? chain,
        System.Net.Security.SslPolicyErrors errors)
    {
        if (errors != System.Net.Security.SslPolicyErrors.None || chain == null)
        {
            return false;
        }

        // Starting at index 1 skips the leaf, so pins must match intermediate or root keys. A
        // chain holding only the leaf always fails.
        for (var i = 1; i < chain.ChainElements.Count; i++)
        {
            var publicKey = chain.ChainElements[i].Certificate.PublicKey.ExportSubjectPublicKeyInfo();
            // The hash covers the DER SubjectPublicKeyInfo and is rendered as lowercase hex to
            // match the ordinal set lookup.
            var fingerprint = Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant();
            if (pinnedFingerprints.Contains(fingerprint))
            {
                return true;
            }
        }

        return false;
    }
}
