using System;

namespace TokenVault;

/// <summary>
/// Represents an exception on secondary node that tells traffic switch that it should stop sending requests and should lock the database.
/// </summary>
public class MaintenanceModeException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="MaintenanceModeException"/> class.
    /// </summary>
    public MaintenanceModeException() : base()
    {
    }
}
