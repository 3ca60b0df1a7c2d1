/*
 * Holds a collection script sent by the server, with the version, checksum and signature fields
 * that come with it, read from snake_case JSON keys.
 */
using System.Text.Json.Serialization;

namespace BelmeRen.Agent.Service.Api;

/// <summary>
/// System.Text.Json binds through this constructor, so a key absent from the JSON leaves its string
/// null.
/// </summary>
public sealed record CollectorSqlResponse(
    [property: JsonPropertyName("collector_type")] string CollectorType,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("checksum")] string Checksum,
    [property: JsonPropertyName("signature")] string Signature,
    [property: JsonPropertyName("signing_key_id")] string SigningKeyId,
    [property: JsonPropertyName("signature_algorithm")] string SignatureAlgorithm,
    [property: JsonPropertyName("sql")] string Sql);
