/*
 * Wraps every call the agent makes to the cloud API. Each public method builds an HTTPS URL from
 * the configured base, sends JSON over one shared HttpClient, and passes the response to a single
 * check. That check throws an HttpRequestException with a redacted message on any non-success
 * status. Except for licence verification, requests come from one helper that adds the licence key
 * as a bearer token plus machine, timestamp and nonce headers. Database and telemetry calls depend
 * on a configured server id, while the GET calls return the deserialized policy, schedule and
 * collector definitions.
 */
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using BelmeRen.Agent.Service.Api;
using BelmeRen.Agent.Service.Infrastructure;
using System.Text.RegularExpressions;

namespace BelmeRen.Agent.Service;

public sealed class AgentApiClient
{
    /// <summary>
    /// One client instance serves every request for the object's lifetime, and since the class is
    /// registered as a singleton, that is one client for the whole process.
    /// </summary>
    private readonly HttpClient _http = new();

    public async Task<LicenseVerifyResponse?> VerifyLicenseAsync(AgentConfig config, CancellationToken cancellationToken)
    {
        // With no licence key there is nothing to verify, so the method returns null without any
        // network call; callers must read null as this case rather than as a server answer.
        if (string.IsNullOrWhiteSpace(config.LicenseKey)) return null;
        var url = BuildUrl(config, "/api/v1/license/verify");
        // Verification puts the key, machine GUID and server id in the JSON body instead of using
        // the authed-request helper, so this request carries no bearer, timestamp or nonce
        // headers.
        using var response = await _http.PostAsJsonAsync(url, new LicenseVerifyRequest(config.LicenseKey, config.MachineGuid, config.ServerId), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<LicenseVerifyResponse>(cancellationToken: cancellationToken);
    }

    public async Task SendHeartbeatAsync(
        AgentConfig config,
        string status,
        string lastError,
        bool? sqlReachable,
        int offlineQueueCount,
        int? appliedPolicyVersion,
        string? appliedScheduleVersion,
        IReadOnlyDictionary<string, string>? appliedCollectorVersions,
        DateTime? settingsSyncedAt,
        string? settingsSyncStatus,
        string? settingsSyncError,
        CancellationToken cancellationToken)
    {
        using var request = CreateAuthedRequest(config, HttpMethod.Post, "/api/v1/agent/heartbeat");
        // The third value is 1 when a server id is configured and 0 when it is not; the send time
        // is taken from local time via DateTime.Now.
        request.Content = JsonContent.Create(new AgentHeartbeatRequest(
            "2.0.0",
            status,
            config.ServerId is null ? 0 : 1,
            offlineQueueCount,
            lastError,
            sqlReachable,
            DateTime.Now,
            appliedPolicyVersion,
            appliedScheduleVersion,
            appliedCollectorVersions,
            settingsSyncedAt,
            settingsSyncStatus,
            settingsSyncError));
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task SendDatabasesAsync(
        AgentConfig config,
        string[] databases,
        CancellationToken cancellationToken)
    {
        // Without a server id the database list is dropped and the method returns normally,
        // whereas telemetry upload throws in the same situation.
        if (config.ServerId is null) return;
        using var request = CreateAuthedRequest(config, HttpMethod.Post, "/api/v1/agent/databases");
        request.Content = JsonContent.Create(new AgentDatabaseSyncRequest(config.ServerId.Value, databases, DateTime.Now));
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task UploadTelemetryAsync(AgentConfig config, string collectType, string payloadXml, string? checksum, CancellationToken cancellationToken)
    {
        if (config.ServerId is null) throw new InvalidOperationException("server_id is not configured.");
        // The collect type becomes the last path segment, so a type of "waits" posts to
        // /api/v1/telemetry/waits.
        using var request = CreateAuthedRequest(config, HttpMethod.Post, $"/api/v1/telemetry/{collectType}");
        request.Content = JsonContent.Create(new TelemetryIngestRequest(config.ServerId.Value, payloadXml, DateTime.Now, checksum));
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    public async Task<AgentPolicyResponse> GetPolicyAsync(AgentConfig config, CancellationToken cancellationToken)
    {
        // Like the other GET calls below, this sends no body and deserializes a success response
        // straight into the response type.
        using var request = CreateAuthedRequest(config, HttpMethod.Get, "/api/v1/agent/policy");
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<AgentPolicyResponse>(cancellationToken: cancellationToken))!;
    }

    public async Task<AgentScheduleResponse> GetScheduleAsync(AgentConfig config, CancellationToken cancellationToken)
    {
        using var request = CreateAuthedRequest(config, HttpMethod.Get, "/api/v1/agent/schedule");
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<AgentScheduleResponse>(cancellationToken: cancellationToken))!;
    }

    public async Task<CollectorManifestResponse> GetCollectorManifestAsync(AgentConfig config, CancellationToken cancellationToken)
    {
        using var request = CreateAuthedRequest(config, HttpMethod.Get, "/api/v1/agent/collector-manifest");
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<CollectorManifestResponse>(cancellationToken: cancellationToken))!;
    }

    public async Task<CollectorSqlResponse> GetCollectorSqlAsync(AgentConfig config, string collectorType, string version, CancellationToken cancellationToken)
    {
        using var request = CreateAuthedRequest(config, HttpMethod.Get, $"/api/v1/agent/collector/{collectorType}/{version}");
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return (await response.Content.ReadFromJsonAsync<CollectorSqlResponse>(cancellationToken: cancellationToken))!;
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // A success status returns at once; otherwise the body is read and the message becomes the
        // status code and reason, with the server's detail appended when present, for example "403
        // Forbidden: licence expired".
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        var detail = TryReadErrorDetail(body);
        var message = string.IsNullOrWhiteSpace(detail)
            ? $"{(int)response.StatusCode} {response.ReasonPhrase}"
            : $"{(int)response.StatusCode} {response.ReasonPhrase}: {detail}";
        // Redaction runs on the whole message, so a key echoed back in the detail or raw body is
        // masked before the exception leaves this class.
        throw new HttpRequestException(RedactSensitive(message), null, response.StatusCode);
    }

    private static string? TryReadErrorDetail(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A JSON body with a top-level detail property yields that value's text, and any other
            // JSON body is returned whole, as is non-JSON text via the catch below.
            return doc.RootElement.TryGetProperty("detail", out var detail) ? detail.ToString() : body;
        }
        catch (JsonException)
        {
            return body;
        }
    }

