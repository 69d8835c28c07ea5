/*
 * Talks to a license server by sending form-encoded POSTs to one endpoint, each naming an action,
 * and turns the JSON replies into AccountResult values. Every public call goes through
 * PostDocumentAsync, which maps rate limiting, HTTP errors, timeouts, network failures and bodies
 * that are not JSON objects into failed results with codes; PostAsync wraps it and drops the
 * document. LoginAsync is the only method that stores a session, and only after checking the
 * session object against this client's device id. HeartbeatAsync and LogoutAsync reuse that
 * session's id and token; a failed heartbeat or any logout clears it. Usernames, license keys and
 * device ids are normalized before they are sent.
 */
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using AutoPT.Application.Contracts;
using AutoPT.Domain.Account;

namespace AutoPT.Infrastructure;

public sealed class AccountClient : IAccountClient, IDisposable
{
    /// <summary>
    /// Read once, when the type is first used, from the AUTOPT_LICENSE_ENDPOINT environment
    /// variable, with a built-in fallback. A relative or malformed value makes the Uri constructor
    /// throw, and that surfaces as a type initialization failure.
    /// </summary>
    public static readonly Uri Endpoint =
        new Uri(Environment.GetEnvironmentVariable("AUTOPT_LICENSE_ENDPOINT") ?? "https://license.example/api.php", UriKind.Absolute);
    private readonly HttpClient httpClient;
    /// <summary>
    /// True only when this instance created the HttpClient, so Dispose leaves a caller-supplied
    /// client alone.
    /// </summary>
    private readonly bool ownsClient;
    private readonly string deviceId;
    private readonly string clientVersion;

    /// <summary>
    /// Wraps the handler in a new client that this instance owns and that disposes the handler
    /// along with itself.
    /// </summary>
    public AccountClient(HttpMessageHandler handler, string? deviceId = null)
        : this(new HttpClient(handler, disposeHandler: true), ownsClient: true, deviceId)
    {
    }

    /// <summary>
    /// With no client given, it creates one and owns it; a caller's client is used here but never
    /// disposed here.
    /// </summary>
    public AccountClient(HttpClient? httpClient = null, string? deviceId = null)
        : this(httpClient ?? new HttpClient(), ownsClient: httpClient is null, deviceId)
    {
    }

    private AccountClient(HttpClient httpClient, bool ownsClient, string? deviceId)
    {
        this.httpClient = httpClient;
        this.ownsClient = ownsClient;
        // A null id falls back to the persisted device identity. Either way the value becomes 64
        // lowercase hex characters, the same form TryReadSession compares with the server's reply.
        this.deviceId = NormalizeDeviceId(deviceId ?? DeviceIdentity.GetOrCreate());
        // Uses the entry assembly's three-part version; a missing assembly or version falls back
        // to the fixed string.
        this.clientVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "2.5.0";
        // Also applies to a caller-supplied client, which HttpClient only allows before that
        // client's first request. A timeout surfaces as a cancellation that did not come from the
        // caller's token, and PostDocumentAsync maps it to TIMEOUT.
        this.httpClient.Timeout = TimeSpan.FromSeconds(15);
    }

    public AccountSession? CurrentSession { get; private set; }

    public async Task<AccountResult> LoginAsync(
        string username, string password, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(password);
        // Cleared before the request, so a failed or rejected login never leaves an earlier
        // session active.
        CurrentSession = null;
        string normalizedUsername = NormalizeUsername(username);
        (AccountResult result, JsonDocument? document) =
            await PostDocumentAsync("login", new[]
            {
                ("username", normalizedUsername),
                ("password", password),
                ("device_id", deviceId),
                ("client_version", clientVersion)
            }, cancellationToken).ConfigureAwait(false);
        // Any failure, including rate limiting and transport errors, is returned as is. The
        // document is disposed because only a successful reply's session is read.
        if (!result.IsSuccess || document is null)
        {
            document?.Dispose();
            return result;
        }
        using (document)
        {
            JsonElement root = document.RootElement;
            // A reply that says ok but carries no usable session object becomes an INVALID_SESSION
            // failure, and CurrentSession stays null.
            if (!root.TryGetProperty("session", out JsonElement sessionValue) ||
                !TryReadSession(sessionValue, normalizedUsername, out AccountSession session))
            {
                return new AccountResult(
                    false,
                    "Máy chủ LIC không cấp phiên online hợp lệ.",
                    Code: "INVALID_SESSION");
            }
            CurrentSession = session;
        }
        // Returns the server's own success result, with its message and code.
        return result;
    }

