using EvneLio.ManagedCustomActions.Suite.Security;
using EvneLio.ManagedCustomActions.SuiteExtension;
using EvneLio.Utilities;
using System.Linq;

namespace EvneLio.ManagedCustomActions.Suite.CustomActions
{
    public class CertificateTools
    {
        /// <summary>
        /// One handler per CertificateTools instance. It wraps each entry point so the private
        /// worker receives a suite wrapper and a logger built from the session object.
        /// </summary>
        readonly CustomActionHandler customActionHandler = new CustomActionHandler();

        /// <summary>
        /// Interface invoked by MSI action, validates the selected SSL certificate.
        /// </summary>
        /// <param name="dispatchObject">MSI Session object passed from the calling action</param>
        /// <returns>The result of the custom action</returns>
        public CustomActionReturnValue ValidateCertificate(object dispatchObject)
        {
            // The string passed here is the action name handed to the handler, kept equal to the
            // method name. The MSI return code comes entirely from the handler, because the worker
            // itself returns nothing.
            return customActionHandler.HandleCustomAction(dispatchObject, ValidateCertificate, "ValidateCertificate");
        }

        /// <summary>
        /// A failed check does not stop setup. It only clears the thumbprint property, so later
        /// steps see that no certificate is selected.
        /// </summary>
        void ValidateCertificate(ISuiteWrapper suiteWrapper, ILogger logger)
        {
            // The clean install certificate from UI prompt
            string thumbprint = suiteWrapper.GetProperty(SuiteProperty.Feat_Server_SslCertificateThumbprint);
            // Manager IP and user are read alongside the thumbprint and passed through to the
            // validator. The validator decides how they are used.
            string managerIp = suiteWrapper.GetProperty(SuiteProperty.ManagerIP);
            string managerUser = suiteWrapper.GetProperty(SuiteProperty.MGRUSER);
            var validator = new CertificateValidator(logger);
            var passed = validator.ValidateCertificate(thumbprint, managerIp, managerUser);
            if (!passed)
            {
                // Clearing the value, not leaving the old one, ensures a certificate that failed
                // validation is never carried forward as the selection.
                thumbprint = string.Empty;
                logger.LogMessage("Validity check failed for certificate");
                suiteWrapper.SetProperty(SuiteProperty.Feat_Server_SslCertificateThumbprint, thumbprint);
            }            
        }

    }

}
