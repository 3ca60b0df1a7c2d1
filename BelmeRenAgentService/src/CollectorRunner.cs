/*
 * Runs the scheduled SQL Server collection scripts and returns their XML output as one compact
 * string. Each public Run method passes a schedule name and its optional flags to RunAsync.
 * RunAsync gets the script through LoadCollectorSqlAsync, fills the $(...) placeholders, executes
 * the script and serializes the XML it returns. Scripts come first from an in-memory map of
 * releases, which CacheCollectorSqlAsync admits only after VerifyPackage passes and the version is
 * not older. Otherwise they come from files in the application's embedded folder. One lock guards
 * the shared map, and every read of it verifies the package again.
 */
using BelmeRen.Agent.Service.Api;
using BelmeRen.Agent.Service.Infrastructure;
using Microsoft.Data.SqlClient;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BelmeRen.Agent.Service;

public sealed class CollectorRunner
{
    /// <summary>
    /// One of the key ids VerifyPackage accepts, compared ordinally with the release's
    /// SigningKeyId.
    /// </summary>
    private const string SigningKeyId = "belmeren-collector-rsa-2026-01";
    /// <summary>
    /// The release's algorithm label must equal this text exactly, and the check itself always uses
    /// SHA-256 with PSS padding.
    /// </summary>
    private const string SignatureAlgorithm = "RSA-PSS-SHA256";
    private readonly AgentConfigStore _store;
    /// <summary>
    /// Holds the latest accepted release per collector type, keyed case-insensitively, and is only
    /// touched while _memoryCacheLock is held.
    /// </summary>
    private readonly Dictionary<string, CollectorCachePackage> _memoryCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _memoryCacheLock = new();

    public CollectorRunner(AgentConfigStore store)
    {
        _store = store;
        // Removes every legacy cache file at startup, so only the in-memory map holds collector
        // state.
        DeleteLegacyDiskCache();
    }

    public Task<string> RunRealtimeAsync(AgentConfig config, CancellationToken cancellationToken) =>
        RunAsync("realtime", config, cancellationToken);

    /// <summary>
    /// Each flag replaces a matching $(Name) placeholder in the daily script with 1 or 0.
    /// </summary>
    public Task<string> RunDailyAsync(AgentConfig config, DailyOptionalCollectionPolicy options, CancellationToken cancellationToken) =>
        RunAsync("daily", config, cancellationToken, new Dictionary<string, bool>
        {
            ["CollectErrorLog"] = options.ErrorLog,
            ["CollectDiskFree"] = options.DiskFree,
            ["CollectLogUsage"] = options.LogUsage,
            ["CollectVlf"] = options.Vlf
        });

    public Task<string> RunWeeklyAsync(AgentConfig config, WeeklyOptionalCollectionPolicy options, CancellationToken cancellationToken) =>
        RunAsync("weekly", config, cancellationToken, new Dictionary<string, bool>
        {
            ["CollectStatistics"] = options.Statistics,
            ["CollectIndexFragmentation"] = options.IndexFragmentation
        });

    /// <summary>
    /// Log usage, VLF, tempdb and lock escalation each follow the monthly policy's own flag.
    /// </summary>
    public Task<string> RunMonthlyAsync(AgentConfig config, MonthlyOptionalCollectionPolicy options, CancellationToken cancellationToken) =>
        RunAsync("monthly", config, cancellationToken, new Dictionary<string, bool>
        {
            ["CollectLogUsage"] = options.LogUsage,
            ["CollectVlf"] = options.Vlf,
            ["CollectTempDb"] = options.TempDb,
            ["CollectLockEscalation"] = options.LockEscalation
        });

    public async Task<string[]> GetUserDatabasesAsync(AgentConfig config, CancellationToken cancellationToken)
    {
        await using var connection = new SqlConnection(ConnectionStringFactory.Build(config));
        await connection.OpenAsync(cancellationToken);
        // A database_id above 4 skips the system databases, and only ONLINE ones are returned,
        // sorted by name. An instance with no such database gives an empty array.
        await using var command = new SqlCommand(
            "SELECT name FROM sys.databases WHERE database_id > 4 AND state_desc = 'ONLINE' ORDER BY name;",
            connection)
        {
            CommandTimeout = config.DefaultCommandTimeoutSeconds
        };
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var names = new List<string>();
        while (await reader.ReadAsync(cancellationToken))
        {
            names.Add(reader.GetString(0));
        }
        return names.ToArray();
    }

