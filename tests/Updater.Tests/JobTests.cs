/*
 * Runs the updater's jobs end to end against the UpdateServer from UpdateServerStub: the
 * self-update check, download, MD5 check and extraction, resuming a partial download, the protocol
 * 6 preparation, pausing, announcements, the relay transport and localization. All tests share one
 * ServerFixture through the "server" collection. That fixture adds packages under software/version
 * folders and gives out temporary folders. In these tests, addresses that a RoutingHandler
 * predicate matches are unreachable, and WithClient swaps AnnouncementService's private
 * HttpClient.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Alretix.Updater.Services;
using Resources;
using UpdateServerStub;

namespace Updater.Tests;

/// <summary>
/// xUnit gives every test in this collection the same ServerFixture instance and does not run them
/// in parallel with one another.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;

/// <summary>One test a job, through the classes as the main window joins them.</summary>
[Collection("server")]
public sealed class JobTests(ServerFixture fixture)
{
    private static readonly byte[] NewProgram = Encoding.UTF8.GetBytes("new program");

    /// <summary>
    /// The same two StringTable folder names as the main window's download folder, under the
    /// fixture's LocalData.
    /// </summary>
    private string CacheFolder => Path.Combine(fixture.LocalData, StringTable.GetString433(), StringTable.GetString434());

    private void AddToolVersions()
    {
        fixture.AddPackage("Tool", "1.0.0", "tool.zip", ("tool.txt", Encoding.UTF8.GetBytes("old program")));
        // 2.0.0 also carries a file in a subfolder, so extraction must create a directory and
        // report two files.
        fixture.AddPackage("Tool", "2.0.0", "tool.zip", ("tool.txt", NewProgram), ("lib/part.txt", NewProgram));
    }

    [Fact]
    public async Task SelfUpdate_NewerVersionIsDownloadedCheckedAndExtracted()
    {
        AddToolVersions();
        var service = new UpdateService();
        // The installed 1.5.0 lies between the two served versions, so 2.0.0 is offered.
        var update = await service.CheckForUpdatesAsync("1.5.0", "Tool");

        Assert.NotNull(update);
        Assert.Equal("2.0.0", update.Version);
        // The URL joins the server base with the software/version/file path that the server's
        // update document lists.
        Assert.Equal(fixture.Server.BaseUri + "Tool/2.0.0/tool.zip", update.DownloadUrl);

        Directory.CreateDirectory(CacheFolder);
        // A leftover file in the cache folder must be gone by the end, while the new package
        // stays.
        var stale = Path.Combine(CacheFolder, "stale.zip");
        File.WriteAllText(stale, "left from an earlier update");
        var package = Path.Combine(CacheFolder, update.FileName!);
        await service.DownloadFileAsync(update.DownloadUrl, package, null, update.Version, update.Md5);
        Assert.Equal(update.Md5, service.CalculateMd5(package));

        var target = fixture.TempFolder();
        var progress = new List<int>();
        // SynchronousProgress puts every report in the list before the call returns; Progress<T>
        // posts its reports, so progress[^1] could miss the final 100.
        var files = await service.ExtractZipAsync(package, target, new SynchronousProgress<int>(progress.Add));
        Assert.Equal(2, files.Count);
        Assert.Equal(NewProgram, File.ReadAllBytes(Path.Combine(target, "lib", "part.txt")));
        Assert.Equal(100, progress[^1]);
        // Extracting again into a fresh folder with no progress reporter still returns both files.
        Assert.Equal(2, (await service.ExtractZipAsync(package, fixture.TempFolder(), null)).Count);
        Assert.False(File.Exists(stale));
        Assert.True(File.Exists(package));
    }

    [Fact]
    public async Task SelfUpdate_SameOrOlderVersionOffersNothing()
    {
        AddToolVersions();
        Assert.Null(await new UpdateService().CheckForUpdatesAsync("2.0.0", "Tool"));
        // 10.0.0 is newer than 2.0.0 only by number: as ordinal text "10.0.0" sorts first, so this
        // case passes only when versions are compared numerically.
        Assert.Null(await new UpdateService().CheckForUpdatesAsync("10.0.0", "Tool"));
        // With requireSuccessfulCheck, finding nothing newer throws InvalidDataException instead
        // of returning null.
        await Assert.ThrowsAsync<InvalidDataException>(() => new UpdateService().CheckForUpdatesAsync("2.0.0", "Tool", requireSuccessfulCheck: true));
    }

    [Fact]
    public async Task SelfUpdate_PartialDownloadResumes()
    {
        // Random bytes barely compress, so the zip is larger than 400 KiB and the first 400 KiB
        // written below are a true prefix of it.
        var content = RandomNumberGenerator.GetBytes(600 * 1024);
        var source = fixture.AddPackage("Big", "1.0.0", "big.zip", ("big.bin", content));
        var bytes = File.ReadAllBytes(source);
        var destination = Path.Combine(fixture.TempFolder(), "big.zip");
        File.WriteAllBytes(destination, bytes[..(400 * 1024)]);
        // Retries are off, so a failure shows at once instead of being repeated.
        var service = new UpdateService(retryDownloads: false);

        // No version is given; the expected MD5 is that of the served file, so the resumed file
        // must match it byte for byte.
        await service.DownloadFileAsync(fixture.Server.BaseUri + "Big/1.0.0/big.zip", destination, null, null, service.CalculateMd5(source));

        Assert.Equal(bytes, File.ReadAllBytes(destination));
        // The last 256 KiB of the partial file are fetched again, so the range starts at 144 KiB.
        Assert.Contains(fixture.Server.Requests, line => line == $"/Big/1.0.0/big.zip bytes={144 * 1024}-");
        // Only the destination is left in its folder, with no partial or temporary file beside it.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(destination)!));
    }

    [Fact]
    public async Task SelfUpdate_WrongMd5Fails()
    {
        AddToolVersions();
        var destination = Path.Combine(fixture.TempFolder(), "tool.zip");
        var service = new UpdateService(retryDownloads: false);

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            service.DownloadFileAsync(fixture.Server.BaseUri + "Tool/2.0.0/tool.zip", destination, null, "Tool", new string('0', 32)));
    }

    [Fact]
    public async Task ProtocolSix_BothTargetsArePreparedAndChecked()
    {
        // Two packages under StringTable names, 6.0.1 and 6.2.0; the server sets the protocol
        // version to the major number, 6.
        fixture.AddPackage(StringTable.GetString225(), "6.0.1", "retail.zip", ("a.txt", NewProgram));
        fixture.AddPackage(StringTable.GetString520(), "6.2.0", "test.zip", ("dir/b.txt", NewProgram));

        var prepared = await new UpdateService().PrepareV6UpgradeAsync(null);

        // The keys come back in this order, and each prepared file lies under LocalData and hashes
        // to its Md5.
        Assert.Equal([StringTable.GetString225(), StringTable.GetString520()], prepared.Keys);
        foreach (var version in prepared.Values)
        {
            Assert.Equal(6, version.ProtocolVersion);
            Assert.Equal(version.Md5, new UpdateService().CalculateMd5(version.PreparedPath!));
            Assert.StartsWith(Path.Combine(fixture.LocalData, StringTable.GetString433()), version.PreparedPath);
        }
        Assert.Equal("6.2.0", prepared[StringTable.GetString520()].Version);
    }

    [Fact]
    public async Task Pause_HoldsUpdateWorkUntilResume()
    {
        AddToolVersions();
        var gate = new UpdatePauseGate();
        // Pausing twice and then resuming once releases the work, so pauses are not counted.
        gate.Pause();
        gate.Pause();
        var check = new UpdateService(gate.WaitAsync).CheckForUpdatesAsync("1.0.0", "Tool");

        // After 300 ms the held check must still be waiting at the gate.
        await Task.Delay(300);
        Assert.False(check.IsCompleted);

        gate.Resume();
        // WaitAsync bounds the wait to 10 s, so a gate that never opens fails the test instead of
        // hanging it.
        Assert.Equal("2.0.0", (await check.WaitAsync(TimeSpan.FromSeconds(10)))?.Version);
    }

    [Fact]
    public async Task Announcements_ComeBackNewestFirst_AndNoneWhenUnreachable()
    {
        // Written out of order as a1, a3, a2; the server sorts them by publishedAt.
        File.WriteAllText(Path.Combine(fixture.Folder, "announcements.json"), """
            [
              { "id": "a1", "title": "Older", "content": "one", "publishedAt": "2026-03-01T08:00:00Z" },
              { "id": "a3", "title": "Newest", "content": "three", "publishedAt": "2026-05-01T08:00:00Z" },
              { "id": "a2", "title": "Middle", "content": "two", "publishedAt": "2026-04-01T08:00:00Z" }
            ]
            """);

        var items = await WithClient(new AnnouncementService(), new RoutingHandler(fixture.Server.BaseUri)).GetRecentAnnouncementsAsync();
        Assert.Equal(["a3", "a2", "a1"], items.Select(item => item.Id));
        Assert.Equal("Newest", items[0].Title);
        // PublishedAt keeps the UTC offset of the JSON text.
        Assert.Equal(new DateTimeOffset(2026, 5, 1, 8, 0, 0, TimeSpan.Zero), items[0].PublishedAt);

        // Every request fails, and the service returns an empty list instead of throwing.
        var unreachable = WithClient(new AnnouncementService(), new RoutingHandler(fixture.Server.BaseUri, _ => true));
        Assert.Empty(await unreachable.GetRecentAnnouncementsAsync());
    }

    [Fact]
    public async Task Transport_FetchesThroughTheRelayWhenDirectFails_AndCachesItsConfig()
    {
        AddToolVersions();
        var cache = fixture.TempFolder();
        var relay = new Uri(fixture.Server.BaseUri, UpdateServer.RelayPath.TrimStart('/'));
        var url = new Uri(StringTable.GetString436());
        // Direct requests to the update host fail, so the transport must go through the relay,
        // whose own address also serves its configuration.
        using var first = new DownloadTransport(new HttpClient(new RoutingHandler(fixture.Server.BaseUri, uri => uri.Host == url.Host)), relay, configCacheDirectory: cache);

        Assert.Contains("\"Tool\"", await first.GetStringAsync(url));
        // The relayed request carries the original URL, escaped, in its url query.
        Assert.Contains(fixture.Server.Requests, line => line.StartsWith("/relay?url=" + Uri.EscapeDataString(url.AbsoluteUri)));
        // The applied configuration is saved in the cache folder for later transports.
        Assert.True(File.Exists(Path.Combine(cache, StringTable.GetString291())));

        // A second transport can no longer reach the configuration, so only the cached one enables the relay.
        using var second = new DownloadTransport(new HttpClient(new RoutingHandler(fixture.Server.BaseUri,
            uri => uri.Host == url.Host || uri.AbsoluteUri == relay.AbsoluteUri)), relay, configCacheDirectory: cache);
        // Blocking the exact relay address stops the configuration fetch but not relay?url=
        // requests, because the query makes their address differ.
        Assert.Contains("\"Tool\"", await second.GetStringAsync(url));

        using var uncached = new DownloadTransport(new HttpClient(new RoutingHandler(fixture.Server.BaseUri,
            uri => uri.Host == url.Host || uri.AbsoluteUri == relay.AbsoluteUri)), relay, configCacheDirectory: fixture.TempFolder());
        // With neither the configuration nor a cached copy, the relay stays off and the failed
        // direct request throws HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => uncached.GetStringAsync(url));
    }

    [Fact]
    public void Language_DefaultFileLoads_AndUnknownLanguageKeepsIt()
    {
        var localization = new LocalizationService();
        // Without a saved language, GetString166 is loaded, and its "Pause" text differs from the
        // key.
        Assert.Equal(StringTable.GetString166(), localization.CurrentLanguage);
        var pause = localization.GetString("Pause");
        Assert.NotEqual("Pause", pause);

        // An unknown language leaves the current language and its texts in place.
        localization.LoadLanguage("xx-XX");
        Assert.Equal(StringTable.GetString166(), localization.CurrentLanguage);
        Assert.Equal(pause, localization.GetString("Pause"));
        // A missing key comes back as the key itself.
        Assert.Equal("NoSuchKey", localization.GetString("NoSuchKey"));
    }

    private static AnnouncementService WithClient(AnnouncementService service, HttpMessageHandler handler)
    {
        // Sets the private _httpClient by name so that the handler routes the requests; if that
        // field is renamed, GetField returns null and the test throws NullReferenceException.
        typeof(AnnouncementService).GetField("_httpClient", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(service, new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(8) });
        return service;
    }
}

/// <summary>Reports on the calling thread, so the values are all in when the call returns.</summary>
public sealed class SynchronousProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
