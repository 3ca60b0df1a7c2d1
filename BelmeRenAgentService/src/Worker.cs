/*
 * The agent's cycle, run until the host stops. Each cycle loads config.json, verifies the licence,
 * syncs policy, schedule and collector releases, sends the database inventory, runs the collections
 * that are due, flushes the offline queue, saves the config when it changed and sends a heartbeat,
 * then waits the realtime schedule's interval. A failing step is logged and becomes the cycle's last
 * error; the steps after it still run.
 */
using System.Globalization;
using System.Text.Json;
using BelmeRen.Agent.Service.Api;
using BelmeRen.Agent.Service.Infrastructure;

namespace BelmeRen.Agent.Service;

/// <summary>
/// A single instance serves the whole run. The host starts ExecuteAsync once and cancels its token
/// on shutdown, and the synced policy and schedule in the fields below carry over from one cycle to
/// the next.
/// </summary>
public sealed class Worker : BackgroundService
{
    /// <summary>
    /// The wait between cycles while no schedule has synced or the schedule has no "realtime" item.
    /// </summary>
    private const int DefaultIntervalSeconds = 60;
    /// <summary>
    /// The row count handed to GetDue on each flush.
    /// </summary>
    private const int FlushBatchSize = 100;
    /// <summary>
    /// The shape of the stored daily, weekly and monthly collected dates, written and parsed with
    /// the invariant culture; a stored value in any other shape parses as null and counts as never
    /// collected.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";
    private readonly AgentConfigStore _store;
    private readonly OfflineQueue _queue;
    private readonly AgentApiClient _api;
    private readonly CollectorRunner _runner;
    private readonly ILogger<Worker> _logger;
    /// <summary>
    /// The last policy and schedule that synced; a failed sync leaves them in use.
    /// </summary>
    private AgentPolicyResponse? _policy;
    /// <summary>
    /// Null until the first successful sync; until then IsScheduled lets every collection run and
    /// the cycle waits the default interval.
    /// </summary>
    private AgentScheduleResponse? _schedule;

    public Worker(AgentConfigStore store, OfflineQueue queue, AgentApiClient api, CollectorRunner runner, ILogger<Worker> logger)
    {
        _store = store;
        _queue = queue;
        _api = api;
        _runner = runner;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The catch filter lets an exception raised after a stop was requested leave the loop; any
        // other failure is logged and the next cycle still follows the wait.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await RunCycleAsync(stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "Agent cycle failed");
            }

