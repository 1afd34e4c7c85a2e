/*
 * Holds a single region string, nested one level under a settable upgrade data object.
 */
namespace TokenVault;

public class TemporaryUpgradeData
{
    public NetDocumentsUpgradeData NetDocuments { get; set; } = null!;

    public class NetDocumentsUpgradeData
    {
        public string Region { get; set; } = null!;
    }
}
