/*
 * Computes MD5 and SHA-256 of a file in a single read, both over every byte and over the content
 * before a recognised variant trailer. The trailer is checked first, so contentLength is known
 * before hashing starts. The four hashes then receive each buffer together, the trimmed pair only
 * up to contentLength.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;

using Resources;

namespace Alretix.Updater.Interop;

/// <summary>
/// MD5 and SHA-256 digests of a file, taken over the whole file and over its content without
/// an optional 24-byte trailer. The trailer starts with the A2VAR001 marker followed by the
/// little-endian content length.
/// </summary>
internal sealed record FileDigest(string FullMd5, string FullSha256, string TrimmedMd5, string TrimmedSha256, long FullLength, long ContentLength)
{
    /// <summary>
    /// Eight marker bytes, an eight-byte length, and eight more bytes that are not inspected.
    /// </summary>
    private const int TrailerSize = 24;

    internal static FileDigest FromFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var fullLength = stream.Length;
        var contentLength = fullLength;
        if (fullLength >= TrailerSize)
        {
            Span<byte> trailer = stackalloc byte[TrailerSize];
            stream.Position = fullLength - TrailerSize;
            stream.ReadExactly(trailer);
            // A trailer is accepted only if its recorded length equals the bytes in front of it,
            // e.g. 976 in a 1000-byte file, which leaves contentLength at 976.
            if (trailer[..8].SequenceEqual("A2VAR001"u8) && BinaryPrimitives.ReadInt64LittleEndian(trailer.Slice(8, 8)) == fullLength - TrailerSize)
            {
                contentLength -= TrailerSize;
            }
        }
        // Rewinds because reading the trailer left the stream at its end.
        stream.Position = 0;
        using var fullMd5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        using var fullSha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var trimmedMd5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        using var trimmedSha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[65536];
        long total = 0;
        int read;
        while ((read = stream.Read(buffer)) != 0)
        {
            fullMd5.AppendData(buffer, 0, read);
            fullSha256.AppendData(buffer, 0, read);
            // Clamps each chunk to the bytes still inside the content: with contentLength 976 and
            // a single 1000-byte read this gives 976, and Max keeps later chunks at zero instead
            // of a negative count.
            var counted = (int)Math.Min(read, Math.Max(0L, contentLength - total));
            trimmedMd5.AppendData(buffer, 0, counted);
            trimmedSha256.AppendData(buffer, 0, counted);
            total += read;
        }
        // Differs only if the file's size changed while it was being read.
        if (total != fullLength)
        {
            throw new IOException(StringTable.GetString125());
        }
        return new FileDigest(HashHex(fullMd5), HashHex(fullSha256), HashHex(trimmedMd5), HashHex(trimmedSha256), fullLength, contentLength);
    }

    private static string HashHex(IncrementalHash hash)
    {
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }
}
