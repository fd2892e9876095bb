/*
 * Sends licensing requests over a caller-supplied HttpClient and turns every reply into a typed
 * ApiEnvelope or a LicenseServerException. The constructor fixes the base address, a 20-second
 * timeout and a JSON Accept header on that client, so each public call only names its route. Every
 * call goes through GetAsync or PostAsync, which hand the response to ReadEnvelopeAsync. That
 * method parses the body whatever the HTTP status and treats a reply as successful only when both
 * the status code and the envelope's Success flag agree.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalviRen.App.Services.Licensing;

internal sealed class LicenseServerClient
{
    private readonly HttpClient _httpClient;
    private readonly JsonSerializerOptions _jsonOptions;

    public LicenseServerClient(HttpClient httpClient, string baseAddress)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));

        if (!Uri.TryCreate(baseAddress, UriKind.Absolute, out var baseUri))
        {
            throw new ArgumentException("The licensing server base address is invalid.", nameof(baseAddress));
        }

        // These settings change the passed-in client itself, and HttpClient allows this only
        // before its first request, so the client must be unused.
        _httpClient.BaseAddress = baseUri;
        _httpClient.Timeout = TimeSpan.FromSeconds(20);
        _httpClient.DefaultRequestHeaders.Accept.Clear();
        _httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

        // Requests are written with camelCase names and without null properties; replies are read
        // ignoring case.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DictionaryKeyPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
    }

    public Task<ApiEnvelope<PublicKeyResponseData>> GetPublicKeyAsync(CancellationToken cancellationToken)
    {
        // The route starts with a slash, so it resolves from the host root: a base address ending
        // in /app/ still sends this call to /api/v1/license/public-key.
        return GetAsync<PublicKeyResponseData>(
            "/api/v1/license/public-key",
            cancellationToken);
    }

    public Task<ApiEnvelope<LicenseRequestResponseData>> RequestLicenseAsync(
        LicenseRequestPayload payload,
        CancellationToken cancellationToken)
    {
        return PostAsync<LicenseRequestPayload, LicenseRequestResponseData>(
            "/api/v1/license/request",
            payload,
            cancellationToken);
    }

    public Task<ApiEnvelope<ActivationResponseData>> ActivateAsync(
        ActivateLicensePayload payload,
        CancellationToken cancellationToken)
    {
        return PostAsync<ActivateLicensePayload, ActivationResponseData>(
            "/api/v1/license/activate",
            payload,
            cancellationToken);
    }

    public Task<ApiEnvelope<ActivationResponseData>> RefreshAsync(
        RefreshLicensePayload payload,
        CancellationToken cancellationToken)
    {
        return PostAsync<RefreshLicensePayload, ActivationResponseData>(
            "/api/v1/license/refresh",
            payload,
            cancellationToken);
    }

    public Task<ApiEnvelope<DeactivationResponseData>> DeactivateAsync(
        DeactivateLicensePayload payload,
        CancellationToken cancellationToken)
    {
        return PostAsync<DeactivateLicensePayload, DeactivationResponseData>(
            "/api/v1/license/deactivate",
            payload,
            cancellationToken);
    }

    private async Task<ApiEnvelope<TData>> GetAsync<TData>(string path, CancellationToken cancellationToken)
    {
        // The response is disposed only after its envelope has been read from the body.
        using var response = await _httpClient.GetAsync(path, cancellationToken);
        return await ReadEnvelopeAsync<TData>(response, cancellationToken);
    }

    private async Task<ApiEnvelope<TData>> PostAsync<TPayload, TData>(string path, TPayload payload, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.PostAsJsonAsync(path, payload, _jsonOptions, cancellationToken);
        return await ReadEnvelopeAsync<TData>(response, cancellationToken);
    }

    private async Task<ApiEnvelope<TData>> ReadEnvelopeAsync<TData>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // The body is kept as text so it can be parsed twice: once as the typed envelope and, on
        // failure, again for the error code.
        var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
        ApiEnvelope<TData>? envelope = null;

        try
        {
            envelope = JsonSerializer.Deserialize<ApiEnvelope<TData>>(responseText, _jsonOptions);
        }
        catch (JsonException)
        {
            // A reverse proxy or application server may return an HTML/plain error
            // page instead of the API envelope. Preserve the HTTP status instead
            // of surfacing a raw JSON parser exception to the dealer.
        }

        // Null here means the body was empty, not JSON, or the literal null; the reply is reported
        // with its content type and status, and without an error code.
        if (envelope is null)
        {
            var contentType = response.Content.Headers.ContentType?.MediaType ?? "unknown content";
            throw new LicenseServerException(
                $"The licensing server returned an unexpected {contentType} response (HTTP {(int)response.StatusCode}). " +
                "Verify that the API route returns the TalviRen JSON envelope.",
                response.StatusCode,
                null);
        }

        // A 2xx reply whose envelope has Success false still fails, as does an error status with a
        // well-formed envelope; for example, HTTP 409 with an empty message gives "The licensing
        // server returned HTTP 409." plus any data.errorCode.
        if (!response.IsSuccessStatusCode || !envelope.Success)
        {
            var errorCode = TryReadErrorCode(responseText);
            throw new LicenseServerException(
                string.IsNullOrWhiteSpace(envelope.Message)
                    ? $"The licensing server returned HTTP {(int)response.StatusCode}."
                    : envelope.Message,
                response.StatusCode,
                errorCode);
        }

        // Data is not checked here, so a successful envelope can still carry null Data.
        return envelope;
    }

    /// <summary>
    /// Returns data.errorCode from the raw JSON when data is an object holding it, and null for any
    /// other shape or for text that is not JSON.
    /// </summary>
    private static string? TryReadErrorCode(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.TryGetProperty("data", out var data) &&
                data.ValueKind == JsonValueKind.Object &&
                data.TryGetProperty("errorCode", out var errorCode))
            {
                return errorCode.GetString();
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }
}
