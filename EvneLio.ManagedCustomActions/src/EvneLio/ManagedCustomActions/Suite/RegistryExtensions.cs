using Microsoft.Win32;

namespace EvneLio.ManagedCustomActions.Suite
{
  public static class RegistryExtensions
  {
    /// <summary>
    /// Returns defaultValue when the parent key or subkey is missing, the value is absent, or the
    /// value is not a string such as a DWORD.
    /// </summary>
    public static string GetRegistryValue(this RegistryKey parentKey, string path, string valueName,
      string defaultValue = null)
    {
      using (var registryKey = parentKey?.OpenSubKey(path))
      {
        return registryKey?.GetValue(valueName, defaultValue) as string ?? defaultValue;
      }
    }
  }
}
