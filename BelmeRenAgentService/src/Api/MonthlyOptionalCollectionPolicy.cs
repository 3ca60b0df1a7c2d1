/*
 * Flags the optional monthly checks, read from snake_case JSON keys.
 */
using System.Text.Json.Serialization;

namespace BelmeRen.Agent.Service.Api;

/// <summary>
/// LogUsage and Vlf here are separate from the daily flags with the same keys.
/// </summary>
public sealed record MonthlyOptionalCollectionPolicy(
    [property: JsonPropertyName("log_usage")] bool LogUsage,
    [property: JsonPropertyName("vlf")] bool Vlf,
    [property: JsonPropertyName("tempdb")] bool TempDb,
    [property: JsonPropertyName("lock_escalation")] bool LockEscalation);
