using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace TokenVault.Core
{
  /// <summary>
  /// Encrypts with the service's certificate, so every node that holds the certificate (with its
  /// private key) decrypts. A value is base64 of: a fresh AES-256 key wrapped with the
  /// certificate's RSA key (OAEP SHA-256), then the AES-GCM nonce (12 bytes), tag (16 bytes) and
  /// ciphertext of the UTF-8 text.
  /// </summary>
  public class CertificateEncryptionService : IEncryptionService
  {
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public CertificateEncryptionService(X509Certificate2 certificate)
    {
      Certificate = certificate;
    }

    public X509Certificate2 Certificate { get; set; }

    [return: NotNullIfNotNull("data")]
    public string? EncryptString(string? data)
    {
      if (data == null)
        return null;

      using var rsa = Certificate.GetRSAPublicKey() ?? throw new CryptographicException("The certificate has no RSA key.");
      var key = RandomNumberGenerator.GetBytes(32);
      var wrappedKey = rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA256);
      var plain = Encoding.UTF8.GetBytes(data);
      var result = new byte[wrappedKey.Length + NonceSize + TagSize + plain.Length];
      wrappedKey.CopyTo(result, 0);
      var nonce = result.AsSpan(wrappedKey.Length, NonceSize);
      RandomNumberGenerator.Fill(nonce);
      using (var aes = new AesGcm(key, TagSize))
      {
        aes.Encrypt(nonce, plain, result.AsSpan(wrappedKey.Length + NonceSize + TagSize), result.AsSpan(wrappedKey.Length + NonceSize, TagSize));
      }
      return Convert.ToBase64String(result);
    }

    /// <summary>
    /// Throws (FormatException, CryptographicException) when the value is not one that
    /// EncryptString made with this certificate.
    /// </summary>
    [return: NotNullIfNotNull("data")]
    public string? DecryptString(string? data)
    {
      if (data == null)
        return null;

      using var rsa = Certificate.GetRSAPrivateKey() ?? throw new CryptographicException("The certificate has no RSA private key.");
      var bytes = Convert.FromBase64String(data);
      var wrappedKeySize = rsa.KeySize / 8;
      if (bytes.Length < wrappedKeySize + NonceSize + TagSize)
        throw new CryptographicException("The value is not encrypted.");

      var key = rsa.Decrypt(bytes.AsSpan(0, wrappedKeySize).ToArray(), RSAEncryptionPadding.OaepSHA256);
      var plain = new byte[bytes.Length - wrappedKeySize - NonceSize - TagSize];
      using (var aes = new AesGcm(key, TagSize))
      {
        aes.Decrypt(bytes.AsSpan(wrappedKeySize, NonceSize), bytes.AsSpan(wrappedKeySize + NonceSize + TagSize), bytes.AsSpan(wrappedKeySize + NonceSize, TagSize), plain);
      }
      return Encoding.UTF8.GetString(plain);
    }
  }

  public static class EncryptionServiceExtensions
  {
    /// <summary>
    /// False, with a null result, when the value is null or not encrypted with the certificate.
    /// </summary>
    public static bool TryDecryptString(this IEncryptionService encryptionService, string? data, [NotNullWhen(true)] out string? result)
    {
      try
      {
        result = encryptionService.DecryptString(data);
        return result != null;
      }
      catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is ArgumentException)
      {
        result = null;
        return false;
      }
    }
  }
}
