/*
 * Keeps the updater's per-user state in HKCU and finds game installs. A MachineId value in the
 * base key names a per-machine subkey. Most save and load pairs reach that subkey through
 * GetSubKeyPath, which creates the id on first use; the authorisation readers only open an
 * existing id and never create one. Authorisation state is written both as separate values and as
 * one JSON value, and only the JSON is parsed back. Install discovery merges the saved custom
 * path, HKLM entries from both registry views, and Steam library manifests. Most members swallow
 * failures and return null, false or an empty result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using static Alretix.Updater.RuntimeConstants;
using static Alretix.Updater.Streams.StreamsData;
using static Resources.StringTable;
using ARPath = Alretix.Updater.Streams.StreamsData.AR;

namespace Alretix.Updater.Services;

public static class RegistryService
{
    /// <summary>
    /// Name of the value holding the whole serialized AuthorizationState; it is the only
    /// authorisation value that ReadAuthorizationState parses.
    /// </summary>
    public const string AuthorizationStateValue = "V6AuthorizationState";
    /// <summary>
    /// Base key under HKCU. It holds the MachineId value, and every per-machine value lives in a
    /// subkey named by that id.
    /// </summary>
    private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Reliability";
    private const string LanguageKey = "Language";
    private const string CardNumberKey = "CardNumber";
    private const string DeviceIdKey = "DeviceId";
    private const string KeyIdValueName = "V6KeyId";
    private const string KeyVersionValueName = "V6KeyVersion";
    private const string TokenValueName = "V6Token";
    private const string MachineIdKey = "MachineId";
    private const string LastReadAnnouncementGuidKey = "LastReadAnnouncementGuid";
    private const string CustomGamePathKey = "CustomGamePath";
    private const string VCRedistMd5Key = "VCRedistMd5";
    private const string LegionCommanderMd5Key = "LegionCommanderMd5";
    private const string DisableGPUKey = "DisableGPU";

    /// <summary>
    /// Unlike the other savers this one throws: IOException when a key cannot be created, plus
    /// anything thrown by Validate or SetValue, so callers must handle failure.
    /// </summary>
    public static void SaveAuthorizationState(AuthorizationState state)
    {
        using var machineKey = Registry.CurrentUser.CreateSubKey(RegistryPath)
            ?? throw new IOException("Unable to create registry key.");
        // Reuses the existing machine id so the state lands in the same subkey the other settings
        // use; a missing or blank id is replaced and stored before the subkey is opened.
        var machineId = machineKey.GetValue(MachineIdKey) as string;
        if (string.IsNullOrWhiteSpace(machineId))
        {
            machineId = Guid.NewGuid().ToString();
            machineKey.SetValue(MachineIdKey, machineId, RegistryValueKind.String);
        }

        using var key = Registry.CurrentUser.CreateSubKey($@"{RegistryPath}\{machineId}")
            ?? throw new IOException("Unable to create registry key.");
        WriteAuthorizationState(key, state);
    }

    internal static void WriteAuthorizationState(RegistryKey key, AuthorizationState state)
    {
        // Validate runs before any write, so invalid state leaves the key untouched; a failure
        // part-way through the writes leaves the earlier values in place.
        state.Validate();
        key.SetValue(CardNumberKey, state.CardNumber, RegistryValueKind.String);
        key.SetValue(KeyIdValueName, state.KeyId, RegistryValueKind.String);
        key.SetValue(KeyVersionValueName, state.KeyVersion, RegistryValueKind.DWord);
        key.SetValue(TokenValueName, state.Token, RegistryValueKind.String);
        // The JSON copy is what ReadAuthorizationState parses; the separate V6KeyId value above is
        // what ReadBoundKeyId falls back to.
        key.SetValue(AuthorizationStateValue, JsonConvert.SerializeObject(state), RegistryValueKind.String);
    }

    /// <summary>
    /// Returns null when no machine id or no subkey exists yet, and never creates either; parse or
    /// validation errors from ReadAuthorizationState propagate to the caller.
    /// </summary>
    public static AuthorizationState? LoadAuthorizationState()
    {
        using var key = OpenStableKey();
        return key is null ? null : ReadAuthorizationState(key);
    }

    internal static AuthorizationState? ReadAuthorizationState(RegistryKey? key)
    {
        var value = key?.GetValue(AuthorizationStateValue);
        // An absent value means no state was ever saved, and it is reported as null rather than as
        // an error.
        if (value is null)
            return null;
        // A value of another registry kind, such as a DWORD, or a blank string is treated as
        // corrupt.
        if (value is not string json || string.IsNullOrWhiteSpace(json))
            throw new JsonException("Invalid V6AuthorizationState.");

        var state = JsonConvert.DeserializeObject<AuthorizationState>(json);
        // Deserializing the literal JSON null yields null, so that case is rejected as well.
        if (state is null)
            throw new JsonException("Invalid V6AuthorizationState.");
        // Stored state is checked again on read, so state that fails Validate throws instead of
        // being returned.
        state.Validate();
        return state;
    }

    /// <summary>
    /// Never throws: any failure, including exception types that ReadBoundKeyId lets through,
    /// becomes null.
    /// </summary>
    public static string? LoadBoundKeyId()
    {
        try
        {
            using var key = OpenStableKey();
            return ReadBoundKeyId(key);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Prefers KeyId from the parsed JSON state. If that is missing or blank, or parsing fails with
    /// one of the four listed exception types, it falls back to the plain V6KeyId value and then to
    /// AuthorizationKeyId; other exception types propagate.
    /// </summary>
    internal static string? ReadBoundKeyId(RegistryKey? key)
    {
        try
        {
            var state = ReadAuthorizationState(key);
            if (!string.IsNullOrWhiteSpace(state?.KeyId))
                return state.KeyId;
        }
        catch (Exception ex) when (ex is JsonException or System.Security.Cryptography.CryptographicException or FormatException or OverflowException)
        {
        }

        // Both lookups use "as string", so a value of another kind counts as absent, and a null
        // key gives null.
        return key?.GetValue(KeyIdValueName) as string
            ?? key?.GetValue("AuthorizationKeyId") as string;
    }

    /// <summary>
    /// Read-only and never creates the machine id, so on a fresh profile it returns null where the
    /// GetSubKeyPath-based getters would create one.
    /// </summary>
    private static RegistryKey? OpenStableKey()
    {
        var machineId = LoadMachineGuid();
        if (string.IsNullOrEmpty(machineId))
            return null;
        return Registry.CurrentUser.OpenSubKey($"{RegistryPath}\\{machineId}");
    }

    /// <summary>
    /// Resolving the path creates and persists a machine id when none exists, so even the Load
    /// methods below can write to the registry.
    /// </summary>
    private static string GetSubKeyPath()
    {
        var guid = GetOrCreateMachineGuid();
        return $"{RegistryPath}\\{guid}";
    }

    /// <summary>
    /// SaveMachineGuid swallows its own errors, so a new id may be returned without being stored. A
    /// later call then makes a different id, and with it a different subkey path; the catch below
    /// likewise returns an unstored id.
    /// </summary>
    public static string GetOrCreateMachineGuid()
    {
        try
        {
            var existingGuid = LoadMachineGuid();
            if (!string.IsNullOrEmpty(existingGuid))
                return existingGuid;

            var newGuid = Guid.NewGuid().ToString();
            SaveMachineGuid(newGuid);
            return newGuid;
        }
        catch (Exception)
        {
            return Guid.NewGuid().ToString();
        }
    }

    /// <summary>
    /// Only a string value counts; a missing key, another value kind or any error gives null.
    /// </summary>
    public static string? LoadMachineGuid()
    {
        try
        {
            using var mainKey = Registry.CurrentUser.OpenSubKey(RegistryPath);
            return mainKey?.GetValue(MachineIdKey) as string;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void SaveMachineGuid(string guid)
    {
        try
        {
            using var mainKey = Registry.CurrentUser.CreateSubKey(RegistryPath);
            mainKey?.SetValue(MachineIdKey, guid);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Like the other simple savers, this writes a string value under the per-machine subkey and
    /// silently ignores every failure.
    /// </summary>
    public static void SaveDeviceId(string deviceId)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(GetSubKeyPath());
            key?.SetValue(DeviceIdKey, deviceId);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A bare catch turns any failure into null. The call to GetSubKeyPath may still have created
    /// the machine id first.
    /// </summary>
    public static string? LoadDeviceId()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(GetSubKeyPath());
            return key?.GetValue(DeviceIdKey) as string;
        }
        catch
        {
            return null;
        }
    }

    public static void SaveLanguage(string language)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(GetSubKeyPath());
            key?.SetValue(LanguageKey, language);
        }
        catch (Exception)
        {
        }
    }

    public static string? LoadLanguage()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(GetSubKeyPath());
            return key?.GetValue(LanguageKey) as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the same CardNumber value name that WriteAuthorizationState uses, so each overwrites
    /// the other's copy.
    /// </summary>
    public static void SaveCardNumber(string cardNumber)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(GetSubKeyPath());
            key?.SetValue(CardNumberKey, cardNumber);
        }
        catch (Exception)
        {
        }
    }

    public static string? LoadCardNumber()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(GetSubKeyPath());
            return key?.GetValue(CardNumberKey) as string;
        }
        catch
        {
            return null;
        }
    }

    public static void SaveLastReadAnnouncementGuid(string guid)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(GetSubKeyPath());
            key?.SetValue(LastReadAnnouncementGuidKey, guid);
        }
        catch (Exception)
        {
        }
    }

    public static string? LoadLastReadAnnouncementGuid()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(GetSubKeyPath());
            return key?.GetValue(LastReadAnnouncementGuidKey) as string;
        }
        catch
        {
            return null;
        }
    }

    public static void SaveCustomGamePath(string path)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(GetSubKeyPath());
            key?.SetValue(CustomGamePathKey, path);
        }
        catch (Exception)
        {
        }
    }

    public static string? LoadCustomGamePath()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(GetSubKeyPath());
            return key?.GetValue(CustomGamePathKey) as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 获取所有游戏安装路径列表
    /// </summary>
    public static List<string> GetGameInstallPaths() => [.. GetGameInstallations().Select(x => x.Path)];

    /// <summary>
    /// The result is ordered as the saved custom path, then HKLM hits (64-bit view before 32-bit),
    /// then Steam paths. The catch wraps the whole walk, so any exception stops discovery and
    /// returns what was gathered so far.
    /// </summary>
    public static List<GameInstallation> GetGameInstallations()
    {
        var installations = new List<GameInstallation>();
        try
        {
            // The user's saved path is added first, ahead of every discovered location.
            GameInstallation.AddTo(installations, LoadCustomGamePath());

            // The cross product of 2 roots, 2 subkeys and 3 game ids gives 12 subkey paths, each
            // paired with the region derived from its game id; probing both views below makes 24
            // lookups.
            var registryTargets = new[] { GetString420(), GetString421() }
                .SelectMany(_ => new[] { GetString638(), GetString639() }, (root, subKey) => new { Root = root, SubKey = subKey })
                .SelectMany(_ => new[] { GetString363(), GetString364(), GetString365() },
                    (pair, gameId) => (subKeyPath: $@"{pair.Root}\{pair.SubKey}{GetString13()}{gameId}", region: GameInstallation.DataRegionFromGameId(gameId)));

            // Both views are probed so that registrations written by 32-bit and by 64-bit
            // installers are both found.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var hklmBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                foreach (var (subKeyPath, region) in registryTargets)
                {
                    using var key = hklmBase.OpenSubKey(subKeyPath);
                    if (key is null)
                        continue;

                    // Only a non-blank string contributes; the install path is built beneath it
                    // from the AR, NGEMagic and NGEMagicUpdater segments.
                    var gameRoot = key.GetValue(NGEAIO) as string;
                    if (!string.IsNullOrWhiteSpace(gameRoot))
                        GameInstallation.AddTo(installations, Path.Combine(gameRoot, RuntimeConstants.AR, NGEMagic, NGEMagicUpdater), region);
                }
            }

            // Steam libraryfolders.vdf 解析
            foreach (var steamPath in GetSteamGamePaths())
                GameInstallation.AddTo(installations, steamPath, GameRegionSteam);
        }
        catch (Exception)
        {
        }

        return installations;
    }

    /// <summary>
    /// 从 Steam 库中获取游戏安装路径
    /// </summary>
    private static IEnumerable<string> GetSteamGamePaths()
    {
        // This is an iterator, so nothing runs until the result is enumerated, and each
        // enumeration repeats the registry and file scans. Library roots are kept
        // case-insensitively, so a folder reported by several values or hives is probed once.
        var steamLibraryPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 从注册表获取 Steam 安装路径
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            // Four probes: HKCU and HKLM, each in the 64-bit and 32-bit views. A failing probe is
            // skipped so the others still run.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var steamKey = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(SteamRegistryPath);
                    if (steamKey is null)
                        continue;

                    // Either value name may hold the Steam root; only paths that exist as
                    // directories are kept.
                    foreach (var valueName in new[] { "InstallPath", "SteamPath" })
                    {
                        if (steamKey.GetValue(valueName) is string steamPath && Directory.Exists(steamPath))
                            steamLibraryPaths.Add(steamPath);
                    }
                }
                catch
                {
                }
            }
        }

        // Iterates a ToArray snapshot because library folders are added to the set inside this
        // loop, and enumerating the set directly would then throw. Libraries added here are not
        // scanned for further vdf files.
        foreach (var basePath in steamLibraryPaths.ToArray())
        {
            var vdfPath = Path.Combine(basePath, SteamSteamapps, LibraryFoldersVdf);
            if (!File.Exists(vdfPath))
                continue;

            string vdfContent;
            try
            {
                vdfContent = File.ReadAllText(vdfPath);
            }
            catch
            {
                continue;
            }

            // The regex captures the quoted value after the quoted key pattern; the lazy .+? stops
            // the capture at the first closing quote.
            foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(
                vdfContent,
                $@"""{SteamVdfPathKeyPattern}""\s+""(.+?)""",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                // The file escapes backslashes, so a stored D:\\SteamLibrary becomes
                // D:\SteamLibrary before the existence check.
                var libPath = match.Groups[1].Value.Replace(@"\\", @"\");
                if (Directory.Exists(libPath))
                    steamLibraryPaths.Add(libPath);
            }
        }

        // 解析到 Alretix 路径
        foreach (var libPath in steamLibraryPaths)
        {
            // Holds the folder names to try under steamapps\common for this library, compared
            // case-insensitively.
            var installDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Reads the manifests for both app ids; a missing or unreadable manifest is simply
            // skipped.
            foreach (var appId in new[] { Aion2SteamAppId, Aion2PublicTestAppId })
            {
                var manifestPath = Path.Combine(libPath, SteamSteamapps, $"{SteamAppManifestPrefix}{appId}{SteamManifestExtension}");
                try
                {
                    if (!File.Exists(manifestPath))
                        continue;

                    var manifest = File.ReadAllText(manifestPath);
                    var appIdMatch = System.Text.RegularExpressions.Regex.Match(manifest, GetString651(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    var installDirMatch = System.Text.RegularExpressions.Regex.Match(manifest, GetString652(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    // The manifest's first app id match must equal the id in its file name, and an
                    // install dir entry must be present; otherwise the manifest is ignored.
                    if (!appIdMatch.Success || appIdMatch.Groups[1].Value != appId || !installDirMatch.Success)
                        continue;

                    var installDir = installDirMatch.Groups[1].Value;
                    // Accepts only a non-blank, non-rooted name with no directory separator that
                    // differs from the GetString288 and GetString318 values.
                    if (!string.IsNullOrWhiteSpace(installDir)
                        && installDir != GetString288()
                        && installDir != GetString318()
                        && !Path.IsPathRooted(installDir)
                        && Path.GetFileName(installDir) == installDir)
                        installDirs.Add(installDir);
                }
                catch
                {
                }
            }

            // The GetString653 and GetString654 names are always tried as well, so an install is
            // still found when no manifest matched.
            installDirs.Add(GetString653());
            installDirs.Add(GetString654());

            foreach (var installDir in installDirs)
            {
                var installationPath = Path.Combine(libPath, SteamSteamapps, SteamCommon, installDir, RuntimeConstants.AR, NGEMagic, NGEMagicUpdater);
                // A path is yielded only when the updater executable exists in it.
                if (File.Exists(Path.Combine(installationPath, ARPath.NGEMagicUpdaterExe)))
                    yield return installationPath;
            }
        }
    }

    /// <summary>
    /// Checks only the 64-bit registry view, and requires the Installed value to be a DWORD equal
    /// to 1. Any other kind or number, a missing key, or an error gives false.
    /// </summary>
    public static bool IsVC2015to2022Installed()
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(VC2015to2022Key);
            if (key is not null)
            {
                var value = key.GetValue(InstalledValueName);
                if (value is int installed && installed == 1)
                    return true;
            }
        }
        catch (Exception)
        {
        }
        return false;
    }

    public static void SaveVCRedistMd5(string md5)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(GetSubKeyPath());
            key?.SetValue(VCRedistMd5Key, md5);
        }
        catch { }
    }

    public static string? LoadVCRedistMd5()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(GetSubKeyPath());
            return key?.GetValue(VCRedistMd5Key) as string;
        }
        catch { return null; }
    }

    public static void SaveLegionCommanderMd5(string md5)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(GetSubKeyPath());
            key?.SetValue(LegionCommanderMd5Key, md5);
        }
        catch { }
    }

    public static string? LoadLegionCommanderMd5()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(GetSubKeyPath());
            return key?.GetValue(LegionCommanderMd5Key) as string;
        }
        catch { return null; }
    }

    /// <summary>
    /// Deletes the whole per-machine subkey, including the authorisation values stored there. The
    /// MachineId value in the base key remains, so later saves recreate the same subkey.
    /// </summary>
    public static void ClearRegistry()
    {
        try
        {
            var subKeyPath = GetSubKeyPath();
            Registry.CurrentUser.DeleteSubKeyTree(subKeyPath, throwOnMissingSubKey: false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 从旧注册表路径迁移数据到新路径
    /// </summary>
    public static void MigrateOldRegistryData()
    {
        try
        {
            // The using block closes the legacy key handle before its tree is deleted below.
            using (var oldKey = Registry.CurrentUser.OpenSubKey(LegacyRegistryPath))
            {
                // With no legacy key there is nothing to migrate or delete.
                if (oldKey is null)
                    return;

                var newSubKeyPath = GetSubKeyPath();
                using var newKey = Registry.CurrentUser.CreateSubKey(newSubKeyPath);

                if (newKey is not null)
                {
                    // Copies every value with its original registry kind, overwriting same-named
                    // values already in the new subkey. Subkeys of the legacy key are not copied.
                    var valueNames = oldKey.GetValueNames();
                    foreach (var name in valueNames)
                    {
                        var value = oldKey.GetValue(name);
                        var valueKind = oldKey.GetValueKind(name);
                        newKey.SetValue(name, value, valueKind);
                    }
                }
            }

            // Removing the legacy tree after the copy means the next call finds nothing and
            // returns early.
            Registry.CurrentUser.DeleteSubKeyTree(LegacyRegistryPath, throwOnMissingSubKey: false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// True is stored as DWORD 1, while false deletes the value instead of writing 0, so an absent
    /// value means not disabled.
    /// </summary>
    public static void SaveDisableGPU(bool disable)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(GetSubKeyPath());
            if (disable)
                key?.SetValue(DisableGPUKey, 1);
            else
                key?.DeleteValue(DisableGPUKey, throwOnMissingValue: false);
        }
        catch
        {
        }
    }

    public static bool LoadDisableGPU()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(GetSubKeyPath());
            // The pattern "is 1" matches only a boxed int, so a DWORD 1 counts as true, while a
            // string "1" or a QWORD does not.
            return key?.GetValue(DisableGPUKey) is 1;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// An HwSchMode of 2 reads as on. A value of 1 or any other number, a non-DWORD value, a
    /// missing key or an error all read as off.
    /// </summary>
    public static bool GetSystemHardwareGPUScheduling()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers");
            if (key is not null)
            {
                var value = key.GetValue("HwSchMode");
                if (value is int mode)
                    return mode == 2;
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Opens the HKLM key for writing, which needs an elevated process. Failures are rethrown to
    /// the caller rather than swallowed, and a missing GraphicsDrivers key makes the call do
    /// nothing.
    /// </summary>
    public static void SetSystemHardwareGPUScheduling(bool enabled)
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", true);
        if (key is not null)
        {
            // Writes 2 to enable and 1 to disable, matching the value
            // GetSystemHardwareGPUScheduling treats as on.
            key.SetValue("HwSchMode", enabled ? 2 : 1, RegistryValueKind.DWord);
        }
    }
}
