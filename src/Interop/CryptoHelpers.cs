/*
 * Builds canonical byte strings, keys, signatures and sealed envelopes for the updater's messages.
 * EncodeFields turns a list of named values into one unambiguous byte sequence, and the record
 * encoders feed it values pulled from a JsonNode in a fixed order, so hashes do not depend on JSON
 * formatting. DeriveKey wraps HKDF; ComputeSignature and DeriveSubkey build on it and wipe
 * intermediate material afterwards. EncryptToJson and DecryptFromJson are a matched pair: the same
 * key and associated data must be given to both.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

using Resources;

namespace Alretix.Updater.Interop;

/// <summary>
/// Application-layer crypto: HKDF-SHA256 key derivation, AES-GCM sealing, HMAC-SHA256
/// signatures and SHA-256 hashes over length-prefixed fields.
/// </summary>
internal static class CryptoHelpers {
    /// <summary>
    /// Produces lower-case hex, e.g. bytes AB 01 become "ab01", so every digest string here
    /// compares equal to FileDigest's output.
    /// </summary>
    internal static string ToHex(ReadOnlySpan<byte> data)
    {
        return Convert.ToHexString(data).ToLowerInvariant();
    }

    internal static string Sha256Hex(ReadOnlySpan<byte> data)
    {
        return ToHex(SHA256.HashData(data));
    }

    internal static string Sha256HexOfText(string text)
    {
        return Sha256Hex(Encoding.UTF8.GetBytes(text));
    }

    internal static string RandomHex(int byteCount)
    {
        return ToHex(RandomNumberGenerator.GetBytes(byteCount));
    }

    internal static string GetRequiredString(JsonNode node, string name)
    {
        // The null-conditional covers both an absent key and a JSON null, and both become a
        // CryptographicException.
        return node[name]?.GetValue<string>() ?? throw new CryptographicException(StringTable.GetString88());
    }

    internal static byte[] EncodeFields(params (string key, string value)[] fields)
    {
        using var memoryStream = new MemoryStream();
        // Six-byte header reused for every field: a 2-byte big-endian key length followed by a
        // 4-byte big-endian value length.
        Span<byte> header = [0, 0, 0, 0, 0, 0];
        foreach (var (key, value) in fields)
        {
            var keyBytes = Encoding.UTF8.GetBytes(key);
            var valueBytes = Encoding.UTF8.GetBytes(value);
            // Keys must be non-empty and fit in 16 bits; values are capped at 65536 bytes even
            // though the header field is 32 bits wide.
            if (keyBytes.Length is < 1 or > ushort.MaxValue || valueBytes.Length > 65536)
            {
                throw new CryptographicException(StringTable.GetString89());
            }
            BinaryPrimitives.WriteUInt16BigEndian(header, (ushort)keyBytes.Length);
            BinaryPrimitives.WriteUInt32BigEndian(header[2..], (uint)valueBytes.Length);
            // Example: key "ab", value "xyz" emits 00 02 00 00 00 03 then the five UTF-8 bytes, 11
            // bytes in all; the length prefixes keep ("a","bc") and ("ab","c") distinct.
            memoryStream.Write(header);
            memoryStream.Write(keyBytes);
            memoryStream.Write(valueBytes);
        }
        return memoryStream.ToArray();
    }

    internal static byte[] EncodeRecord(JsonNode node)
    {
        // Field order is part of the encoding, so reordering changes every hash built from it. The
        // boolean entry is written as one of two table strings, and that entry and the integer one
        // use the null-forgiving operator, so a missing value there is not turned into a
        // CryptographicException.
        return EncodeFields((StringTable.GetString90(), StringTable.GetString91()), (StringTable.GetString51(), GetRequiredString(node, StringTable.GetString51())), (StringTable.GetString44(), GetRequiredString(node, StringTable.GetString44())), (StringTable.GetString45(), GetRequiredString(node, StringTable.GetString45())), (StringTable.GetString52(), GetInt64Text(node, StringTable.GetString52())), (StringTable.GetString46(), GetRequiredString(node, StringTable.GetString46())), (StringTable.GetString47(), GetRequiredString(node, StringTable.GetString47())), (StringTable.GetString48(), GetRequiredString(node, StringTable.GetString48())), (StringTable.GetString49(), GetRequiredString(node, StringTable.GetString49())), (StringTable.GetString53(), GetRequiredString(node, StringTable.GetString53())), (StringTable.GetString54(), GetRequiredString(node, StringTable.GetString54())), (StringTable.GetString55(), GetRequiredString(node, StringTable.GetString55())), (StringTable.GetString56(), GetRequiredString(node, StringTable.GetString56())), (StringTable.GetString42(), GetRequiredString(node, StringTable.GetString42())), (StringTable.GetString57(), GetRequiredString(node, StringTable.GetString57())), (StringTable.GetString58(), GetRequiredString(node, StringTable.GetString58())), (StringTable.GetString59(), GetRequiredString(node, StringTable.GetString59())), (StringTable.GetString60(), node[StringTable.GetString60()]!.GetValue<bool>() ? StringTable.GetString93() : StringTable.GetString92()), (StringTable.GetString61(), GetRequiredString(node, StringTable.GetString61())));
    }

    internal static byte[] EncodeCompactRecord(JsonNode node)
    {
        return EncodeFields((StringTable.GetString94(), GetRequiredString(node, StringTable.GetString94())), (StringTable.GetString95(), GetRequiredString(node, StringTable.GetString95())), (StringTable.GetString96(), GetRequiredString(node, StringTable.GetString96())), (StringTable.GetString97(), GetRequiredString(node, StringTable.GetString97())), (StringTable.GetString98(), GetRequiredString(node, StringTable.GetString98())), (StringTable.GetString99(), GetInt64Text(node, StringTable.GetString99())), (StringTable.GetString100(), GetRequiredString(node, StringTable.GetString100())), (StringTable.GetString61(), GetRequiredString(node, StringTable.GetString61())), (StringTable.GetString101(), GetRequiredString(node, StringTable.GetString101())), (StringTable.GetString102(), GetInt64Text(node, StringTable.GetString102())), (StringTable.GetString71(), GetInt64Text(node, StringTable.GetString71())), (StringTable.GetString72(), GetInt64Text(node, StringTable.GetString72())));
    }

    internal static string GetInt64Text(JsonNode node, string name)
    {
        // Invariant culture keeps the digits free of group separators or locale-specific signs.
        return node[name]!.GetValue<long>().ToString(CultureInfo.InvariantCulture);
    }

    internal static byte[] DeriveKey(byte[] secret, string saltHex, string label, string scope, string context)
    {
        // Always yields 32 bytes. The info string is the ASCII join of a prefix, label, scope and
        // context with a separator, so changing any one of them gives an unrelated key.
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, Convert.FromHexString(saltHex), Encoding.ASCII.GetBytes($"{StringTable.GetString103()}{label}{StringTable.GetString104()}{scope}{StringTable.GetString104()}{context}"));
    }

    internal static JsonObject EncryptToJson(byte[] key, byte[] plaintext, byte[] associatedData)
    {
        // A fresh random 12-byte nonce per call means one key can seal many payloads without
        // repeating a nonce deliberately.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var ciphertext = new byte[plaintext.Length];
        using var aesGcm = new AesGcm(key, 16);
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag, associatedData);
        // Only nonce, tag and ciphertext are stored; the associated data is authenticated but
        // never written into the envelope.
        return new JsonObject { [StringTable.GetString105()] = Convert.ToBase64String(nonce), [StringTable.GetString106()] = Convert.ToBase64String(tag), [StringTable.GetString107()] = Convert.ToBase64String(ciphertext) };
    }

    internal static byte[] DecryptFromJson(byte[] key, JsonNode envelope, byte[] associatedData)
    {
        var nonce = Convert.FromBase64String(GetRequiredString(envelope, StringTable.GetString105()));
        var tag = Convert.FromBase64String(GetRequiredString(envelope, StringTable.GetString106()));
        var ciphertext = Convert.FromBase64String(GetRequiredString(envelope, StringTable.GetString107()));
        // Sizes are checked before allocating; 8388608 bytes limits the ciphertext to 8 MiB.
        if (nonce.Length != 12 || tag.Length != 16 || ciphertext.Length > 8388608)
        {
            throw new CryptographicException(StringTable.GetString108());
        }
        var plaintext = new byte[ciphertext.Length];
        using var aesGcm = new AesGcm(key, 16);
        try
        {
            // Throws if the tag does not match the ciphertext, the associated data or the key.
            aesGcm.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);
            return plaintext;
        }
        catch
        {
            // Wipes the buffer so nothing decrypted remains after a failed authentication.
            CryptographicOperations.ZeroMemory(plaintext);
            throw;
        }
    }

    internal static byte[] EncodeShortRecord(JsonNode node)
    {
        return EncodeFields((StringTable.GetString109(), GetRequiredString(node, StringTable.GetString109())), (StringTable.GetString110(), GetRequiredString(node, StringTable.GetString110())), (StringTable.GetString111(), GetRequiredString(node, StringTable.GetString111())), (StringTable.GetString112(), GetRequiredString(node, StringTable.GetString112())), (StringTable.GetString113(), GetRequiredString(node, StringTable.GetString113())), (StringTable.GetString72(), GetInt64Text(node, StringTable.GetString72())), (StringTable.GetString114(), GetInt64Text(node, StringTable.GetString114())));
    }

    internal static string HashConcatenatedHex(string leftHex, string rightHex)
    {
        // The hex strings are joined before decoding, so "ab" and "cd" hash the bytes AB CD.
        return Sha256Hex(Convert.FromHexString(leftHex + rightHex));
    }

    internal static string HashPairHex(string first, string second)
    {
        // Each input is first reduced to its 64-character SHA-256 hex, so the field values have a
        // fixed length whatever the inputs are.
        return Sha256Hex(EncodeFields((StringTable.GetString115(), Sha256HexOfText(first)), (StringTable.GetString116(), Sha256HexOfText(second))));
    }

    internal static string ComputeSignature(byte[] secret, string saltHex, string scope, string context, byte[] body, string label, string firstExtra = "", string secondExtra = "")
    {
        // The label gets a fixed prefix, giving signing keys their own derivation space apart from
        // other DeriveKey uses.
        var key = DeriveKey(secret, saltHex, StringTable.GetString117() + label, scope, context);
        try
        {
            // The body enters as hex, which doubles its size: a 32768-byte body gives 65536
            // characters, the largest value EncodeFields accepts, and one more byte makes it
            // throw.
            return ToHex(HMACSHA256.HashData(key, EncodeFields((StringTable.GetString118(), context), (StringTable.GetString119(), ToHex(body)), (StringTable.GetString94(), firstExtra), (StringTable.GetString95(), secondExtra))));
        }
        finally
        {
            // Runs on success and on failure, so the derived key never outlives the call.
            CryptographicOperations.ZeroMemory(key);
        }
    }

    internal static byte[] DeriveSubkey(byte[] secret, string saltHex, string scope, string context, byte[] nonce)
    {
        // Salt goes at offset 0 and nonce at offset 32, with unused bytes left zero; a nonce
        // longer than 32 bytes makes CopyTo throw.
        var material = new byte[64];
        Convert.FromHexString(saltHex).CopyTo(material, 0);
        nonce.CopyTo(material, 32);
        try
        {
            // The 64-byte block is hashed, and its hex becomes a 32-byte HKDF salt, tying the
            // subkey to both salt and nonce.
            return DeriveKey(secret, Sha256Hex(material), StringTable.GetString120(), scope, context);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(material);
        }
    }

    internal static byte[] BuildSignedPayload(string purpose, string subject, JsonNode record, string timestamp, string nonce, string audience)
    {
        // The record is carried only as the SHA-256 hex of its compact encoding, so this payload
        // stays small whatever the record holds.
        return EncodeFields((StringTable.GetString121(), purpose), (StringTable.GetString113(), subject), (StringTable.GetString122(), Sha256Hex(EncodeCompactRecord(record))), (StringTable.GetString75(), timestamp), (StringTable.GetString123(), nonce), (StringTable.GetString124(), audience));
    }

}
