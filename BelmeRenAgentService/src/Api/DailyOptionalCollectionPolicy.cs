/*
 * Flags the optional checks to run daily, read from snake_case JSON keys.
 */
using System.Text.Json.Serialization;

namespace BelmeRen.Agent.Service.Api;

/// <summary>
/// A key absent from the JSON binds as false.
/// </summary>
public sealed record DailyOptionalCollectionPolicy(
    [property: JsonPropertyName("error_log")] bool ErrorLog,
    [property: JsonPropertyName("disk_free")] bool DiskFree,
    [property: JsonPropertyName("log_usage")] bool LogUsage,
    [property: JsonPropertyName("vlf")] bool Vlf);
