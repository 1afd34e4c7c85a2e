/*
 * Client management data: a list of clients with ID, name and certificate thumbprint, and a form
 * model carrying an uploaded certificate file for adding one.
 */
using Microsoft.AspNetCore.Http;

namespace TokenVault.Models
{
    public class ManageClientsModel
    {
        public ClientModel[] Clients { get; init; }
    }

    public class ClientModel
    {
        public int Id { get; init; }

        public string Name { get; init; }

        public string Thumbprint { get; init; }
    }

    public class ClientAddModel
    {
        public IFormFile CertificateFile { get; set; }
    }

}
