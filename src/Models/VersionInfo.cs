/*
 * A version that UpdateService offers or has prepared.
 */
namespace Alretix.Updater.Models;

public class VersionInfo
{
    public string Version { get; set; } = string.Empty;
    public int ProtocolVersion { get; set; }
    public string DownloadUrl { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool ForceUpdate { get; set; }
    public string? Md5 { get; set; }
    /// <summary>
    /// When null, MainWindow names the downloaded package after the last segment of DownloadUrl's
    /// path.
    /// </summary>
    public string? FileName { get; set; }
    public string? ReleaseDate { get; set; }
    public SoftwareFile? MainDll { get; set; }
    /// <summary>
    /// Set on the versions that PrepareV6UpgradeAsync returns; the tests expect the file at this
    /// path to hash to Md5.
    /// </summary>
    public string? PreparedPath { get; set; }
}
