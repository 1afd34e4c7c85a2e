-- Restores the connected catalog from the file @RestoreFrom (replacing it), then maps its database
-- user @userName to the login of that name again (a SQL login's user comes back orphaned).
DECLARE @catalog sysname = DB_NAME()
USE master
RESTORE DATABASE @catalog FROM DISK = @RestoreFrom WITH REPLACE

IF @winAuth = 0
BEGIN
  DECLARE @sql nvarchar(max) = N'USE ' + QUOTENAME(@catalog) + N'; ALTER USER ' + QUOTENAME(@userName) + N' WITH LOGIN = ' + QUOTENAME(@userName)
  EXEC sp_executesql @sql
END
