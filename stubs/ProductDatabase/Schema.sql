-- Stand-in for the host product's database objects (its schema), which are not part of this project: only the objects
-- that EvneLio's jobs read and write (GetShareScanDBVersion, VerifyDBUser_ShareScan, FillCatalogOtions,
-- MigrateConnectorStore, MigrateDocumentumConfig). Installed like the product's schema, by
-- DatabaseTools.InstallDB (DBSQLFile), which passes the runtime user as @userName, @userPassword, @winAuth.
CREATE SCHEMA [ShareScan]
GO
CREATE TABLE [ShareScan].[ServicesManager] (
    [ServicesManagerID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ServicesManagerIP] nvarchar(64) NOT NULL
)
GO
-- Each connector's settings XML (ConnectorNode/Item/UserNode/Item...).
CREATE TABLE [ShareScan].[ConnectorStore] (
    [ConnectorID] nvarchar(128) NOT NULL PRIMARY KEY,
    [Configuration] nvarchar(max) NOT NULL
)
GO
-- The advanced settings that the connector store migration fills.
CREATE TABLE [ShareScan].[AdvancedSettings] (
    [Name] nvarchar(256) NOT NULL PRIMARY KEY,
    [Value] nvarchar(max) NULL
)
GO
CREATE PROCEDURE [ShareScan].[DBVersion_Get] @dbversion varchar(30) OUTPUT
AS
    SET @dbversion = '7.3.0.0'
GO
CREATE PROCEDURE [ShareScan].[Manager_ID_Get] @managerIp nvarchar(64), @managerId int OUTPUT
AS
    SELECT @managerId = [ServicesManagerID] FROM [ShareScan].[ServicesManager] WHERE [ServicesManagerIP] = @managerIp
GO
-- The runtime user: a SQL login unless Windows authentication, with the rights the product needs.
IF @winAuth = 0 AND NOT EXISTS (SELECT 1 FROM sys.syslogins WHERE [name] = @userName)
BEGIN
    DECLARE @createLogin nvarchar(max) = N'CREATE LOGIN ' + QUOTENAME(@userName) + N' WITH PASSWORD = ' + QUOTENAME(@userPassword, N'''')
    EXEC (@createLogin)
END
IF @winAuth = 1 AND NOT EXISTS (SELECT 1 FROM sys.syslogins WHERE [name] = @userName)
BEGIN
    DECLARE @createWindowsLogin nvarchar(max) = N'CREATE LOGIN ' + QUOTENAME(@userName) + N' FROM WINDOWS'
    EXEC (@createWindowsLogin)
END
DECLARE @createUser nvarchar(max) = N'CREATE USER ' + QUOTENAME(@userName) + N' FOR LOGIN ' + QUOTENAME(@userName)
    + N'; GRANT SELECT, INSERT, UPDATE, DELETE, EXECUTE TO ' + QUOTENAME(@userName)
EXEC (@createUser)
GO
