/*
 * Runs a sign-in on a pool thread under a caller-supplied exclusive scope. It sends one signed
 * request through a secure session client whose transport posts JSON over the shared HttpClient.
 * It checks a successful reply before persisting it: the token's middle part must decode to a
 * protocol value of 6, and the key id, version and expiry times must agree with the local key and
 * the server time. Two block codes trigger short retries, and every other failure becomes a
 * LoginResponse with Success false instead of an exception.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Alretix.Updater.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.Json.Nodes;
using Alretix.Updater.Interop;
using Resources;

namespace Alretix.Updater.Services;

public class AuthService
{
    private readonly HttpClient _http;
    private const string BaseURL = "https://auth.service.example/api";
    private readonly Func<MachineKeyService.KeyMaterial> _machineKeySource;
    /// <summary>
    /// Takes the payload, the key algorithm and the key id, in that order, and returns the
    /// signature text used by the signing key.
    /// </summary>
    private readonly Func<string, string, string, string> _signPayload;
    private readonly Action<AuthorizationState> _saveAuthState;
    /// <summary>
    /// The returned scope is held for the whole login, including retries and their delays.
    /// </summary>
    private readonly Func<IDisposable> _mutexScope;
    /// <summary>
    /// When null, the pinned key from SignedResponseVerifier is loaded on each attempt instead.
    /// </summary>
    private readonly ECParameters? _keyParameters;

    internal AuthService(HttpClient http, Func<MachineKeyService.KeyMaterial> machineKeySource,
        Func<string, string, string, string> signPayload, Action<AuthorizationState> saveAuthState,
        Func<IDisposable> mutexScope, ECParameters? keyParameters = default)
    {
        _http = http;
        _machineKeySource = machineKeySource;
        _signPayload = signPayload;
        _saveAuthState = saveAuthState;
        _mutexScope = mutexScope;
        _keyParameters = keyParameters;
    }

    public Task<LoginResponse> LoginV2Async(string groupId, string cardNumber)
    {
        // Blocks on the retry method inside the pool thread, so the scope is entered and disposed
        // on the same thread.
        return Task.Run(() =>
        {
            try
            {
                // The card number is trimmed and upper-cased with invariant rules, so the saved
                // state holds that form; a null card number throws here and gets the generic
                // error.
                using (_mutexScope())
                    return LoginV2WithRetryAsync(groupId, cardNumber.Trim().ToUpperInvariant()).GetAwaiter().GetResult();
            }
            catch (TimeoutException)
            {
                // The retry method turns every exception into a result, so a TimeoutException here
                // can only come from creating or disposing the scope.
                return Error(StringTable.GetString262(), StringTable.GetString534(), StringTable.GetString35());
            }
            catch (Exception ex)
            {
                Diag(StringTable.GetString535(), ex);
                return Error(StringTable.GetString536(), StringTable.GetString537(), StringTable.GetString35());
            }
        });
    }

    /// <summary>
    /// retryCount counts retries already made; with the limit below, a login makes at most three
    /// attempts.
    /// </summary>
    private async Task<LoginResponse> LoginV2WithRetryAsync(string groupId, string cardNumber, int retryCount = 0)
    {
        try
        {
            // Key material is read again on every attempt, retries included.
            var machineKey = _machineKeySource();
            var nonce = StringTable.GetString36();
            using var client = new SecureSessionClient(nonce, groupId, cardNumber,
                new SigningKey(machineKey.PublicKey, machineKey.KeyId, machineKey.KeyAlgorithm,
                    payload => _signPayload(payload, machineKey.KeyAlgorithm, machineKey.KeyId)),
                SendRawAsync,
                _keyParameters ?? SignedResponseVerifier.LoadPinnedPublicKey());
            var responseNode = await client.InvokeAsync(StringTable.GetString456(), string.Empty, 0L, new JsonObject(), CancellationToken.None);
            LoginResponse response = JsonConvert.DeserializeObject<LoginResponse>(responseNode.ToJsonString());
            if (response?.Success == true)
            {
                var tokenParts = response.Token?.Split('.');
                if (tokenParts?.Length != 3)
                    return Error(StringTable.GetString538(), StringTable.GetString192(), StringTable.GetString35());
                // Converts base64url to base64 and pads it: a 10-character segment becomes (10 +
                // 3) / 4 * 4 = 12 characters with two '=', while an 8-character one is unchanged.
                var payloadPadded = tokenParts[1].Replace('-', '+').Replace('_', '/');
                payloadPadded = payloadPadded.PadRight((payloadPadded.Length + 3) / 4 * 4, '=');
                var payloadJson = Encoding.UTF8.GetString(Convert.FromBase64String(payloadPadded));
                // A missing field casts to null, which fails the check below just as any value
                // other than 6 does.
                int? tokenProtocol = (int?)JObject.Parse(payloadJson)[StringTable.GetString66()];
                if (tokenProtocol != MachineKeyService.ProtocolVersion)
                    return Error(StringTable.GetString539(), StringTable.GetString189(), StringTable.GetString35());
                // Equal times fail as well, because both expiries must be strictly after server
                // time.
                if (response.KeyId != machineKey.KeyId || response.KeyVersion <= 0 ||
                    response.TokenExpiresAt <= response.ServerTime || response.ExpiryTime <= response.ServerTime)
                    return Error(StringTable.GetString540(), StringTable.GetString192(), StringTable.GetString35());
                var authorizationState = new AuthorizationState {
                    GroupId = groupId,
                    CardNumber = cardNumber,
                    Token = response.Token,
                    KeyId = response.KeyId,
                    KeyAlgorithm = machineKey.KeyAlgorithm,
                    KeyVersion = response.KeyVersion,
                    SessionVersion = response.SessionVersion,
                    TokenExpiresAt = response.TokenExpiresAt,
                    ExpiryTime = response.ExpiryTime,
                    ServerTime = response.ServerTime,
                    Features = response.Features ?? []
                };
                // Only these four exception types count as a validation failure; anything else
                // Validate throws goes to the outer handlers.
                try
                {
                    authorizationState.Validate();
                }
                catch (Exception ex) when (ex is JsonException or CryptographicException or FormatException or OverflowException)
                {
                    Diag(StringTable.GetString541(), ex);
                    return Error(StringTable.GetString542(), StringTable.GetString192(), StringTable.GetString35());
                }

                try
                {
                    // If saving fails, the login returns an error even though the token passed
                    // every check.
                    _saveAuthState(authorizationState);
                }
                catch (Exception ex)
                {
                    Diag(StringTable.GetString543(), ex);
                    return Error(StringTable.GetString544(), StringTable.GetString545(), StringTable.GetString35());
                }
            }

            // A successful reply also reaches this point, and RebindIfNeeded returns it unchanged.
            if (response == null)
                return Error(StringTable.GetString546(), StringTable.GetString547(), StringTable.GetString35());

            return RebindIfNeeded(response, machineKey);
        }
        catch (BlockerException ex)
        {
            // Only the two listed block codes are retried, after 150 ms each and only while fewer
            // than two retries have run. Any other block, or a third one, returns the exception's
            // domain and message.
            if (retryCount < 2 && ex.MessageText() is var blockCode &&
                (blockCode == StringTable.GetString558() || blockCode == StringTable.GetString559()))
            {
                await Task.Delay(150);
                return await LoginV2WithRetryAsync(groupId, cardNumber, retryCount + 1);
            }

            return Error(ex.Domain(), ex.MessageText(), StringTable.GetString35());
        }
        catch (HttpRequestException ex)
        {
            Diag(StringTable.GetString548(), ex);
            return Error(StringTable.GetString549(), StringTable.GetString199(), StringTable.GetString35());
        }
        catch (TaskCanceledException ex)
        {
            Diag(StringTable.GetString550(), ex);
            return Error(StringTable.GetString214(), StringTable.GetString201(), StringTable.GetString35());
        }
        catch (MachineKeyService.KeyBindingUnavailableException ex)
        {
            Diag(StringTable.GetString551(), ex);
            return Error(StringTable.GetString216(), StringTable.GetString190(), ex.Diagnostic);
        }
        catch (MachineKeyService.KeyStorageException ex)
        {
            Diag(StringTable.GetString552(), ex);
            return Error(StringTable.GetString215(), StringTable.GetString203(), ex.Diagnostic);
        }
        catch (CryptographicException ex)
        {
            Diag(StringTable.GetString552(), ex);
            // The HResult is reinterpreted as unsigned, so a negative code formats as a large
            // positive number under the table format string.
            return Error(StringTable.GetString215(), StringTable.GetString203(),
                StringTable.GetString553() + ((uint)ex.HResult).ToString(StringTable.GetString382()));
        }
        catch (PlatformNotSupportedException ex)
        {
            Diag(StringTable.GetString554(), ex);
            return Error(StringTable.GetString217(), StringTable.GetString191(), StringTable.GetString35());
        }
        catch (UnauthorizedAccessException ex)
        {
            Diag(StringTable.GetString555(), ex);
            return Error(StringTable.GetString218(), StringTable.GetString204(), StringTable.GetString35());
        }
        catch (JsonException ex)
        {
            Diag(StringTable.GetString556(), ex);
            return Error(StringTable.GetString219(), StringTable.GetString192(), StringTable.GetString35());
        }
        catch (Exception ex)
        {
            Diag(StringTable.GetString557(), ex);
            return Error(StringTable.GetString220(), StringTable.GetString196(), StringTable.GetString35());
        }
    }

    /// <summary>
    /// A failed reply is swapped for the rebind error only when the key material reports
    /// BindingReset and the reply code matches one of two table codes. A success, or any other
    /// code, passes through unchanged.
    /// </summary>
    static LoginResponse RebindIfNeeded(LoginResponse response, MachineKeyService.KeyMaterial material) =>
        !material.BindingReset || response.Success ||
        (response.Code != StringTable.GetString200() && response.Code != StringTable.GetString277())
            ? response
            : Error(StringTable.GetString211(), StringTable.GetString202(), StringTable.GetString35());

    static LoginResponse Error(string message, string code, string diagnostic = "") =>
        new() {Success = false, Error = message, Code = code, Diagnostic = diagnostic ?? string.Empty};

    static void Diag(string prefix, Exception exception) {}

    /// <summary>
    /// A non-success status is not thrown here; its code is returned together with the raw body.
    /// </summary>
    private async Task<RawResponse> SendRawAsync(string apiPath, string bodyJson, CancellationToken callerCancellation)
    {
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(callerCancellation);
        // The request ends when the caller cancels or when the client's own timeout elapses,
        // whichever comes first.
        cancel.CancelAfter(_http.Timeout);
        using var content = new StringContent(bodyJson, Encoding.UTF8, StringTable.GetString560());
        string loginUrl = StringTable.GetString561();
        // The table string loses its last four characters before apiPath is appended.
        using var message = new HttpRequestMessage(HttpMethod.Post, loginUrl[..^4] + apiPath) { Content = content };
        using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
        // A declared length over 1,048,576 bytes is rejected before any body is read. The
        // buffering call below caps a body with no declared length at the same size.
        if (response.Content.Headers.ContentLength is > 1024 * 1024) throw new JsonException(StringTable.GetString562());
        await response.Content.LoadIntoBufferAsync(1024 * 1024, cancel.Token);
        string raw = await response.Content.ReadAsStringAsync(cancel.Token);
        return new(raw, (int)response.StatusCode);
    }
}
