/*
 * Brings the installed regional data packs up to date against a remote manifest. EnsureAsync
 * fetches and checks the manifest and picks an install root with enough free space. It holds a
 * lock file while it works through each installed region. A region whose folder already passes
 * Validate is skipped. Otherwise the archive is downloaded, verified, extracted into a sibling
 * staging folder, validated again and swapped in with a rollback folder that Commit restores after
 * an interrupted swap. All steps share the installRoot field, and every folder move waits for
 * PrepareAsync so the game is closed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Win32;
using Resources;

namespace Alretix.Updater.Services;

public sealed partial class GameDataService
{
    public const string Root = @"D:\CynoNex\GameData\NativePacks";
    public const string FallbackRoot = @"C:\CynoNex\GameData\NativePacks";
    const string RegistryPath = @"Software\CynoNex";
    /// <summary>
    /// Validate requires each of these names, plus a fixed suffix, to appear among a region
    /// manifest's file names.
    /// </summary>
    static readonly string[] RequiredPacks =
    {
        StringTable.GetString347(), StringTable.GetString348(), StringTable.GetString349(),
        StringTable.GetString350(), StringTable.GetString351(), StringTable.GetString352(),
        StringTable.GetString353(), StringTable.GetString354(), StringTable.GetString355(),
        StringTable.GetString356(), StringTable.GetString357(), StringTable.GetString358(),
        StringTable.GetString359(), StringTable.GetString360(), StringTable.GetString361(),
        StringTable.GetString362(),
    };

    /// <summary>
    /// Awaited before each long step and between archive entries, so the caller can hold the work
    /// at those points.
    /// </summary>
    readonly Func<Task> waitForResume;
    readonly Func<Task> closeGameProcesses;
    readonly Action<string> report;
    readonly Action<int>? reportProgress;
    readonly Action<UpdateService.DownloadProgressInfo>? reportDownloadProgress;
    /// <summary>
    /// ChooseRoot replaces this default, and Commit, EnsureAsync and the registry record all read
    /// it afterwards.
    /// </summary>
    string installRoot = StringTable.GetString316();

    public GameDataService(Func<Task> waitForResume, Action<string> report, Func<Task> closeGameProcesses, Action<int>? reportProgress = null, Action<UpdateService.DownloadProgressInfo>? reportDownloadProgress = null)
    {
        this.waitForResume = waitForResume;
        this.report = report;
        this.closeGameProcesses = closeGameProcesses;
        this.reportProgress = reportProgress;
        this.reportDownloadProgress = reportDownloadProgress;
    }

    /// <summary>
    /// Gives the lowercase hex SHA-256 of the file's contents, which is 64 characters, in the same
    /// form as the manifest hash values it is compared with.
    /// </summary>
    static string Sha(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Checks a manifest file name and returns it. It rejects null, empty and three
    /// fixed values, and any character outside ASCII letters, digits, '-', '.' and '_'. A name
    /// therefore holds no directory separator, so Path.Combine with it always lands directly inside
    /// the given folder.
    /// </summary>
    static string CheckedFileName(JToken? token)
    {
        var value = (string?)token ?? throw new InvalidDataException(StringTable.GetString317());
        if (value.Length==0 || value==StringTable.GetString288() || value==StringTable.GetString318() || value==StringTable.GetString319() || value.Any(c => !char.IsAsciiLetterOrDigit(c) && c!='-' && c!='.' && c!='_'))
            throw new InvalidDataException(StringTable.GetString320());
        return value;
    }

    /// <summary>
    /// Throws InvalidDataException on the first mismatch and returns normally only when the folder
    /// matches the expected manifest exactly. Missing files surface as IOException from the reads.
    /// </summary>
    public static void Validate(string directory, JObject expected, string region)
    {
        var manifestObject = JObject.Parse(File.ReadAllText(Path.Combine(directory, StringTable.GetString319())));
        // The on-disk manifest must deep-equal the expected JSON, including property order and
        // values, and it must also carry the format number 1, the fixed kind value and this
        // region.
        if (!JToken.DeepEquals(manifestObject, expected) || (int?)manifestObject[StringTable.GetString321()]!=1 || (string?)manifestObject[StringTable.GetString322()]!=StringTable.GetString323() ||
            (string?)manifestObject[StringTable.GetString324()]!=region)
            throw new InvalidDataException(StringTable.GetString325());
        if (manifestObject[StringTable.GetString326()] is not JArray manifestFiles)
            throw new InvalidDataException(StringTable.GetString327());
        // Names are compared case-insensitively, like Windows paths, so two entries differing only
        // in case count as a duplicate.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (JToken manifestFile in manifestFiles)
        {
            var name = CheckedFileName(manifestFile[StringTable.GetString121()]);
            if (!names.Add(name)) throw new InvalidDataException(StringTable.GetString328());
            var path = Path.Combine(directory, name);
            // A missing size or hash field reads as null, which never equals the real length or
            // hash, so that file fails.
            if (!File.Exists(path) || new FileInfo(path).Length!=(long?)manifestFile[StringTable.GetString329()] || Sha(path)!=(string?)manifestFile[StringTable.GetString330()])
                throw new InvalidDataException(StringTable.GetString331() + name);
        }
        // Each required pack name with the suffix appended must be listed, so a manifest that
        // omits a core pack fails even when its listed files check out.
        if (!names.IsSupersetOf(RequiredPacks.Select(x => x + StringTable.GetString599())))
            throw new InvalidDataException(StringTable.GetString332());
        // Any subfolder fails the check. The folder must also hold exactly the listed files plus
        // the manifest file, so a stray extra file fails too.
        if (Directory.GetDirectories(directory).Length!=0 || Directory.GetFiles(directory).Select(Path.GetFileName).ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(names.Append(StringTable.GetString319())) is false)
            throw new InvalidDataException(StringTable.GetString333());
    }

    /// <summary>
    /// Builds a fingerprint of the pack files. Files are sorted ordinally so the result doesn't
    /// depend on enumeration order. For each file it takes the name, the length and the 40 bytes
    /// after a fixed 4-byte marker found in the file's last 512 bytes, one line each, and hashes
    /// the joined text.
    /// </summary>
    public static string GameVersion(string paks)
    {
        var packs = Directory.GetFiles(paks,StringTable.GetString334()).OrderBy(Path.GetFileName,StringComparer.Ordinal).ToArray();
        if (packs.Length==0) throw new InvalidDataException(StringTable.GetString335());
        var basis = new System.Text.StringBuilder();
        foreach (var path in packs)
        {
            using var stream = File.OpenRead(path);
            var length = stream.Length;
            // A file shorter than 512 bytes is read whole. For example, a 300-byte file gives a
            // 300-byte tail starting at position 0.
            var tail = new byte[(int)Math.Min(length,512)];
            stream.Position = length-tail.Length;
            stream.ReadExactly(tail);
            var anchor = tail.AsSpan().IndexOf(new byte[]{0xe1,0x12,0x6f,0x5a});
            // The marker plus 40 bytes must fit in the tail. With a 512-byte tail and the marker
            // at index 470, only 42 bytes remain, which is fewer than 44, so it throws.
            if (anchor<0 || tail.Length-anchor<44) throw new InvalidDataException(StringTable.GetString336());
            basis.Append(Path.GetFileName(path)).Append('\n').Append(length).Append('\n').Append(Convert.ToHexString(tail.AsSpan(anchor+4,40)).ToLowerInvariant()).Append('\n');
        }
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(basis.ToString()))).ToLowerInvariant();
    }

    static bool GameRunning()
    {
        var processes = System.Diagnostics.Process.GetProcessesByName(StringTable.GetString226());
        // The Process objects are disposed even though only the count is used.
        try { return processes.Length!=0; }
        finally { foreach (var process in processes) process.Dispose(); }
    }

    /// <summary>
    /// Waits for resume, asks the caller to close the game, then checks again and throws if it is
    /// still running, so no folder is moved under a running game.
    /// </summary>
    async Task PrepareAsync()
    {
        await waitForResume();
        report(StringTable.GetString626());
        await closeGameProcesses();
        if (GameRunning()) throw new IOException(StringTable.GetString627());
    }

    /// <summary>
    /// Tries two roots, putting first the one recorded in the registry when it matches the second
    /// root, and otherwise keeping the default order. A root is taken only if its drive is ready,
    /// has at least the required free bytes and accepts a new file. Each failure is collected with
    /// its drive, and when both fail the combined message is thrown.
    /// </summary>
    void ChooseRoot(long required)
    {
        var failures = new List<string>();
        using var key = Registry.CurrentUser.OpenSubKey(StringTable.GetString337());
        var roots = key?.GetValue(StringTable.GetString338()) as string==StringTable.GetString339()
            ? new[]{StringTable.GetString339(),StringTable.GetString316()}
            : new[]{StringTable.GetString316(),StringTable.GetString339()};
        foreach (var root in roots)
        {
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(root)!);
                if (!drive.IsReady) throw new IOException(StringTable.GetString340());
                if (drive.AvailableFreeSpace < required) throw new IOException(StringTable.GetString341());
                Directory.CreateDirectory(root);
                var file = Path.Combine(root, StringTable.GetString342() + Guid.NewGuid().ToString(StringTable.GetString17()));
                // Creating and closing a uniquely named file proves write access. DeleteOnClose
                // leaves nothing behind, and CreateNew fails instead of reusing an existing file.
                using (var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
                installRoot = root;
                report(StringTable.GetString343() + installRoot);
                return;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                failures.Add(Path.GetPathRoot(root) + StringTable.GetString13() + error.Message);
            }
        }
        throw new IOException(StringTable.GetString344() + string.Join(StringTable.GetString345(), failures));
    }

    /// <summary>
    /// Finishes an interrupted swap. If a rollback folder remains, any partly moved active folder
    /// is deleted and the rollback becomes active again. Without a rollback folder it does nothing.
    /// </summary>
    void Commit(string region)
    {
        var active = Path.Combine(installRoot, region);
        var rollback = active+StringTable.GetString346();
        if (!Directory.Exists(rollback)) return;
        if (Directory.Exists(active)) Directory.Delete(active,true);
        Directory.Move(rollback, active);
    }

    /// <summary>
    /// Removes duplicate regions ordinally, allows only three region codes and requires each to
    /// exist in the manifest. It returns the groups in order of first appearance.
    /// </summary>
    public static JProperty[] SelectInstalledGroups(JObject groups,IEnumerable<string> installedRegions)
    {
        return installedRegions.Distinct(StringComparer.Ordinal).Select(region =>
        {
            if (region!=StringTable.GetString366() && region!=StringTable.GetString367() && region!=StringTable.GetString60()) throw new InvalidDataException(StringTable.GetString604());
            return groups.Property(region) ?? throw new InvalidDataException(StringTable.GetString605() + region);
        }).ToArray();
    }

    public async Task EnsureAsync(IEnumerable<GameInstallation> installations)
    {
        reportProgress?.Invoke(0);
        var all = installations.ToArray();
        // With no installations it reports, sets progress to 100 and returns before any download.
        if (all.Length==0) { report(StringTable.GetString608()); reportProgress?.Invoke(100); return; }
        var unsupported = all.Where(x => x.Region is null).ToArray();
        // An installation without a region stops the whole run, and the message lists the paths of
        // all such installations.
        if (unsupported.Length!=0) throw new InvalidDataException(StringTable.GetString609() + string.Join(StringTable.GetString345(),unsupported.Select(x=>x.Path)));
        report(StringTable.GetString610());
        JObject? manifest = null;
        await Retry(async () =>
        {
            var text = await DownloadTransport.Shared.GetStringAsync(new Uri(new Uri(UpdateService.BaseDownloadUrl), StringTable.GetString672()), true, default);
            manifest = JObject.Parse(text);
            // The manifest must carry format number 1 and a non-empty group object. A failed check
            // throws inside Retry, so the fetch is attempted again.
            if ((int?)manifest[StringTable.GetString321()]!=1 || manifest[StringTable.GetString611()]?[StringTable.GetString323()] is not JObject { HasValues: true })
                throw new InvalidDataException(StringTable.GetString673());
        });
        // These non-null assertions hold because the Retry body only completes after that same
        // check passes.
        var groups = (JObject)manifest![StringTable.GetString611()]![StringTable.GetString323()]!;
        var requiredGroups = SelectInstalledGroups(groups, all.Select(x => x.Region!));
        // Space needed is, per region, the archive size plus the sum of its file sizes, since the
        // archive and the extracted files exist together. For example, 2 GB plus 5 GB gives 7 GB,
        // and two such regions need 14 GB.
        var required = requiredGroups.Sum(x => ((long?)x.Value[StringTable.GetString600()]?[StringTable.GetString329()] ?? throw new InvalidDataException(StringTable.GetString601()))
            + ((x.Value[StringTable.GetString602()]?[StringTable.GetString326()] as JArray) ?? throw new InvalidDataException(StringTable.GetString327())).Sum(f => (long?)f[StringTable.GetString329()] ?? throw new InvalidDataException(StringTable.GetString603())));
        if (required<=0) throw new InvalidDataException(StringTable.GetString612());
        ChooseRoot(required);
        // Opened with FileShare.None and kept open until the final finally, so a second run
        // against the same root fails here instead of racing this one.
        var lockStream = new FileStream(Path.Combine(installRoot,StringTable.GetString613()), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try
        {
        for (int i=0;i<requiredGroups.Length;i++)
        {
            var group = requiredGroups[i];
            var region = group.Name;
            if (region!=StringTable.GetString366() && region!=StringTable.GetString367() && region!=StringTable.GetString60()) throw new InvalidDataException(StringTable.GetString604());
            var regionLabel = region==StringTable.GetString366() ? StringTable.GetString614() : region==StringTable.GetString367() ? StringTable.GetString615() : StringTable.GetString616();
            // The label shows the position and the total. The second of three regions gets 2 and 3
            // between the fixed pieces.
            var prefix = $"{regionLabel}{StringTable.GetString617()}{i+1}{StringTable.GetString297()}{requiredGroups.Length}{StringTable.GetString618()}";
            var groupManifest = group.Value[StringTable.GetString602()] as JObject ?? throw new InvalidDataException(StringTable.GetString619());
            // The game is closed before Commit, because Commit may delete and move the active
            // folder.
            await PrepareAsync();
            Commit(region);
            var active = Path.Combine(installRoot,region);
            report(StringTable.GetString620()+prefix);
            // An active folder that validates is left as is. IO, data and JSON errors all mean the
            // region is reinstalled.
            try { await Task.Run(() => Validate(active,groupManifest,region)); continue; } catch (IOException) { } catch (InvalidDataException) {} catch (JsonException) {}
            var archive = group.Value[StringTable.GetString600()]!;
            var archiveName = (string?)archive[StringTable.GetString121()] ?? throw new InvalidDataException(StringTable.GetString621());
            // The name must start with a fixed prefix and contain no backslash, '?', '#' or one
            // further fixed string. This way resolving it against the base download URL can't add
            // a query or fragment.
            if (!archiveName.StartsWith(StringTable.GetString622(),StringComparison.Ordinal) || archiveName.Contains(StringTable.GetString318()) || archiveName.Contains('\\') || archiveName.Contains('?') || archiveName.Contains('#')) throw new InvalidDataException(StringTable.GetString623());
            var archiveUri = new Uri(new Uri(UpdateService.BaseDownloadUrl),archiveName);
            var staging = active+StringTable.GetString624();
            var rollback = active+StringTable.GetString346();
            // Staging, rollback and archive sit next to the active folder on the same drive, which
            // Directory.Move needs.
            var archivePath = active+StringTable.GetString625();
            await Retry(async () =>
            {
                reportProgress?.Invoke(0);
                report(StringTable.GetString606()+prefix);
                // Runs on every attempt, so a swap that a failed earlier attempt left half done is
                // rolled back first.
                Commit(region);
                var size = ((long?)archive[StringTable.GetString329()] ?? throw new InvalidDataException(StringTable.GetString601()))
                    + groupManifest[StringTable.GetString326()]!.Sum(f => (long?)f[StringTable.GetString329()] ?? throw new InvalidDataException(StringTable.GetString603()));
                if (size<=0 || new DriveInfo(Path.GetPathRoot(installRoot)!).AvailableFreeSpace<size) throw new IOException(Path.GetPathRoot(installRoot)+StringTable.GetString674());
                // Leftovers from an earlier attempt are cleared, so staging starts empty.
                if (Directory.Exists(staging)) Directory.Delete(staging,true);
                Directory.CreateDirectory(staging);
                try
                {
                    var archiveSize = (long?)archive[StringTable.GetString329()] ?? throw new InvalidDataException(StringTable.GetString601());
                    var progress = new Progress<UpdateService.DownloadProgressInfo>(p =>
                    {
                        // Maps the download onto 0–90 of overall progress and caps it at 90. For
                        // example, 500 MB received of a 1000 MB archive gives 45.
                        int scaled=(int)Math.Min(90,p.BytesReceived*90.0/archiveSize);
                        reportProgress?.Invoke(scaled);
                        p.Percent=scaled;
                        reportDownloadProgress?.Invoke(p);
                    });
                    await DownloadTransport.Shared.DownloadAsync(archiveUri, archivePath, waitForResume, progress, message => report(StringTable.GetString606()+prefix+StringTable.GetString607()+message), archiveSize, default, null, (string?)archive[StringTable.GetString330()]);
                    reportProgress?.Invoke(90);
                    report(StringTable.GetString675() + prefix + StringTable.GetString676());
                    // The archive's length and hash are checked again locally, whatever the
                    // transport already checked.
                    if (new FileInfo(archivePath).Length!=(long?)archive[StringTable.GetString329()] || (await Task.Run(() => Sha(archivePath))!=(string?)archive[StringTable.GetString330()])) throw new InvalidDataException(StringTable.GetString677());
                    // Only the names listed in the manifest, already checked by CheckedFileName,
                    // plus the manifest file may come out of the archive.
                    var expected = groupManifest[StringTable.GetString326()]!.Select(x => CheckedFileName(x[StringTable.GetString121()])).Append(StringTable.GetString319()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    report(StringTable.GetString678()+prefix);
                    using var zip = System.IO.Compression.ZipFile.OpenRead(archivePath);
                    var extracted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Each entry must be expected and appear once, and every file except the
                    // manifest must have the listed uncompressed length. The names hold no
                    // separators, so every file is extracted directly into staging.
                    foreach(var entry in zip.Entries){ await waitForResume(); if (!expected.Contains(entry.FullName) || !extracted.Add(entry.FullName)) throw new InvalidDataException(StringTable.GetString679()); if (entry.FullName!=StringTable.GetString319() && entry.Length!=(long?)groupManifest[StringTable.GetString326()]!.First(x=>(string?)x[StringTable.GetString121()]==entry.FullName)[StringTable.GetString329()]) throw new InvalidDataException(StringTable.GetString680()); entry.ExtractToFile(Path.Combine(staging,entry.FullName)); }
                    reportProgress?.Invoke(95);
                    report(StringTable.GetString675()+prefix+StringTable.GetString681());
                    // Staging must pass the same checks as an installed folder before it can
                    // replace one.
                    await Task.Run(() => Validate(staging, groupManifest, region));
                    // The game is closed again because it may have been started during the
                    // download.
                    await waitForResume();
                    await PrepareAsync();
                    reportProgress?.Invoke(99);
                    report(StringTable.GetString682()+prefix);
                    // Active moves to rollback and staging moves into place. If that second move
                    // fails, rollback is restored and the error is rethrown. If the process dies
                    // in between, Commit restores rollback on the next run.
                    if (Directory.Exists(active)) Directory.Move(active,rollback);
                    try { Directory.Move(staging,active); } catch { if (Directory.Exists(rollback)) Directory.Move(rollback,active); throw; }
                    if (Directory.Exists(rollback)) Directory.Delete(rollback,true);
                }
                finally
                {
                    // Runs on success and failure alike. After a successful swap staging is
                    // already gone, so only the archive is removed.
                    if (Directory.Exists(staging)) Directory.Delete(staging,true);
                    if (File.Exists(archivePath)) File.Delete(archivePath);
                }
            });
        }
        // Recorded only after every region is done, so ChooseRoot tries this root first on the
        // next run.
        using var key = Registry.CurrentUser.CreateSubKey(StringTable.GetString337()); key.SetValue(StringTable.GetString338(),installRoot,RegistryValueKind.String); reportProgress?.Invoke(100);
        }
        finally { lockStream.Dispose(); }
    }
}
