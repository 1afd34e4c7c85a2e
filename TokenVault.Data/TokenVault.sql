-- TokenVault database schema: the tables that DB (src/DB.cs) maps, dbo.Cache for the
-- distributed SQL Server cache (sessions), and DatabaseVersions with the current version.
-- Run it into an empty database (batches are separated by GO lines).

CREATE TABLE [dbo].[Users] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [DateCreated] datetime2 NOT NULL,
    [DateModified] datetime2 NOT NULL,
    [Name] nvarchar(max) NULL,
    [Domain] nvarchar(max) NULL,
    [SamAccountName] nvarchar(max) NULL,
    [Email] nvarchar(max) NULL,
    [AdminType] tinyint NULL
);

CREATE TABLE [dbo].[Users2] (
    [UserID] int NOT NULL PRIMARY KEY REFERENCES [dbo].[Users] ([Id]) ON DELETE CASCADE,
    [FCT] tinyint NULL,
    [FDT] datetime2 NULL,
    [SK] nvarchar(max) NULL,
    [App] bit NOT NULL
);

CREATE TABLE [dbo].[Connectors] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [DateCreated] datetime2 NOT NULL,
    [DateModified] datetime2 NOT NULL,
    [DisplayName] nvarchar(max) NULL,
    [Enabled] bit NOT NULL,
    [PluginName] nvarchar(max) NULL,
    [Timestamp] rowversion NOT NULL
);

CREATE TABLE [dbo].[RefreshTokens] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [DateCreated] datetime2 NOT NULL,
    [DateModified] datetime2 NOT NULL,
    [UserId] int NOT NULL REFERENCES [dbo].[Users] ([Id]) ON DELETE CASCADE,
    [ConnectorId] int NOT NULL REFERENCES [dbo].[Connectors] ([Id]) ON DELETE CASCADE,
    [Account] nvarchar(max) NULL,
    [Token] nvarchar(max) NULL,
    [TokenInfo] nvarchar(max) NULL,
    [TokenName] nvarchar(max) NULL,
    [Timestamp] rowversion NOT NULL
);

CREATE TABLE [dbo].[Settings] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [PluginID] int NULL REFERENCES [dbo].[Connectors] ([Id]) ON DELETE CASCADE,
    [Name] nvarchar(max) NULL,
    [Value] nvarchar(max) NULL,
    [Timestamp] rowversion NOT NULL
);

CREATE TABLE [dbo].[ActiveDirectoryDomains] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Name] nvarchar(max) NULL,
    [Server] nvarchar(max) NULL,
    [BaseDN] nvarchar(max) NULL,
    [UserName] nvarchar(max) NULL,
    [Password] nvarchar(max) NULL,
    [Timestamp] rowversion NOT NULL
);

CREATE TABLE [dbo].[AdministratorGroups] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Name] nvarchar(max) NULL,
    [Domain] nvarchar(max) NULL,
    [GroupID] nvarchar(max) NULL
);

CREATE TABLE [dbo].[Clients] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Thumbprint] nvarchar(max) NULL,
    [ClientName] nvarchar(max) NULL,
    [PublicKey] varbinary(max) NULL
);

CREATE TABLE [dbo].[ServerNodes] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [NodeIP] nvarchar(max) NULL,
    [LastActivityTime] datetime2 NOT NULL,
    [LastMessageIndex] int NOT NULL,
    [FailureCount] int NOT NULL,
    [Timestamp] rowversion NOT NULL
);

CREATE TABLE [dbo].[DataProtectionKeys] (
    [Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [FriendlyName] nvarchar(max) NULL,
    [Xml] nvarchar(max) NULL
);

CREATE TABLE [dbo].[Cache] (
    [Id] nvarchar(449) NOT NULL PRIMARY KEY,
    [Value] varbinary(max) NOT NULL,
    [ExpiresAtTime] datetimeoffset NOT NULL,
    [SlidingExpirationInSeconds] bigint NULL,
    [AbsoluteExpiration] datetimeoffset NULL
);

CREATE INDEX [Index_ExpiresAtTime] ON [dbo].[Cache] ([ExpiresAtTime]);

CREATE TABLE [dbo].[DatabaseVersions] (
    [Major] int NOT NULL,
    [Minor] int NOT NULL,
    [Release] int NOT NULL,
    [Build] int NOT NULL,
    [DateCreated] datetime2 NOT NULL
);

INSERT INTO [dbo].[DatabaseVersions] ([Major], [Minor], [Release], [Build], [DateCreated])
VALUES (1, 0, 0, 0, SYSUTCDATETIME());
GO
