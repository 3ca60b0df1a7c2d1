/*
 * Flags the optional weekly checks, statistics and index fragmentation; each is false when its key
 * is absent.
 */
using System.Text.Json.Serialization;

namespace BelmeRen.Agent.Service.Api;

public sealed record WeeklyOptionalCollectionPolicy(
    [property: JsonPropertyName("statistics")] bool Statistics,
    [property: JsonPropertyName("index_fragmentation")] bool IndexFragmentation);
