/*
 * Registry and folder names that install discovery reads. Game folders and ids are placeholders;
 * the Visual C++ runtime key is the public one.
 */
namespace Alretix.Updater;

public static class RuntimeConstants
{
    /// <summary>Folder chain from a game root down to the updater: AR\NGEMagic\NGEMagicUpdater.</summary>
    public const string AR = "Game";
    public const string NGEMagic = "Tools";
    public const string NGEMagicUpdater = "Updater";
    /// <summary>Registry value that holds a game root.</summary>
    public const string NGEAIO = "GameRoot";
    public const string GameRegionSteam = "steam";
    public const string LegacyRegistryPath = @"Software\ExampleUpdater";
    public const string VC2015to2022Key = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";
    public const string InstalledValueName = "Installed";
}
