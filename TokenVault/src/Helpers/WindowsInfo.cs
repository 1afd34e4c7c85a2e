namespace TokenVault.Helpers;

public static class WindowsInfo
{
    /// <summary>
    /// HTTP/2 over TLS needs ALPN, which Windows has from Windows 10 / Server 2016; other systems
    /// have it through OpenSSL.
    /// </summary>
    public static bool SupportsHttp2 => !OperatingSystem.IsWindows() || OperatingSystem.IsWindowsVersionAtLeast(10);
}
