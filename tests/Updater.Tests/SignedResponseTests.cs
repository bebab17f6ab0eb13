using System.Security.Cryptography;
using System.Text;
using Alretix.Updater.Interop;
using Alretix.Updater.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resources;

namespace Updater.Tests;

public sealed class SignedResponseTests
{
    private static readonly string KeyId = new('a', 64);
    private readonly ECDsa serverKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    private SignedResponseVerifier NewVerifier() => new("group", KeyId, "request-1", serverKey.ExportParameters(false));

    private string Envelope(string payload, long iat = 5000, long expiresAt = 125000, int level = 2, Action<JObject>? change = null)
    {
        var requestHash = CryptoHelpers.Sha256HexOfText("request-1");
        var canonical = string.Join("\n", SignedResponseVerifier.ProtocolTag, "group", KeyId, requestHash, level, iat, expiresAt, payload);
        var envelope = new JObject
        {
            [StringTable.GetString66()] = 5,
            [StringTable.GetString73()] = StringTable.GetString74(),
            [StringTable.GetString67()] = KeyId,
            [StringTable.GetString75()] = requestHash,
            [StringTable.GetString76()] = level,
            [StringTable.GetString71()] = iat,
            [StringTable.GetString72()] = expiresAt,
            [StringTable.GetString68()] = payload,
            [StringTable.GetString69()] = Convert.ToBase64String(serverKey.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)),
        };
        change?.Invoke(envelope);
        return envelope.ToString();
    }

    [Fact]
    public void SignedReply_IsAcceptedOnce()
    {
        var verifier = NewVerifier();
        Assert.Equal("{\"ok\":true}", verifier.VerifyResponse(Envelope("{\"ok\":true}"), 2));
        Assert.Throws<JsonException>(() => verifier.VerifyResponse(Envelope("{\"ok\":true}"), 2));
    }

    [Fact]
    public void AlteredOrMismatchedReplies_AreRefused()
    {
        Assert.Throws<JsonException>(() => NewVerifier().VerifyResponse(Envelope("a", change: e => e[StringTable.GetString68()] = "b"), 2));
        Assert.Throws<JsonException>(() => NewVerifier().VerifyResponse(Envelope("a"), 3));
        Assert.Throws<JsonException>(() => NewVerifier().VerifyResponse(Envelope("a", expiresAt: 125001), 2));
        Assert.Throws<JsonException>(() => NewVerifier().VerifyResponse(Envelope("a", change: e => e[StringTable.GetString69()] = "not base64!"), 2));
        Assert.Throws<JsonException>(() => NewVerifier().VerifyResponse(Envelope("a", change: e => e[StringTable.GetString68()] = 7), 2));
        var duplicated = Envelope("a").Replace("\"payload\": \"a\"", "\"payload\": \"a\", \"payload\": \"a\"");
        Assert.Throws<JsonReaderException>(() => NewVerifier().VerifyResponse(duplicated, 2));
    }

    [Fact]
    public void PinnedServerKey_RefusesWhenItsValueIsUnknown()
    {
        Assert.Throws<CryptographicException>(() => new SignedResponseVerifier("group", KeyId, "request-1"));
        Assert.False(SignedResponseVerifier.IsPinnedPublicKey(serverKey.ExportParameters(false)));
    }
}

public sealed class AuthorizationStateTests
{
    private static string Token(long exp, string keyId)
    {
        var claims = new JObject
        {
            [StringTable.GetString265()] = 2,
            [StringTable.GetString66()] = 6,
            [StringTable.GetString55()] = "group",
            [StringTable.GetString56()] = "CARD-1",
            [StringTable.GetString42()] = keyId,
            [StringTable.GetString114()] = 3,
            [StringTable.GetString266()] = exp,
        };
        var middle = Convert.ToBase64String(Encoding.UTF8.GetBytes(claims.ToString(Formatting.None))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return "header." + middle + ".signature";
    }

    private static AuthorizationState State(string token, string? keyId = null) => new()
    {
        GroupId = "group",
        CardNumber = "CARD-1",
        Token = token,
        KeyId = keyId ?? new string('b', 64),
        KeyVersion = 3,
        SessionVersion = 0,
        TokenExpiresAt = 1700000,
        ExpiryTime = 1,
        ServerTime = 1,
    };

    [Fact]
    public void Record_MatchingItsToken_IsValid()
    {
        State(Token(1700, new string('b', 64))).Validate();
    }

    [Fact]
    public void Record_WithMissingFieldsOrMismatchedClaims_IsRefused()
    {
        Assert.Throws<JsonException>(() => State(Token(1700, new string('c', 63)), new string('c', 63)).Validate());
        Assert.Throws<JsonException>(() => State("only.two").Validate());
        Assert.Throws<CryptographicException>(() => State(Token(1701, new string('b', 64))).Validate());
        Assert.Throws<CryptographicException>(() => State(Token(1700, new string('d', 64))).Validate());
    }
}
