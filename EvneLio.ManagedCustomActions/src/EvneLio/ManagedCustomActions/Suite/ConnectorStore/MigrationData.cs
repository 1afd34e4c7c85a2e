/*
 * Pairs connector advanced settings with where their values are stored in a connector's XML. Each
 * MigrationData row gives a setting name, a fallback value as text, the connector it belongs to,
 * and an XPath that finds the stored value. The table is built once in the static All array. The
 * type has no behavior of its own: callers read rows from All and use their fields. Every XPath
 * goes through a ConnectorNode's Item keyed Groups.AllUsers and then its UserNode, so each row
 * only looks under that item.
 */
namespace EvneLio.ManagedCustomActions.Suite.ConnectorStore
{
    /// <summary>
    /// Migration data from connector advanced settings to upgrade package
    /// </summary>
    class MigrationData
    {
        /// <summary>
        /// Name of the setting the row feeds, usually ConnectorID, a dot, then a key, as in
        /// Documentum.MaxSubFolders. It is not always the XPath key with a prefix:
        /// RightFaxConnector.MaxBillingCodeRecords reads key MaxBCRecords, and
        /// SuppressExchangeFaxRouting has no connector prefix. Three rows leave it empty:
        /// ExchangeMail's AdminUI_SearchRecipientsWhileTyping and the Upgraded flags of
        /// LookupDocumentService and QuickConnect. So the name is not unique and cannot by itself
        /// pick out a row.
        /// </summary>
        public string AdvancedSettingName { get; set; }
        /// <summary>
        /// Fallback value kept as text whatever the stored type, so "1", "true" and "UTF7" are all
        /// strings, and any conversion is left to whoever reads the row. Several string-valued and
        /// element-selecting rows default to the empty string. SharePoint.MaxLocationsToDisplay
        /// uses "2147483647", which is int.MaxValue. WorksiteConnector.SecurityTypeFilter uses
        /// "UNKNOWN, VIEW", a comma-separated list held in one string.
        /// </summary>
        public string Default { get; set; }
        /// <summary>
        /// Identifier of the connector whose XML the XPath applies to. Many XPaths are identical
        /// across connectors. For example, the MaxSubFolders expression appears for Documentum,
        /// QuickConnect, ScanToFile, ScanToUSB and WorksiteConnector, and the QuickConnect and
        /// ScanToFile groups share most of their keys. This field is what tells such rows apart.
        /// </summary>
        public string ConnectorID { get; set; }
        /// <summary>
        /// Expression evaluated against a connector's XML; the leading // finds a ConnectorNode at
        /// any depth. The last step decides what comes back. Most rows end in int/text(),
        /// boolean/text() or string/text() and select the text of one typed value. The
        /// IgnoreTestFileCreation rows select an attribute of the DestinationOverrides element
        /// whose DestinationType matches. TableSchema and Worksite FileTypeMapping use starts-with
        /// and select whole Item elements, possibly several. SecurityTypeFilter uses
        /// //string/text() and can match several strings. Because these are verbatim strings, the
        /// Worksite keys keep their backslashes, which XPath compares literally.
        /// </summary>
        public string XPath { get; set; }

