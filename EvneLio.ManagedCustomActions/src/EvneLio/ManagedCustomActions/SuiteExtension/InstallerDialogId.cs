/*
 * Lists three dialog kinds with fixed numeric values zero to two.
 */
namespace EvneLio.ManagedCustomActions.SuiteExtension
{
    public enum InstallerDialogId
    {
      ErrorDialog = 0,
      ErrorDialogWide = 1,
      WarningDialog = 2
  }
}
