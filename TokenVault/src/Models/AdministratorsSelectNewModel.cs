/*
 * Form state for picking a new administrator or group: kind, origin, the filter text and a JSON
 * string of initial search results.
 */
namespace TokenVault.Models
{
    public class AdministratorsSelectNewModel
    {
        public bool IsGroup { get; set; }

        public string InitialFilter { get; set; }

        public string InitialResultJson { get; set; }

        public AdministratorOrigin Origin { get; set; }
    }
}