            // The realtime item's IntervalSeconds sets the pace: 300 gives one cycle every five
            // minutes plus the cycle's own run time. A stop request cancels the delay, which ends
            // ExecuteAsync.
            await Task.Delay(TimeSpan.FromSeconds(ScheduleItem("realtime")?.IntervalSeconds ?? DefaultIntervalSeconds), stoppingToken);
        }
    }

    private async Task RunCycleAsync(CancellationToken cancellationToken)
    {
        // The config is reloaded from disk every cycle, so the next cycle picks up edits saved by
        // the settings window. The JSON snapshot lets the end of the cycle save only when a step
        // changed something.
        var config = _store.Load();
        var loaded = JsonSerializer.Serialize(config);
        string? lastError = null;

        // Runs one step and returns false on failure. Each failure overwrites lastError, so when
        // licence verification and the inventory both fail, the heartbeat reports the inventory's
        // message. Exceptions raised during a stop are not caught, so they end the cycle.
        async Task<bool> Step(string name, Func<Task> action)
        {
            try
            {
                await action();
                return true;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "{Step} failed", name);
                lastError = $"{name} failed: {ex.Message}";
                return false;
            }
        }

        await Step("Licence verification", async () =>
        {
            var licence = await _api.VerifyLicenseAsync(config, cancellationToken);
            // A null answer or a null id keeps the stored value.
            config.CustomerId = licence?.CustomerId ?? config.CustomerId;
            config.AgentId = licence?.AgentId ?? config.AgentId;
            config.ServerId = licence?.ServerId ?? config.ServerId;
        });

        var synced = await Step("Settings sync", () => SyncSettingsAsync(config, cancellationToken));
        // This time is taken whether or not the sync succeeded. The error is captured right away,
        // so failures in later steps do not end up in the settings status.
        var settingsSyncedAt = DateTime.Now;
        var settingsSyncError = synced ? null : lastError;

        var databases = Array.Empty<string>();
        // databases stays empty when the inventory fails, and the heartbeat reports the
        // inventory's success as SQL reachability.
        var sqlReachable = await Step("Database inventory", async () => databases = await _runner.GetUserDatabasesAsync(config, cancellationToken));
        if (sqlReachable)
        {
            await Step("Database list upload", () => _api.SendDatabasesAsync(config, databases, cancellationToken));
        }

        // Collections need a policy from this or an earlier cycle and a server id, which every
        // queued row is filed under.
        if (_policy is { } policy && config.ServerId is { } serverId)
        {
            // A failed upload does not fail the step: the payload goes to the offline queue and
            // the step still returns true, so the collection counts as done. A failing collector
            // run does fail the step, queues nothing and leaves the date unchanged, so it is
            // retried next cycle.
            Task<bool> Collect(string collectType, Func<Task<string>> run) => Step($"{collectType} collection", async () =>
            {
                var payload = await run();
                var checksum = CollectorRunner.Sha256Hex(payload);
                try
                {
                    await _api.UploadTelemetryAsync(config, collectType, payload, checksum, cancellationToken);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    _logger.LogWarning(ex, "Upload of the {CollectType} payload failed; it waits in the offline queue", collectType);
                    _queue.Enqueue(serverId, collectType, $"/api/v1/telemetry/{collectType}", payload, checksum);
                }
            });

            var today = DateTime.Today;
            var todayText = today.ToString(DateFormat, CultureInfo.InvariantCulture);
            // Realtime has no date gate and runs on every cycle in which it is enabled.
            if (policy.CollectRealtime && IsScheduled("realtime"))
            {
                await Collect("realtime", () => _runner.RunRealtimeAsync(config, cancellationToken));
            }

            // The && chain runs Collect only after the earlier checks pass, and the date is
            // stamped only when Collect returned true, so daily runs at most once per local
            // calendar day.
            if (policy.CollectDaily && IsScheduled("daily") && config.LastDailyCollectedDate != todayText
                && await Collect("daily", () => _runner.RunDailyAsync(config, policy.DailyOptional, cancellationToken)))
            {
                config.LastDailyCollectedDate = todayText;
            }

            // A missing or unparseable date compares as false and so lets the collection run. For
            // a last run on the 1st, today the 8th gives a cut-off of the 1st; 1st > 1st is false,
            // so it runs. On the 7th the cut-off is the day before the 1st, so it waits.
            if (policy.CollectWeekly && IsScheduled("weekly") && !(ParseDate(config.LastWeeklyCollectedDate) > today.AddDays(-7))
                && await Collect("weekly", () => _runner.RunWeeklyAsync(config, policy.WeeklyOptional, cancellationToken)))
            {
                config.LastWeeklyCollectedDate = todayText;
            }

            // Skips only when the last date falls in the current year and month, so a run on 31
            // January is followed by one on 1 February.
            if (policy.CollectMonthly && IsScheduled("monthly") && !(ParseDate(config.LastMonthlyCollectedDate) is { } lastMonthly && lastMonthly.Year == today.Year && lastMonthly.Month == today.Month)
                && await Collect("monthly", () => _runner.RunMonthlyAsync(config, policy.MonthlyOptional, cancellationToken)))
            {
                config.LastMonthlyCollectedDate = todayText;
            }
        }

        // Runs even when earlier steps failed.
        await Step("Offline queue flush", () => FlushQueueAsync(config, cancellationToken));

        // A save follows changes to the ids from licence verification, the policy's database list
        // and timeout, or the collected dates.
        if (JsonSerializer.Serialize(config) != loaded)
        {
            _store.Save(config);
        }

        // The schedule's version is the highest of its items' versions.
        var scheduleVersion = _schedule is { Schedules.Length: > 0 } schedule
            ? schedule.Schedules.Max(item => item.Version).ToString(CultureInfo.InvariantCulture)
            : null;
        // The heartbeat sits outside Step, so its own failure is only logged and changes no
        // status; so is a failure to read the applied collector versions inside it. The status
        // sent is "error" when any step failed.
        try
        {
            await _api.SendHeartbeatAsync(
                config,
                lastError is null ? "ok" : "error",
                lastError ?? string.Empty,
                sqlReachable,
                _queue.Count(),
                _policy?.Version,
                scheduleVersion,
                await _runner.GetAppliedCollectorVersionsAsync(cancellationToken),
                settingsSyncedAt,
                synced ? "ok" : "error",
                settingsSyncError,
                cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Heartbeat failed");
        }
    }

    /// <summary>
    /// Applies the policy once both it and the schedule arrived, then caches each enabled collector
    /// release whose version is not the applied one; a refused release is logged and the others go on.
    /// </summary>
    private async Task SyncSettingsAsync(AgentConfig config, CancellationToken cancellationToken)
    {
        // Both are fetched before either field is set, so a failed schedule fetch keeps the
        // previous policy as well.
        var policy = await _api.GetPolicyAsync(config, cancellationToken);
        var schedule = await _api.GetScheduleAsync(config, cancellationToken);
        _policy = policy;
        _schedule = schedule;
        // Replaced by the policy's list on every sync.
        config.IncludeDatabases = policy.MonitoredDatabases;
        // Zero or a negative value keeps the stored timeout.
        if (policy.CommandTimeoutSeconds > 0)
        {
            config.DefaultCommandTimeoutSeconds = policy.CommandTimeoutSeconds;
        }

        // Pruning comes before the early return, so it runs whether or not collector sync is
        // enabled.
        _queue.DeleteOlderThan(TimeSpan.FromDays(policy.OfflineRetentionDays));
        if (!policy.CollectorSqlSyncEnabled)
        {
            return;
        }

        var manifest = await _api.GetCollectorManifestAsync(config, cancellationToken);
        var applied = await _runner.GetAppliedCollectorVersionsAsync(cancellationToken);
        // Disabled manifest entries are skipped; this loop neither fetches nor removes them.
        foreach (var item in manifest.Collectors.Where(item => item.IsEnabled))
        {
            // Any difference in version, higher or lower, fetches that release.
            if (applied.TryGetValue(item.CollectorType, out var version) && version == item.Version)
            {
                continue;
            }

            try
            {
                // A failure in either the fetch or the caching is caught per item, so one bad
                // release does not stop the rest.
                await _runner.CacheCollectorSqlAsync(await _api.GetCollectorSqlAsync(config, item.CollectorType, item.Version, cancellationToken), cancellationToken);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Collector release {CollectorType} {Version} refused", item.CollectorType, item.Version);
            }
        }
    }

    /// <summary>
    /// Sends due rows oldest first; the first failure pushes that row's next try back and ends the
    /// flush for this cycle.
    /// </summary>
    private async Task FlushQueueAsync(AgentConfig config, CancellationToken cancellationToken)
    {
        foreach (var item in _queue.GetDue(FlushBatchSize))
        {
            try
            {
                // A row is marked sent only after its upload returned.
                await _api.UploadTelemetryAsync(config, item.CollectType, item.PayloadXml, item.PayloadChecksum, cancellationToken);
                _queue.MarkSent(item.Id);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Queued {CollectType} payload {Id} not sent", item.CollectType, item.Id);
                // The early return leaves the rest of the batch for the next cycle.
                _queue.MarkFailed(item.Id, item.RetryCount);
                return;
            }
        }
    }

    /// <summary>
    /// A collection without a schedule item runs; one with an item runs only while it is enabled.
    /// </summary>
    private bool IsScheduled(string collectType) => ScheduleItem(collectType)?.IsEnabled ?? true;

    /// <summary>
    /// Matches collectType exactly and case-sensitively. Null when no schedule has synced or the
    /// schedule has no such item.
    /// </summary>
    private AgentScheduleItem? ScheduleItem(string collectType) =>
        _schedule?.Schedules.FirstOrDefault(item => item.CollectType == collectType);

    /// <summary>
    /// Null for null, empty, or any text not in DateFormat.
    /// </summary>
    private static DateTime? ParseDate(string? value) =>
        DateTime.TryParseExact(value, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;
}
