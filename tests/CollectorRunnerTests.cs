/*
 * The collector runner as the service creates it, against the SQL Server stand-in, which answers a
 * batch with <batch> holding the text it received; and the collector release cache, with releases
 * from the cloud stand-in and ones signed here through its signing with the same development key.
 */
using System.Xml.Linq;
using BelmeRen.Agent.Service;
using ServiceStore = BelmeRen.Agent.Service.Infrastructure.AgentConfigStore;

namespace BelmeRen.Agent.Tests;

public sealed class CollectorRunnerTests
{
    [Fact]
    public async Task DailyRun_SendsItsBatchWithEveryPlaceholderFilled_AndReturnsTheXml()
    {
        await using var standIns = new StandIns();
        var config = standIns.Config();
        // Two entries, one exact name and one containing %, are expected to become an equality
        // test and a LIKE test joined by OR, for both the d and mf aliases checked below.
        config.IncludeDatabases = "Sales, hr%";
        var runner = new CollectorRunner(new ServiceStore());

        // The flags true, false, true, false show up in the batch below as 1, 0, 1, 0 for error
        // log, disk free, log usage and VLF.
        var payload = await runner.RunDailyAsync(config, new DailyOptionalCollectionPolicy(true, false, true, false), CancellationToken.None);

        var batch = XElement.Parse(payload).Value;
        // No leftover $( means every placeholder in the daily batch was substituted.
        Assert.DoesNotContain("$(", batch);
        Assert.Contains("@CollectErrorLog bit = 1;", batch);
        Assert.Contains("@CollectDiskFree bit = 0;", batch);
        Assert.Contains("@CollectLogUsage bit = 1;", batch);
        Assert.Contains("@CollectVlf bit = 0;", batch);
        Assert.Contains("AND (DB_NAME(d.database_id) = 'Sales' OR DB_NAME(d.database_id) LIKE 'hr%')", batch);
        Assert.Contains("AND (DB_NAME(mf.database_id) = 'Sales' OR DB_NAME(mf.database_id) LIKE 'hr%')", batch);
    }

    [Fact]
    public async Task UserDatabases_ComeFromTheServer()
    {
        await using var standIns = new StandIns();

        var names = await new CollectorRunner(new ServiceStore()).GetUserDatabasesAsync(standIns.Config(), CancellationToken.None);

        Assert.Equal(StandIns.Databases, names);
    }

    [Fact]
    public async Task SignedRelease_IsCachedAndServed_AndTamperedUnsignedOlderOrChangedOnesAreRefused()
    {
        await using var standIns = new StandIns();
        await standIns.StartCloudAsync();
        var config = standIns.Config();
        var api = new AgentApiClient();
        var runner = new CollectorRunner(new ServiceStore());
        // Single() fails the test if the manifest lists anything other than exactly one collector.
        var item = (await api.GetCollectorManifestAsync(config, CancellationToken.None)).Collectors.Single();
        var release = await api.GetCollectorSqlAsync(config, item.CollectorType, item.Version, CancellationToken.None);

        // Caching stores the release; LoadCollectorSqlAsync and GetAppliedCollectorVersionsAsync
        // then read back from that same cache.
        await runner.CacheCollectorSqlAsync(release, CancellationToken.None);

        Assert.Equal(release.Sql, await runner.LoadCollectorSqlAsync("realtime", CancellationToken.None));
        Assert.Equal(item.Version, (await runner.GetAppliedCollectorVersionsAsync(CancellationToken.None))["realtime"]);
        // Keeps the served checksum and signature but alters the SQL, so they no longer match the
        // content.
        var tampered = release with { Sql = release.Sql + "\nSELECT 1;" };
        // unsigned drops the signature and key id; older carries a lower version than the cached
        // one; changed reuses the cached version with different SQL.
        var unsigned = Sign(release.Sql + "\nSELECT 2;", "2026.12.02.1", standIns) with { Signature = null!, SigningKeyId = null! };
        var older = Sign(release.Sql, "2026.11.30.1", standIns);
        var changed = Sign(release.Sql + "\nSELECT 3;", item.Version, standIns);
        foreach (var refused in new[] { tampered, unsigned, older, changed })
        {
            // Each refusal must throw InvalidOperationException, and the final assertion checks
            // that none of them replaced the cached SQL.
            await Assert.ThrowsAsync<InvalidOperationException>(() => runner.CacheCollectorSqlAsync(refused, CancellationToken.None));
        }

        Assert.Equal(release.Sql, await runner.LoadCollectorSqlAsync("realtime", CancellationToken.None));
    }

    private static CollectorSqlResponse Sign(string sql, string version, StandIns standIns)
    {
        var (checksum, signature) = CloudApiStandIn.Sign("realtime", version, sql, File.ReadAllText(Path.Combine(standIns.Files, "collector_signing_private.pem")));
        return new CollectorSqlResponse("realtime", version, checksum, signature, "dev-key-1", "RSA-PSS-SHA256", sql);
    }
}
