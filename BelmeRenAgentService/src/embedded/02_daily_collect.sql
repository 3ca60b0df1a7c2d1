-- Daily collection: database states and last backups, and as the policy's flags ask, recent error
-- log entries, volume free space, log usage and VLF counts, returned as one XML document.
DECLARE @CollectErrorLog bit = $(CollectErrorLog);
DECLARE @CollectDiskFree bit = $(CollectDiskFree);
DECLARE @CollectLogUsage bit = $(CollectLogUsage);
DECLARE @CollectVlf bit = $(CollectVlf);
DECLARE @ErrorLog TABLE (LogDate datetime, ProcessInfo nvarchar(100), [Text] nvarchar(max));
IF @CollectErrorLog = 1
    INSERT INTO @ErrorLog EXEC sys.xp_readerrorlog 0, 1, N'Error';

SELECT
    SYSUTCDATETIME() AS [@captured_at],
    (SELECT d.name AS [@name], d.state_desc AS [@state], d.recovery_model_desc AS [@recovery_model],
            (SELECT MAX(b.backup_finish_date) FROM msdb.dbo.backupset AS b WHERE b.database_name = d.name) AS [@last_backup]
     FROM sys.databases AS d
     WHERE d.database_id > 4 $(IncludeDatabasesFilter_d)
     FOR XML PATH('database'), TYPE) AS [databases],
    (SELECT TOP (50) LogDate AS [@date], [Text] AS [text()]
     FROM @ErrorLog
     ORDER BY LogDate DESC
     FOR XML PATH('entry'), TYPE) AS [error_log],
    (SELECT DISTINCT vs.volume_mount_point AS [@volume], vs.total_bytes AS [@total_bytes], vs.available_bytes AS [@free_bytes]
     FROM sys.master_files AS mf
     CROSS APPLY sys.dm_os_volume_stats(mf.database_id, mf.file_id) AS vs
     WHERE @CollectDiskFree = 1 $(IncludeDatabasesFilter_mf)
     FOR XML PATH('volume'), TYPE) AS [disk_free],
    (SELECT d.name AS [@name], ls.total_log_size_mb AS [@total_mb], ls.active_log_size_mb AS [@active_mb]
     FROM sys.databases AS d
     CROSS APPLY sys.dm_db_log_stats(d.database_id) AS ls
     WHERE @CollectLogUsage = 1 AND d.database_id > 4 $(IncludeDatabasesFilter_d)
     FOR XML PATH('log'), TYPE) AS [log_usage],
    (SELECT d.name AS [@name], (SELECT COUNT(*) FROM sys.dm_db_log_info(d.database_id)) AS [@vlf_count]
     FROM sys.databases AS d
     WHERE @CollectVlf = 1 AND d.database_id > 4 $(IncludeDatabasesFilter_d)
     FOR XML PATH('vlf'), TYPE) AS [vlf]
FOR XML PATH('daily'), ROOT('collection');
