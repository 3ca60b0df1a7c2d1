/*
 * Defines the JSON shapes for license verification and telemetry upload. Attributes map each
 * property to a snake_case field name.
 */
using System.Text.Json.Serialization;

namespace BelmeRen.Agent.Service.Api;

public sealed record LicenseVerifyRequest(
    [property: JsonPropertyName("license_key")] string LicenseKey,
    [property: JsonPropertyName("machine_guid")] string MachineGuid,
    [property: JsonPropertyName("server_id")] long? ServerId);

/// <summary>
/// Every field is nullable, so fields missing from the JSON deserialize to null.
/// </summary>
public sealed record LicenseVerifyResponse(
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("reason")] string? Reason,
    [property: JsonPropertyName("customer_id")] long? CustomerId,
    [property: JsonPropertyName("agent_id")] long? AgentId,
    [property: JsonPropertyName("server_id")] long? ServerId,
    [property: JsonPropertyName("license_status")] string? LicenseStatus,
    [property: JsonPropertyName("server_approval_status")] string? ServerApprovalStatus);

/// <summary>
/// Unlike the queue's optional checksum, PayloadChecksum here is a non-nullable string.
/// </summary>
public sealed record TelemetryIngestRequest(
    [property: JsonPropertyName("server_id")] long ServerId,
    [property: JsonPropertyName("payload_xml")] string PayloadXml,
    [property: JsonPropertyName("captured_at")] DateTime CapturedAt,
    [property: JsonPropertyName("payload_checksum")] string PayloadChecksum);
