/*
 * File helpers for the update download.
 */
using System.IO;

namespace Alretix.Updater.Services;

internal static class FileSystem
{
    /// <summary>
    /// Copies source to destination without its last keep bytes, so a torn end is fetched again;
    /// a source no longer than keep gives an empty copy.
    /// </summary>
    internal static void CreatePartialCopy(string source, string destination, long keep)
    {
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
        var remaining = Math.Max(0, input.Length - keep);
        var buffer = new byte[81920];
        while (remaining > 0)
        {
            var read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            if (read == 0)
                break;
            output.Write(buffer, 0, read);
            remaining -= read;
        }
    }
}
