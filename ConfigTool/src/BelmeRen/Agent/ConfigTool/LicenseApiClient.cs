/*
 * Calls the cloud licence service to activate a new agent or to verify the stored licence key.
 * Both methods build a request from AgentConfig, resolve the endpoint through BuildUrl, POST it as
 * JSON and read the JSON reply. Neither method changes the config.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace BelmeRen.Agent.ConfigTool;

internal static class LicenseApiClient
{
    public static async Task<LicenseActivateResponse?> ActivateAsync(AgentConfig config, CancellationToken cancellationToken = default)
    {
        // A new client is made for each call and disposed afterwards; a server that stays silent
        // for 20 seconds makes the call throw TaskCanceledException.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        // A null customer name or email is sent as an empty string, password and SQL version go as
        // null, and the subscription type is always free_trial.
        var request = new LicenseActivateRequest(
            CustomerName: config.CustomerName ?? string.Empty,
            Email: config.CustomerEmail ?? string.Empty,
            Password: null,
            SubscriptionType: "free_trial",
            MachineGuid: config.MachineGuid,
            HostName: Environment.MachineName,
            ServerAlias: config.ServerAlias ?? Environment.MachineName,
            SqlServerName: config.SqlServerName,
            InstanceName: ParseInstanceName(config.SqlServerName),
            SqlVersion: null,
            ConnectionAlias: config.SqlServerName,
            AgentVersion: "2.0.0");

        var url = BuildUrl(config, "/api/v1/license/activate");
        using var response = await http.PostAsJsonAsync(url, request, cancellationToken);
        // Any non-2xx status throws HttpRequestException before the body is read, and a body of
        // literal null yields a null result.
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<LicenseActivateResponse>(cancellationToken: cancellationToken);
    }

    public static async Task<LicenseVerifyResponse?> VerifyAsync(AgentConfig config, CancellationToken cancellationToken = default)
    {
        // Returns null without a network call when no key is stored or it cannot be decrypted on
        // this machine.
        if (string.IsNullOrWhiteSpace(config.LicenseKey))
        {
            return null;
        }

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        var request = new LicenseVerifyRequest(
            LicenseKey: config.LicenseKey,
            MachineGuid: config.MachineGuid,
            ServerId: config.ServerId);

        var url = BuildUrl(config, "/api/v1/license/verify");
        using var response = await http.PostAsJsonAsync(url, request, cancellationToken);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<LicenseVerifyResponse>(cancellationToken: cancellationToken);
    }

    private static string? ParseInstanceName(string sqlServerName)
    {
        // Splits at the first backslash only: "SRV01\SQLEXPRESS" gives "SQLEXPRESS", "." gives
        // null, and "SRV01\" loses its empty tail and also gives null.
        var parts = sqlServerName.Split(new[] { '\\' }, 2).Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();
        return parts.Length == 2 ? parts[1] : null;
    }

    private static string BuildUrl(AgentConfig config, string path)
    {
        // An unparsable or non-HTTPS base throws before any request is sent.
        if (!Uri.TryCreate(config.ApiBaseUrl.TrimEnd('/'), UriKind.Absolute, out var baseUri)
            || baseUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("Cloud API URL must use HTTPS. Certificate validation bypass is not allowed.");
        }

        return new Uri(baseUri, path).ToString();
    }
}

/// <summary>
/// Property names map to the service's snake_case fields, and null values are written as JSON null.
/// </summary>
internal sealed record LicenseActivateRequest(
    [property: JsonPropertyName("customer_name")] string CustomerName,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("password")] string? Password,
    [property: JsonPropertyName("subscription_type")] string SubscriptionType,
    [property: JsonPropertyName("machine_guid")] string MachineGuid,
    [property: JsonPropertyName("host_name")] string HostName,
    [property: JsonPropertyName("server_alias")] string ServerAlias,
    [property: JsonPropertyName("sql_server_name")] string SqlServerName,
    [property: JsonPropertyName("instance_name")] string? InstanceName,
    [property: JsonPropertyName("sql_version")] string? SqlVersion,
    [property: JsonPropertyName("connection_alias")] string ConnectionAlias,
    [property: JsonPropertyName("agent_version")] string AgentVersion);

/// <summary>
/// The ids are non-nullable longs, so a missing id reads as 0 and a JSON null id throws.
/// </summary>
internal sealed record LicenseActivateResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("customer_id")] long CustomerId,
    [property: JsonPropertyName("agent_id")] long AgentId,
    [property: JsonPropertyName("server_id")] long ServerId,
    [property: JsonPropertyName("license_id")] long LicenseId,
    [property: JsonPropertyName("license_key")] string LicenseKey,
    [property: JsonPropertyName("license_status")] string LicenseStatus,
    [property: JsonPropertyName("server_approval_status")] string ServerApprovalStatus,
    [property: JsonPropertyName("approval_required")] bool ApprovalRequired,
    [property: JsonPropertyName("subscription_type")] string SubscriptionType,
    [property: JsonPropertyName("subscription_status")] string SubscriptionStatus);
