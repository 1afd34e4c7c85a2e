using System;
using System.Diagnostics;

namespace TokenVault;

/// <summary>
/// The STA node TCP/IP endpoint configuration.
/// </summary>
public class GeneralOptions
{
    /// <summary>
    /// The Default instance of GeneralOptions class.
    /// </summary>
    public static readonly GeneralOptions Default = new GeneralOptions();

    /// <summary>
    /// Gets or sets the database operation's short timeout in seconds that is used in the configuration GUI for responsive user experience.
    /// </summary>
    public int DatabaseShortTimeout { get; set; } = 10;

    /// <summary>
    /// Gets or sets a value indicating whether the server allows client connections from connectors only or generic COM / SOAP /REST API clients as well.
    /// </summary>
    public bool? AllowRegisteredClientsOnly { get; set; } = null;

    /// <summary>
    /// Gets or sets the number of days that the server preserves the log files.
    /// </summary>
    public int PreserveLogFilesInDays { get; set; } = 30;

    /// <summary>
    /// Gets or sets a value indicating the diagnostic tracing level that the server will use for logging.
    /// </summary>
    public TraceLevel LoggingTraceLevel { get; set; }

    /// <summary>
    /// Gets or sets the port number on which this node listens in non-HTTPS mode.
    /// </summary>
    public int Port { get; set; } = 8380;

    /// <summary>
    /// Gets or sets the port number on which this node listens in HTTPS mode.
    /// </summary>
    public int HttpsPort { get; set; } = 8381;

    /// <summary>
    /// Gets the value indicating that HTTPS certificate is specified.
    /// </summary>
    public bool UseHttps => !string.IsNullOrWhiteSpace(HttpsCertificateThumbprint);

    /// <summary>
    /// Gets or sets a value indicating the server certificate thumbprint for HTTPS connections.
    /// </summary>
    public string HttpsCertificateThumbprint { get; set; }

    /// <summary>
    /// Gets or sets a value indicating the IP addr of the NIC that runs the TCP/IP server and is listening.
    /// </summary>
    public string NodeIP { get; set; }

    /// <summary>
    /// Gets or sets a value indicating an alternative logon type which is used when substituting an exchange service
    ///  mailbox access token with an exchange connector owner access token in the exchange connector and EWS scenarios.
    ///  The default logon type is 9 with integer value 9 if not explicitly set. The range of allowed values is from 
    ///  2 to 10. Check the MSDN LogonUserA function documentation for more information. 
    ///  For the .Net platform 2 and 8 will always use a clear text password. 
    /// </summary>
    public int ImpersonationLogonType { get; set; } = -1;

    /// <summary>
    /// Gets or sets a value indicating the time limit of remembering logins for SharePoint clients in minutes
    /// </summary>
    public int RememberMeTimeout { get; set; } = 10080;

    /// <summary>
    /// Gets or sets a value indicating the time period before expiry to show warning in the diagnostic web page.
    /// </summary>
    public TimeSpan RefreshTokenExpiryWarningTime { get; set; } = TimeSpan.FromDays(14);
}
