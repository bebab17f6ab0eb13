/*
 * The relay configuration and the mirrors' file listings. RefreshConfigAsync keeps one applied
 * configuration until its expiry, reading the cached copy on disk before asking the relay. A
 * listing maps each file path to its size and hashes, and is cached per origin.
 */
using System.IO;
using System.Text.Json;
using Resources;

namespace Alretix.Updater.Services;

public sealed partial class DownloadTransport
{
    private static readonly TimeSpan ConfigLifetime = TimeSpan.FromHours(1);
    private static readonly TimeSpan FailedConfigLifetime = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan ManifestLifetime = TimeSpan.FromMinutes(10);
    private const string ManifestPath = "manifest.json";

    /// <summary>
    /// Returns whether the relay is enabled. Without force, an applied configuration is reused
    /// until its expiry, then a cached one that is still valid; otherwise the relay address itself
    /// serves the configuration. A failed fetch keeps the relay off until a short expiry.
    /// </summary>
    async Task<bool> RefreshConfigAsync(CancellationToken cancellation, bool force)
    {
        await configLock.WaitAsync(cancellation);
        try
        {
            if (!force && (configExpiry > DateTimeOffset.UtcNow || LoadCachedConfig()))
                return relayEnabled;
            try
            {
                var json = await FetchTextAsync(relayAddress, cancellation);
                if (ApplyConfig(json))
                {
                    configExpiry = DateTimeOffset.UtcNow + ConfigLifetime;
                    await SaveConfigAsync(json, configExpiry, cancellation);
                    return relayEnabled;
                }
            }
            catch (Exception exception) when (!cancellation.IsCancellationRequested &&
                (IsTransient(exception) || exception is JsonException or KeyNotFoundException or InvalidOperationException))
            { }
            relayEnabled = false;
            relayNodes = [];
            configExpiry = DateTimeOffset.UtcNow + FailedConfigLifetime;
            return false;
        }
        finally
        {
            configLock.Release();
        }
    }

    /// <summary>
    /// Applies the configuration that SaveConfigAsync wrote, when it is still valid.
    /// </summary>
    bool LoadCachedConfig()
    {
        if (configCachePath == null || !File.Exists(configCachePath))
            return false;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(configCachePath));
            var expiry = document.RootElement.GetProperty(StringTable.GetString596()).GetDateTimeOffset();
            if (expiry <= DateTimeOffset.UtcNow || !ApplyConfig(document.RootElement.GetProperty(StringTable.GetString569()).GetRawText()))
                return false;
            configExpiry = expiry;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or
            InvalidOperationException or KeyNotFoundException or FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// The origin's listing of path -> (size, md5, sha256), or null when it cannot be had; either
    /// answer is cached until its expiry.
    /// </summary>
    async Task<Dictionary<string, (long Size, string? Md5, string? Sha256)>?> FetchManifestAsync(Uri origin, CancellationToken cancellation)
    {
        var key = origin.AbsoluteUri;
        if (manifestCache.TryGetValue(key, out var cached) && cached.Expiry > DateTimeOffset.UtcNow)
            return cached.Files;
        Dictionary<string, (long Size, string? Md5, string? Sha256)>? files = null;
        try
        {
            using var document = JsonDocument.Parse(await FetchTextAsync(new Uri(origin, ManifestPath), cancellation));
            files = new Dictionary<string, (long Size, string? Md5, string? Sha256)>(StringComparer.Ordinal);
            foreach (var file in document.RootElement.EnumerateObject())
                files[file.Name] = (file.Value.GetProperty("size").GetInt64(),
                    file.Value.TryGetProperty("md5", out var md5) ? md5.GetString() : null,
                    file.Value.TryGetProperty("sha256", out var sha256) ? sha256.GetString() : null);
        }
        catch (Exception exception) when (!cancellation.IsCancellationRequested &&
            (IsTransient(exception) || exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException))
        {
            files = null;
        }
        manifestCache[key] = (files, DateTimeOffset.UtcNow + (files == null ? FailedConfigLifetime : ManifestLifetime));
        return files;
    }

    /// <summary>
    /// One GET within the idle limit; a failed status throws.
    /// </summary>
    async Task<string> FetchTextAsync(Uri url, CancellationToken cancellation)
    {
        using var link = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        link.CancelAfter(idleLimit);
        using var response = await httpClient.GetAsync(url, link.Token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(link.Token);
    }
}
