/*
 * Picks one RSA signing key from an ordered list of CNG key-storage candidates, creating one only
 * when no usable key exists, and signs request payloads with it. GetCurrent loads the bound key id
 * and hands it to ResolveKeyMaterial, which opens, checks or creates keys through ExportKey and
 * returns the public key, its id and its algorithm. Sign later opens the same key again, looking
 * it up by that algorithm string. BuildBodyHash and BuildSignaturePayload produce the canonical
 * text that Sign signs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Resources;

namespace Alretix.Updater.Services;

public static class MachineKeyService
{
    public const int ProtocolVersion = 6;
    public const string ClientVersion = "5.0.0";
    public const string TpmKeyAlgorithm = "TPM-CNG-RSA-SHA256-PSS";
    public const string SoftwareKeyAlgorithm = "CNG-RSA-SHA256-PSS";
    public const string KeyAlgorithm = TpmKeyAlgorithm;
    public const string KeyName = "Alretix.V2.AuthorizationKey";
    private const string SoftwareKeyName = "Alretix.V2.AuthorizationKey.Software";
    private static readonly CngProvider TpmProvider = new(StringTable.GetString396());
    private static readonly CngProvider SoftwareProvider = new(StringTable.GetString397());
    /// <summary>
    /// Order matters: ResolveKeyMaterial tries candidates first to last, so the TPM provider is
    /// preferred and the software provider is the fallback.
    /// </summary>
    internal static readonly KeyCandidate[] KeyCandidates =
    [
        new(TpmProvider, StringTable.GetString398(), StringTable.GetString399(), StringTable.GetString400()),
        new(SoftwareProvider, StringTable.GetString401(), StringTable.GetString402(), StringTable.GetString403()),
    ];

    /// <summary>
    /// If the key already exists it is opened rather than replaced, so creating never overwrites a
    /// stored key. New keys are 2048-bit RSA, usable only for signing and never exportable.
    /// </summary>
    private static CngKey CreateKey(CngProvider provider, string keyName)
    {
        if (CngKey.Exists(keyName, provider))
            return CngKey.Open(keyName, provider);

        return CngKey.Create(
            CngAlgorithm.Rsa,
            keyName,
            new CngKeyCreationParameters
            {
                Provider = provider,
                KeyUsage = CngKeyUsages.Signing,
                ExportPolicy = CngExportPolicies.None,
                Parameters = { new CngProperty(StringTable.GetString377(), BitConverter.GetBytes(2048), CngPropertyOptions.None) },
            });
    }

    /// <summary>
    /// Opens the key, or creates it when create is true, then signs a fixed proof string and
    /// verifies it. This shows the provider can really sign before the key is reported.
    /// </summary>
    private static KeyMaterial ExportKey(KeyCandidate candidate, bool create = true)
    {
        using var key = create ? CreateKey(candidate.Provider, candidate.KeyName) : CngKey.Open(candidate.KeyName, candidate.Provider);
        using var rsa = new RSACng(key);
        var publicKey = rsa.ExportSubjectPublicKeyInfo();
        var proofData = Encoding.UTF8.GetBytes(StringTable.GetString378());
        var proof = rsa.SignData(proofData, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        // Expected signature size in bytes, rounded up: a 2048-bit key gives (2048+7)/8 = 256.
        var signatureLength = (rsa.KeySize + 7) / 8;
        if (proof.Length != signatureLength || !rsa.VerifyData(proofData, proof, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
        {
            // This exception derives from CryptographicException, so ResolveKeyMaterial's Probe
            // treats it as recoverable and keeps its diagnostic.
            throw new KeyStorageUnusableException(
                StringTable.GetString379(),
                candidate.Label + StringTable.GetString380());
        }

        return new KeyMaterial
        {
            PublicKey = Convert.ToBase64String(publicKey),
            KeyId = Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant(),
            KeyAlgorithm = candidate.Algorithm,
        };
    }

    /// <summary>
    /// Only these exception types let the resolver move on to another candidate. Any other
    /// exception propagates out of ResolveKeyMaterial.
    /// </summary>
    private static bool IsRecoverableKeyStorageFailure(Exception exception) =>
        exception is CryptographicException or PlatformNotSupportedException or NotSupportedException or UnauthorizedAccessException;

    private static string FormatDiagnostic(KeyCandidate candidate, string operation, Exception exception)
    {
        if (exception is KeyStorageException diagnosed && !string.IsNullOrEmpty(diagnosed.Diagnostic))
            return diagnosed.Diagnostic;

        // The HResult is cast to uint so negative HRESULT values format as unsigned.
        return $"{candidate.Label}{StringTable.GetString159()}{operation}{StringTable.GetString381()}{((uint)exception.HResult).ToString(StringTable.GetString382())}";
    }

    private static string JoinDiagnostics(IEnumerable<string> diagnostics)
    {
        var value = string.Join(StringTable.GetString383(), diagnostics.Distinct());
        // Duplicate entries are dropped, and the joined text is cut to at most 96 characters.
        return value.Length <= 96 ? value : value[..96];
    }

    /// <summary>
    /// The existence check and the export are passed in as delegates; GetCurrent supplies the CNG
    /// ones. Candidates whose export or existence check fails with a recoverable error are skipped,
    /// and their diagnostics are collected for the final exception.
    /// </summary>
    internal static KeyMaterial ResolveKeyMaterial(
        string boundKeyId,
        IReadOnlyList<KeyCandidate> candidates,
        Func<KeyCandidate, bool> exists,
        Func<KeyCandidate, bool, KeyMaterial> export)
    {
        var diagnostics = new List<string>();
        KeyMaterial Probe(KeyCandidate candidate, bool create, string operation)
        {
            try { return export(candidate, create); }
            catch (Exception exception) when (IsRecoverableKeyStorageFailure(exception))
            {
                diagnostics.Add(FormatDiagnostic(candidate, operation, exception));
                return null;
            }
        }

        var exported = new Dictionary<KeyCandidate, KeyMaterial>();
        // With a bound id, each candidate is only opened, never created, and the first one whose
        // KeyId equals the bound id is returned unchanged.
        if (!string.IsNullOrWhiteSpace(boundKeyId))
        {
            foreach (var candidate in candidates)
            {
                // Every candidate is recorded, including null for a failed open, so the later
                // loops know which ones were already probed.
                var material = exported[candidate] = Probe(candidate, false, StringTable.GetString384());
                if (material != null && material.KeyId == boundKeyId) return material;
            }

            foreach (var probe in exported.Where(item => item.Value == null))
            {
                bool keyExists;
                try
                {
                    keyExists = exists(probe.Key);
                }
                catch (Exception exception) when (IsRecoverableKeyStorageFailure(exception))
                {
                    diagnostics.Add(FormatDiagnostic(probe.Key, StringTable.GetString385(), exception));
                    continue;
                }

                // A key that exists but could not be opened stops the whole resolution, instead of
                // letting it fall through to another or a new key.
                if (keyExists)
                    throw new KeyBindingUnavailableException(StringTable.GetString386(), JoinDiagnostics(diagnostics));
            }
        }

        // True exactly when a bound id was given and candidates is non-empty. Any key returned
        // from here on is flagged BindingReset, because it is not the bound key.
        var hasExistingCandidate = exported.Count > 0;
        var unavailableCreateCandidates = new List<KeyCandidate>();
        // Existing keys are preferred over creating one. For example, with no TPM key and an
        // existing software key, the software key is returned rather than a new TPM key being
        // made.
        foreach (var candidate in candidates)
        {
            var wasProbed = exported.TryGetValue(candidate, out var material);
            if (wasProbed && material != null)
                return WithBindingReset(material, hasExistingCandidate);

            bool hasKey;
            try { hasKey = exists(candidate); }
            catch (Exception exception) when (IsRecoverableKeyStorageFailure(exception))
            {
                diagnostics.Add(FormatDiagnostic(candidate, StringTable.GetString385(), exception));
                unavailableCreateCandidates.Add(candidate);
                continue;
            }

            if (hasKey)
            {
                if (!wasProbed)
                {
                    var probed = Probe(candidate, false, StringTable.GetString384());
                    if (probed != null) return WithBindingReset(probed, hasExistingCandidate);
                }

                // An existing key that cannot be opened is excluded from the create pass below.
                unavailableCreateCandidates.Add(candidate);
            }
        }

        // Creation runs in candidate order and skips candidates whose existence could not be
        // checked or whose key exists but is unusable.
        foreach (var candidate in candidates)
        {
            if (unavailableCreateCandidates.Contains(candidate)) continue;
            var created = Probe(candidate, true, StringTable.GetString387());
            if (created != null) return WithBindingReset(created, hasExistingCandidate);
        }

        throw new KeyStorageUnusableException(StringTable.GetString388(), JoinDiagnostics(diagnostics));
    }

    /// <summary>
    /// KeyMaterial has init-only properties, so setting the flag means building a copy.
    /// </summary>
    private static KeyMaterial WithBindingReset(KeyMaterial material, bool bindingReset) => bindingReset
        ? new KeyMaterial
        {
            PublicKey = material.PublicKey,
            KeyId = material.KeyId,
            KeyAlgorithm = material.KeyAlgorithm,
            BindingReset = true,
        }
        : material;

    internal sealed class KeyCandidate
    {
        public KeyCandidate(CngProvider provider, string keyName, string algorithm, string label)
        {
            Provider = provider;
            KeyName = keyName;
            Algorithm = algorithm;
            Label = label;
        }

        public CngProvider Provider { get; }
        public string KeyName { get; }
        public string Algorithm { get; }
        public string Label { get; }
    }

    public class KeyStorageException : CryptographicException
    {
        private readonly string diagnostic;
        public KeyStorageException(string message, string diagnostic, Exception inner = null)
            : base(message, inner)
        {
            // A null diagnostic becomes empty, so FormatDiagnostic's IsNullOrEmpty check falls
            // back to a generated message.
            this.diagnostic = diagnostic ?? string.Empty;
        }

        public string Diagnostic => diagnostic;
    }

    public sealed class KeyBindingUnavailableException : KeyStorageException
    {
        public KeyBindingUnavailableException(string message, string diagnostic = "")
            : base(message, diagnostic) { }
    }

    public sealed class KeyStorageUnusableException : KeyStorageException
    {
        public KeyStorageUnusableException(string message, string diagnostic, Exception inner = null)
            : base(message, diagnostic, inner) { }
    }

    public sealed class KeyMaterial
    {
        public string PublicKey { get; init; } = string.Empty;
        public string KeyId { get; init; } = string.Empty;
        public string KeyAlgorithm { get; init; } = string.Empty;
        public bool BindingReset { get; init; }
    }

    public static KeyMaterial GetCurrent()
    {
        var boundKeyId = RegistryService.LoadBoundKeyId();
        return ResolveKeyMaterial(boundKeyId, KeyCandidates, candidate => CngKey.Exists(candidate.KeyName, candidate.Provider), ExportKey);
    }

    public static string Sign(string payload, string keyAlgorithm, string expectedKeyId = null)
    {
        // The algorithm must exactly match a candidate's Algorithm string. An unknown one throws
        // before the try, so it is not wrapped.
        var candidate = KeyCandidates.FirstOrDefault(candidate => candidate.Algorithm == keyAlgorithm);
        if (candidate == null) throw new PlatformNotSupportedException(StringTable.GetString389() + keyAlgorithm);
        try
        {
            // The key is only opened, never created, so it must already exist from an earlier
            // GetCurrent.
            using var key = CngKey.Open(candidate.KeyName, candidate.Provider);
            using var rsa = new RSACng(key);
            // The comparison is ordinal, so expectedKeyId must be in the same lowercase hex form
            // that ExportKey produces.
            if (!string.IsNullOrWhiteSpace(expectedKeyId) &&
                !string.Equals(Convert.ToHexString(SHA256.HashData(rsa.ExportSubjectPublicKeyInfo())).ToLowerInvariant(), expectedKeyId, StringComparison.Ordinal))
            {
                throw new KeyStorageUnusableException(
                    StringTable.GetString390(),
                    candidate.Label + StringTable.GetString391());
            }
            var signature = rsa.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
            var signatureLength = (rsa.KeySize + 7) / 8;
            if (signature.Length != signatureLength)
            {
                throw new KeyStorageUnusableException(
                    StringTable.GetString392(),
                    candidate.Label + StringTable.GetString393());
            }

            return Convert.ToBase64String(signature);
        }

        catch (Exception ex) when (IsRecoverableKeyStorageFailure(ex) && ex is not KeyStorageException)
        {
            // KeyStorageException is itself a CryptographicException. It is excluded here so the
            // service's own exceptions pass through without being wrapped again.
            throw new KeyStorageUnusableException(StringTable.GetString394(), FormatDiagnostic(candidate, StringTable.GetString395(), ex), ex);
        }
    }

    public static string BuildBodyHash(IEnumerable<KeyValuePair<string, string>> fields)
    {
        // Fields are sorted by key with ordinal comparison, so the hash does not depend on input
        // order. Duplicate keys are all kept in their original relative order, and no fields hash
        // as empty input.
        var canonical = string.Join(
            StringTable.GetString63(),
            fields.OrderBy(static field => field.Key, StringComparer.Ordinal)
                .Select(static field => field.Key + StringTable.GetString637() + field.Value));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    public static string BuildSignaturePayload(
        string path,
        string token,
        string nonce,
        string bodyHash,
        int keyVersion)
    {
        var newline = StringTable.GetString63();
        // The joined parts are the protocol version, a table string, path, token, nonce, body hash
        // and key version, in that order. Null arguments become empty text, and the separator is
        // the same one BuildBodyHash uses.
        return string.Join(newline, ProtocolVersion, StringTable.GetString65(), path, token, nonce, bodyHash, keyVersion);
    }
}