    public async Task<AccountResult> HeartbeatAsync(CancellationToken cancellationToken = default)
    {
        // Read once into a local, so the request uses one consistent session id and token.
        AccountSession? session = CurrentSession;
        if (session is null)
        {
            // Fails locally without sending anything when no login has succeeded or the session
            // was cleared.
            return new AccountResult(
                false, "Chưa có phiên LIC online.", Code: "INVALID_SESSION");
        }
        (AccountResult result, JsonDocument? document) =
            await PostDocumentAsync("heartbeat", new[]
            {
                ("session_id", session.SessionId),
                ("session_token", session.Token),
                ("device_id", deviceId),
                ("client_version", clientVersion)
            }, cancellationToken).ConfigureAwait(false);
        document?.Dispose();
        if (!result.IsSuccess)
        {
            // Any failure, including a timeout or network error, drops the session. Later
            // heartbeats then report INVALID_SESSION until LoginAsync succeeds again.
            CurrentSession = null;
        }
        return result;
    }

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        AccountSession? session = CurrentSession;
        // Cleared before the request, so the client is logged out locally even if the server call
        // fails or is cancelled; with no session nothing is sent.
        CurrentSession = null;
        if (session is null)
        {
            return;
        }
        (AccountResult result, JsonDocument? document) =
            await PostDocumentAsync("logout", new[]
            {
                ("session_id", session.SessionId),
                ("session_token", session.Token),
                ("device_id", deviceId)
            }, cancellationToken).ConfigureAwait(false);
        // Only the document is released; the server's result is not returned.
        document?.Dispose();
    }

    public Task<AccountResult> RegisterAsync(
        string username, string password, string confirmation,
        string licenseKey, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(password);
        ArgumentNullException.ThrowIfNull(confirmation);
        string normalized = NormalizeUsername(username);
        // Local checks run before any request. The trimmed, lowercased name needs at least 3
        // characters, the password 6 to 128, and the confirmation must match exactly, including
        // case. Failures from these checks carry no code.
        if (normalized.Length < 3)
        {
            return Task.FromResult(new AccountResult(
                false, "Tài khoản phải có ít nhất 3 ký tự."));
        }
        if (password.Length is < 6 or > 128)
        {
            return Task.FromResult(new AccountResult(
                false, "Mật khẩu phải dài từ 6 đến 128 ký tự."));
        }
        if (!string.Equals(password, confirmation, StringComparison.Ordinal))
        {
            return Task.FromResult(new AccountResult(
                false, "Mật khẩu nhập lại không khớp."));
        }
        // Only the normalized username, the password and the normalized key are sent; the
        // confirmation stays local.
        return PostAsync("register", new[]
        {
            ("username", normalized), ("password", password),
            ("license_key", NormalizeLicense(licenseKey))
        }, cancellationToken);
    }

    public Task<AccountResult> RegisterLicenseAsync(
        string username, string password, string licenseKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(password);
        // Unlike RegisterAsync, this makes no local length or confirmation checks and leaves all
        // validation to the server.
        return PostAsync("register_license", new[]
        {
            ("username", NormalizeUsername(username)), ("password", password),
            ("license_key", NormalizeLicense(licenseKey))
        }, cancellationToken);
    }

    public void Dispose()
    {
        if (ownsClient)
        {
            httpClient.Dispose();
        }
    }

    /// <summary>
    /// Example: "  Alice " becomes "alice", and null becomes an empty string.
    /// </summary>
    public static string NormalizeUsername(string? username) =>
        (username ?? string.Empty).Trim().ToLowerInvariant();

    private static string NormalizeDeviceId(string value)
    {
        string normalized = value.Trim().ToLowerInvariant();
        // A value that is already 64 hex characters is kept in lowercase. Anything else is
        // replaced by the lowercase hex SHA-256 of its UTF-8 bytes, which is also 64 characters
        // long.
        if (normalized.Length == 64 && normalized.All(char.IsAsciiHexDigit))
        {
            return normalized;
        }
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(normalized)))
            .ToLowerInvariant();
    }
    /// <summary>
    /// Example: " ab12 cd34 " becomes "AB12CD34". Only spaces inside the key are removed; dashes
    /// and inner tabs stay.
    /// </summary>
    public static string NormalizeLicense(string? licenseKey) =>
        (licenseKey ?? string.Empty).Trim().ToUpperInvariant()
        .Replace(" ", string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// Used for actions whose reply body is not needed: it returns only the result and disposes the
    /// document.
    /// </summary>
    private async Task<AccountResult> PostAsync(
        string action,
        IEnumerable<(string Name, string Value)> fields,
        CancellationToken cancellationToken)
    {
        (AccountResult result, JsonDocument? document) =
            await PostDocumentAsync(action, fields, cancellationToken).ConfigureAwait(false);
        document?.Dispose();
        return result;
    }

    /// <summary>
    /// Sends one POST with "action" first, followed by the fields. A document is returned whenever
    /// the body is a JSON object, unless an HTTP error status overrides a success reply; the caller
    /// then owns it and must dispose it. Every other outcome returns a null document.
    /// </summary>
    private async Task<(AccountResult Result, JsonDocument? Document)> PostDocumentAsync(
        string action,
        IEnumerable<(string Name, string Value)> fields,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint);
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(
            "application/json"));
        request.Headers.UserAgent.ParseAdd("AutoPT-Client/1.0");
        var parameters = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("action", action)
        };
        parameters.AddRange(fields.Select(
            field => new KeyValuePair<string, string>(field.Name, field.Value)));
        request.Content = new FormUrlEncodedContent(parameters);
        // Replaces the default content type so that it names utf-8 explicitly.
        request.Content.Headers.ContentType =
            new System.Net.Http.Headers.MediaTypeHeaderValue(
                "application/x-www-form-urlencoded")
            { CharSet = "utf-8" };

        try
        {
            using HttpResponseMessage response = await httpClient
                .SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken)
                .ConfigureAwait(false);
            // The whole body is read before the status is checked, so error replies can still be
            // parsed or described.
            string raw = await response.Content
                .ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);
            // 429 is handled before any parsing and returns no document. The wait comes from
            // Retry-After, given either as seconds or as an absolute date.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                TimeSpan? retryAfter = response.Headers.RetryAfter?.Delta;
                if (retryAfter is null &&
                    response.Headers.RetryAfter?.Date is { } retryAfterDate)
                {
                    retryAfter = retryAfterDate - DateTimeOffset.UtcNow;
                    // A date already in the past is clamped to zero rather than giving a negative
                    // wait.
                    if (retryAfter < TimeSpan.Zero)
                    {
                        retryAfter = TimeSpan.Zero;
                    }
                }
                // Example: a wait of 42.3 s is shown as 43 seconds. Without a usable Retry-After
                // the message has no wait text and RetryAfter is null.
                string waitText = retryAfter is null
                    ? string.Empty
                    : " Thử lại sau " + Math.Ceiling(
                        retryAfter.Value.TotalSeconds)
                        .ToString(CultureInfo.InvariantCulture) + " giây.";
                return (new AccountResult(
                    false,
                    "Quá nhiều yêu cầu." + waitText,
                    RetryAfter: retryAfter,
                    Code: "RATE_LIMITED"), null);
            }
            // For a body that is not a JSON object, a non-2xx status wins as HTTP_ERROR, while a
            // 2xx body goes to InvalidPayload for a more specific message.
            JsonDocument? parsed = ParseDocument(raw);
            if (parsed is null)
            {
                if (!response.IsSuccessStatusCode)
                {
                    return (new AccountResult(
                        false,
                        $"Máy chủ trả về lỗi HTTP {(int)response.StatusCode}.",
                        Code: "HTTP_ERROR"), null);
                }
                return (InvalidPayload(raw), null);
            }
            AccountResult result = Parse(parsed.RootElement);
            // A non-2xx reply that still says ok:true is forced to fail. A failure reply from the
            // server keeps its own message and code even on an error status.
            if (!response.IsSuccessStatusCode && result.IsSuccess)
            {
                parsed.Dispose();
                return (new AccountResult(
                    false,
                    $"Máy chủ trả về lỗi HTTP {(int)response.StatusCode}.",
                    Code: "HTTP_ERROR"), null);
            }
            return (result, parsed);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the cancellation did not come from the caller's token, which is
            // how the 15-second client timeout shows up. Cancellation by the caller still
            // propagates as an exception.
            return (new AccountResult(false,
                "Không kết nối được máy chủ giấy phép: hết thời gian chờ.",
                Code: "TIMEOUT"), null);
        }
        catch (HttpRequestException exception)
        {
            // Connection-level failures land here, with the exception's own message appended.
            return (new AccountResult(false,
                "Không kết nối được máy chủ giấy phép: " + exception.Message,
                Code: "NETWORK_ERROR"), null);
        }
    }

    private static JsonDocument? ParseDocument(string raw)
    {
        try
        {
            // Leading byte order marks are removed. Roots that are arrays, strings or other
            // non-objects are disposed and treated like unparseable bodies.
            var document = JsonDocument.Parse(raw.TrimStart('\uFEFF'));
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                return document;
            }
            document.Dispose();
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static AccountResult Parse(JsonElement root)
    {
        // Success requires the literal JSON true; a string "true", the number 1 or a missing field
        // all count as failure.
        bool ok = root.TryGetProperty("ok", out JsonElement okValue) &&
                  okValue.ValueKind == JsonValueKind.True;
        string? message = root.TryGetProperty("message", out JsonElement messageValue) &&
                          messageValue.ValueKind == JsonValueKind.String
            ? messageValue.GetString()
            : null;
        string code = root.TryGetProperty("code", out JsonElement codeValue) &&
                      codeValue.ValueKind == JsonValueKind.String
            ? codeValue.GetString() ?? string.Empty
            : string.Empty;
        // A missing or non-string message falls back to a generic success or failure text, and a
        // missing code becomes empty rather than null.
        return new AccountResult(ok, message ?? (ok ? "Thành công." : "Thất bại."),
            Code: code);
    }

    /// <summary>
    /// All five fields must be present and in range, and the device id echoed by the server must
    /// exactly equal this client's normalized id. On any mismatch, false is returned and the out
    /// value is null.
    /// </summary>
    private bool TryReadSession(
        JsonElement value, string username, out AccountSession session)
    {
        session = null!;
        if (value.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        string sessionId = ReadString(value, "session_id");
        string token = ReadString(value, "token");
        string serverDeviceId = ReadString(value, "device_id");
        // Missing, fractional or out-of-range integers read as 0, which the range checks reject.
        int leaseSeconds = ReadInt(value, "lease_ttl_seconds");
        int heartbeatSeconds = ReadInt(value, "heartbeat_after_seconds");
        // Example: a lease of 120 and a heartbeat of 40 pass, while a lease of 20 or a heartbeat
        // of 301 rejects the whole session.
        if (sessionId.Length is < 16 or > 128 ||
            token.Length is < 32 or > 256 ||
            serverDeviceId != deviceId ||
            leaseSeconds is < 30 or > 600 ||
            heartbeatSeconds is < 10 or > 300)
        {
            return false;
        }
        // Stores this client's device id, which by this point equals the server's value.
        session = new AccountSession(
            username,
            sessionId,
            token,
            deviceId,
            TimeSpan.FromSeconds(leaseSeconds),
            TimeSpan.FromSeconds(heartbeatSeconds));
        return true;
    }

    /// <summary>
    /// A missing or non-string property gives an empty string, which then fails the length checks.
    /// </summary>
    private static string ReadString(JsonElement value, string name) =>
        value.TryGetProperty(name, out JsonElement result) &&
        result.ValueKind == JsonValueKind.String
            ? result.GetString() ?? string.Empty : string.Empty;

    private static int ReadInt(JsonElement value, string name) =>
        value.TryGetProperty(name, out JsonElement result) &&
        result.TryGetInt32(out int number)
            ? number : 0;

    /// <summary>
    /// Builds a readable failure from a 2xx body that was not a JSON object. Byte order marks are
    /// removed and whitespace runs collapse to single spaces, then the text is checked first for
    /// the missing-variable notice and then for HTML.
    /// </summary>
    private static AccountResult InvalidPayload(string raw)
    {
        string normalized = string.Join(
            ' ',
            raw.Replace("\uFEFF", string.Empty, StringComparison.Ordinal)
               .Split(
                   Array.Empty<char>(),
                   StringSplitOptions.RemoveEmptyEntries));
        const string Prefix = "Thiếu biến môi trường:";
        int missing = normalized.IndexOf(Prefix, StringComparison.Ordinal);
        if (missing >= 0)
        {
            // Takes the first word after the prefix, stopping at a space or "<". Example: the
            // prefix followed by " LIC_DB<br>" yields LIC_DB; if nothing follows, the name is
            // empty.
            string variable = normalized[(missing + Prefix.Length)..]
                .TrimStart()
                .Split(new[] { ' ', '<' }) 
                .FirstOrDefault() ?? string.Empty;
            return new AccountResult(
                false,
                "Máy chủ giấy phép chưa cấu hình biến môi trường " +
                variable + ".");
        }
        // Any other body that starts with "<" is reported as a PHP error or HTML page.
        if (normalized.StartsWith('<'))
        {
            return new AccountResult(
                false,
                "Máy chủ giấy phép đang lỗi PHP hoặc trả trang HTML.");
        }
        return new AccountResult(
            false,
            "Máy chủ giấy phép trả dữ liệu không hợp lệ.");
    }
}
