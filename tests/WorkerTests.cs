/*
 * The agent's cycle, run by the service's own host against both stand-ins with the realtime
 * interval cut to one second. One run of two cycles serves the first group of tests; the due-date
 * and failing-collector test and the offline queue's test, which stops and restarts the cloud
 * stand-in, each have a run of their own.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using BelmeRen.Agent.Service;
using ServiceStore = BelmeRen.Agent.Service.Infrastructure.AgentConfigStore;

namespace BelmeRen.Agent.Tests;

/// <summary>
/// Shared by the WorkerTests class: the service runs until the cloud has kept two heartbeats, then
/// the using kills it, so the tests only read what was kept.
/// </summary>
public sealed class AgentRun : IAsyncLifetime
{
    public StandIns StandIns { get; } = new();

    public async Task InitializeAsync()
    {
        UseOneSecondInterval(StandIns);
        await StandIns.StartCloudAsync();
        // A licence key is set so the cycle has a licence to check; the cloud refuses it, which
        // RefusedLicence_IsTheHeartbeatsLastError_AndTheCycleGoesOn reads back from the heartbeat.
        StandIns.WriteConfig(licenceKey: "any-licence-key");
        using var service = StandIns.RunService();
        await StandIns.WaitForAsync(() => StandIns.Kept("heartbeat").Length >= 2, "two heartbeats", service);
    }

    public async Task DisposeAsync() => await StandIns.DisposeAsync();

    public static void UseOneSecondInterval(StandIns standIns)
    {
        var path = Path.Combine(standIns.Files, "schedule.json");
        var schedule = JsonNode.Parse(File.ReadAllText(path))!;
        // Only the first schedule entry's interval_seconds is changed, to 1 second.
        schedule["schedules"]![0]!["interval_seconds"] = 1;
        File.WriteAllText(path, schedule.ToJsonString());
    }
}

/// <summary>
/// xUnit creates one AgentRun for all tests in this class and injects it, so they all inspect the
/// same run.
/// </summary>
public sealed class WorkerTests(AgentRun run) : IClassFixture<AgentRun>
{
    private StandIns StandIns => run.StandIns;

    [Fact]
    public void Cycle_SendsRealtimePayloadWithMatchingChecksum_TheDatabaseList_AndAHeartbeatWithAppliedVersions()
    {
        var realtime = StandIns.Kept("telemetry-realtime").First();
        // The checksum sent must be the SHA-256 hex of the payload_xml text.
        Assert.Equal(CollectorRunner.Sha256Hex(realtime.GetProperty("payload_xml").GetString()!), realtime.GetProperty("payload_checksum").GetString());
        Assert.Equal(StandIns.Databases, StandIns.Kept("databases").First().GetProperty("databases").Deserialize<string[]>());

        var heartbeat = StandIns.Kept("heartbeat").First();
        Assert.True(heartbeat.GetProperty("sql_server_reachable").GetBoolean());
        // The expected policy, schedule and collector versions are those in the stub files copied
        // into Files.
        Assert.Equal(3, heartbeat.GetProperty("applied_policy_version").GetInt32());
        Assert.Equal("2", heartbeat.GetProperty("applied_schedule_version").GetString());
        Assert.Equal("2026.12.01.1", heartbeat.GetProperty("applied_collector_versions").GetProperty("realtime").GetString());
        Assert.Equal("ok", heartbeat.GetProperty("settings_sync_status").GetString());
    }

    [Fact]
    public void SecondCycleSameDay_SendsNoSecondDailyPayload_AndConfigKeepsTheDate()
    {
        Assert.True(StandIns.Kept("telemetry-realtime").Length >= 2);
        // Realtime ran at least twice, yet daily, weekly and monthly each ran once, so a second
        // cycle does not repeat them.
        Assert.Single(StandIns.Kept("telemetry-daily"));
        Assert.Single(StandIns.Kept("telemetry-weekly"));
        Assert.Single(StandIns.Kept("telemetry-monthly"));
        // The daily date is stored as a local yyyy-MM-dd string and read back from config.json.
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), AgentConfigStore.Load().LastDailyCollectedDate);
    }

    [Fact]
    public void RefusedLicence_IsTheHeartbeatsLastError_AndTheCycleGoesOn()
    {
        var heartbeat = StandIns.Kept("heartbeat").First();

        // A refused licence sets the heartbeat status to error while realtime telemetry still gets
        // sent.
        Assert.Equal("error", heartbeat.GetProperty("status").GetString());
        Assert.Contains(CloudApiStandIn.LicenceRefusal, heartbeat.GetProperty("last_error").GetString());
        Assert.NotEmpty(StandIns.Kept("telemetry-realtime"));
    }

    [Fact]
    public void MonthlyPolicyFlags_ReachTheBatch()
    {
        var payload = StandIns.Kept("telemetry-monthly").Single().GetProperty("payload_xml").GetString()!;
        var batch = XElement.Parse(payload).Value;

        // stubs/CloudApi/policy.json: log_usage and tempdb on, vlf and lock_escalation off.
        Assert.Contains("@CollectLogUsage bit = 1;", batch);
        Assert.Contains("@CollectVlf bit = 0;", batch);
        Assert.Contains("@CollectTempDb bit = 1;", batch);
        Assert.Contains("@CollectLockEscalation bit = 0;", batch);
    }
}

public sealed class CollectionRuleTests
{
    [Fact]
    public async Task CollectionsNotDue_AreSkipped_AndAFailingCollectorIsTheLastError_AndIsTriedAgain()
    {
        await using var standIns = new StandIns();
        AgentRun.UseOneSecondInterval(standIns);
        Directory.CreateDirectory(Path.Combine(standIns.Files, "collectors", "daily"));
        // Replaces the daily collector SQL that the cloud serves with text that fails when run.
        File.WriteAllText(Path.Combine(standIns.Files, "collectors", "daily", "2026.12.01.1.sql"), "SELEC broken FROM");
        await standIns.StartCloudAsync();
        var config = standIns.WriteConfig();
        // Six days ago must count as not yet due for weekly, and the first of this month as
        // already collected for the month.
        config.LastWeeklyCollectedDate = DateTime.Today.AddDays(-6).ToString("yyyy-MM-dd");
        config.LastMonthlyCollectedDate = DateTime.Today.ToString("yyyy-MM-01");
        AgentConfigStore.Save(config);
        using var service = StandIns.RunService();
        await StandIns.WaitForAsync(() => standIns.Kept("heartbeat").Length >= 2, "two heartbeats", service);

        Assert.Empty(standIns.Kept("telemetry-weekly"));
        Assert.Empty(standIns.Kept("telemetry-monthly"));
        Assert.Empty(standIns.Kept("telemetry-daily"));
        Assert.NotEmpty(standIns.Kept("telemetry-realtime"));
        // A failed daily run leaves the date unset, so the next cycle tries daily again; both of
        // the first two heartbeats report the failure.
        Assert.Null(AgentConfigStore.Load().LastDailyCollectedDate);
        Assert.All(standIns.Kept("heartbeat").Take(2), heartbeat => Assert.StartsWith("daily collection failed", heartbeat.GetProperty("last_error").GetString()));
    }
}

public sealed class OfflineQueueTests
{
    [Fact]
    public async Task PayloadWhileCloudIsDown_IsQueuedEncrypted_AndArrivesAfterItIsBack()
    {
        await using var standIns = new StandIns();
        AgentRun.UseOneSecondInterval(standIns);
        await standIns.StartCloudAsync();
        standIns.WriteConfig();
        using var service = StandIns.RunService();
        // Waiting for the first heartbeat ensures the service is running before the cloud goes
        // down.
        await StandIns.WaitForAsync(() => standIns.Kept("heartbeat").Length >= 1, "the first heartbeat", service);

        await standIns.StopCloudAsync();
        // The offline queue is a SQLite file at the service store's QueuePath.
        var queuePath = new ServiceStore().QueuePath;
        // Opens a fresh connection for each query and returns the scalar result as text, or an
        // empty string when it converts to null.
        string Query(string sql)
        {
            using var connection = new SqliteConnection($"Data Source={queuePath}");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            return Convert.ToString(command.ExecuteScalar()) ?? "";
        }

        await StandIns.WaitForAsync(() => Query("SELECT COUNT(*) FROM outbound_queue") != "0", "a queued payload", service);
        var stored = Query("SELECT payload_xml FROM outbound_queue ORDER BY id LIMIT 1");
        // The stored value is the prefix dpapi:v1: followed by protected text, with no plaintext
        // XML.
        Assert.StartsWith("dpapi:v1:", stored);
        Assert.DoesNotContain("<batch>", stored);
        // Removing the prefix leaves text that DpapiProtector.Unprotect turns back into the queued
        // payload.
        var queued = DpapiProtector.Unprotect(stored["dpapi:v1:".Length..]);

        // The failed retry pushed the row back a minute; the test makes it due again at once.
        Query("UPDATE outbound_queue SET next_retry_at = '2000-01-01T00:00:00.0000000+00:00'");
        // The cloud restarts on the same CloudPort, so the service's configured URL stays valid.
        await standIns.StartCloudAsync();
        // A row leaves the queue only once its upload succeeded.
        await StandIns.WaitForAsync(() => Query("SELECT COUNT(*) FROM outbound_queue") == "0", "the queue to empty", service);
        // The queued payload must arrive with its XML unchanged.
        Assert.Contains(standIns.Kept("telemetry-realtime"), kept => kept.GetProperty("payload_xml").GetString() == queued);
    }
}
