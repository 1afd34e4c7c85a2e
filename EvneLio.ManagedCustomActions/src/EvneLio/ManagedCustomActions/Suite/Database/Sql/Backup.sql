-- Backs up the connected catalog into the file @BackupTo (overwriting it).
DECLARE @catalog sysname = DB_NAME()
BACKUP DATABASE @catalog TO DISK = @BackupTo WITH INIT
