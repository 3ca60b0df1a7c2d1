/*
 * Defines the JSON shapes the agent exchanges with the server: two request records it sends (a
 * database list sync and a heartbeat) and a collector manifest it reads back. Each property has an
 * explicit snake_case JsonPropertyName, so renaming a C# member leaves the wire format unchanged.
 */
using System.Text.Json.Serialization;

namespace BelmeRen.Agent.Service.Api;

/// <summary>
/// Reports the database names found on one server, identified by ServerId, along with the capture
/// time.
/// </summary>
public sealed record AgentDatabaseSyncRequest(
    [property: JsonPropertyName("server_id")] long ServerId,
    [property: JsonPropertyName("databases")] string[] Databases,
    [property: JsonPropertyName("captured_at")] DateTime CapturedAt);

/// <summary>
/// The first seven values are required. The six settings-sync fields default to null, so callers
/// without that state can leave them out. SqlServerReachable is nullable, which lets the agent
/// report an unknown state apart from true or false.
/// </summary>
public sealed record AgentHeartbeatRequest(
    [property: JsonPropertyName("agent_version")] string AgentVersion,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("monitored_server_count")] int MonitoredServerCount,
    [property: JsonPropertyName("offline_queue_count")] int OfflineQueueCount,
    [property: JsonPropertyName("last_error")] string LastError,
    [property: JsonPropertyName("sql_server_reachable")] bool? SqlServerReachable,
    [property: JsonPropertyName("captured_at")] DateTime CapturedAt,
    [property: JsonPropertyName("applied_policy_version")] int? AppliedPolicyVersion = null,
    [property: JsonPropertyName("applied_schedule_version")] string? AppliedScheduleVersion = null,
    [property: JsonPropertyName("applied_collector_versions")] IReadOnlyDictionary<string, string>? AppliedCollectorVersions = null,
    [property: JsonPropertyName("settings_synced_at")] DateTime? SettingsSyncedAt = null,
    [property: JsonPropertyName("settings_sync_status")] string? SettingsSyncStatus = null,
    [property: JsonPropertyName("settings_sync_error")] string? SettingsSyncError = null);

/// <summary>
/// ChecksumAlgorithm is given once for the whole manifest and applies to every item's Checksum.
/// </summary>
public sealed record CollectorManifestResponse(
    [property: JsonPropertyName("checksum_algorithm")] string ChecksumAlgorithm,
    [property: JsonPropertyName("collectors")] CollectorManifestItem[] Collectors);

/// <summary>
/// The three signature fields are nullable, so an item may arrive unsigned. If is_enabled is
/// absent, IsEnabled deserializes as false.
/// </summary>
public sealed record CollectorManifestItem(
    [property: JsonPropertyName("collector_type")] string CollectorType,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("checksum")] string Checksum,
    [property: JsonPropertyName("signature")] string? Signature,
    [property: JsonPropertyName("signing_key_id")] string? SigningKeyId,
    [property: JsonPropertyName("signature_algorithm")] string? SignatureAlgorithm,
    [property: JsonPropertyName("download_url")] string DownloadUrl,
    [property: JsonPropertyName("is_enabled")] bool IsEnabled);
