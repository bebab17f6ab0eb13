using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace Alretix.Updater.Services;

/// <summary>
/// Adds or removes marker-based domain entries in the system hosts file.
/// </summary>
[SupportedOSPlatform("windows")]
public static class DomainBlocker
{
    /// <summary>
    /// Describes whether a hosts-file operation modified the hosts file and DNS cache.
    /// </summary>
    /// <param name="Changed">Whether the hosts-file operation modified the hosts file.</param>
    /// <param name="BackupPath">The backup file path, or <see langword="null" /> when nothing was backed up.</param>
    /// <param name="DnsCacheFlushed">Whether the DNS cache was flushed after the hosts-file operation.</param>
    public sealed record UpdateResult(bool Changed, string? BackupPath, bool DnsCacheFlushed);

    /// <summary>
    /// Tag written after every managed line; IsHostLineForDomain recognizes managed lines only by
    /// this text followed by the domain, so changing it leaves earlier entries unrecognized and
    /// later treated as unmanaged.
    /// </summary>
    private const string MarkerPrefix = "# DomainBlockDemo:";
    /// <summary>
    /// The lock is re-entrant, so BlockDomainTree can call UnblockDomainTree and Block while
    /// already holding it; it only serializes callers inside this process.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Built from the System folder, for example C:\Windows\System32 giving
    /// C:\Windows\System32\drivers\etc\hosts.
    /// </summary>
    private static string HostsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");

    /// <summary>
    /// Blocks every exact domain by mapping it to <c>0.0.0.0</c> and <c>::</c>.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="domains" /> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentException"><paramref name="domains" /> is empty or contains an invalid domain.</exception>
    /// <exception cref="UnauthorizedAccessException">The process is not running as an elevated Administrator.</exception>
    public static UpdateResult Block(params string[] domains) => Update(true, domains);

    /// <summary>
    /// Blocks every existing entry in a domain tree, including the exact domain, all subdomains, and native
    /// suffix wildcards. Call this again later to pick up any newly discovered hosts.
    /// </summary>
    /// <param name="domainPattern">A domain such as <c>example.com</c>, or a cumulative wildcard such as <c>*.example.com</c>.</param>
    /// <param name="knownHosts">Known domains to always block, even if they are not present in the hosts file yet.</param>
    /// <exception cref="ArgumentNullException">An argument is <see langword="null" />.</exception>
    /// <exception cref="ArgumentException"><paramref name="domainPattern" /> or a known domain is invalid.</exception>
    /// <exception cref="UnauthorizedAccessException">The process is not running as an elevated Administrator.</exception>
    public static UpdateResult BlockDomainTree(string domainPattern, params string[] knownHosts)
    {
        ArgumentNullException.ThrowIfNull(domainPattern);
        ArgumentNullException.ThrowIfNull(knownHosts);
        // "*.example.com" and "example.com" both give the root "example.com"; the prefix is
        // removed after trimming so that surrounding spaces do not hide it.
        var root = NormalizeDomain(domainPattern.Trim().StartsWith("*.") ? domainPattern.Trim()[2..] : domainPattern);
        // The set ignores case, so repeated known hosts or a known host equal to the root count
        // once.
        var domains = knownHosts.Select(NormalizeDomain).Append(root).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // With root example.com, "a.example.com" passes and "other.com" or "badexample.com" throws
        // before any file access.
        if (domains.Any(domain => domain != root && !domain.EndsWith($".{root}", StringComparison.OrdinalIgnoreCase))) { throw new ArgumentException("Known domains must be the root domain or one of its subdomains.", nameof(knownHosts)); }
        EnsureAdministrator();
        lock (_lock)
        {
            // This first read takes no exclusive handle; it only decides whether work is needed
            // and which extra hosts to include.
            var current = File.Exists(HostsPath) ? File.ReadAllLines(HostsPath, Encoding.Latin1) : [];
            if (File.Exists(HostsPath))
            {
                foreach (var line in current)
                {
                    var tokens = GetHostsTokens(line);
                    if (tokens.Length < 2 || !IPAddress.TryParse(tokens[0], out _)) { continue; }
                    // Collects every tree host already listed on any address line so that it will
                    // also be blocked exactly.
                    foreach (var host in tokens.Skip(1).Where(host => IsSameOrSubdomain(host, root)))
                    {
                        // Wildcard tokens such as "*.example.com" are not kept as exact names;
                        // UnblockDomainTree still removes them.
                        if (Uri.CheckHostName(host.TrimEnd('.')) == UriHostNameType.Dns && !host.Contains('*')) { domains.Add(NormalizeDomain(host)); }
                    }
                }
            }
            // Returns early without a backup or a DNS flush when every name already has both
            // managed lines and no tree host sits on another address or as a wildcard.
            if (domains.All(domain => IsHostsLineBlocked(current, domain, "0.0.0.0") && IsHostsLineBlocked(current, domain, "::")) && !current.Any(line => IsUnblockedTreeLine(line, root))) { return new(false, null, false); }
            // Clearing the tree first removes entries written by others, so the unmanaged-entry
            // check in Update cannot fail for these names.
            var unblockResult = UnblockDomainTree(root);
            // Ordinal sorting fixes the output order, so repeated runs with the same set produce
            // identical text.
            var blockResult = Block(domains.OrderBy(domain => domain, StringComparer.Ordinal).ToArray());
            // The unblock backup is preferred because it holds the file as it was before both
            // rewrites; the DNS flag comes from the last write.
            return new(unblockResult.Changed || blockResult.Changed, unblockResult.BackupPath ?? blockResult.BackupPath, blockResult.DnsCacheFlushed);
        }
    }

