namespace EvneLio.ManagedCustomActions.SuiteExtension
{ 
    /// <summary>
    /// Every member has an explicit value starting at None = 0, so the numeric IDs stay stable
    /// across reordering. Stored or passed numbers keep meaning the same string, and a new ID
    /// should take the next free number, 25.
    /// </summary>
    public enum InstallerTextId
    {
        None = 0,
        IDS_ERROR_CATALOG_NOT_EXISTS = 1,
        IDS_ERROR_DBCREATOR = 2,
        IDS_ERROR_DBOWNER = 3,
        IDS_ERROR_EMPTYCATALOGNAME = 4,
        IDS_ERROR_EMPTYHOST = 5,
        IDS_ERROR_EMPTYUSERNAME = 6,
        IDS_ERROR_EMPTYPASSWORD = 7,
        IDS_ERROR_INVALIDCATALOGNAME = 8,
        IDS_ERROR_PASSWORDMISMATCH = 9,
        IDS_ERROR_PATHINVALID_CONFLICT = 10,
        IDS_ERROR_PATHINVALID_CSDK = 11,
        IDS_ERROR_PATHINVALID_JAVA = 12,
        IDS_ERROR_PATHINVALID_SERVER = 13,
        IDS_ERROR_PATHINVALID_TOMCAT = 14,
        IDS_ERROR_PWDSTRENGTH = 15,
        IDS_ERROR_SCHEMA = 16,
        IDS_ERROR_SECADMIN = 17,
        IDS_ERROR_SQLCONN2 = 18,
        IDS_ERROR_SQLCONNECT = 19,
        IDS_ERROR_USERRIGHTS = 20,
        IDS_ERROR_SYSADMIN = 21,
        IDS_WARNING_SECADMIN = 22,
        IDS_ERROR_DBEXISTS_INFO = 23,
        IDS_ERROR_CREDENTIALS_INFO = 24,
    }
}
