-- Realtime collection: top waits, key performance counters, running requests and per-database
-- file I/O, returned as one XML document. The agent fills the $(...) placeholders before it runs.
SELECT
    SYSUTCDATETIME() AS [@captured_at],
    @@SERVERNAME AS [@server_name],
    (SELECT TOP (20) wait_type AS [@type], waiting_tasks_count AS [@tasks], wait_time_ms AS [@wait_ms], signal_wait_time_ms AS [@signal_ms]
     FROM sys.dm_os_wait_stats
     WHERE wait_time_ms > 0
     ORDER BY wait_time_ms DESC
     FOR XML PATH('wait'), TYPE) AS [waits],
    (SELECT RTRIM(counter_name) AS [@name], RTRIM(instance_name) AS [@instance], cntr_value AS [@value]
     FROM sys.dm_os_performance_counters
     WHERE counter_name IN (N'Batch Requests/sec', N'User Connections', N'Page life expectancy', N'Processes blocked')
     FOR XML PATH('counter'), TYPE) AS [counters],
    (SELECT COUNT(*) AS [@count], SUM(CASE WHEN blocking_session_id <> 0 THEN 1 ELSE 0 END) AS [@blocked]
     FROM sys.dm_exec_requests
     WHERE session_id > 50
     FOR XML PATH('requests'), TYPE),
    (SELECT DB_NAME(database_id) AS [@name], SUM(num_of_reads) AS [@reads], SUM(num_of_writes) AS [@writes], SUM(io_stall) AS [@io_stall_ms]
     FROM sys.dm_io_virtual_file_stats(NULL, NULL)
     WHERE database_id > 4 $(IncludeDatabasesFilter)
     GROUP BY database_id
     FOR XML PATH('database'), TYPE) AS [file_io]
FOR XML PATH('realtime'), ROOT('collection');
