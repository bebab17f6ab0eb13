/*
 * Blocks and unblocks domains by rewriting the Windows hosts file. Block and Unblock both go
 * through Update, which normalizes and dedupes the names, checks admin rights, and then works
 * under a process-wide lock. It reads the whole file, drops every line this class tagged for those
 * domains, and on block appends fresh IPv4 and IPv6 lines. The file is rewritten only when the
 * text differs, after a byte copy is saved beside it. The DNS flush runs afterwards either way and
 * only reports a flag. IsBlocked reads under the same lock and needs both tagged lines.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace DomainBlockDemo;

/// <summary>
/// 域名封锁工具类：用于封锁/解封指定域名（自动处理 Hosts 文件 + 刷新 DNS 缓存）
/// 需管理员权限，支持 IPv4(127.0.0.1) + IPv6(::1) 双栈封锁
/// 修改前备份 Hosts 文件到其所在目录 C:\Windows\System32\drivers\etc
/// DNS 刷新失败不影响 Hosts 文件的修改结果
/// </summary>
[SupportedOSPlatform("windows")]
public static class DomainBlocker
{
    /// <summary>
    /// 域名更新操作结果
    /// </summary>
    /// <param name="Changed">是否成功修改了 Hosts 文件（无修改时为 false）</param>
    /// <param name="BackupPath">Hosts 文件备份路径（无修改时为 null）</param>
    /// <param name="DnsCacheFlushed">DNS 缓存是否刷新成功（失败时为 false）</param>
    public sealed record UpdateResult(bool Changed, string? BackupPath, bool DnsCacheFlushed);

    // 备注标识：用于标记本工具添加的 Hosts 条目（仅操作带此标识的条目，安全无副作用）
    private const string MarkerRemark = "# DomainBlockDemo:";

    // 全局锁：保证同一进程内 Hosts 文件操作原子性
    private static readonly object _opLock = new();

    // Hosts 文件完整物理路径（固定系统路径）
    private static string HostsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");

    /// <summary>
    /// 封锁指定域名（同时写入 IPv4 127.0.0.1 和 IPv6 ::1）
    /// 已存在的条目会被视为成功（幂等操作）
    /// </summary>
    /// <param name="domains">要封锁的域名列表（支持国际化域名 IDN，自动转 Punycode）</param>
    /// <returns>更新操作结果（<see cref="UpdateResult"/>）</returns>
    /// <exception cref="UnauthorizedAccessException">无管理员权限或 Hosts 文件无读写权限</exception>
    /// <exception cref="InvalidOperationException">存在与本工具规则冲突的同名条目</exception>
    /// <exception cref="ArgumentException">域名格式非法（IP 地址、无点域名、超长/空格式）</exception>
    /// <exception cref="ArgumentNullException">传入的域名列表为 null</exception>
    public static UpdateResult Block(params string[] domains) => Update(block: true, domains);

    /// <summary>
    /// 解封指定域名（仅删除本工具创建的 IPv4/IPv6 条目）
    /// 不存在的条目会被视为成功（幂等操作）
    /// </summary>
    /// <param name="domains">要解封的域名列表</param>
    /// <inheritdoc cref="Block"/>
    public static UpdateResult Unblock(params string[] domains) => Update(block: false, domains);

    /// <summary>
    /// 检查域名是否被本工具封锁
    /// </summary>
    /// <param name="domain">要检查的域名</param>
    /// <returns>是否同时存在 IPv4/IPv6 封锁条目</returns>
    public static bool IsBlocked(string domain)
    {
        // Normalizing here matches the form Update writes into tagged lines, and invalid input
        // throws before the file is read.
        domain = NormalizeDomain(domain);
        lock (_opLock)
        {
            var lines = File.ReadAllLines(HostsPath, Encoding.Latin1);
            return Exists(lines, domain, "127.0.0.1") && Exists(lines, domain, "::1");
        }
    }

    /// <summary>
    /// 核心更新逻辑
    /// </summary>
    /// <remarks>
    /// 步骤：
    /// 1. 管理员权限校验
    /// 2. 域名标准化 + 冲突检查
    /// 3. Hosts 文件备份 + 写入
    /// 4. 刷新 DNS 缓存
    /// </remarks>
    private static UpdateResult Update(bool block, string[] domains)
    {
        ArgumentNullException.ThrowIfNull(domains);
        if (domains.Length == 0) throw new ArgumentException("域名列表不能为空。", nameof(domains));

        // Normalizing before deduping collapses "Example.com." and "example.com" into one entry;
        // any invalid name throws here, before the admin check or any file access.
        var normalized = domains.Select(NormalizeDomain).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        EnsureAdmin();

        lock (_opLock)
        {
            // FileShare.None keeps other openers out while the same handle is used to read and
            // then overwrite the file.
            using var hosts = new FileStream(HostsPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            using var ms = new MemoryStream();
            hosts.CopyTo(ms);
            var oldBytes = ms.ToArray();
            // Latin-1 maps each byte to one char and back, so non-ASCII bytes survive the round
            // trip, and unchanged text writes identical bytes.
            string original = Encoding.Latin1.GetString(oldBytes);

            // 按行拆分（每行保留其行尾换行符）
            var lines = Regex.Matches(original, @"[^\r\n]*(?:\r\n|\r|\n)?").Cast<Match>().Select(m => m.Value).ToList();

            if (block)
            {
                // 检查同域名是否存在冲突规则（如 0.0.0.0 前缀拦截）
                foreach (var domain in normalized)
                    if (lines.Any(line => !IsBlockLine(line, domain) && HasDomain(line, domain)))
                        throw new InvalidOperationException($"域名 '{domain}' 已存在不兼容的 Hosts 条目，请先手动处理。");
            }

            // 筛选出不属于本工具条目，生成新行集合
            var kept = new StringBuilder();
            // Removing and re-appending tagged lines makes blocking repeatable: if a domain's two
            // lines were already last, the result equals the original and nothing is written; if
            // they sat elsewhere, they move to the end and the file changes.
            foreach (var line in lines)
            {
                // 仅保留非本工具创建的条目
                if (!normalized.Any(domain => IsBlockLine(line, domain)))
                {
                    // Each line carries its own ending, so kept lines stay CRLF or LF exactly as
                    // found.
                    kept.Append(line);
                }
            }

            if (block)
            {
                // 确保内容以换行符结尾（避免新行接在旧行后面）
                if (kept.Length > 0 && kept[^1] != '\n' && kept[^1] != '\r') kept.Append(Environment.NewLine);

                // Each line ends with the marker plus the domain, which is exactly what
                // IsBlockLine later matches.
                foreach (var domain in normalized)
                {
                    kept.Append($"127.0.0.1 {domain} {MarkerRemark}{domain}{Environment.NewLine}");
                    kept.Append($"::1       {domain} {MarkerRemark}{domain}{Environment.NewLine}");
                }
            }

            string updated = kept.ToString();
            // Unblocking a domain with no tagged lines leaves the text identical, so no backup is
            // made and BackupPath stays null.
            bool changed = updated != original;
            string? backup = null;

            if (changed)
            {
                // 备份原始 Hosts 文件
                backup = HostsPath + $".backup-{Guid.NewGuid():N}";
                // The original bytes are saved before the overwrite, and each call gets a new
                // GUID-based name, so earlier backups are kept.
                File.WriteAllBytes(backup, oldBytes);

                // 覆盖写入新内容并截断多余部分
                var bytes = Encoding.Latin1.GetBytes(updated);
                hosts.Position = 0;
                hosts.Write(bytes);
                // Truncation matters when the new content is shorter, as after an unblock;
                // otherwise stale trailing bytes would remain.
                hosts.SetLength(bytes.Length);
                hosts.Flush(true);
            }

            // The handle is closed before ipconfig runs, and the flush happens even when nothing
            // changed.
            hosts.Dispose();
            return new(changed, backup, FlushDnsCache());
        }
    }

    /// <summary>
    /// 确保当前进程具有管理员权限（Windows 必需）
    /// </summary>
    private static void EnsureAdmin()
    {
        using var identity = WindowsIdentity.GetCurrent();
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) throw new UnauthorizedAccessException("修改 Windows Hosts 文件需要管理员权限。请用“以系统管理员身份运行”。");
    }

    /// <summary>
    /// 域名标准化：去除空格/尾部点号 + IDN 转 Punycode + 小写化
    /// </summary>
    /// <param name="value">原始域名</param>
    /// <returns>标准化后的 ASCII 小写域名</returns>
    private static string NormalizeDomain(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("域名不能为空。", nameof(value));
        // " Bücher.Example. " is trimmed of spaces and the trailing dot, converted by IdnMapping
        // to "xn--bcher-kva.example", then lowercased into one canonical form.
        string host = new IdnMapping().GetAscii(value.Trim().TrimEnd('.')).ToLowerInvariant();
        // Rejects IP literals (CheckHostName reports them as IPv4/IPv6), single-label names like
        // "localhost", names over 253 characters, and empty or over-63-character labels.
        if (Uri.CheckHostName(host) != UriHostNameType.Dns || !host.Contains('.') || host.Length > 253 || host.Split('.').Any(l => l.Length is < 1 or > 63)) throw new ArgumentException($"域名非法：{value}");
        return host;
    }

    /// <summary>
    /// 检查单行是否是「本工具创建的条目」（标识 + 域名双重匹配）
    /// </summary>
    /// <param name="line">Hosts 文件单行文本</param>
    /// <param name="domain">目标域名</param>
    /// <returns>是否为本工具创建的条目</returns>
    private static bool IsBlockLine(string line, string domain)
    {
        // Everything from the first '#', with trailing whitespace and the newline trimmed, must
        // equal the marker plus the domain. The domain must also appear as a host token, so a line
        // carrying only the marker comment does not match.
        int i = line.IndexOf('#');
        return i >= 0 && line[i..].TrimEnd().Equals(MarkerRemark + domain, StringComparison.OrdinalIgnoreCase) && HasDomain(line, domain);
    }

    /// <summary>
    /// 提取行内注释前的所有有效内容（过滤空字符串）
    /// </summary>
    private static string[] Tokens(string line) => line.Split('#', 2)[0].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// 检查行中是否包含目标域名（忽略第一个 IP 地址）
    /// </summary>
    private static bool HasDomain(string line, string domain) => Tokens(line).Skip(1).Any(t => t.Equals(domain, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// 检查 Hosts 文件中是否存在指定域名+IP 的条目
    /// </summary>
    private static bool Exists(IEnumerable<string> lines, string domain, string ip) => lines.Any(l => IsBlockLine(l, domain) && (Tokens(l).FirstOrDefault() == ip));

    /// <summary>
    /// 安全刷新 DNS 缓存：无弹窗，捕获所有异常
    /// </summary>
    /// <returns>是否刷新成功（退出码为 0 = true，失败 = false）</returns>
    private static bool FlushDnsCache()
    {
        try
        {
            // 使用绝对路径的 ipconfig.exe，隐藏窗口
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "ipconfig.exe"),
                Arguments = "/flushdns",
                UseShellExecute = false,  // 不启用外壳（让程序直接运行，而不是资源管理器启动）
                CreateNoWindow = true,    // 不弹出窗口
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            if (proc == null) return false;

            // Both pipes are drained asynchronously before waiting, so a full output buffer cannot
            // stall ipconfig and hang WaitForExit.
            Task[] tasks = [proc.StandardOutput.ReadToEndAsync(), proc.StandardError.ReadToEndAsync()];
            proc.WaitForExit();
            Task.WhenAll(tasks).GetAwaiter().GetResult();
            // A nonzero exit, a failed start or any exception yields false instead of throwing, so
            // a failed flush never undoes a completed hosts change.
            return proc.ExitCode == 0;
        }
        catch
        {
            // 捕获所有异常（创建进程失败、权限不足等）
            return false;
        }
    }
}
