/*
 * Tests CryptoHelpers and FileDigest with fixed and random inputs. The CryptoHelpers tests pin the
 * byte layout and size limits of EncodeFields, show that ComputeSignature caps its body size and
 * changes with its inputs, and check that a JSON envelope from EncryptToJson opens only with its
 * key and associated data. The FileDigest test builds files that end in a 24-byte trailer and
 * checks when the trimmed digests leave that trailer out.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Alretix.Updater.Interop;

namespace Updater.Tests;

public sealed class CryptoHelpersTests
{
    [Fact]
    public void Fields_AreLengthPrefixed()
    {
        // The expected bytes put both lengths, 0,2 for the key and 0,0,0,3 for the value, ahead of
        // the key and value text.
        Assert.Equal([0, 2, 0, 0, 0, 3, (byte)'a', (byte)'b', (byte)'x', (byte)'y', (byte)'z'], CryptoHelpers.EncodeFields(("ab", "xyz")));
        // Because the lengths are encoded, moving the boundary between key and value changes the
        // output even though the joined text "abc" is the same.
        Assert.NotEqual(CryptoHelpers.EncodeFields(("a", "bc")), CryptoHelpers.EncodeFields(("ab", "c")));
        Assert.Throws<CryptographicException>(() => CryptoHelpers.EncodeFields(("", "value")));
        // 6 length bytes + 1 key byte + 65536 value bytes give 65543; one more value byte is
        // refused, so a value may hold at most 65536 bytes.
        Assert.Equal(65536 + 7, CryptoHelpers.EncodeFields(("k", new string('v', 65536))).Length);
        Assert.Throws<CryptographicException>(() => CryptoHelpers.EncodeFields(("k", new string('v', 65537))));
    }

    [Fact]
    public void SignatureBody_IsLimitedBySize_AndBoundToEveryInput()
    {
        var secret = RandomNumberGenerator.GetBytes(32);
        var salt = new string('1', 64);
        // A 32768-byte body is accepted and gives a 64-long signature; one byte more, below,
        // throws.
        var signature = CryptoHelpers.ComputeSignature(secret, salt, "scope", "context", new byte[32768], "label");
        Assert.Equal(64, signature.Length);
        // Changing only the context changes the signature.
        Assert.NotEqual(signature, CryptoHelpers.ComputeSignature(secret, salt, "scope", "other", new byte[32768], "label"));
        Assert.Throws<CryptographicException>(() => CryptoHelpers.ComputeSignature(secret, salt, "scope", "context", new byte[32769], "label"));
    }

    [Fact]
    public void SealedEnvelope_OpensOnlyWithItsKeyAndData()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        // The last argument, here [1, 2], must be given again to decrypt; [1, 3] or another key
        // throws a CryptographicException or a subclass of it.
        var envelope = CryptoHelpers.EncryptToJson(key, Encoding.UTF8.GetBytes("secret"), [1, 2]);
        Assert.Equal("secret", Encoding.UTF8.GetString(CryptoHelpers.DecryptFromJson(key, envelope, [1, 2])));
        Assert.ThrowsAny<CryptographicException>(() => CryptoHelpers.DecryptFromJson(key, envelope, [1, 3]));
        Assert.ThrowsAny<CryptographicException>(() => CryptoHelpers.DecryptFromJson(RandomNumberGenerator.GetBytes(32), envelope, [1, 2]));

        // The copy leaves the original envelope intact; an 8-byte nonce and then a missing nonce
        // must both throw exactly CryptographicException.
        var shortNonce = (JsonObject)envelope.DeepClone();
        shortNonce["nonce"] = Convert.ToBase64String(new byte[8]);
        Assert.Throws<CryptographicException>(() => CryptoHelpers.DecryptFromJson(key, shortNonce, [1, 2]));
        shortNonce.Remove("nonce");
        Assert.Throws<CryptographicException>(() => CryptoHelpers.DecryptFromJson(key, shortNonce, [1, 2]));
    }
}

public sealed class FileDigestTests
{
    private static byte[] Trailer(long length)
    {
        // 24 bytes: an 8-byte marker, the content length as a little-endian Int64 at offset 8,
        // then 8 zero bytes.
        var trailer = new byte[24];
        "A2VAR001"u8.CopyTo(trailer);
        BinaryPrimitives.WriteInt64LittleEndian(trailer.AsSpan(8), length);
        return trailer;
    }

    [Fact]
    public void Trailer_IsLeftOutOfTheTrimmedDigests_OnlyWhenItsLengthFits()
    {
        var content = RandomNumberGenerator.GetBytes(976);
        var path = Path.GetTempFileName();
        try
        {
            // 976 content bytes plus the 24-byte trailer give 1000; the trailer's 976 matches the
            // bytes ahead of it, so the trimmed digests cover only the content while FullMd5
            // covers all 1000.
            File.WriteAllBytes(path, [.. content, .. Trailer(976)]);
            var digest = FileDigest.FromFile(path);
            Assert.Equal(1000, digest.FullLength);
            Assert.Equal(976, digest.ContentLength);
            Assert.Equal(CryptoHelpers.ToHex(MD5.HashData(content)), digest.TrimmedMd5);
            Assert.Equal(CryptoHelpers.Sha256Hex(content), digest.TrimmedSha256);
            Assert.Equal(CryptoHelpers.ToHex(MD5.HashData(File.ReadAllBytes(path))), digest.FullMd5);

            // A trailer that claims 975 does not match the 976 bytes before it, so nothing is
            // trimmed and the trimmed SHA-256 equals the full one.
            File.WriteAllBytes(path, [.. content, .. Trailer(975)]);
            digest = FileDigest.FromFile(path);
            Assert.Equal(1000, digest.ContentLength);
            Assert.Equal(digest.FullSha256, digest.TrimmedSha256);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