        /// <summary>
        /// Every row of the table, grouped by connector. The field is readonly, but that only fixes
        /// the array reference: elements can still be replaced, and each row's properties have
        /// public setters, so code that changes them alters the table for the rest of the process.
        /// Rows are built with object initializers, so any property left out of a row stays null.
        /// </summary>
        public static readonly MigrationData[] All = new MigrationData[]
        {
            new MigrationData(){AdvancedSettingName = "BusinessAutomation.BarcodeQuietZoneSize",Default="1",ConnectorID = "BusinessAutomation",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='BarcodeQuietZoneSize']/int/text()"},
            new MigrationData(){AdvancedSettingName = "Documentum.MaxSubFolders",Default="200",ConnectorID = "Documentum",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='MaxSubFolders']/int/text()"},
            new MigrationData(){AdvancedSettingName = "eDocsDM.MaximumResults",Default="200",ConnectorID = "eDocsDM",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='MaximumResults']/int/text()"},
            new MigrationData(){AdvancedSettingName = "eDocsDM.RenameNameColumn",Default="true",ConnectorID = "eDocsDM",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='RenameNameColumn']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "eDocsDM.ReverseColumnDisplay",Default="false",ConnectorID = "eDocsDM",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='ReverseColumnDisplay']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "eDocsDM.ShowDebugInfo",Default="false",ConnectorID = "eDocsDM",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='ShowDebugInfo']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "eDocsDM.TableSchema",Default="",ConnectorID = "eDocsDM",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[starts-with(@Key,'TableSchema')]"},
            new MigrationData(){AdvancedSettingName = "ExchangeFax.EWS.Autodiscover.EnableScpLookup",Default="true",ConnectorID = "ExchangeFax",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='EWS.Autodiscover.EnableScpLookup']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "ExchangeFax.EWS.Autodiscover.ServiceUrl",Default="",ConnectorID = "ExchangeFax",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='EWS.Autodiscover.ServiceUrl']/string/text()"},
            new MigrationData(){AdvancedSettingName = "ExchangeFax.EWS.Autodiscover.Timeout",Default="10",ConnectorID = "ExchangeFax",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='EWS.Autodiscover.Timeout']/int/text()"},
            new MigrationData(){AdvancedSettingName = "ExchangeFax.EWS.Autodiscover.UseExtendedProperties",Default="false",ConnectorID = "ExchangeFax",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='EWS.Autodiscover.UseExtendedProperties']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "ExchangeFax.EWS.RequestTimeout",Default="100",ConnectorID = "ExchangeFax",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='EWS.RequestTimeout']/int/text()"},
            new MigrationData(){AdvancedSettingName = "ExchangeFax.EWS.ExternalServiceURLHostPatterns",Default="",ConnectorID = "ExchangeFax",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='EWS.ExternalServiceURLHostPatterns']/string/text()"},
            new MigrationData(){AdvancedSettingName = "ExchangeFax.LDAP.AccountResourceDomainModeEnabled",Default="false",ConnectorID = "ExchangeFax",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='ResourceDomainMode']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "SuppressExchangeFaxRouting",Default="false",ConnectorID = "ExchangeFax",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='EWS.SuppressFaxRouting']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "",Default="true",ConnectorID = "ExchangeMail",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='AdminUI_SearchRecipientsWhileTyping']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "ExchangeMail.EWS.Autodiscover.EnableScpLookup",Default="true",ConnectorID = "ExchangeMail",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='EWS.Autodiscover.EnableScpLookup']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "ExchangeMail.EWS.Autodiscover.ServiceUrl",Default="",ConnectorID = "ExchangeMail",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='EWS.Autodiscover.ServiceUrl']/string/text()"},
            new MigrationData(){AdvancedSettingName = "ExchangeMail.EWS.Autodiscover.Timeout",Default="10",ConnectorID = "ExchangeMail",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='EWS.Autodiscover.Timeout']/int/text()"},
            new MigrationData(){AdvancedSettingName = "ExchangeMail.EWS.Autodiscover.UseExtendedProperties",Default="false",ConnectorID = "ExchangeMail",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='EWS.Autodiscover.UseExtendedProperties']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "ExchangeMail.EWS.ExternalServiceURLHostPatterns",Default="",ConnectorID = "ExchangeMail",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='EWS.ExternalServiceURLHostPatterns']/string/text()"},
            new MigrationData(){AdvancedSettingName = "ExchangeMail.EWS.RequestTimeout",Default="100",ConnectorID = "ExchangeMail",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='EWS.RequestTimeout']/int/text()"},
            new MigrationData(){AdvancedSettingName = "ExchangeMail.HideDomainField",Default="false",ConnectorID = "ExchangeMail",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='HideDomainField']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "ExchangeMail.LDAP.AccountResourceDomainModeEnabled",Default="false",ConnectorID = "ExchangeMail",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='ResourceDomainMode']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "ExchangeMail.PopulateDefaultDomain",Default="false",ConnectorID = "ExchangeMail",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='PopulateDefaultDomain']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "FaxViaSMTP.UseSimpleFaxNumberInput",Default="false",ConnectorID = "FaxViaSMTP",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='UseSimpleFaxNumberInput']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "LDAPandSMTP.SmtpSendTimeoutInSeconds",Default="100",ConnectorID = "LDAPandSMTP",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='SmtpSendTimeoutInSeconds']/int/text()"},
            new MigrationData(){AdvancedSettingName = "LivelinkConnector.ConvertUsernamesToLowerCase",Default="false",ConnectorID = "LivelinkConnector",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='ConvertUsernamesToLowerCase']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "LivelinkConnector.HideButton",Default="",ConnectorID = "LivelinkConnector",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='HideButton']/string/text()"},
            new MigrationData(){AdvancedSettingName = "LivelinkConnector.UserImpersonation",Default="false",ConnectorID = "LivelinkConnector",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='UserImpersonation']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "LNotesFaxConnector.RecordFetchCount",Default="50",ConnectorID = "LNotesFaxConnector",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='RecordFetchCount']/int/text()"},
            new MigrationData(){AdvancedSettingName = "LNotesMailConnector.RecordFetchCount",Default="50",ConnectorID = "LNotesMailConnector",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='RecordFetchCount']/int/text()"},
            new MigrationData(){AdvancedSettingName = "",Default="false",ConnectorID = "LookupDocumentService",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='Upgraded']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "QuickConnect.FtpTestWrite",Default="true",ConnectorID = "QuickConnect",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='FtpTestWrite']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "QuickConnect.FTP.OptimizedFileExistsCheck",Default="false",ConnectorID = "QuickConnect",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='Ftp.OptimizedFileExistsCheck']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "QuickConnect.FTP.DirectoryNameEncoding",Default="UTF7",ConnectorID = "QuickConnect",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='Ftp.DirectoryNameEncoding']/string/text()"},
            new MigrationData(){AdvancedSettingName = "QuickConnect.WebDAV.UploadFileChunks",Default="false",ConnectorID = "QuickConnect",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='WebdDAV.UploadFileChunks']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "QuickConnect.WebDAV.UploadTimeout",Default="600",ConnectorID = "QuickConnect",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='WebdDAV.UploadTimeout']/int/text()"},
            new MigrationData(){AdvancedSettingName = "QuickConnect.WebDAV.IgnoreBadRequest",Default="false",ConnectorID = "QuickConnect",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='WebDAV.IgnoreBadRequest']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "QuickConnect.LongPathSupport",Default="false",ConnectorID = "QuickConnect",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='LongPathSupport']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "QuickConnect.ValidateSeparators",Default="false",ConnectorID = "QuickConnect",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='ValidateSeparators']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "QuickConnect.AutoFilterFolder",Default="true",ConnectorID = "QuickConnect",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='AutoFilterFolder']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "QuickConnect.Windows.IgnoreTestFileCreation",Default="false",ConnectorID = "QuickConnect",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='DestinationOverrides']//DestinationOverrides[@DestinationType='Windows']/@IgnoreTestFileCreation"},
            new MigrationData(){AdvancedSettingName = "QuickConnect.Netware.IgnoreTestFileCreation",Default="false",ConnectorID = "QuickConnect",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='DestinationOverrides']//DestinationOverrides[@DestinationType='Netware']/@IgnoreTestFileCreation"},
            new MigrationData(){AdvancedSettingName = "QuickConnect.FTP.IgnoreTestFileCreation",Default="false",ConnectorID = "QuickConnect",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='DestinationOverrides']//DestinationOverrides[@DestinationType='FTP']/@IgnoreTestFileCreation"},
            new MigrationData(){AdvancedSettingName = "QuickConnect.WebDAV.IgnoreTestFileCreation",Default="false",ConnectorID = "QuickConnect",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='DestinationOverrides']//DestinationOverrides[@DestinationType='WebDAV']/@IgnoreTestFileCreation"},
            new MigrationData(){AdvancedSettingName = "QuickConnect.MaxSubFolders",Default="200",ConnectorID = "QuickConnect",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='MaxSubFolders']/int/text()"},
            new MigrationData(){AdvancedSettingName = "",Default="false",ConnectorID = "QuickConnect",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='Upgraded']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "RightFaxConnector.MaxBillingCodeRecords",Default="300",ConnectorID = "RightFaxConnector",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='MaxBCRecords']/int/text()"},
            new MigrationData(){AdvancedSettingName = "RightFaxConnector.QueryMinLength",Default="1",ConnectorID = "RightFaxConnector",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='QueryMinLength']/int/text()"},
            new MigrationData(){AdvancedSettingName = "RightFaxConnector.TypeAhead",Default="2",ConnectorID = "RightFaxConnector",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='TypeAhead']/int/text()"},
            new MigrationData(){AdvancedSettingName = "ScanToDesktop.ActiveDirectoryMultiForestAware",Default="false",ConnectorID = "ScanToDesktop",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='ActiveDirectoryMultiForestAware']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "ScanToDesktop.ActiveDirectoryMultiForestDetectionTimeoutSeconds",Default="40",ConnectorID = "ScanToDesktop",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='ActiveDirectoryMultiForestDetectionTimeoutSeconds']/int/text()"},
            new MigrationData(){AdvancedSettingName = "ScanToDesktop.IsBuiltInAdminIncludedInFSRights",Default="true",ConnectorID = "ScanToDesktop",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='IsBuiltInAdminIncludedInFSRights']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "ScanToDesktop.SearchQueryLimit",Default="200",ConnectorID = "ScanToDesktop",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='SearchQueryLimit']/int/text()"},
            new MigrationData(){AdvancedSettingName = "ScanToDesktop.UseOldActiveDirectoryOperations",Default="false",ConnectorID = "ScanToDesktop",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='UseOldActiveDirectoryOperations']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "ScanToFile.FtpTestWrite",Default="true",ConnectorID = "ScanToFile",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='FtpTestWrite']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "ScanToFile.FTP.OptimizedFileExistsCheck",Default="false",ConnectorID = "ScanToFile",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='Ftp.OptimizedFileExistsCheck']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "ScanToFile.FTP.DirectoryNameEncoding",Default="UTF7",ConnectorID = "ScanToFile",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='Ftp.DirectoryNameEncoding']/string/text()"},
            new MigrationData(){AdvancedSettingName = "ScanToFile.WebDAV.UploadFileChunks",Default="false",ConnectorID = "ScanToFile",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='WebdDAV.UploadFileChunks']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "ScanToFile.WebDAV.UploadTimeout",Default="600",ConnectorID = "ScanToFile",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='WebdDAV.UploadTimeout']/int/text()"},
            new MigrationData(){AdvancedSettingName = "ScanToFile.WebDAV.IgnoreBadRequest",Default="false",ConnectorID = "ScanToFile",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='WebDAV.IgnoreBadRequest']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "ScanToFile.LongPathSupport",Default="false",ConnectorID = "ScanToFile",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='LongPathSupport']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "ScanToFile.ValidateSeparators",Default="false",ConnectorID = "ScanToFile",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='ValidateSeparators']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "ScanToFile.AutoFilterFolder",Default="true",ConnectorID = "ScanToFile",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='AutoFilterFolder']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "ScanToFile.Windows.IgnoreTestFileCreation",Default="false",ConnectorID = "ScanToFile",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='DestinationOverrides']//DestinationOverrides[@DestinationType='Windows']/@IgnoreTestFileCreation"},
            new MigrationData(){AdvancedSettingName = "ScanToFile.Netware.IgnoreTestFileCreation",Default="false",ConnectorID = "ScanToFile",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='DestinationOverrides']//DestinationOverrides[@DestinationType='Netware']/@IgnoreTestFileCreation"},
            new MigrationData(){AdvancedSettingName = "ScanToFile.FTP.IgnoreTestFileCreation",Default="false",ConnectorID = "ScanToFile",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='DestinationOverrides']//DestinationOverrides[@DestinationType='FTP']/@IgnoreTestFileCreation"},
            new MigrationData(){AdvancedSettingName = "ScanToFile.WebDAV.IgnoreTestFileCreation",Default="false",ConnectorID = "ScanToFile",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='DestinationOverrides']//DestinationOverrides[@DestinationType='WebDAV']/@IgnoreTestFileCreation"},
            new MigrationData(){AdvancedSettingName = "ScanToFile.MaxSubFolders",Default="200",ConnectorID = "ScanToFile",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='MaxSubFolders']/int/text()"},
            new MigrationData(){AdvancedSettingName = "ScanToUSB.MaxSubFolders",Default="200",ConnectorID = "ScanToUSB",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='MaxSubFolders']/int/text()"},
            new MigrationData(){AdvancedSettingName = "SharePoint.FileUploadingChunkSizeInMegaByte",Default="250",ConnectorID = "SharePoint",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='FileUploadingChunkSizeInMegaByte']/int/text()"},
            new MigrationData(){AdvancedSettingName = "SharePoint.IgnoreUnableToRetrieveChildLocationsError",Default="false",ConnectorID = "SharePoint",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='IgnoreUnableToRetrieveChildLocationsError']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "SharePoint.MatchStringsFromStart",Default="true",ConnectorID = "SharePoint",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='MatchStringsFromStart']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "SharePoint.MaxLocationsToDisplay",Default="2147483647",ConnectorID = "SharePoint",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='MaxLocationsToDisplay']/int/text()"},
            new MigrationData(){AdvancedSettingName = "SharePoint.PreferSiteDirectory",Default="false",ConnectorID = "SharePoint",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='PreferSiteDirectory']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "SharePoint.ShowTitleField",Default="false",ConnectorID = "SharePoint",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='ShowTitleField']/boolean/text()"},
            new MigrationData(){AdvancedSettingName = "WorksiteConnector.FileTypeMapping",Default="",ConnectorID = "WorksiteConnector",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[starts-with(@Key,'SOFTWARE\Normenex\ShareScan\ShareScanManager\Connectors\Worksite\Types\')]"},
            new MigrationData(){AdvancedSettingName = "WorksiteConnector.LocationSearchMatchOption",Default="0",ConnectorID = "WorksiteConnector",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='LocationSearchMatchOption']/string/text()"},
            new MigrationData(){AdvancedSettingName = "WorksiteConnector.MaxPathLength",Default="0",ConnectorID = "WorksiteConnector",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='MaxPathLength']/int/text()"},
            new MigrationData(){AdvancedSettingName = "WorksiteConnector.MaxRowsNonSearch",Default="1000",ConnectorID = "WorksiteConnector",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='SOFTWARE\Normenex\ShareScan\ShareScanManager\Connectors\Worksite\MaxRowsNonSearch']/int/text()"},
            new MigrationData(){AdvancedSettingName = "WorksiteConnector.MaxRowsSearch",Default="0",ConnectorID = "WorksiteConnector",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='SOFTWARE\Normenex\ShareScan\ShareScanManager\Connectors\Worksite\MaxRowsSearch']/int/text()"},
            new MigrationData(){AdvancedSettingName = "WorksiteConnector.SecurityTypeFilter",Default="UNKNOWN, VIEW",ConnectorID = "WorksiteConnector",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='SecurityTypeFilter']//string/text()"},
            new MigrationData(){AdvancedSettingName = "WorksiteConnector.SessionTimeoutInSeconds",Default="0",ConnectorID = "WorksiteConnector",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='SessionTimeoutInSeconds']/int/text()"},
            new MigrationData(){AdvancedSettingName = "WorksiteConnector.SortEnabled",Default="true",ConnectorID = "WorksiteConnector",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='SOFTWARE\Normenex\ShareScan\ShareScanManager\Connectors\Worksite\SortEnabled']/int/text()"},
            new MigrationData(){AdvancedSettingName = "WorksiteConnector.MaxSubFolders",Default="200",ConnectorID = "WorksiteConnector",XPath = @"//ConnectorNode/Item[@Key='Groups.AllUsers']/UserNode/Item[@Key='MaxSubFolders']/int/text()"}
         };
    }
}
