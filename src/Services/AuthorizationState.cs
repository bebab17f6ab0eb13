/*
 * Holds a stored authorization record read from JSON and checks it for consistency. Validate first
 * rejects missing or out-of-range fields. It then decodes the middle segment of the three-part
 * token and requires its claims to match the record's own fields. A malformed record raises
 * JsonException, and disagreeing claims raise CryptographicException.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Text;
using Resources;

namespace Alretix.Updater.Services;

public sealed class AuthorizationState
{
    [JsonProperty("schemaVersion")]
    public int SchemaVersion { get; set; } = 1;

    [JsonProperty("groupId")]
    public string GroupId { get; set; } = string.Empty;

    [JsonProperty("cardNumber")]
    public string CardNumber { get; set; } = string.Empty;

    [JsonProperty("token")]
    public string Token { get; set; } = string.Empty;

    [JsonProperty("keyId")]
    public string KeyId { get; set; } = string.Empty;

    [JsonProperty("keyAlgorithm")]
    public string KeyAlgorithm { get; set; } = string.Empty;

    [JsonProperty("keyVersion")]
    public int KeyVersion { get; set; }

    [JsonProperty("sessionVersion")]
    public long SessionVersion { get; set; }

    [JsonProperty("tokenExpiresAt")]
    public long TokenExpiresAt { get; set; }

    [JsonProperty("expiryTime")]
    public long ExpiryTime { get; set; }

    [JsonProperty("serverTime")]
    public long ServerTime { get; set; }

    [JsonProperty("features")]
    public List<string> Features { get; set; } = [];

    public void Validate()
    {
        // KeyId must be exactly 64 characters; its content is not checked here.
        if (SchemaVersion != 1 ||
            string.IsNullOrWhiteSpace(GroupId) ||
            string.IsNullOrWhiteSpace(CardNumber) ||
            string.IsNullOrWhiteSpace(Token) ||
            KeyId.Length != 64 ||
            KeyVersion <= 0 ||
            SessionVersion < 0 ||
            TokenExpiresAt <= 0 ||
            ExpiryTime <= 0 ||
            ServerTime <= 0)
        {
            throw new JsonException(StringTable.GetString263());
        }

        string[] parts = Token.Split('.');
        if (parts.Length != 3)
        {
            throw new JsonException(StringTable.GetString264());
        }

        // Converts base64url to standard base64 and pads to a multiple of four; for example, a
        // 10-character segment becomes 12 characters ending in two '=' signs. Bad base64 or JSON
        // throws here with the library's own exception.
        string encoded = parts[1].Replace('-', '+')
            .Replace('_', '/');
        encoded = encoded.PadRight((encoded.Length + 3) / 4 * 4, '=');
        JObject tokenPayload = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(encoded)));
        // The expiry claim is multiplied by 1000 before comparing, so a claim of 1700 must match
        // TokenExpiresAt 1700000. A missing claim yields null and fails the comparison.
        if ((int?)tokenPayload[StringTable.GetString265()] != 2 ||
            (int?)tokenPayload[StringTable.GetString66()] != MachineKeyService.ProtocolVersion ||
            (string?)tokenPayload[StringTable.GetString55()] != GroupId ||
            (string?)tokenPayload[StringTable.GetString56()] != CardNumber ||
            (string?)tokenPayload[StringTable.GetString42()] != KeyId ||
            (int?)tokenPayload[StringTable.GetString114()] != KeyVersion ||
            (long?)tokenPayload[StringTable.GetString266()] * 1000 != TokenExpiresAt)
        {
            throw new CryptographicException(StringTable.GetString267());
        }
    }
}
