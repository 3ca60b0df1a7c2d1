-- Weekly collection: as the policy's flags ask, statistics age in the configured database and
-- index fragmentation across the monitored databases, returned as one XML document.
DECLARE @CollectStatistics bit = $(CollectStatistics);
DECLARE @CollectIndexFragmentation bit = $(CollectIndexFragmentation);

SELECT
    SYSUTCDATETIME() AS [@captured_at],
    (SELECT DB_NAME() AS [@database], OBJECT_NAME(s.object_id) AS [@table], s.name AS [@name],
            sp.last_updated AS [@last_updated], sp.modification_counter AS [@modifications]
     FROM sys.stats AS s
     CROSS APPLY sys.dm_db_stats_properties(s.object_id, s.stats_id) AS sp
     WHERE @CollectStatistics = 1 AND OBJECTPROPERTY(s.object_id, 'IsUserTable') = 1
     FOR XML PATH('statistics'), TYPE) AS [statistics],
    (SELECT DB_NAME(database_id) AS [@database], object_id AS [@object_id], index_id AS [@index_id],
            avg_fragmentation_in_percent AS [@fragmentation], page_count AS [@pages]
     FROM sys.dm_db_index_physical_stats(NULL, NULL, NULL, NULL, 'LIMITED')
     WHERE @CollectIndexFragmentation = 1 AND database_id > 4 AND page_count > 1000 $(IncludeDatabasesFilter)
     FOR XML PATH('index'), TYPE) AS [fragmentation]
FOR XML PATH('weekly'), ROOT('collection');