    private static string RedactSensitive(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return value;
        // First masks an Authorization header value: the "Authorization: Bearer " prefix is kept
        // and everything up to whitespace, a comma or a semicolon is replaced.
        var redacted = Regex.Replace(value, @"(Authorization\s*[:=]\s*Bearer\s+)[^\s,;]+", "$1<redacted>", RegexOptions.IgnoreCase);
        // Then masks any remaining bearer token of at least 16 token characters, so "Bearer abc"
        // is left alone but a long key becomes "Bearer <redacted>".
        redacted = Regex.Replace(redacted, @"(Bearer\s+)[A-Za-z0-9._~+/=-]{16,}", "$1<redacted>", RegexOptions.IgnoreCase);
        // Finally masks the value in key=value or key: value pairs for the listed names, so
        // "password=x1y2;" becomes "password=<redacted>;".
        redacted = Regex.Replace(redacted, @"((?:license_key|token|jwt|secret|password|otp_code)\s*[:=]\s*)[^\s,;]+", "$1<redacted>", RegexOptions.IgnoreCase);
        return redacted;
    }

    /// <summary>
    /// Every call builds a fresh message with a new Unix-seconds timestamp and a new 32-hex-digit
    /// nonce; callers dispose it after a single send.
    /// </summary>
    private static HttpRequestMessage CreateAuthedRequest(AgentConfig config, HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, BuildUrl(config, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.LicenseKey);
        request.Headers.Add("X-Machine-Guid", config.MachineGuid);
        request.Headers.Add("X-Request-Timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
        request.Headers.Add("X-Request-Nonce", Guid.NewGuid().ToString("N"));
        return request;
    }

    private static string BuildUrl(AgentConfig config, string path)
    {
        // Trailing slashes are trimmed, and the base must parse as absolute with the https scheme;
        // anything else, including plain http, throws before a request is built.
        if (!Uri.TryCreate(config.ApiBaseUrl.TrimEnd('/'), UriKind.Absolute, out var baseUri) || baseUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("Cloud API URL must use HTTPS. Certificate validation bypass is not allowed.");
        }

        // Every path starts with a slash, so it resolves from the host root and replaces any path
        // segment in the base instead of extending it.
        return new Uri(baseUri, path).ToString();
    }
}
