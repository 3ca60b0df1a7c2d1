/*
 * Holds outgoing telemetry in a SQLite table at the store's queue path so sends can be retried
 * later. The constructor creates the table, and every public method opens and closes its own
 * connection. Enqueue encrypts the payload and makes it due at once, and GetDue returns due rows
 * oldest first with the payload decrypted. Callers then either delete a row with MarkSent or push
 * its next attempt back with MarkFailed. DeleteOlderThan purges rows by creation time, whatever
 * their retry state.
 */
using Microsoft.Data.Sqlite;

namespace BelmeRen.Agent.Service.Infrastructure;

/// <summary>
/// One queued row; PayloadXml is the decrypted text, and RetryCount is the stored count before any
/// MarkFailed call.
/// </summary>
public sealed record OfflineQueueItem(
    long Id,
    long ServerId,
    string CollectType,
    string Endpoint,
    string PayloadXml,
    string? PayloadChecksum,
    int RetryCount);

public sealed class OfflineQueue
{
    /// <summary>
    /// Marks payloads stored encrypted; UnprotectPayloadXml uses it to tell them apart from
    /// payloads stored without it.
    /// </summary>
    private const string ProtectedPayloadPrefix = "dpapi:v1:";
    private readonly AgentConfigStore _store;

    public OfflineQueue(AgentConfigStore store)
    {
        _store = store;
        // Runs in the constructor so the table exists before any other method queries it.
        Initialize();
    }

    private void Initialize()
    {
        using var connection = new SqliteConnection($"Data Source={_store.QueuePath}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
CREATE TABLE IF NOT EXISTS outbound_queue (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    server_id INTEGER NOT NULL,
    collect_type TEXT NOT NULL,
    endpoint TEXT NOT NULL,
    payload_xml TEXT NOT NULL,
    payload_checksum TEXT,
    retry_count INTEGER NOT NULL DEFAULT 0,
    next_retry_at TEXT NOT NULL,
    created_at TEXT NOT NULL
);
""";
        command.ExecuteNonQuery();
    }

    public void Enqueue(long serverId, string collectType, string endpoint, string payloadXml, string? checksum)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO outbound_queue (server_id, collect_type, endpoint, payload_xml, payload_checksum, next_retry_at, created_at)
VALUES ($server_id, $collect_type, $endpoint, $payload_xml, $payload_checksum, $next_retry_at, $created_at);
""";
        command.Parameters.AddWithValue("$server_id", serverId);
        command.Parameters.AddWithValue("$collect_type", collectType);
        command.Parameters.AddWithValue("$endpoint", endpoint);
        command.Parameters.AddWithValue("$payload_xml", ProtectPayloadXml(payloadXml));
        command.Parameters.AddWithValue("$payload_checksum", checksum ?? (object)DBNull.Value);
        // Setting next_retry_at to now makes the new item due on the next GetDue. Timestamps are
        // UTC "O" strings of fixed width, so the SQL string comparisons order them by time.
        command.Parameters.AddWithValue("$next_retry_at", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$created_at", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    public int Count()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM outbound_queue;";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    public IReadOnlyList<OfflineQueueItem> GetDue(int limit)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // ORDER BY id returns the oldest inserts first, and LIMIT caps the batch at the caller's
        // limit.
        command.CommandText = """
SELECT id, server_id, collect_type, endpoint, payload_xml, payload_checksum, retry_count
FROM outbound_queue
WHERE next_retry_at <= $now
ORDER BY id
LIMIT $limit;
""";
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$limit", limit);
        var items = new List<OfflineQueueItem>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // If a prefixed payload fails to decrypt, UnprotectPayloadXml throws and the whole
            // GetDue call fails.
            items.Add(new OfflineQueueItem(
                reader.GetInt64(0),
                reader.GetInt64(1),
                reader.GetString(2),
                reader.GetString(3),
                UnprotectPayloadXml(reader.GetString(4)),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.GetInt32(6)));
        }

        return items;
    }

    public void MarkSent(long id)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM outbound_queue WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    public void MarkFailed(long id, int retryCount)
    {
        // The delay doubles with each retry from 60 seconds and is capped at one hour. With
        // retryCount 0 it is 2^1*30 = 60 s, with 5 it is 1920 s, and with 6 it would be 3840 s, so
        // it is capped at 3600 s.
        var nextRetryAt = DateTimeOffset.UtcNow.AddSeconds(Math.Min(3600, Math.Pow(2, retryCount + 1) * 30));
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // The count is incremented in SQL, so the retryCount argument only sets the delay.
        command.CommandText = """
UPDATE outbound_queue
SET retry_count = retry_count + 1, next_retry_at = $next_retry_at
WHERE id = $id;
""";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$next_retry_at", nextRetryAt.ToString("O"));
        command.ExecuteNonQuery();
    }

    public void DeleteOlderThan(TimeSpan maxAge)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Rows are removed by age alone, including ones still waiting for a retry.
        command.CommandText = "DELETE FROM outbound_queue WHERE created_at < $cutoff;";
        command.Parameters.AddWithValue("$cutoff", DateTimeOffset.UtcNow.Subtract(maxAge).ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns an open connection, and the caller must dispose it.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection($"Data Source={_store.QueuePath}");
        connection.Open();
        return connection;
    }

    private static string ProtectPayloadXml(string payloadXml) =>
        ProtectedPayloadPrefix + DpapiProtector.Protect(payloadXml);

    private static string UnprotectPayloadXml(string storedPayload)
    {
        // Payloads without the prefix are returned unchanged.
        if (!storedPayload.StartsWith(ProtectedPayloadPrefix, StringComparison.Ordinal))
        {
            return storedPayload;
        }

        var protectedPayload = storedPayload[ProtectedPayloadPrefix.Length..];
        // Turns a null result from Unprotect into an exception rather than returning null.
        return DpapiProtector.Unprotect(protectedPayload)
            ?? throw new InvalidOperationException("Offline queue payload decrypt failed.");
    }
}
