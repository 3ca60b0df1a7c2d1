/*
 * Holds the fixed service names, the default API address and the relative script paths shared
 * across the service.
 */
namespace BelmeRen.Agent.Service;

public static class AgentConstants
{
    public const string ServiceName = "BelmeRenAgent";
    public const string DisplayName = "BelmeRen Agent";
    public const string ProgramDataFolder = @"BelmeRen\Agent";
    public const string DefaultApiBaseUrl = @"https://localhost:8000";
    /// <summary>
    /// Verbatim strings keep the Windows backslashes literal; each path is relative and points into
    /// the embedded subfolder.
    /// </summary>
    public const string EmbeddedRealtimeCollector = @"embedded\01_realtime_collect.sql";
    public const string EmbeddedDailyCollector = @"embedded\02_daily_collect.sql";
    public const string EmbeddedWeeklyCollector = @"embedded\03_weekly_collect.sql";
    public const string EmbeddedMonthlyCollector = @"embedded\04_monthly_collect.sql";
}
