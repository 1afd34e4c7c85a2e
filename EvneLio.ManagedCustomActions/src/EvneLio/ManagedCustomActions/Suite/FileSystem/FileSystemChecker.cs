using System;
using System.IO;
using EvneLio.ManagedCustomActions.SuiteExtension;
using EvneLio.Utilities;

namespace EvneLio.ManagedCustomActions.Suite.FileSystem
{
  /// <summary>
  /// Checks the destination folders chosen in setup: each must be a full path, and no two
  /// components may share one folder. Tomcat and the JRE count only when the web client is installed.
  /// </summary>
  public class FileSystemChecker
  {
    private readonly ILogger logger;

    public FileSystemChecker(ILogger logger)
    {
      this.logger = logger;
    }

    public void VerifyDestinationFolders(string serverInstDir, string csdkInstDir, string tomcatInstDir, bool installBrowser, string jreInstDir)
    {
      using (var tracer = new StackTracer(logger, $"server: {serverInstDir}, csdk: {csdkInstDir}, tomcat: {tomcatInstDir}, browser: {installBrowser}, jre: {jreInstDir}"))
      {
        var folders = installBrowser
          ? new[] { GetFullPath(serverInstDir, InstallerTextId.IDS_ERROR_PATHINVALID_SERVER), GetFullPath(csdkInstDir, InstallerTextId.IDS_ERROR_PATHINVALID_CSDK),
                    GetFullPath(tomcatInstDir, InstallerTextId.IDS_ERROR_PATHINVALID_TOMCAT), GetFullPath(jreInstDir, InstallerTextId.IDS_ERROR_PATHINVALID_JAVA) }
          : new[] { GetFullPath(serverInstDir, InstallerTextId.IDS_ERROR_PATHINVALID_SERVER), GetFullPath(csdkInstDir, InstallerTextId.IDS_ERROR_PATHINVALID_CSDK) };

        for (var i = 0; i < folders.Length; i++)
          for (var j = i + 1; j < folders.Length; j++)
            if (string.Equals(folders[i], folders[j], StringComparison.InvariantCultureIgnoreCase))
              throw new ValidationException(InstallerTextId.IDS_ERROR_PATHINVALID_CONFLICT);

        tracer.ReturnValue(true);
      }
    }

    /// <summary>
    /// The folder as a full path without a trailing separator; a blank, relative or malformed path
    /// throws the component's text id.
    /// </summary>
    private string GetFullPath(string folder, InstallerTextId invalidTextId)
    {
      try
      {
        if (!string.IsNullOrWhiteSpace(folder) && Path.IsPathRooted(folder))
          return Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      }
      catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
      {
        logger.LogMessage($"Invalid folder \"{folder}\": {ex.Message}");
      }

      throw new ValidationException(invalidTextId);
    }
  }
}
