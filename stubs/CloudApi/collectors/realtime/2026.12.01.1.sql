-- Realtime collector release 2026.12.01.1: waits, sessions and per-database file I/O.
SELECT
    SYSUTCDATETIME() AS [@captured_at],
    @@SERVERNAME AS [@server_name],
    (SELECT TOP (20) wait_type AS [@type], wait_time_ms AS [@wait_ms]
     FROM sys.dm_os_wait_stats
     WHERE wait_time_ms > 0
     ORDER BY wait_time_ms DESC
     FOR XML PATH('wait'), TYPE) AS [waits],
    (SELECT COUNT(*) AS [@count] FROM sys.dm_exec_sessions WHERE is_user_process = 1 FOR XML PATH('sessions'), TYPE),
    (SELECT DB_NAME(database_id) AS [@name], SUM(num_of_reads) AS [@reads], SUM(num_of_writes) AS [@writes]
     FROM sys.dm_io_virtual_file_stats(NULL, NULL)
     WHERE database_id > 4 $(IncludeDatabasesFilter)
     GROUP BY database_id
     FOR XML PATH('database'), TYPE) AS [file_io]
FOR XML PATH('realtime'), ROOT('collection');
