/*
 * Steam library names that install discovery reads (the Steam ones are Steam's own), the game's
 * placeholder app ids, and the updater file found in an install.
 */
namespace Alretix.Updater.Streams;

public static class StreamsData
{
    public const string SteamRegistryPath = @"Software\Valve\Steam";
    public const string SteamSteamapps = "steamapps";
    public const string SteamCommon = "common";
    public const string LibraryFoldersVdf = "libraryfolders.vdf";
    public const string SteamVdfPathKeyPattern = "path";
    public const string SteamAppManifestPrefix = "appmanifest_";
    public const string SteamManifestExtension = ".acf";
    public const string Aion2SteamAppId = "1000001";
    public const string Aion2PublicTestAppId = "1000002";

    public static class AR
    {
        public const string NGEMagicUpdaterExe = "Updater.exe";
    }
}
