/*
 * Verifies one signed server response per instance. The constructor fixes the group, the key id
 * and a SHA-256 of the request id. VerifyResponse may then run once, within 120000 ms of
 * construction. It parses the envelope rejecting duplicate keys, checks the header fields,
 * rebuilds a canonical string from the fixed fields and the payload, and checks a P-256 ECDSA
 * signature over it. The payload string is returned only if every check passes.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resources;

namespace Alretix.Updater.Interop;

internal sealed class SignedResponseVerifier
{
    internal const string ProtocolTag = "alretix-auth-v3-1";
    private readonly string groupId;
    private readonly string keyId;
    private readonly string requestIdHash;

    internal static ECParameters LoadPinnedPublicKey()
    {
        var parameters = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = Convert.FromHexString(StringTable.GetString268()),
                Y = Convert.FromHexString(StringTable.GetString269())
            }
        };
        // The embedded coordinates must hash to a fixed SHA-256 of X followed by Y, so a changed
        // key string fails here rather than during verification.
        if (!IsPinnedPublicKey(parameters))
        {
            throw new CryptographicException(StringTable.GetString270());
        }
        return parameters;
    }

    internal static bool IsPinnedPublicKey(ECParameters parameters)
    {
        if (parameters.Q.X?.Length != 32 || parameters.Q.Y?.Length != 32)
        {
            return false;
        }

        Span<byte> bytes = stackalloc byte[64];
        parameters.Q.X.CopyTo(bytes);
        parameters.Q.Y.CopyTo(bytes[32..]);
        byte[] hash = SHA256.HashData(bytes);
        // The 32-byte hash is compared as four little-endian 64-bit words.
        return BinaryPrimitives.ReadUInt64LittleEndian(hash.AsSpan(0, 8)) == 4136764857056410980UL &&
               BinaryPrimitives.ReadUInt64LittleEndian(hash.AsSpan(8, 8)) == 8838435176873680815UL &&
               BinaryPrimitives.ReadUInt64LittleEndian(hash.AsSpan(16, 8)) == 4416973790535316213UL &&
               BinaryPrimitives.ReadUInt64LittleEndian(hash.AsSpan(24, 8)) == 15833639225379985921UL;
    }
    internal static string CreateNonce() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    /// <summary>
    /// Monotonic timestamp, so the 120000 ms window ignores wall-clock changes.
    /// </summary>
    private readonly long createdAt = Stopwatch.GetTimestamp();
    private readonly ECParameters trustedKey;
    /// <summary>
    /// Interlocked.Exchange sets this to 1 on the first call, so only one VerifyResponse proceeds
    /// even under concurrency, and a call that fails still uses up the instance.
    /// </summary>
    private int used;

    internal SignedResponseVerifier(string groupId, string kid, string requestId, ECParameters? trustedKey = null)
    {
        this.groupId = groupId;
        keyId = kid;
        // A null key loads the pinned one, which throws if the embedded key fails its pin check.
        this.trustedKey = trustedKey ?? LoadPinnedPublicKey();
        requestIdHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(requestId))).ToLowerInvariant();
    }

    internal string VerifyResponse(string json, int requestedLevel)
    {
        if (Interlocked.Exchange(ref used, 1) != 0 ||
            Stopwatch.GetElapsedTime(createdAt).TotalMilliseconds >= 120000)
        {
            throw new JsonException(StringTable.GetString271());
        }
        var envelope = JObject.Parse(json, new JsonLoadSettings
        {
            DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
        });
        if ((int?)envelope[StringTable.GetString66()] != 5 ||
            (string?)envelope[StringTable.GetString73()] != StringTable.GetString74() ||
            (string?)envelope[StringTable.GetString67()] != keyId ||
            (string?)envelope[StringTable.GetString75()] != requestIdHash ||
            (int?)envelope[StringTable.GetString76()] != requestedLevel ||
            keyId.Length != 64)
        {
            throw new JsonException(StringTable.GetString272());
        }
        long iat = ((long?)envelope[StringTable.GetString71()]).GetValueOrDefault();
        long expiresAt = ((long?)envelope[StringTable.GetString72()]).GetValueOrDefault();
        // The bound equals 2^53 − 1 minus 120000, so iat plus 120000 stays an exactly
        // representable integer. For example, iat 5000 requires expiresAt 125000.
        if (iat <= 0 || iat > 9007199254620991L || expiresAt != iat + 120000)
        {
            throw new JsonException(StringTable.GetString273());
        }
        if (envelope[StringTable.GetString68()] is not { Type: JTokenType.String } ||
            envelope[StringTable.GetString69()] is not { Type: JTokenType.String })
        {
            throw new JsonException(StringTable.GetString274());
        }
        string payload = (string)envelope[StringTable.GetString68()]!;
        // Fields are joined in a fixed order with the payload last, so both sides must produce
        // identical bytes.
        string canonical = string.Join(StringTable.GetString63(),
            StringTable.GetString275(),
            groupId, keyId, requestIdHash,
            requestedLevel.ToString(CultureInfo.InvariantCulture),
            iat.ToString(CultureInfo.InvariantCulture),
            expiresAt.ToString(CultureInfo.InvariantCulture),
            payload);
        try
        {
            using ECDsa ecdsa = ECDsa.Create(trustedKey);
            byte[] signature = Convert.FromBase64String((string)envelope[StringTable.GetString69()]!);
            // P1363 form is r and s at 32 bytes each, hence 64 bytes. The clock is checked again
            // so that verifying cannot end past the window.
            if (signature.Length != 64 ||
                !ecdsa.VerifyData(Encoding.UTF8.GetBytes(canonical), signature, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation) ||
                Stopwatch.GetElapsedTime(createdAt).TotalMilliseconds >= 120000)
            {
                throw new JsonException(StringTable.GetString276());
            }
        }
        catch (Exception error) when (error is CryptographicException or FormatException)
        {
            // Bad base64 or a key rejected by the platform surfaces as the same JsonException, so
            // callers see one failure type.
            throw new JsonException(StringTable.GetString276(), error);
        }
        return payload;
    }
}