    private async Task<string> RunAsync(
        string collectorType,
        AgentConfig config,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<string, bool>? options = null)
    {
        var sql = await LoadCollectorSqlAsync(collectorType, cancellationToken);
        if (options is not null)
        {
            // Does an ordinal replace of each $(Key) with 1 or 0, and placeholders with no entry
            // in options stay in the text unchanged.
            foreach (var option in options)
            {
                sql = sql.Replace($"$({option.Key})", option.Value ? "1" : "0", StringComparison.Ordinal);
            }
        }
        var dbFilterPredicate = "";
        var dbFilterPredicateD = "";
        var dbFilterPredicateMf = "";
        // For example, "Sales, hr%" yields AND (DB_NAME(database_id) = 'Sales' OR
        // DB_NAME(database_id) LIKE 'hr%'), plus the same text with the d. and mf. prefixes for
        // the two aliased variants.
        if (!string.IsNullOrEmpty(config.IncludeDatabases))
        {
            var dbNames = config.IncludeDatabases.Split(',', StringSplitOptions.RemoveEmptyEntries);
            var predicates    = new List<string>();
            var predicatesD   = new List<string>();
            var predicatesMf  = new List<string>();
            foreach (var db in dbNames)
            {
                // Doubles single quotes so ab'c becomes 'ab''c' inside the T-SQL literal, and a
                // percent sign switches the test from = to LIKE.
                var escaped = db.Trim().Replace("'", "''");
                if (escaped.Contains('%'))
                {
                    predicates.Add($"DB_NAME(database_id) LIKE '{escaped}'");
                    predicatesD.Add($"DB_NAME(d.database_id) LIKE '{escaped}'");
                    predicatesMf.Add($"DB_NAME(mf.database_id) LIKE '{escaped}'");
                }
                else
                {
                    predicates.Add($"DB_NAME(database_id) = '{escaped}'");
                    predicatesD.Add($"DB_NAME(d.database_id) = '{escaped}'");
                    predicatesMf.Add($"DB_NAME(mf.database_id) = '{escaped}'");
                }
            }
            // When no predicate was built, all three filters stay empty and their placeholders are
            // replaced by nothing.
            if (predicates.Count > 0)
            {
                dbFilterPredicate   = $"AND ({string.Join(" OR ", predicates)})";
                dbFilterPredicateD  = $"AND ({string.Join(" OR ", predicatesD)})";
                dbFilterPredicateMf = $"AND ({string.Join(" OR ", predicatesMf)})";
            }
        }
        // The closing parenthesis in each token stops $(IncludeDatabasesFilter) from matching the
        // _d and _mf tokens, so these four replacements can run in any order.
        sql = sql.Replace("$(IncludeDatabasesFilter)", dbFilterPredicate, StringComparison.Ordinal);
        sql = sql.Replace("$(IncludeDatabasesFilter_d)", dbFilterPredicateD, StringComparison.Ordinal);
        sql = sql.Replace("$(IncludeDatabasesFilter_mf)", dbFilterPredicateMf, StringComparison.Ordinal);
        // The flag follows the raw setting being non-empty, not the number of predicates built.
        sql = sql.Replace("$(IncludeDatabasesFilterActiveFlag)", string.IsNullOrEmpty(config.IncludeDatabases) ? "0" : "1", StringComparison.Ordinal);
        await using var connection = new SqlConnection(ConnectionStringFactory.Build(config));
        await connection.OpenAsync(cancellationToken);
        await using var command = new SqlCommand(sql, connection)
        {
            CommandTimeout = config.DefaultCommandTimeoutSeconds
        };
        // The script must return its result as XML, and loading it into an XDocument then saving
        // without formatting gives a single-line string.
        using var reader = await command.ExecuteXmlReaderAsync(cancellationToken);
        var payload = await XDocument.LoadAsync(reader, LoadOptions.None, cancellationToken);
        return payload.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// A cache hit is verified again on every read, and a failure throws rather than falling back
    /// to the bundled file.
    /// </summary>
    public async Task<string> LoadCollectorSqlAsync(string collectorType, CancellationToken cancellationToken)
    {
        lock (_memoryCacheLock)
        {
            if (_memoryCache.TryGetValue(collectorType, out var package))
            {
                VerifyPackage(package, collectorType);
                return package.Sql;
            }
        }
        // Bundled scripts exist only for these four types and are read as plain text from the
        // application directory. Any other type, or a missing file, ends in FileNotFoundException.
        var embeddedName = collectorType switch
        {
            "realtime" => AgentConstants.EmbeddedRealtimeCollector,
            "daily" => AgentConstants.EmbeddedDailyCollector,
            "weekly" => AgentConstants.EmbeddedWeeklyCollector,
            "monthly" => AgentConstants.EmbeddedMonthlyCollector,
            _ => null
        };
        if (embeddedName is not null)
        {
            var embeddedPath = Path.Combine(AppContext.BaseDirectory, embeddedName.Replace('\\', Path.DirectorySeparatorChar));
            if (File.Exists(embeddedPath))
            {
                return await File.ReadAllTextAsync(embeddedPath, cancellationToken);
            }
        }
        throw new FileNotFoundException("Collector SQL not found: " + collectorType);
    }

    public async Task CacheCollectorSqlAsync(CollectorSqlResponse release, CancellationToken cancellationToken)
    {
        // Yields first, so the verification and locking below run after the caller already holds
        // the task.
        await Task.Yield();
        var package = new CollectorCachePackage(
            release.CollectorType,
            release.Version,
            release.Checksum,
            release.Signature,
            release.SigningKeyId,
            release.SignatureAlgorithm,
            release.Sql);
        // Verifies the new release outside the lock, because that step reads the key file and
        // checks the RSA signature.
        VerifyPackage(package, release.CollectorType);
        lock (_memoryCacheLock)
        {
            if (_memoryCache.TryGetValue(release.CollectorType, out var current))
            {
                VerifyPackage(current, release.CollectorType);
                // Versions compare numerically by component, so 1111.22.33.10 is newer than
                // 1111.22.33.5. An older release throws. An equal version must carry the same
                // checksum and is then left as it is, which skips the disk cleanup below.
                var comparison = CompareVersions(release.Version, current.Version);
                if (comparison < 0)
                {
                    throw new InvalidOperationException("Collector downgrade rejected: " + release.CollectorType);
                }
                if (comparison == 0 && !release.Checksum.Equals(current.Checksum, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Collector same-version content change rejected: " + release.CollectorType);
                }
                if (comparison == 0)
                {
                    return;
                }
            }
            _memoryCache[release.CollectorType] = package;
        }
        // Runs outside the lock and removes only this type's two legacy files.
        DeleteLegacyDiskCache(release.CollectorType);
    }

    /// <summary>
    /// Reports only packages that still pass verification, so the map can hold entries that this
    /// result leaves out.
    /// </summary>
    public Task<IReadOnlyDictionary<string, string>> GetAppliedCollectorVersionsAsync(CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        lock (_memoryCacheLock)
        {
            foreach (var (collectorType, package) in _memoryCache)
            {
                try
                {
                    VerifyPackage(package, collectorType);
                    result[collectorType] = package.Version;
                }
                catch (Exception)
                {
                    // Ignore any cached package that fails verification.
                }
            }
        }
        return Task.FromResult<IReadOnlyDictionary<string, string>>(result);
    }

    private string GetCachePath(string collectorType) =>
        Path.Combine(_store.CacheDirectory, collectorType + ".collector.json");

    /// <summary>
    /// With a type, targets that type's .collector.json and .sql files. With null, scans the cache
    /// folder for every file IsLegacyCollectorCache matches. Delete failures are swallowed.
    /// </summary>
    private void DeleteLegacyDiskCache(string? collectorType = null)
    {
        if (!Directory.Exists(_store.CacheDirectory))
        {
            return;
        }

        IEnumerable<string> paths;
        if (collectorType is not null)
        {
            paths = new[]
            {
                GetCachePath(collectorType),
                Path.Combine(_store.CacheDirectory, collectorType + ".sql")
            };
        }
        else
        {
            paths = Directory.GetFiles(_store.CacheDirectory, "*.*")
                .Where(IsLegacyCollectorCache);
        }

        foreach (var path in paths)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
                // Do not depend on local disk cache files as runtime state.
            }
        }
    }

