/*
 * Declares a contract for turning strings into encrypted form and back again, tied to an X.509
 * certificate that can be read and replaced.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;

namespace TokenVault.Core
{
  public interface IEncryptionService
  {
    X509Certificate2 Certificate
    {
      get;
      set;
    }

    /// <summary>
    /// Per the attribute, a non-null input gives a non-null result, and only a null input may give
    /// null.
    /// </summary>
    [return: NotNullIfNotNull("data")]
    string? EncryptString(string? data);

    [return: NotNullIfNotNull("data")]
    string? DecryptString(string? data);
  }
}
