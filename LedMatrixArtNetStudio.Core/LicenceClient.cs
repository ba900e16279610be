/*
 * Posts licence checks and registrations as JSON to an HTTPS service and returns every outcome as
 * a LicenceCheckResult rather than throwing. Both public calls first validate and trim their
 * strings through ValidateInput, then pass an anonymous request to SendAsync. SendAsync applies
 * the status, content-type, version and code rules in that order.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LedMatrixArtNetStudio.Core;

public sealed class LicenceClient
{
    public const string SoftwareName = "LedMatrix Art-Net Studio";

    private readonly HttpClient http;
    private readonly Uri endpoint;
    private readonly Uri registrationEndpoint;

    public LicenceClient(HttpClient http, Uri? endpoint = null)
    {
        this.http = http ?? throw new ArgumentNullException(nameof(http));
        this.endpoint =
            endpoint ?? new Uri("https://licensing.example/api/check-license.php");
        // Custom endpoints must also be absolute HTTPS, so the registration address derived from
        // it is HTTPS too.
        if (!this.endpoint.IsAbsoluteUri || this.endpoint.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("HTTPS végpont szükséges.", nameof(endpoint));
        }
        // Relative resolution replaces the last path segment, so .../api/check-license.php becomes
        // .../api/register-license.php.
        registrationEndpoint = new Uri(this.endpoint, "register-license.php");
    }

    public Task<LicenceCheckResult> CheckAsync(
        string key, string software, CancellationToken cancellationToken = default)
    {
        var input = ValidateInput(key, software);
        if (input is not null)
        {
            return Task.FromResult(input);
        }
        // Trim runs only after ValidateInput has rejected null and blank values, so it cannot
        // throw here.
        key = key.Trim();
        software = software.Trim();
        return SendAsync(endpoint, new { key, software }, registration: false,
            cancellationToken);
    }

    public Task<LicenceCheckResult> RegisterAsync(
        string key,
        string software,
        string? computerName = null,
        CancellationToken cancellationToken = default)
    {
        // An explicit null falls back to the machine name, while a blank name is rejected as
        // missing_input.
        computerName ??= System.Environment.MachineName;
        var input = ValidateInput(key, software, computerName);
        if (input is not null)
        {
            return Task.FromResult(input);
        }
        computerName = computerName.Trim();
        // Trim has already removed leading and trailing whitespace, so this catches control
        // characters left inside the name.
        if (computerName.Any(char.IsControl))
        {
            return Task.FromResult(new LicenceCheckResult(
                LicenceState.Invalid, "invalid_computer_name"));
        }
        return SendAsync(
            registrationEndpoint,
            new { key = key.Trim(), software = software.Trim(), computerName },
            registration: true,
            cancellationToken);
    }

    /// <summary>
    /// The blank check runs first, so the length check never trims null. The limit is in UTF-8
    /// bytes: 255 ASCII characters pass, but 128 two-byte characters (256 bytes) fail.
    /// </summary>
    private static LicenceCheckResult? ValidateInput(params string[] values)
    {
        if (values.Any(string.IsNullOrWhiteSpace))
        {
            return new LicenceCheckResult(LicenceState.Invalid, "missing_input");
        }
        if (values.Any(value =>
                System.Text.Encoding.UTF8.GetByteCount(value.Trim()) > 255))
        {
            return new LicenceCheckResult(LicenceState.Invalid, "input_too_long");
        }
        return null;
    }

    private async Task<LicenceCheckResult> SendAsync(
        Uri target,
        object request,
        bool registration,
        CancellationToken cancellationToken)
    {
        try
        {
            using var body = JsonContent.Create(
                request, mediaType: null);
            using var response = await http
                .PostAsync(target, body, cancellationToken).ConfigureAwait(false);
            // Only 200 succeeds. 5xx, 408 and 429 map to Unavailable and other codes to Invalid,
            // so 503 gives http_503/Unavailable and 404 gives http_404/Invalid.
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                var status = (int)response.StatusCode;
                var temporaryFailure = status >= 500 || status is 408 or 429;
                return new LicenceCheckResult(
                    temporaryFailure ? LicenceState.Unavailable : LicenceState.Invalid,
                    "http_" + status);
            }
            // Only the media type is compared, so a charset parameter still passes, but a missing
            // Content-Type header fails.
            if (!string.Equals(response.Content.Headers.ContentType?.MediaType,
                    "application/json", StringComparison.OrdinalIgnoreCase))
            {
                return new LicenceCheckResult(
                    LicenceState.ProtocolError, "unexpected_content_type");
            }
            var json = await response.Content
                .ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var reply = System.Text.Json.JsonSerializer.Deserialize<ApiReply>(json);
            // A JSON null body deserialises to null and is also rejected here.
            if (reply?.ApiVersion != 1 || reply.Valid is null)
            {
                return new LicenceCheckResult(
                    LicenceState.ProtocolError, "invalid_response");
            }
            // A reply is Valid only when valid is true and the code fits the mode, and Invalid
            // only when valid is false with a known refusal code. registered_to_other_computer
            // counts as a refusal only during registration. Any other pairing, such as valid true
            // with expired, becomes ProtocolError.
            var state = reply.Valid == true && (registration
                ? reply.Code is "registered" or "already_registered"
                : reply.Code == "valid")
                ? LicenceState.Valid
                : reply.Valid == false && (
                    reply.Code is "key_not_found" or "ambiguous_key" or "wrong_software"
                        or "disabled" or "expired"
                    || (registration && reply.Code == "registered_to_other_computer"))
                    ? LicenceState.Invalid
                    : LicenceState.ProtocolError;
            if (state == LicenceState.ProtocolError)
            {
                return new LicenceCheckResult(
                    LicenceState.ProtocolError, "inconsistent_response");
            }
            return new LicenceCheckResult(state, reply.Code)
            {
                CheckedAtUtc = reply.CheckedAtUtc,
                LicenceType = reply.LicenceType,
                ExpiresAtUtc = reply.ExpiresAtUtc,
                ComputerName = reply.ComputerName,
                RegisteredAtUtc = reply.RegisteredAtUtc
            };
        }
        catch (OperationCanceledException) when (
            !(cancellationToken.IsCancellationRequested))
        {
            // The filter lets cancellation requested by the caller propagate, while other
            // cancellations, such as an HttpClient timeout, are reported as timeout.
            return new LicenceCheckResult(LicenceState.Unavailable, "timeout");
        }
        catch (HttpRequestException)
        {
            return new LicenceCheckResult(LicenceState.Unavailable, "network_error");
        }
        catch (System.Text.Json.JsonException)
        {
            return new LicenceCheckResult(
                LicenceState.ProtocolError, "invalid_json");
        }
    }

    /// <summary>
    /// Nullable properties keep missing fields distinct from false or zero, which the version and
    /// valid checks depend on.
    /// </summary>
    private sealed class ApiReply
    {
        [System.Text.Json.Serialization.JsonPropertyName("apiVersion")]
        public int? ApiVersion { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("valid")]
        public bool? Valid { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("code")]
        public string? Code { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("checkedAtUtc")]
        public DateTimeOffset? CheckedAtUtc { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("licenceType")]
        public string? LicenceType { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("expiresAtUtc")]
        public DateTimeOffset? ExpiresAtUtc { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("computerName")]
        public string? ComputerName { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("registeredAtUtc")]
        public DateTimeOffset? RegisteredAtUtc { get; set; }
    }
}
