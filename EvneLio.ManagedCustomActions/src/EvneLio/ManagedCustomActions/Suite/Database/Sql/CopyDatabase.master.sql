-- Copies the catalog @SourceCatalog into a new catalog @TargetCatalog. Runs against master, outside
-- a transaction: a copy-only backup of the source is restored under the target's name. A catalog has
-- one data and one log file (as CREATE DATABASE makes it); both are moved to the server's default
-- folders under the target's name, so they do not collide with the source's files.
DECLARE @backupFile nvarchar(4000) = CAST(SERVERPROPERTY('InstanceDefaultBackupPath') AS nvarchar(4000)) + N'\' + @TargetCatalog + N'.copy.bak'
DECLARE @dataName sysname = (SELECT name FROM sys.master_files WHERE database_id = DB_ID(@SourceCatalog) AND type = 0)
DECLARE @logName sysname = (SELECT name FROM sys.master_files WHERE database_id = DB_ID(@SourceCatalog) AND type = 1)
DECLARE @dataFile nvarchar(4000) = CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS nvarchar(4000)) + @TargetCatalog + N'.mdf'
DECLARE @logFile nvarchar(4000) = CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS nvarchar(4000)) + @TargetCatalog + N'_log.ldf'

BACKUP DATABASE @SourceCatalog TO DISK = @backupFile WITH COPY_ONLY, INIT
RESTORE DATABASE @TargetCatalog FROM DISK = @backupFile WITH MOVE @dataName TO @dataFile, MOVE @logName TO @logFile
