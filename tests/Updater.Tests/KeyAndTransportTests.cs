using System.Security.Cryptography;
using Alretix.Updater.Services;
using Resources;
using static Alretix.Updater.Services.MachineKeyService;

namespace Updater.Tests;

public sealed class MachineKeyResolutionTests
{
    private static readonly KeyCandidate Tpm = new(new CngProvider("tpm"), "tpm-key", "TPM-ALG", "TPM");
    private static readonly KeyCandidate Software = new(new CngProvider("sw"), "sw-key", "SW-ALG", "SW");
    private static readonly KeyCandidate[] Candidates = [Tpm, Software];

    private static KeyMaterial Material(KeyCandidate candidate) => new() { KeyId = candidate.KeyName + "-id", KeyAlgorithm = candidate.Algorithm };

    /// <summary>Key storage with the given keys; one that is unusable fails to open.</summary>
    private static KeyMaterial Resolve(string bound, KeyCandidate[] existing, KeyCandidate[]? unusable = null, List<string>? calls = null) =>
        ResolveKeyMaterial(bound, Candidates,
            candidate => existing.Contains(candidate),
            (candidate, create) =>
            {
                calls?.Add((create ? "create " : "open ") + candidate.Label);
                if (unusable?.Contains(candidate) == true || (!create && !existing.Contains(candidate)))
                    throw new CryptographicException("no key") { HResult = unchecked((int)0x80090016) };
                return Material(candidate);
            });

    [Fact]
    public void BoundKey_IsFoundInAnyCandidate()
    {
        var material = Resolve("sw-key-id", [Tpm, Software]);
        Assert.Equal("SW-ALG", material.KeyAlgorithm);
        Assert.False(material.BindingReset);
    }

    [Fact]
    public void BoundKeyThatExistsButCannotBeOpened_StopsResolution()
    {
        var error = Assert.Throws<KeyBindingUnavailableException>(() => Resolve("tpm-key-id", [Tpm], unusable: [Tpm]));
        Assert.Equal("TPM: open failed 0x80090016; SW: open failed 0x80090016", error.Diagnostic);
    }

    [Fact]
    public void ExistingKey_IsPreferredOverCreating_AndResetsALostBinding()
    {
        var calls = new List<string>();
        var material = Resolve("gone", [Software], calls: calls);
        Assert.Equal("SW-ALG", material.KeyAlgorithm);
        Assert.True(material.BindingReset);
        Assert.DoesNotContain("create TPM", calls);

        var created = Resolve("", []);
        Assert.Equal("TPM-ALG", created.KeyAlgorithm);
        Assert.False(created.BindingReset);
    }

    [Fact]
    public void NoUsableStorage_Throws_WithoutCreatingOverAnUnusableKey()
    {
        var calls = new List<string>();
        var error = Assert.Throws<KeyStorageUnusableException>(() => Resolve("", [Tpm], unusable: [Tpm, Software], calls: calls));
        Assert.Equal(["open TPM", "create SW"], calls);
        Assert.Equal("TPM: open failed 0x80090016; SW: create failed 0x80090016", error.Diagnostic);
    }

    [Fact]
    public void SignaturePayload_IsCanonical()
    {
        Assert.Equal(BuildBodyHash([new("b", "2"), new("a", "1")]), BuildBodyHash([new("a", "1"), new("b", "2")]));
        Assert.Equal(CryptoHash("a=1\nb=2"), BuildBodyHash([new("b", "2"), new("a", "1")]));
        Assert.Equal($"6\n{StringTable.GetString65()}\n/p\nt\nn\nh\n3", BuildSignaturePayload("/p", "t", "n", "h", 3));
        Assert.Throws<PlatformNotSupportedException>(() => Sign("payload", "unknown"));
    }

    private static string CryptoHash(string text) => Alretix.Updater.Interop.CryptoHelpers.Sha256HexOfText(text);
}

public sealed class TransportRuleTests
{
    [Fact]
    public void OnlyHttpsOnPort443ToTheUpdateHosts_MayFallBack()
    {
        Assert.True(DownloadTransport.Eligible(new Uri(StringTable.GetString436())));
        Assert.True(DownloadTransport.Eligible(new Uri(StringTable.GetString437() + "a.zip")));
        Assert.False(DownloadTransport.Eligible(new Uri("http://updates.example/a")));
        Assert.False(DownloadTransport.Eligible(new Uri("https://updates.example:8443/a")));
        Assert.False(DownloadTransport.Eligible(new Uri("https://user@updates.example/a")));
        Assert.False(DownloadTransport.Eligible(new Uri("https://" + StringTable.GetString296() + "/a")));
        Assert.False(DownloadTransport.Eligible(new Uri("https://otherupdates.example/a")));
    }

    [Fact]
    public async Task IneligibleUrl_FailsAfterOneDirectTry()
    {
        var tries = 0;
        using var transport = new DownloadTransport(new HttpClient(new RoutingHandler(new Uri("http://127.0.0.1:9/"), _ => ++tries > 0)));
        await Assert.ThrowsAsync<HttpRequestException>(() => transport.GetStringAsync(new Uri("https://elsewhere.example/a")));
        Assert.Equal(1, tries);
    }

    [Fact]
    public void Relay_IsPreferredOnlyWhenClearlyFaster()
    {
        Assert.True(DownloadTransport.PreferRelay(524288, 2, 524288, 1.7));
        Assert.False(DownloadTransport.PreferRelay(524288, 2, 524288, 1.8));
        Assert.True(DownloadTransport.PreferRelay(0, 3, 1, 3));
        Assert.False(DownloadTransport.PreferRelay(0, 3, 0, 3));
    }
}
