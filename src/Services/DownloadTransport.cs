/*
 * Fetches update text and files over HTTP with a fallback chain: a direct request first, then the
 * relay address when the applied configuration enables it, then mirror routes when the URL's host
 * matches one specific name. Relay configuration JSON is validated and applied to shared fields,
 * then written to disk with an expiry. A single preferred mirror node is cached separately for
 * three days. Mirrors are chosen by comparing published size and hash listings against the
 * caller's expectations, and per-file exclusions skip origins for a time. Speed probes read up to
 * 512 KiB per route over two rounds, and nested helpers rank routes from the summed totals.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Resources;

namespace Alretix.Updater.Services;

/// <summary>The client update transport: DIRECT first, a relay on failure.</summary>
public sealed partial class DownloadTransport : IDisposable
{
    /// <summary>
    /// Used when a configuration has no mirror array, and also the starting value of mirrorRoutes.
    /// </summary>
    private static readonly Uri[] defaultMirrorRoutes = [new(StringTable.GetString313()), new(StringTable.GetString314())];
    /// <summary>
    /// Built with no arguments, so it owns its HttpClient and keeps its disk caches under local
    /// application data.
    /// </summary>
    private static readonly DownloadTransport shared = new();
    private readonly HttpClient httpClient;
    private readonly SemaphoreSlim configLock = new(1, 1);
    private readonly Uri relayAddress;
    private readonly TimeSpan probeLimit;
    private readonly TimeSpan idleLimit;
    private readonly bool ownsClient;
    private readonly string? configCachePath;
    public static DownloadTransport Shared => shared;
    private const string RelayHost = "download.relay.example";
    /// <summary>
    /// Keyed by absolute URL; each entry lives two minutes, and expired entries are purged only
    /// when RecordFailure runs.
    /// </summary>
    private readonly ConcurrentDictionary<string, (Uri? Node, Uri? Route, DateTimeOffset Expiry)> recentFailures = new();
    private readonly string? preferredNodeCachePath;
    /// <summary>
    /// Stays empty until an applied configuration enables the relay; once filled, relayAddress is
    /// always its first entry.
    /// </summary>
    private Uri[] relayNodes = [];
    private Uri[] mirrorRoutes = defaultMirrorRoutes;
    private bool relayEnabled;
    private DateTimeOffset configExpiry;
    private readonly ConcurrentDictionary<string, (Dictionary<string, (long Size, string? Md5, string? Sha256)>? Files, DateTimeOffset Expiry)> manifestCache = new();
    /// <summary>
    /// Maps a MirrorExclusionKey to the time until which that origin is skipped for that one URL.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> mirrorExclusions = new();
    /// <summary>
    /// Set on the first LoadPreferredNode call, even if the read fails, so the disk is read at most
    /// once per instance.
    /// </summary>
    private bool preferredNodeLoaded;
    private Uri? preferredNode;
    /// <summary>
    /// A null node (the direct route) maps to one fixed key, so direct measurements get their own
    /// slot.
    /// </summary>
    internal static string ToRouteKey(Uri? node) => node?.AbsoluteUri ?? StringTable.GetString315();
    internal static string ToExclusionKey(Uri? route) => route?.AbsoluteUri ?? StringTable.GetString315();

    public DownloadTransport(HttpClient? client = null, Uri? relayAddress = null,
        TimeSpan? probeLimit = null, TimeSpan? idleLimit = null,
        string? configCacheDirectory = null)
    {
        // Only a client created here is disposed by Dispose; a client passed in stays owned by the
        // caller.
        ownsClient = client is null;
        // The timeout is infinite because every request sets its own limit through a linked
        // CancelAfter token.
        httpClient = client ?? new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            AutomaticDecompression = DecompressionMethods.None
        })
        { Timeout = Timeout.InfiniteTimeSpan };
        this.relayAddress = relayAddress ?? new Uri(StringTable.GetString289());
        this.probeLimit = probeLimit ?? TimeSpan.FromSeconds(3);
        this.idleLimit = idleLimit ?? TimeSpan.FromSeconds(10);
        // When a caller passes a client but no directory, both cache paths stay null, which turns
        // disk caching off.
        var cacheDirectory = configCacheDirectory ?? (ownsClient
            ? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), StringTable.GetString290()) : null);
        configCachePath = cacheDirectory == null ? null : Path.Combine(cacheDirectory, StringTable.GetString291());
        preferredNodeCachePath = cacheDirectory == null ? null : Path.Combine(cacheDirectory, StringTable.GetString292());
    }

    /// <summary>
    /// Size is optional and hashes are compared without regard to case. Matches requires at least
    /// one hash expectation, and any absent part acts as a wildcard. For example, expected (100,
    /// "ab", null) matches a listing of (100, "AB", anything) but not one with size 99.
    /// </summary>
    private readonly record struct FileExpectation(long? ExpectedSize, string? ExpectedMd5, string? ExpectedSha256)
    {
        public bool HasExpectations => !string.IsNullOrEmpty(ExpectedMd5) || !string.IsNullOrEmpty(ExpectedSha256);

        public bool Matches(long size, string md5, string sha256) => HasExpectations && (ExpectedSize is not long expected || expected == size)
            && (string.IsNullOrEmpty(ExpectedMd5) || string.Equals(ExpectedMd5, md5, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrEmpty(ExpectedSha256) || string.Equals(ExpectedSha256, sha256, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Attempt 0 goes direct, and attempt n uses candidates[n-1], with candidates rebuilt each
    /// time. With the relay on and two mirrors, candidates are [relay, m1, m2], so attempts 0 to 3
    /// run and attempt 4 breaks to the throw. An ineligible URL stops after one direct failure.
    /// Non-transient errors and caller cancellation propagate at once.
    /// </summary>
    public async Task<string> GetStringAsync(Uri url, bool noCache = true, CancellationToken cancellation = default)
    {
        for (var attempt = 0; ; attempt++)
        {
            Uri? route = null;
            if (attempt > 0)
            {
                if (!Eligible(url))
                    break;
                var relay = await RefreshConfigAsync(cancellation, false);
                var candidates = (relay ? new[] { relayAddress } : Array.Empty<Uri>())
                    .Concat(url.Host.Equals(StringTable.GetString306(), StringComparison.OrdinalIgnoreCase) ? mirrorRoutes : Array.Empty<Uri>()).ToArray();
                if (attempt > candidates.Length)
                    break;
                route = candidates[attempt - 1];
            }
            try
            {
                using var link = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                // The limit covers the whole exchange, body included. Hitting it raises a
                // cancellation that the filter treats as transient, because the caller's token is
                // still live.
                link.CancelAfter(idleLimit);
                using var request = new HttpRequestMessage(HttpMethod.Get, BuildRequestUri(url, route));
                if (noCache)
                {
                    request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                    request.Headers.Pragma.ParseAdd(StringTable.GetString592());
                }
                using var response = await httpClient.SendAsync(request, link.Token);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync(link.Token);
            }
            catch (Exception exception) when (!cancellation.IsCancellationRequested && IsTransient(exception))
            { }
        }
        // Reached only after every route failed, or the URL was ineligible after a direct failure.
        throw new HttpRequestException(StringTable.GetString593());
    }

    /// <summary>
    /// Returns bytes read and elapsed seconds. A probe timeout keeps the bytes read so far, so
    /// partial speed still counts. Any other transient error zeroes the bytes, which callers treat
    /// as a failed route.
    /// </summary>
    async Task<(long Bytes, double Seconds)> MeasureSpeedAsync(Uri url, Uri? node, CancellationToken cancellation)
    {
        var timer = Stopwatch.StartNew();
        long bytes = 0;
        try
        {
            using var link = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            link.CancelAfter(probeLimit);
            using var request = new HttpRequestMessage(HttpMethod.Get, BuildRequestUri(url, node));
            // The inclusive range 0 to 524287 asks for exactly 524288 bytes.
            request.Headers.Range = new RangeHeaderValue(0L, 512L * 1024 - 1);
            request.Headers.AcceptEncoding.ParseAdd(StringTable.GetString454());
            using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, link.Token);
            response.EnsureSuccessStatusCode();
            await using var content = await response.Content.ReadAsStreamAsync(link.Token);
            var buffer = new byte[80 * 1024];
            while (bytes < 512L * 1024)
            {
                // The read is clamped so the total never passes 512 KiB even if the server ignores
                // Range. At 491520 bytes, for example, it reads min(81920, 32768) = 32768.
                var read = await content.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, 512L * 1024 - bytes)), link.Token);
                if (read == 0)
                    break;
                bytes += read;
            }
        }
        catch (Exception exception) when (!cancellation.IsCancellationRequested && IsTransient(exception))
        {
            if (exception is not OperationCanceledException)
                bytes = 0;
        }
        // Caller cancellation bypasses the catch filter. This check also catches a cancellation
        // that lands after the loop ends.
        cancellation.ThrowIfCancellationRequested();
        return (bytes, timer.Elapsed.TotalSeconds);
    }

    /// <summary>
    /// Cancellation counts as transient here, so callers first exclude their own token in the
    /// filter.
    /// </summary>
    static bool IsTransient(Exception exception) => exception is HttpRequestException or IOException or OperationCanceledException;

    /// <summary>
    /// Requires the expected scheme, port 443, no user info, and a host that equals one name or
    /// ends with a suffix, with one host excluded.
    /// </summary>
    public static bool Eligible(Uri url) => url.Scheme == StringTable.GetString293() && url.Port == 443 && string.IsNullOrEmpty(url.UserInfo)
        && (url.Host.Equals(StringTable.GetString294(), StringComparison.OrdinalIgnoreCase) || url.Host.EndsWith(StringTable.GetString295(), StringComparison.OrdinalIgnoreCase))
        && !url.Host.Equals(StringTable.GetString296(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Mirror routes are recognised only by their absolute path.
    /// </summary>
    static bool IsMirrorRoute(Uri? node) => node is not null && node.AbsolutePath == StringTable.GetString297();

    /// <summary>
    /// A null node returns the URL unchanged. A mirror route keeps its authority, and the URL's
    /// path and query replace its path, since PathAndQuery starts with '/'. Any other node becomes
    /// the node's path, a fixed separator, and the whole original URL escaped.
    /// </summary>
    static Uri BuildRequestUri(Uri url, Uri? node)
    {
        if (node is null)
            return url;
        return IsMirrorRoute(node)
            ? new Uri(node, url.PathAndQuery)
            : new Uri(node.GetLeftPart(UriPartial.Path) + StringTable.GetString298() + Uri.EscapeDataString(url.AbsoluteUri));
    }

    static string DescribeRoute(Uri? node) => node is null
        ? StringTable.GetString301()
        : (IsMirrorRoute(node) ? StringTable.GetString300() : StringTable.GetString299()) + node.Host;

    /// <summary>
    /// The key joins the origin and the file URL, so one bad file does not block other files on
    /// that mirror.
    /// </summary>
    static string MirrorExclusionKey(Uri origin, Uri url) => origin.AbsoluteUri + StringTable.GetString104() + url.AbsoluteUri;

    /// <summary>
    /// The relay wins only if it moved data, and either direct moved none or relay speed is at
    /// least 1.15 times direct speed, with seconds floored at 1 ms. Direct at 524288 bytes in 2 s
    /// gives 262144 B/s, so the bar is 301465.6. Relay in 1.7 s (308404) wins; in 1.8 s (291271) it
    /// does not.
    /// </summary>
    public static bool PreferRelay(long directBytes, double directSeconds, long relayBytes, double relaySeconds) =>
        relayBytes > 0 && (directBytes == 0 || relayBytes / Math.Max(relaySeconds, 0.001) >= directBytes / Math.Max(directSeconds, 0.001) * 1.15);

    /// <summary>
    /// Wraps the expiry and a rebuilt copy of the configuration. Four properties are copied
    /// verbatim, relay nodes are rewritten from the validated list, and mirrors are written only
    /// when the source has that property. Writing to a uniquely named temporary file and then
    /// moving it means no reader sees a partial file. IO and access errors are swallowed, so
    /// caching is best-effort.
    /// </summary>
    async Task SaveConfigAsync(string json, DateTimeOffset expiry, CancellationToken cancellation)
    {
        if (configCachePath == null)
            return;
        var temporary = configCachePath + StringTable.GetString288() + Guid.NewGuid().ToString(StringTable.GetString17());
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(configCachePath)!);
            using var document = JsonDocument.Parse(json);
            using var payload = new MemoryStream();
            using (var writer = new Utf8JsonWriter(payload))
            {
                writer.WriteStartObject();
                writer.WriteString(StringTable.GetString596(), expiry);
                writer.WritePropertyName(StringTable.GetString569());
                writer.WriteStartObject();
                foreach (var property in new[] { StringTable.GetString265(), StringTable.GetString304(), StringTable.GetString302(), StringTable.GetString303() })
                {
                    writer.WritePropertyName(property);
                    document.RootElement.GetProperty(property).WriteTo(writer);
                }
                writer.WriteStartArray(StringTable.GetString309());
                // ReadRelayNodes always puts relayAddress first, so the cached list includes it
                // even if the source did not.
                foreach (var node in ReadRelayNodes(document.RootElement))
                    writer.WriteStringValue(node.AbsoluteUri);
                writer.WriteEndArray();
                if (document.RootElement.TryGetProperty(StringTable.GetString305(), out _))
                {
                    writer.WriteStartArray(StringTable.GetString305());
                    foreach (var route in ReadMirrorRoutes(document.RootElement))
                        writer.WriteStringValue(route.AbsoluteUri);
                    writer.WriteEndArray();
                }
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            await File.WriteAllBytesAsync(temporary, payload.ToArray(), cancellation);
            File.Move(temporary, configCachePath, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { }
        finally
        {
            // After a successful move the temporary file is gone; otherwise this removes the
            // leftover.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Returns false and changes nothing when the version is not 1, the relay address differs from
    /// this instance's, or the third check fails. A missing property throws from GetProperty.
    /// Mirror routes are applied whether or not the relay is enabled.
    /// </summary>
    bool ApplyConfig(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.GetProperty(StringTable.GetString265()).GetInt32() != 1 ||
            root.GetProperty(StringTable.GetString302()).GetString() != relayAddress.AbsoluteUri ||
            root.GetProperty(StringTable.GetString303()).GetString() != StringTable.GetString294())
            return false;
        relayEnabled = root.GetProperty(StringTable.GetString304()).GetBoolean();
        // Cleared before the check so that a configuration disabling the relay drops nodes from an
        // earlier one.
        relayNodes = [];
        if (relayEnabled)
            relayNodes = ReadRelayNodes(root);
        mirrorRoutes = ReadMirrorRoutes(root);
        return true;
    }

    /// <summary>
    /// A missing or non-array property yields the defaults, but an array with no valid entries
    /// yields an empty list. Entries must pass the scheme, port, path and host rules and carry no
    /// user info, query or fragment. Duplicates are dropped and the first occurrence keeps its
    /// order.
    /// </summary>
    static Uri[] ReadMirrorRoutes(JsonElement root) => !root.TryGetProperty(StringTable.GetString305(), out var values) || values.ValueKind != JsonValueKind.Array ? defaultMirrorRoutes :
        values.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String && Uri.TryCreate(item.GetString(), UriKind.Absolute, out var route)
            && route.Scheme == StringTable.GetString293() && route.Port == 443 && string.IsNullOrEmpty(route.UserInfo) && string.IsNullOrEmpty(route.Query) && string.IsNullOrEmpty(route.Fragment)
            && route.AbsolutePath == StringTable.GetString297() && route.Host.EndsWith(StringTable.GetString295(), StringComparison.OrdinalIgnoreCase)
            && !route.Host.Equals(StringTable.GetString296(), StringComparison.OrdinalIgnoreCase) && !route.Host.Equals(StringTable.GetString306(), StringComparison.OrdinalIgnoreCase))
            .Select(item => new Uri(item.GetString()!)).DistinctBy(uri => uri.AbsoluteUri, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Returns empty unless the caller has hash expectations and the URL is eligible on the one
    /// mirrored host. The route list is copied into a local, so a configuration applied meanwhile
    /// does not change the loop. The manifest key is the unescaped path without leading slashes:
    /// "/a/b%20c.pak" becomes "a/b c.pak". Origins are checked one after another.
    /// </summary>
    async Task<Uri[]> FindMatchingMirrorsAsync(Uri url, FileExpectation expected, CancellationToken cancellation)
    {
        if (!expected.HasExpectations || !Eligible(url) || !url.Host.Equals(StringTable.GetString306(), StringComparison.OrdinalIgnoreCase))
            return [];
        _ = await RefreshConfigAsync(cancellation, false);
        var manifestKey = Uri.UnescapeDataString(url.AbsolutePath.TrimStart('/'));
        var matches = new List<Uri>();
        var origins = mirrorRoutes;
        for (var i = 0; i < origins.Length; i++)
        {
            Uri origin = origins[i];
            // Expired exclusions are ignored here but never removed.
            if (mirrorExclusions.TryGetValue(MirrorExclusionKey(origin, url), out var until) && until > DateTimeOffset.UtcNow)
                continue;
            var files = await FetchManifestAsync(origin, cancellation);
            // A null listed hash compared against a non-empty expectation fails string.Equals, so
            // that origin is not added.
            if (files != null && files.TryGetValue(manifestKey, out var listed) &&
                expected.Matches(listed.Size, listed.Md5!, listed.Sha256!))
                matches.Add(origin);
        }
        return [.. matches];
    }

    /// <summary>
    /// Files over 4096 bytes are ignored. A node is accepted only if its expiry is still ahead and
    /// it is a mirror route. Any listed parse or IO error leaves the node null.
    /// </summary>
    Uri? LoadPreferredNode()
    {
        if (preferredNodeLoaded)
            return preferredNode;
        preferredNodeLoaded = true;
        if (preferredNodeCachePath == null)
            return null;
        try
        {
            if (new FileInfo(preferredNodeCachePath) is { Exists: true, Length: <= 4096 })
            {
                using var document = JsonDocument.Parse(File.ReadAllText(preferredNodeCachePath));
                if (document.RootElement.GetProperty(StringTable.GetString307()).GetDateTimeOffset() > DateTimeOffset.UtcNow &&
                    Uri.TryCreate(document.RootElement.GetProperty(StringTable.GetString308()).GetString(), UriKind.Absolute, out var node) && IsMirrorRoute(node))
                    preferredNode = node;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or
            InvalidOperationException or KeyNotFoundException or FormatException)
        { }
        return preferredNode;
    }

    void SavePreferredNode(Uri? best)
    {
        // Loading first makes the comparison see the value on disk, so an unchanged node is not
        // rewritten.
        LoadPreferredNode();
        if (preferredNode == best)
            return;
        preferredNode = best;
        if (preferredNodeCachePath == null)
            return;
        try
        {
            if (best == null)
            {
                // A null best deletes the cache file and leaves no preferred node.
                File.Delete(preferredNodeCachePath);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(preferredNodeCachePath)!);
            using var payload = new MemoryStream();
            using (var writer = new Utf8JsonWriter(payload))
            {
                writer.WriteStartObject();
                writer.WriteString(StringTable.GetString308(), best.AbsoluteUri);
                // The stored node expires three days after it is written.
                writer.WriteString(StringTable.GetString307(), DateTimeOffset.UtcNow.AddDays(3));
                writer.WriteEndObject();
            }
            File.WriteAllBytes(preferredNodeCachePath, payload.ToArray());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { }
    }

    /// <summary>
    /// relayAddress is always first. Configuration entries follow only if they pass the checks,
    /// which use a different path rule than mirrors. De-duplication keeps the first copy, so
    /// relayAddress listed again in the configuration appears once.
    /// </summary>
    Uri[] ReadRelayNodes(JsonElement root)
    {
        var candidates = new List<Uri>(8) { relayAddress };
        if (root.TryGetProperty(StringTable.GetString309(), out var values) && values.ValueKind == JsonValueKind.Array)
            foreach (var item in values.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String && Uri.TryCreate(item.GetString(), UriKind.Absolute, out var origin)
                    && origin.Scheme == StringTable.GetString293() && origin.Port == 443 && string.IsNullOrEmpty(origin.UserInfo)
                    && string.IsNullOrEmpty(origin.Query) && string.IsNullOrEmpty(origin.Fragment)
                    && origin.AbsolutePath == StringTable.GetString310() && origin.Host.EndsWith(StringTable.GetString295(), StringComparison.OrdinalIgnoreCase))
                    candidates.Add(origin);
        return candidates.DistinctBy(uri => uri.AbsoluteUri, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Purges expired entries and then overwrites the entry for this URL. ConcurrentDictionary
    /// allows removal during enumeration.
    /// </summary>
    void RecordFailure(Uri url, Uri? node, Uri? route)
    {
        foreach (var entry in recentFailures)
            if (entry.Value.Expiry <= DateTimeOffset.UtcNow)
                recentFailures.TryRemove(entry.Key, out _);
        recentFailures[url.AbsoluteUri] = (node, route, DateTimeOffset.UtcNow.AddMinutes(2));
    }

    /// <summary>
    /// A strong ETag is preferred. A weak or missing one falls back to the formatted Last-Modified
    /// header, and the result is null when neither exists.
    /// </summary>
    static string? GetValidator(HttpResponseMessage response)
    {
        var tag = response.Headers.ETag;
        if (tag == null || tag.IsWeak)
        {
            var modified = response.Content.Headers.LastModified;
            return modified.HasValue ? modified.Value.ToString(StringTable.GetString311()) : null;
        }
        return tag.ToString();
    }

    /// <summary>
    /// A 206 is accepted only if its unit matches, it starts at offset, its total equals
    /// totalLength, a recorded validator is unchanged, and Content-Length equals the range span.
    /// With offset 1000 and total 5000, a range of 1000-4999/5000 with length 4000 passes; a 200
    /// response never does.
    /// </summary>
    static bool IsResumableResponse(HttpResponseMessage response, long offset, long? totalLength, string? validator)
    {
        if (response.StatusCode != HttpStatusCode.PartialContent)
            return false;
        var range = response.Content.Headers.ContentRange;
        return range != null && range.Unit == StringTable.GetString312() && range.From == offset && range.Length == totalLength
            && (validator == null || GetValidator(response) == validator)
            && range.To.HasValue && response.Content.Headers.ContentLength == range.To - range.From + 1;
    }

    public void Dispose()
    {
        if (ownsClient)
            httpClient.Dispose();
    }

    /// <summary>
    /// Binds URL, token and status callback, so MeasureCandidate can be passed as a method group to
    /// Select.
    /// </summary>
    private sealed class MeasureContext
    {
        public Func<Task> WaitForResume = null!;
        public CancellationToken Cancellation;
        public Action<string>? Status;
        public DownloadTransport Owner = null!;
        public Uri Url = null!;

        internal Task<(long Bytes, double Seconds)> MeasureCandidate(Uri node) => Owner.MeasureSpeedAsync(Url, node, Cancellation);
    }

    private sealed class MirrorProber
    {
        public Dictionary<string, (long Bytes, double Seconds)> Measurements = null!;
        public MeasureContext Context = null!;

        /// <summary>
        /// Two rounds; each waits on the resume gate, checks cancellation, reports status, and
        /// probes every candidate in parallel. Bytes and seconds are summed per route key across
        /// rounds, so a candidate listed twice is counted twice.
        /// </summary>
        internal async Task MeasureAllAsync(Uri[] candidates)
        {
            if (candidates.Length == 0)
                return;
            for (var round = 0; round < 2; round++)
            {
                await Context.WaitForResume();
                Context.Cancellation.ThrowIfCancellationRequested();
                Context.Status?.Invoke(StringTable.GetString669() + (round + 1) + StringTable.GetString670() + candidates.Length + StringTable.GetString671());
                var results = await Task.WhenAll(candidates.Select(Context.MeasureCandidate));
                for (var i = 0; i < candidates.Length; i++)
                {
                    var result = results[i];
                    var key = ToRouteKey(candidates[i]);
                    var total = Measurements.GetValueOrDefault(key);
                    Measurements[key] = (total.Bytes + result.Bytes, total.Seconds + result.Seconds);
                }
            }
        }

        /// <summary>
        /// Needs a strict majority of the owner's relay nodes: 2 of 3, or 3 of 4. An empty list
        /// gives false. Every node must already be measured, because HasFailed indexes the
        /// dictionary directly.
        /// </summary>
        internal bool HasMajorityFailed() => Context.Owner.relayNodes.Length != 0
            && Context.Owner.relayNodes.Count(HasFailed) * 2 > Context.Owner.relayNodes.Length;

        /// <summary>
        /// A route failed when both rounds together read zero bytes.
        /// </summary>
        internal bool HasFailed(Uri node) => Measurements[ToRouteKey(node)].Bytes == 0;

        internal bool IsUnmeasured(Uri node) => !Measurements.ContainsKey(ToRouteKey(node));

        /// <summary>
        /// Uses the summed totals with seconds floored at 1 ms; 1048576 bytes over 4 s gives 262144
        /// B/s.
        /// </summary>
        internal double GetThroughput(Uri node)
        {
            var measurement = Measurements[ToRouteKey(node)];
            return measurement.Bytes / Math.Max(measurement.Seconds, 0.001);
        }
    }

    private sealed class ProgressReporter
    {
        public Func<Task>? ResumeGate;
        public CancellationToken Token;
        public Uri Source = null!;
        public Action<string>? Report;

        /// <summary>
        /// With no gate the task is already complete. WaitAsync makes the wait end on Token without
        /// cancelling the gate's own task.
        /// </summary>
        internal Task WaitForResumeAsync() => (ResumeGate?.Invoke() ?? Task.CompletedTask).WaitAsync(Token);

        internal void LogStatus(string message)
        {
            Trace.WriteLine(StringTable.GetString567() + Source.AbsolutePath + StringTable.GetString223() + message);
            Report?.Invoke(message);
        }
    }

    private sealed class IntegrityChecker
    {
        public IncrementalHash? Md5Hash;
        public IncrementalHash? Sha256Hash;
        public FileExpectation Expected;
        public HashSet<string> ExcludedKeys = null!;

        /// <summary>
        /// Disposes any earlier hashers, discarding partial state. New MD5 and SHA-256 hashers are
        /// created only when there are expectations; otherwise both stay null.
        /// </summary>
        internal void ResetHashes()
        {
            Md5Hash?.Dispose();
            Sha256Hash?.Dispose();
            Md5Hash = Sha256Hash = null;
            if (!Expected.HasExpectations)
                return;
            Md5Hash = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
            Sha256Hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        }

        /// <summary>
        /// The direct route (null) has its own key, so it can be excluded like any other route.
        /// </summary>
        internal bool IsNotExcluded(Uri? route) => !ExcludedKeys.Contains(ToExclusionKey(route));
    }
}
