-- Monthly collection: database file sizes and, as the policy's flags ask, log usage, VLF counts,
-- tempdb space and lock escalations, returned as one XML document.
DECLARE @CollectLogUsage bit = $(CollectLogUsage);
DECLARE @CollectVlf bit = $(CollectVlf);
DECLARE @CollectTempDb bit = $(CollectTempDb);
DECLARE @CollectLockEscalation bit = $(CollectLockEscalation);

SELECT
    SYSUTCDATETIME() AS [@captured_at],
    $(IncludeDatabasesFilterActiveFlag) AS [@database_filter_active],
    (SELECT DB_NAME(mf.database_id) AS [@database], mf.name AS [@file], mf.type_desc AS [@type], mf.size * 8 AS [@size_kb]
     FROM sys.master_files AS mf
     WHERE mf.database_id > 4 $(IncludeDatabasesFilter_mf)
     FOR XML PATH('file'), TYPE) AS [files],
    (SELECT d.name AS [@name], ls.total_log_size_mb AS [@total_mb], ls.active_log_size_mb AS [@active_mb]
     FROM sys.databases AS d
     CROSS APPLY sys.dm_db_log_stats(d.database_id) AS ls
     WHERE @CollectLogUsage = 1 AND d.database_id > 4 $(IncludeDatabasesFilter_d)
     FOR XML PATH('log'), TYPE) AS [log_usage],
    (SELECT d.name AS [@name], (SELECT COUNT(*) FROM sys.dm_db_log_info(d.database_id)) AS [@vlf_count]
     FROM sys.databases AS d
     WHERE @CollectVlf = 1 AND d.database_id > 4 $(IncludeDatabasesFilter_d)
     FOR XML PATH('vlf'), TYPE) AS [vlf],
    (SELECT SUM(unallocated_extent_page_count) * 8 AS [@free_kb], SUM(version_store_reserved_page_count) * 8 AS [@version_store_kb],
            SUM(user_object_reserved_page_count) * 8 AS [@user_objects_kb], SUM(internal_object_reserved_page_count) * 8 AS [@internal_objects_kb]
     FROM tempdb.sys.dm_db_file_space_usage
     WHERE @CollectTempDb = 1
     FOR XML PATH('tempdb'), TYPE),
    (SELECT DB_NAME(database_id) AS [@database], SUM(index_lock_promotion_attempt_count) AS [@attempts], SUM(index_lock_promotion_count) AS [@escalations]
     FROM sys.dm_db_index_operational_stats(NULL, NULL, NULL, NULL)
     WHERE @CollectLockEscalation = 1 AND database_id > 4 $(IncludeDatabasesFilter)
     GROUP BY database_id
     FOR XML PATH('lock_escalation'), TYPE) AS [lock_escalation]
FOR XML PATH('monthly'), ROOT('collection');
