/*
 * Builds a duplicate-free list of installations, each paired with a region label. AddTo rejects
 * folders that lack a marker file and normalises the path. It then either updates an existing
 * case-insensitive match or adds a new entry. The region for a new entry comes from the caller if
 * given, else from the file-based detection on a nested folder, else from the folder names in the
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Resources;

namespace Alretix.Updater.Services;

public sealed record GameInstallation(string Path, string Region)
{
    public static void AddTo(List<GameInstallation> installations, string path, string? region = null)
    {
        if (string.IsNullOrWhiteSpace(path) ||
            !File.Exists(System.IO.Path.Combine(path, StringTable.GetString230())))
            return;

        // Normalising makes "C:\Game\" and "C:\Game" equal for the duplicate check below.
        path = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(path));
        var index = installations.FindIndex(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            // A known path keeps its old region unless the caller supplies one, and detection is
            // not rerun for it.
            if (region is not null)
                installations[index] = new GameInstallation(path, region);

            return;
        }

        // The parent segment is combined three times, giving the game root three levels above path.
        var gameRoot = System.IO.Path.GetFullPath(System.IO.Path.Combine(
            path, StringTable.GetString318(), StringTable.GetString318(), StringTable.GetString318()));
        var detectedRegion = region ?? DetectDataRegionFromFiles(gameRoot) ?? FallbackDataRegion(path);
        installations.Add(new GameInstallation(path, detectedRegion));
    }

    public static string? DataRegionFromGameId(string? gameId)
    {
        // Any value other than the three known identifiers, including null, yields null.
        var upperGameId = gameId?.ToUpperInvariant();
        if (upperGameId == StringTable.GetString363())
            return StringTable.GetString366();
        if (upperGameId == StringTable.GetString364())
            return StringTable.GetString367();
        if (upperGameId == StringTable.GetString365())
            return StringTable.GetString60();
        return null;
    }

    public static string? DetectDataRegionFromFiles(string gameRoot)
    {
        try
        {
            if (!Directory.Exists(gameRoot))
                return null;

            // Each matching file name, minus its extension and a fixed-length prefix, is mapped as
            // a game identifier. Unknown identifiers are dropped and duplicates are collapsed.
            var dbRegions = Directory.EnumerateFiles(gameRoot, StringTable.GetString368())
                .Select(path => DataRegionFromGameId(
                    System.IO.Path.GetFileNameWithoutExtension(path)[StringTable.GetString632().Length..]))
                .Where(x => x is not null)
                .Distinct()
                .ToArray();
            // When database files name several regions, the result is null and the data-file scan
            // is not used to break the tie.
            if (dbRegions.Length != 0)
                return dbRegions.Length == 1 ? dbRegions[0] : null;

            var dataPath = System.IO.Path.Combine(gameRoot, StringTable.GetString369());
            if (!Directory.Exists(dataPath))
                return null;

            var regions = new HashSet<string>();
            foreach (var dataFile in Directory.EnumerateFiles(dataPath, StringTable.GetString370()))
            {
                // A file that cannot be opened or parsed is skipped, so the remaining files are
                // still scanned.
                try
                {
                    using var stream = new FileStream(
                        dataFile,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                    using var jsonReader = new JsonTextReader(new StreamReader(stream));
                    while (jsonReader.Read())
                    {
                        // Only property names of the top-level object count, because nested
                        // properties have depth greater than 1.
                        if (jsonReader.TokenType != JsonToken.PropertyName || jsonReader.Depth != 1)
                            continue;

                        // Meeting this property first ends the file without recording a region.
                        if ((string?)jsonReader.Value == StringTable.GetString326())
                            break;

                        if ((string?)jsonReader.Value != StringTable.GetString371())
                            continue;

                        // The identifier's value must be a string that maps to a known region, or
                        // the file contributes nothing.
                        if (
                            !jsonReader.Read() ||
                            jsonReader.TokenType != JsonToken.String ||
                            DataRegionFromGameId((string?)jsonReader.Value) is not { } region)
                            break;

                        regions.Add(region);
                        break;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
                {
                }
            }

            // Data files must agree. For example, {A, B} gives null while {A, A} gives A.
            return regions.Count == 1 ? regions.Single() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// An exact folder-name match on the first marker wins outright. Otherwise the first of the two
    /// other regions found as a prefixed folder name, or as a folder name wrapped in a prefix and
    /// suffix, is returned. Matching ignores case and treats both kinds of slash as separators.
    /// </summary>
    static string? FallbackDataRegion(string path) =>
        path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
            .Any(x => x.Equals(StringTable.GetString633(), StringComparison.OrdinalIgnoreCase))
            ? StringTable.GetString60()
            : new[]
            {
                StringTable.GetString366(),
                StringTable.GetString367()
            }
            .FirstOrDefault(region =>
                path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
                    .Any(x =>
                        x.Equals(
                            StringTable.GetString634() + region,
                            StringComparison.OrdinalIgnoreCase) ||
                        x.Equals(
                            StringTable.GetString635() + region + StringTable.GetString636(),
                            StringComparison.OrdinalIgnoreCase)));
}
