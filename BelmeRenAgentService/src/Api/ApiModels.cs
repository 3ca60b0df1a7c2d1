/*
 * Defines the immutable shapes of the policy and schedule payloads, which System.Text.Json fills
 * from snake_case JSON through each property's JsonPropertyName attribute. A schedule response
 * wraps an array of items, each carrying its own collection type, enabled flag and version.
 */
using System.Text.Json.Serialization;

namespace BelmeRen.Agent.Service.Api;

/// <summary>
/// Positional record: the deserializer binds JSON values to the constructor parameters, so every
/// value is fixed once the payload is read.
/// </summary>
public sealed record AgentPolicyResponse(
    [property: JsonPropertyName("collect_realtime")] bool CollectRealtime,
    [property: JsonPropertyName("collect_daily")] bool CollectDaily,
    [property: JsonPropertyName("collect_weekly")] bool CollectWeekly,
    [property: JsonPropertyName("collect_monthly")] bool CollectMonthly,
    [property: JsonPropertyName("daily_optional")] DailyOptionalCollectionPolicy DailyOptional,
    [property: JsonPropertyName("weekly_optional")] WeeklyOptionalCollectionPolicy WeeklyOptional,
    [property: JsonPropertyName("monthly_optional")] MonthlyOptionalCollectionPolicy MonthlyOptional,
    [property: JsonPropertyName("collector_sql_sync_enabled")] bool CollectorSqlSyncEnabled,
    [property: JsonPropertyName("offline_retention_days")] int OfflineRetentionDays,
    [property: JsonPropertyName("command_timeout_seconds")] int CommandTimeoutSeconds,
    [property: JsonPropertyName("monitored_databases")] string MonitoredDatabases,
    [property: JsonPropertyName("version")] int Version);

public sealed record AgentScheduleResponse(
    [property: JsonPropertyName("schedules")] AgentScheduleItem[] Schedules);

public sealed record AgentScheduleItem(
    [property: JsonPropertyName("collect_type")] string CollectType,
    [property: JsonPropertyName("interval_seconds")] int? IntervalSeconds,
    [property: JsonPropertyName("cron_expression")] string? CronExpression,
    [property: JsonPropertyName("is_enabled")] bool IsEnabled,
    [property: JsonPropertyName("version")] int Version);
