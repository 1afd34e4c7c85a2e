/*
 * Names a fixed set of settings as enum members with no explicit values. Each member's value is
 * its zero-based position in declaration order.
 */
namespace EvneLio.ManagedCustomActions.SuiteExtension
{
    public enum SuiteProperty
    {
        /// <summary>
        /// CSDK_InstDir is 0. The list is mostly alphabetical, but UIErr_Text comes before
        /// UIErr_DialogType, so their values are 39 and 40. Sorting or inserting members would
        /// shift every later value.
        /// </summary>
        CSDK_InstDir,
        DBAuth,
        DBCmdLongTimeout,
        DBName,
        DBNameTarget,
        DBSQLFile,
        DBSQLScript,
        DBUser,
        DBUserPw,
        DisplayVersion,
        Feat_Database,
        Feat_Database_VersionFound,
        Feat_ShareScanDatabase_VersionFound,
        Feat_Server_SslCertificateThumbprint,
        Feat_SQLEXPR_InstancePath,
        Found_Cluster,
        Found_ConnStr,
        Found_Hyperlink,
        Found_JsonFile,
        Found_SACreds,
        Found_Server_InstDir,
        Found_ShareScanVersion,
        JRE_InstDir,
        JsonFile_appsettings,
        ManagerIP,
        MGRUSER,
        ReleaseType,
        SAAuth,
        SAUser,
        SAUserPw,
        SETUPSUPPORTDIR,
        Server_InstDir,
        SQLsrv,
        Tomcat_InstDir,
        UIBrowse_WebClient,
        UICat_DBNameRestore,
        UICat_DBNameSelected,
        UICat_ExistingShareScanCatalogList,
        UIDB_DBUserPwRT,
        UIErr_Text,
        UIErr_DialogType,
        UILocalSQL_SAUserPwRT,
        UILocalSQL_UseDefaultSAPwd,
        Upg_DBName_IsEditable,
        /// <summary>
        /// Upg_LocalDB_BackupPath is the last of 45 members, with value 44. New members appended
        /// after it leave all existing values unchanged.
        /// </summary>
        Upg_LocalDB_BackupPath
    }
}
