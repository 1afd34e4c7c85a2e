/*
 * Checks two shared building blocks. Each validation rule from RuleFactory is evaluated on a
 * one-field values dictionary and must report an error exactly when the value breaks it. One
 * certificate encryption service must also produce ciphertext that a second service, loaded from
 * an exported copy of the same certificate, can read back.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TokenVault.Connectors;
using TokenVault.Core;
using Xunit;

namespace TokenVault.Tests;

public class ConnectorCommonTests
{
    /// <summary>
    /// Whitespace-only text counts as missing and a non-http scheme fails the URL rule. The list
    /// rule splits on commas, so one bad entry fails the whole value while an empty value passes.
    /// </summary>
    [Theory]
    [InlineData("IsRequired", " ", true)]
    [InlineData("IsRequired", "x", false)]
    [InlineData("IsURL", "ftp://server", true)]
    [InlineData("IsURL", "https://cloudimanage.com", false)]
    [InlineData("MustBeGuid", "not-a-guid", true)]
    [InlineData("MustBeGuid", "0b9f6c3e-5d8a-4f1e-9a3b-2c7d8e9f0a1b", false)]
    [InlineData("MustMatch", "ab-c", true)]
    [InlineData("MustMatch", "abc", false)]
    [InlineData("MustBeEmptyOrMatchAll", "a@b.example, bad", true)]
    [InlineData("MustBeEmptyOrMatchAll", "", false)]
    [InlineData("MustBeEmptyOrMatchAll", "a@b.example, c@d.example", false)]
    public void RuleFactory_ErrorConditions(string rule, string value, bool error)
    {
        var fieldRule = rule switch
        {
            "IsRequired" => RuleFactory.IsRequired("F", "e"),
            "IsURL" => RuleFactory.IsURL("F", "e"),
            "MustBeGuid" => RuleFactory.MustBeGuid("F", "e"),
            "MustMatch" => RuleFactory.MustMatch("F", "^[a-z]*$", "e"),
            _ => RuleFactory.MustBeEmptyOrMatchAll("F", "^[^@\\s]+@[^@\\s]+$", "e"),
        };

        // The first tuple item is passed as null, so these conditions are evaluated from the
        // values dictionary alone.
        Assert.Equal(error, fieldRule.ErrorConditionCSharp!((null!, new Dictionary<string, string> { ["F"] = value })));
    }

    [Fact]
    public void EncryptionService_AnyHolderOfTheCertificateDecrypts_PlainValuesFailWithoutThrowing()
    {
        using var rsa = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=TokenVault", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // Exporting to PFX with a password and loading it again gives a separate object with the
        // same key pair, as another node holding the certificate would have.
        using var otherNodesCopy = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx, "p"), "p");

        var encrypted = new CertificateEncryptionService(certificate).EncryptString("s3cret");

        Assert.True(new CertificateEncryptionService(otherNodesCopy).TryDecryptString(encrypted, out var decrypted));
        Assert.Equal("s3cret", decrypted);
        // Input that is not ciphertext, whether plain text or well-formed Base64 the service did
        // not produce, makes TryDecryptString return false instead of throwing.
        Assert.False(new CertificateEncryptionService(otherNodesCopy).TryDecryptString("s3cret", out _));
        Assert.False(new CertificateEncryptionService(otherNodesCopy).TryDecryptString(Convert.ToBase64String(new byte[300]), out _));
    }
}
