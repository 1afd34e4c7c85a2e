/*
 * Holds the single message shown on an error page.
 */
namespace TokenVault.Models
{
    public class ErrorModel
    {
        public string Message { get; init; }
    }
}