    /// <summary>
    /// Blocks the configured domain tree together with its known hosts.
    /// </summary>
    /// <exception cref="UnauthorizedAccessException">The process is not running as an elevated Administrator.</exception>
    public static UpdateResult BlockUnauthorizedDomains() => BlockDomainTree("*.plaync.com", "aion.plaync.com", "aion-tmt.plaync.com");
    /// <summary>
    /// Removes exact-domain blocks only.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="domains" /> is <see langword="null" />.</exception>
    /// <exception cref="ArgumentException"><paramref name="domains" /> is empty or contains an invalid domain.</exception>
    /// <exception cref="UnauthorizedAccessException">The process is not running as an elevated Administrator.</exception>
    public static UpdateResult Unblock(params string[] domains) => Update(false, domains);

    /// <summary>
    /// Removes all hosts line content associated with a domain tree, preserving unrelated local hosts entries.
    /// </summary>
    public static UpdateResult UnblockDomainTree(string domainPattern)
    {
        ArgumentNullException.ThrowIfNull(domainPattern);
        // Same root derivation as BlockDomainTree, so "*.example.com" removes the whole
        // example.com tree.
        var domain = NormalizeDomain(domainPattern.Trim().StartsWith("*.") ? domainPattern.Trim()[2..] : domainPattern);
        EnsureAdministrator();
        lock (_lock)
        {
            // A missing file has nothing to remove, so the result reports no change and no flush.
            if (!File.Exists(HostsPath)) { return new(false, null, false); }
            using FileStream stream = new(HostsPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            using MemoryStream buffer = new();
            // The exclusive handle stays open from read to write, so no other process can change
            // the file in between.
            stream.CopyTo(buffer);
            byte[] originalBytes = buffer.ToArray();
            string original = Encoding.Latin1.GetString(originalBytes);
            StringBuilder updated = new();
            // Each match includes its line terminator, and concatenating all matches rebuilds the
            // original text exactly; the final empty match at the end adds nothing.
            foreach (Match logicalLine in Regex.Matches(original, @"(?:[^\r\n]*(?:\r\n?|\n|\z))"))
            {
                string value = logicalLine.Value;
                // Only text before the first '#' is scanned for hosts; since the slice starts at
                // 0, match indices stay valid positions in the full line.
                int commentIndex = value.IndexOf('#');
                MatchCollection hosts = Regex.Matches(commentIndex < 0 ? value : value[..commentIndex], @"[^\s]+");
                // Preserve comments and lines without a hosts entry.
                if (hosts.Count < 2 || !IPAddress.TryParse(hosts[0].Value, out _)) { updated.Append(value); continue; }
                // Host tokens that are the root or end in ".root" are matched, so "a.example.com."
                // matches but "badexample.com" does not.
                var matches = hosts.Cast<Match>().Skip(1).Where(host => IsSameOrSubdomain(host.Value, domain)).ToArray();
                // Keep a hosts line that has no entries for the requested domain tree.
                if (matches.Length == 0) { updated.Append(value); continue; }
                // Remove the entire line when no companion hosts remain besides its IP address.
                if (matches.Length == hosts.Count - 1) { if (commentIndex >= 0 && !value[commentIndex..].StartsWith(MarkerPrefix, StringComparison.OrdinalIgnoreCase)) { updated.Append(value[commentIndex..]); } continue; }
                // Partial lines keep their address, other hosts, spacing and comment; only the
                // matched tokens are cut out.
                StringBuilder removedHosts = new(value);
                foreach (Match host in matches.Reverse()) { removedHosts.Remove(host.Index, host.Length); }
                updated.Append(removedHosts);
            }
            return WriteHostsFile(stream, originalBytes, original, updated.ToString());
        }
    }

    /// <summary>
    /// Shared core of Block and Unblock: in both modes managed lines for the targets are dropped,
    /// and in block mode fresh ones are appended.
    /// </summary>
    private static UpdateResult Update(bool block, string[] domains)
    {
        ArgumentNullException.ThrowIfNull(domains);
        // An empty list is rejected before the Administrator check or any file access.
        if (domains.Length == 0) { throw new ArgumentException("At least one domain is required.", nameof(domains)); }
        // Each domain is normalized before deduplication, so "Example.com." and "example.com"
        // become one target.
        var targets = domains.Select(NormalizeDomain).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        EnsureAdministrator();
        lock (_lock)
        {
            var hostsPath = HostsPath;
            // Removals leave the hosts file untouched if it is absent.
            if (!block && !File.Exists(hostsPath)) { return new(false, null, false); }
            // OpenOrCreate needs the directory to exist, so block mode creates it if missing.
            if (block) { Directory.CreateDirectory(Path.GetDirectoryName(hostsPath)!); }
            using FileStream stream = new(hostsPath, block ? FileMode.OpenOrCreate : FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            using MemoryStream buffer = new();
            stream.CopyTo(buffer);
            byte[] originalBytes = buffer.ToArray();
            string original = Encoding.Latin1.GetString(originalBytes);
            // Keeping terminators in each line preserves mixed line endings for every line that is
            // not removed.
            var lines = Regex.Matches(original, @"(?:[^\r\n]*(?:\r\n?|\n|\z))").Cast<Match>().Select(l => l.Value).ToList();
            if (block)
            {
                foreach (var domain in targets)
                {
                    // Do not supersede an existing hosts entry that this tool did not create.
                    if (lines.Any(line => !IsHostLineForDomain(line, domain) && IsHostEntry(line, domain))) { throw new InvalidOperationException($"The hosts file already contains an unmanaged entry for {domain}."); }
                }
            }
            // Lines are rebuilt in order, so unrelated entries keep their place and only managed
            // target lines disappear.
            var updated = new StringBuilder();
            foreach (var line in lines)
            {
                bool matches = targets.Any(domain => IsHostLineForDomain(line, domain));
                if (!matches) { updated.Append(line); }
            }
            if (block)
            {
                // Insert a single newline before new entries when the existing hosts file needs one.
                if (updated.Length > 0 && updated[^1] != '\n' && updated[^1] != '\r') { updated.Append('\n'); }
                foreach (var domain in targets)
                {
                    // Each target gets one IPv4 and one IPv6 line, each ending in "\n" whatever
                    // line endings the rest of the file uses.
                    updated.Append($"0.0.0.0 {domain}  {MarkerPrefix}{domain}\n");
                    updated.Append($":: {domain}  {MarkerPrefix}{domain}\n");
                }
            }
            return WriteHostsFile(stream, originalBytes, original, updated.ToString());
        }
    }

    /// <summary>
    /// Takes ownership of the open stream and disposes it before returning.
    /// </summary>
    private static UpdateResult WriteHostsFile(FileStream stream, byte[] originalBytes, string original, string modified)
    {
        string? backupPath = null;
        // Identical text means no backup and no write, yet the DNS cache is still flushed below.
        bool changed = modified != original;
        // Back up the original bytes before replacing the hosts file.
        if (changed)
        {
            var hostsDirectory = Path.GetDirectoryName(HostsPath)!;
            // Put the backup in the hosts directory.
            backupPath = Path.Combine(hostsDirectory, $"hosts.bak.domain-blocker-demo.{Guid.NewGuid():N}");
            File.WriteAllBytes(backupPath, originalBytes);
            // Latin1 preserves the original byte values when writing the changed hosts file.
            var modifiedBytes = Encoding.Latin1.GetBytes(modified);
            // Writing from the start and then setting the length cuts off leftover bytes when the
            // new text is shorter.
            stream.Position = 0;
            stream.Write(modifiedBytes);
            stream.SetLength(modifiedBytes.Length);
            // Flush(true) asks the OS to write the data to disk, not just to empty the stream
            // buffer.
            stream.Flush(true);
        }
        // Releasing the exclusive handle before running ipconfig means the hosts file is no longer
        // held while DNS is flushed.
        stream.Dispose();
        return new(changed, backupPath, FlushPrimaryInterfaceDnsCache());
    }

    /// <summary>
    /// Returns whether every address in the managed hosts line is present.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="domain" /> is <see langword="null" />.</exception>
    public static bool IsBlocked(string domain)
    {
        // An exact name is blocked only when both managed lines exist; the "*." form returns true
        // once any address line lists the root or a subdomain, whatever the address.
        ArgumentNullException.ThrowIfNull(domain);
        var wildcard = domain.Trim().StartsWith("*.");
        domain = NormalizeDomain(wildcard ? domain.Trim()[2..] : domain);
        lock (_lock)
        {
            try
            {
                var lines = File.ReadAllLines(HostsPath, Encoding.Latin1);
                return wildcard
                    ? lines.Any(line => { string[] tokens = GetHostsTokens(line); return tokens.Length >= 2 && IPAddress.TryParse(tokens[0], out _) && tokens.Skip(1).Any(host => IsSameOrSubdomain(host, domain)); })
                    : IsHostsLineBlocked(lines, domain, "0.0.0.0") && IsHostsLineBlocked(lines, domain, "::");
            } catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; }
        }
    }

    /// <summary>
    /// The first token must be exactly the given text, so "0:0:0:0:0:0:0:0" does not count as "::".
    /// </summary>
    private static bool IsHostsLineBlocked(IEnumerable<string> lines, string domain, string ipAddress) => lines.Any(line => IsHostLineForDomain(line, domain) && GetHostsTokens(line).FirstOrDefault() == ipAddress);

    /// <summary>
    /// Needs both the exact marker comment, trailing whitespace ignored, and the domain among the
    /// hosts, so a managed line whose host was edited no longer counts.
    /// </summary>
    private static bool IsHostLineForDomain(string line, string domain) => line.IndexOf('#') is var commentIndex and >= 0 && line[commentIndex..].TrimEnd().Equals($"{MarkerPrefix}{domain}", StringComparison.OrdinalIgnoreCase) && IsHostEntry(line, domain);

    /// <summary>
    /// A null separator splits on any whitespace, and empty entries from repeated spaces or tabs
    /// are dropped.
    /// </summary>
    private static string[] GetHostsTokens(string line) => line.Split('#', 2)[0].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Tokens after the address are compared whole and ignoring case, so "a.example.com" is not an
    /// entry for "example.com".
    /// </summary>
    private static bool IsHostEntry(string line, string domain) => GetHostsTokens(line).Skip(1).Any(host => host.Equals(domain, StringComparison.OrdinalIgnoreCase));

    private static bool IsSameOrSubdomain(string host, string domain)
    {
        // A trailing dot is removed so fully qualified forms such as "example.com." still match.
        host = host.TrimEnd('.');
        return host.Equals(domain, StringComparison.OrdinalIgnoreCase) || host.EndsWith($".{domain}", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsUnblockedTreeLine(string line, string root)
    {
        var tokens = GetHostsTokens(line);
        // Counts a tree host as unblocked when it maps to any other address or is a wildcard
        // token, which makes BlockDomainTree rewrite the tree.
        return tokens.Length >= 2 && IPAddress.TryParse(tokens[0], out _) && tokens.Skip(1).Any(host => IsSameOrSubdomain(host, root) && (tokens[0] is not ("0.0.0.0" or "::") || host.Contains('*')));
    }

    private static string NormalizeDomain(string domain)
    {
        if (string.IsNullOrWhiteSpace(domain)) { throw new ArgumentException("Domain must not be empty.", nameof(domain)); }
        // IdnMapping turns international names into their ASCII form; " Example.COM. " becomes
        // "example.com".
        string normalized = new IdnMapping().GetAscii(domain.Trim().TrimEnd('.')).ToLowerInvariant();
        // Requires a dot, at most 253 characters and labels of 1 to 63 characters, so "localhost"
        // and "a..com" are rejected.
        if (Uri.CheckHostName(normalized) != UriHostNameType.Dns || !normalized.Contains('.') || normalized.Length > 253 || normalized.Split('.').Any(label => label.Length is < 1 or > 63)) { throw new ArgumentException($"Domain is not a fully qualified hostname: {domain}"); }
        return normalized;
    }

    /// <summary>
    /// Under UAC a token that has not been elevated does not report the Administrator role, so the
    /// check fails even for members of that group.
    /// </summary>
    private static void EnsureAdministrator() { using var identity = WindowsIdentity.GetCurrent(); if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) { throw new UnauthorizedAccessException("Administrator privileges are required to add or remove hosts-file entries."); } }

    private static bool FlushPrimaryInterfaceDnsCache()
    {
        // Errors here are non-fatal for a successful hosts-file update.
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "ipconfig.exe"), "/flushdns") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
            // With no process started, the flush counts as failed rather than throwing.
            if (process is null) { return false; }
            // Read standard streams while the process runs.
            var standardOutput = process.StandardOutput.ReadToEndAsync(); var standardError = process.StandardError.ReadToEndAsync(); process.WaitForExit(); Task.WhenAll([standardOutput, standardError]).GetAwaiter().GetResult(); return process.ExitCode == 0;
        } catch { return false; }
    }
}