    /// <summary>
    /// Matches any *.collector.json file and the four plain per-type .sql names, ignoring case.
    /// </summary>
    private static bool IsLegacyCollectorCache(string path)
    {
        var name = Path.GetFileName(path);
        if (name.EndsWith(".collector.json", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return name.Equals("realtime.sql", StringComparison.OrdinalIgnoreCase)
            || name.Equals("daily.sql", StringComparison.OrdinalIgnoreCase)
            || name.Equals("weekly.sql", StringComparison.OrdinalIgnoreCase)
            || name.Equals("monthly.sql", StringComparison.OrdinalIgnoreCase);
    }

    private static int CompareVersions(string left, string right)
    {
        var leftParsed = ParseCollectorVersion(left);
        var rightParsed = ParseCollectorVersion(right);
        // Version.CompareTo returns a negative value when left is older and zero when the two are
        // equal.
        return leftParsed.CompareTo(rightParsed);
    }

    private static Version ParseCollectorVersion(string value)
    {
        // Accepts exactly four all-digit parts of four, two and two characters, then a revision
        // with no leading zero. Both 1111.22.33.05 and 1111.2.33.5 throw, and so does a part too
        // large for int.
        var parts = value.Split('.');
        if (parts.Length != 4
            || parts[0].Length != 4
            || parts[1].Length != 2
            || parts[2].Length != 2
            || (parts[3].Length > 1 && parts[3][0] == '0')
            || parts.Any(component => component.Length == 0 || component.Any(character => character is < '0' or > '9') || !int.TryParse(component, out _))
            || !Version.TryParse(value, out var parsed)
            || parsed.Revision < 0)
        {
            throw new InvalidOperationException("Invalid collector version; expected numeric YYYY.MM.DD.REVISION: " + value);
        }
        return parsed;
    }

    /// <summary>
    /// Only CRLF pairs become LF, and a lone CR is kept.
    /// </summary>
    private static string NormalizeLineEndings(string value) => value.Replace("\r\n", "\n", StringComparison.Ordinal);

    /// <summary>
    /// Checks run in order: type, checksum, key id, algorithm label, then signature, and the first
    /// failure throws InvalidOperationException. A signature that is not valid base64 throws
    /// FormatException instead. The public key file is read again on every call.
    /// </summary>
    private static void VerifyPackage(CollectorCachePackage package, string expectedCollectorType)
    {
        var sql = NormalizeLineEndings(package.Sql);
        // Hashing the normalized text lets a script with CRLF line endings match a checksum made
        // over LF text.
        var checksum = Sha256Hex(sql);
        if (package.CollectorType != expectedCollectorType)
        {
            throw new InvalidOperationException("Collector type mismatch: " + expectedCollectorType);
        }
        if (!package.Checksum.Equals(checksum, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Collector checksum mismatch: " + expectedCollectorType);
        }
        if (package.SigningKeyId != SigningKeyId && package.SigningKeyId != "dev-key-1")
        {
            throw new InvalidOperationException("Unknown collector signing key: " + package.SigningKeyId);
        }
        if (package.SignatureAlgorithm != SignatureAlgorithm)
        {
            throw new InvalidOperationException("Unsupported collector signature algorithm: " + package.SignatureAlgorithm);
        }
        var pemPath = Path.Combine(AppContext.BaseDirectory, "embedded", "collector_signing_public.pem");
        using var rsa = RSA.Create();
        rsa.ImportFromPem(File.ReadAllText(pemPath));
        var signature = Convert.FromBase64String(package.Signature);
        // Signs over the recomputed lowercase hex checksum rather than the stored one, so a
        // signature only verifies if it was made over lowercase hex.
        var payload = SignaturePayload(package.CollectorType, package.Version, checksum, sql);
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
        {
            throw new InvalidOperationException("Collector signature mismatch: " + expectedCollectorType);
        }
    }

    private static byte[] SignaturePayload(string collectorType, string version, string checksum, string sql)
    {
        // Joins five fields with LF, led by a fixed label line, and the script part is the
        // LF-normalized text passed in.
        var payload = $"BelmeRen-Collector-v1\n{collectorType}\n{version}\n{checksum}\n{sql}";
        return Encoding.UTF8.GetBytes(payload);
    }

    /// <summary>
    /// Returns 64 lowercase hex characters of the SHA-256 of the UTF-8 bytes after CRLF
    /// normalization, so other code can compute the same value.
    /// </summary>
    public static string Sha256Hex(string value)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(NormalizeLineEndings(value)));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Holds a release's fields as received, and VerifyPackage checks them each time the package is
    /// stored or read.
    /// </summary>
    private sealed record CollectorCachePackage(
        string CollectorType,
        string Version,
        string Checksum,
        string Signature,
        string SigningKeyId,
        string SignatureAlgorithm,
        string Sql);
}
