/*
 * Removes COM+ applications from the catalog by name, and fills in a new catalog application from
 * creation info. DeleteCOMPlusService shuts the application down first, then loads the
 * Applications collection of a fresh catalog and removes every entry whose name matches.
 * CreateComPlusApplication only adds to a collection the caller passes in, so nothing reaches the
 * catalog until the caller calls SaveChanges on that collection.
 */
using Interop.COMAdmin;

namespace EvneLio.CommonActions.ComPlusTools
{
    internal partial class ComPlusAdministrator
    {
        /// <summary>
        /// Shuts the application down and removes it (each application of that name) from the catalog.
        /// </summary>
        public void DeleteCOMPlusService(string appName)
        {
            ShutdownCOMPlusApp(appName);

            COMAdminCatalog catalog = new COMAdminCatalog();
            COMAdminCatalogCollection applications = (COMAdminCatalogCollection)catalog.GetCollection("Applications");
            // Populate loads the items; until it runs, the collection holds none.
            applications.Populate();
            // Walking from the end keeps the indexes still to visit valid: with three items,
            // removing index 2 leaves indexes 1 and 0 where they were.
            for(int i = applications.Count - 1; i >= 0; i--)
            {
                // Names are compared exactly, case included.
                if(((COMAdminCatalogObject)applications.Item[i]).Name.ToString() == appName)
                {
                    applications.Remove(i);
                    // Each removal is saved at once, so earlier removals stay saved if a later one
                    // fails.
                    applications.SaveChanges();
                    logger.LogMessage($"COM+ application '{appName}' deleted.");
                }
            }
        }

        /// <summary>
        /// Adds the application with the catalog properties of creationInfo; the caller saves it.
        /// </summary>
        private COMAdminCatalogObject CreateComPlusApplication(COMAdminCatalogCollection applications, ComPlusServiceCreationInfo creationInfo)
        {
            COMAdminCatalogObject app = (COMAdminCatalogObject)applications.Add();
            // Without an ID of the DLL's, the catalog's new one stays.
            if(creationInfo.ID != null)
                app.Value["ID"] = creationInfo.ID;
            app.Value["Name"] = creationInfo.Name;
            app.Value["Description"] = creationInfo.Description;
            app.Value["CreatedBy"] = creationInfo.CreatedBy;
            app.Value["ApplicationDirectory"] = creationInfo.ApplicationDirectory;
            app.Value["Activation"] = creationInfo.Activation;
            app.Value["AccessChecksLevel"] = creationInfo.AccessChecksLevel;
            app.Value["ApplicationAccessChecksEnabled"] = creationInfo.ApplicationAccessChecksEnabled;
            app.Value["Authentication"] = creationInfo.Authentication;
            app.Value["AuthenticationCapability"] = creationInfo.AuthenticationCapability;
            app.Value["ImpersonationLevel"] = creationInfo.ImpersonationLevel;
            app.Value["QueuingEnabled"] = creationInfo.QueuingEnabled;
            app.Value["QueueListenerEnabled"] = creationInfo.QueueListenerEnabled;
            app.Value["RunForever"] = creationInfo.RunForever;
            app.Value["Identity"] = creationInfo.Identity;
            app.Value["Password"] = creationInfo.Password;
            return app;
        }
    }
}
