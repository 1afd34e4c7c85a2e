-- Copies the catalog @SourceCatalog into a new catalog @TargetCatalog. Runs against master, outside
-- a transaction: a copy-only backup of the source is restored under the target's name, its files
-- placed beside the source's files under the target's name.
DECLARE @backupFile nvarchar(4000) = CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS nvarchar(4000)) + N'\' + @TargetCatalog + N'.copy.bak'
BACKUP DATABASE @SourceCatalog TO DISK = @backupFile WITH COPY_ONLY, INIT

DECLARE @move nvarchar(max) = N''
SELECT @move = @move + N', MOVE N''' + REPLACE(f.name, N'''', N'''''') + N''' TO N'''
    + REPLACE(LEFT(f.physical_name, LEN(f.physical_name) - CHARINDEX(N'\', REVERSE(f.physical_name)) + 1)
      + @TargetCatalog + N'_' + CAST(f.file_id AS nvarchar(10)) + CASE f.type WHEN 1 THEN N'.ldf' ELSE N'.mdf' END, N'''', N'''''') + N''''
FROM sys.master_files f
WHERE f.database_id = DB_ID(@SourceCatalog)

DECLARE @sql nvarchar(max) = N'RESTORE DATABASE ' + QUOTENAME(@TargetCatalog) + N' FROM DISK = @backupFile WITH RECOVERY' + @move
EXEC sp_executesql @sql, N'@backupFile nvarchar(4000)', @backupFile
