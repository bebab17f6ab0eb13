/*
 * The update document: software name -> versions, newest first, each with its package and main
 * dll files.
 */
namespace Alretix.Updater.Models;

public class SoftwareInfo
{
    public List<SoftwareVersion>? Versions { get; set; }
}

public class SoftwareVersion
{
    public string Version { get; set; } = string.Empty;
    public int ProtocolVersion { get; set; }
    public SoftwareFile? Package { get; set; }
    public SoftwareFile? MainDll { get; set; }
    public string? ReleaseDate { get; set; }
}

public class SoftwareFile
{
    public string? Path { get; set; }
    public string? Md5 { get; set; }
    public string? Filename { get; set; }
}
