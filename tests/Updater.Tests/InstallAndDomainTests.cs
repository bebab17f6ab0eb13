/*
 * Tests install discovery and domain name checks. GameInstallation.AddTo takes an updater folder
 * and adds an entry only when the updater exe is there and the path is new. It takes the region
 * from the game folder three levels above: from database files, then JSON data files, then the
 * folder name. The DomainBlocker tests expect malformed names to be refused with argument
 * exceptions.
 */
using Alretix.Updater;
using Alretix.Updater.Services;
using Alretix.Updater.Streams;
using Resources;

namespace Updater.Tests;

public sealed class GameInstallationTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temporary root, which
    /// Dispose deletes with everything under it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("game-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>Makes game\AR\NGEMagic\NGEMagicUpdater with the updater in it, as an install has.</summary>
    private string Install(string game)
    {
        // The three RuntimeConstants names give the chain game\AR\NGEMagic\NGEMagicUpdater; an
        // empty updater exe is enough for AddTo to accept the folder.
        var updater = Directory.CreateDirectory(Path.Combine(root, game, RuntimeConstants.AR, RuntimeConstants.NGEMagic, RuntimeConstants.NGEMagicUpdater)).FullName;
        File.WriteAllText(Path.Combine(updater, StreamsData.AR.NGEMagicUpdaterExe), "");
        return updater;
    }

    [Fact]
    public void Region_ComesFromDatabaseFiles_ThenDataFiles_ThenFolderNames()
    {
        var installations = new List<GameInstallation>();
        var byDatabase = Install("one");
        // The first game has a single database file in its game folder, named from StringTable
        // parts with GetString364 in lower case, and no data folder.
        File.WriteAllText(Path.Combine(root, "one", StringTable.GetString632() + StringTable.GetString364().ToLowerInvariant() + ".db"), "");
        GameInstallation.AddTo(installations, byDatabase);

        var byData = Install("two");
        // The second game has no database file but a data folder: a.json holds the GetString371
        // key both nested and at the top level, b.json holds another key beside it, and c.json is
        // not JSON, yet the scan still yields a region.
        var data = Directory.CreateDirectory(Path.Combine(root, "two", StringTable.GetString369())).FullName;
        File.WriteAllText(Path.Combine(data, "a.json"), $$"""{ "other": { "{{StringTable.GetString371()}}": "x" }, "{{StringTable.GetString371()}}": "{{StringTable.GetString363()}}" }""");
        File.WriteAllText(Path.Combine(data, "b.json"), $$"""{ "{{StringTable.GetString326()}}": [], "{{StringTable.GetString371()}}": "{{StringTable.GetString364()}}" }""");
        File.WriteAllText(Path.Combine(data, "c.json"), "not json");
        GameInstallation.AddTo(installations, byData);

        // The third game's folder name contains GetString367, and its game folder holds database
        // files under both GetString363 and GetString364; the expected region is GetString367.
        var byFolder = Install(StringTable.GetString635() + StringTable.GetString367() + StringTable.GetString636());
        File.WriteAllText(Path.Combine(root, StringTable.GetString635() + StringTable.GetString367() + StringTable.GetString636(), StringTable.GetString632() + StringTable.GetString363() + ".db"), "");
        File.WriteAllText(Path.Combine(root, StringTable.GetString635() + StringTable.GetString367() + StringTable.GetString636(), StringTable.GetString632() + StringTable.GetString364() + ".db"), "");
        GameInstallation.AddTo(installations, byFolder);

        // One region for each install, in the order they were added.
        Assert.Equal([StringTable.GetString367(), StringTable.GetString366(), StringTable.GetString367()], installations.Select(x => x.Region));
    }

    [Fact]
    public void Paths_WithoutTheUpdater_OrSeenBefore_AreNotAddedAgain()
    {
        var installations = new List<GameInstallation>();
        var updater = Install(StringTable.GetString633());
        // A folder without the updater exe is not added.
        GameInstallation.AddTo(installations, Path.Combine(root, "missing"));
        GameInstallation.AddTo(installations, updater);
        // The same path with a trailing separator counts as already seen, so one entry remains;
        // the equality check relies on GameInstallation comparing by value.
        GameInstallation.AddTo(installations, updater + Path.DirectorySeparatorChar);
        Assert.Equal([new GameInstallation(updater, StringTable.GetString60())], installations);

        // Adding a path already seen, with an explicit region, replaces that entry's region
        // instead of adding a second entry.
        GameInstallation.AddTo(installations, updater, RuntimeConstants.GameRegionSteam);
        Assert.Equal([new GameInstallation(updater, RuntimeConstants.GameRegionSteam)], installations);
    }
}

public sealed class DomainBlockerTests
{
    [Fact]
    public void InvalidNames_AreRefusedBeforeTheAdministratorCheck()
    {
        // No names at all, a single-label name, an IP address and an empty label each throw
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => DomainBlocker.Block());
        Assert.Throws<ArgumentException>(() => DomainBlocker.Block("localhost"));
        Assert.Throws<ArgumentException>(() => DomainBlocker.Unblock("1.2.3.4"));
        Assert.Throws<ArgumentException>(() => DomainBlocker.Block("a..example.com"));
        // A call whose list mixes a wildcard, a subdomain and a name that only ends like the
        // domain throws for the whole list.
        Assert.Throws<ArgumentException>(() => DomainBlocker.BlockDomainTree("*.example.com", "a.example.com", "badexample.com"));
        Assert.Throws<ArgumentNullException>(() => DomainBlocker.UnblockDomainTree(null!));

        Assert.Throws<ArgumentException>(() => DomainBlockDemo.DomainBlocker.Block());
        // A 64-character label is one more than the 63 that DNS allows, so the demo class refuses
        // it; its IsBlocked also refuses the IPv6 loopback "::1".
        Assert.Throws<ArgumentException>(() => DomainBlockDemo.DomainBlocker.Block(new string('a', 64) + ".example.com"));
        Assert.Throws<ArgumentException>(() => DomainBlockDemo.DomainBlocker.IsBlocked("::1"));
    }
}
