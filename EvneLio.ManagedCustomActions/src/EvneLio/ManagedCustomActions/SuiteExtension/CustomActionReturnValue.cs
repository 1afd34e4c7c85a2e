namespace EvneLio.ManagedCustomActions.SuiteExtension
{
    /// <summary>
    /// Return values for MSI Custom actions.
    /// </summary>
    /// <remarks>
    /// Based upon documentation at
    /// http://msdn.microsoft.com/library/default.asp?url=msdn-files/028/001/748/msdncompositedoc.xml
    /// as well as preprocessor definitions in the Windows Installer SDK msi.h and winerror.h
    /// </remarks>
    public enum CustomActionReturnValue : uint
    {
        /// <summary>
        /// Success condition
        /// </summary>
        Success = 0,
        
        /// <summary>
        /// No more items are available.
        /// </summary>
        NoMoreItems = 259,

        /// <summary>
        /// The installation was declined by the user.
        /// </summary>
        InstallUserExit = 1602,

        /// <summary>
        /// An installation failure occurred.
        /// </summary>
        InstallFailure = 1603,

        /// <summary>
        /// The installation was suspended.
        /// </summary>
        InstallSuspend = 1604,

        /// <summary>
        /// The current action was not called. Internal to MSI.
        /// </summary>
        FunctionNotCalled = 1626
    }
}
