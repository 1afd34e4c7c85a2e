using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ShareScan.Core.SqlLocalDbTools
{
  /// <summary>
  /// Helper methods for starting hidden processes.
  /// </summary>
  internal static class ProcessStarter
  {
    private struct PROCESS_INFORMATION
    {
      public IntPtr hProcess;
      public IntPtr hThread;
      public int dwProcessId;
      public int dwThreadId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
      public Int32 cb;
      public string lpReserved;
      public string lpDesktop;
      public string lpTitle;
      public Int32 dwX;
      public Int32 dwY;
      public Int32 dwXSize;
      public Int32 dwYSize;
      public Int32 dwXCountChars;
      public Int32 dwYCountChars;
      public Int32 dwFillAttribute;
      public Int32 dwFlags;
      public Int16 wShowWindow;
      public Int16 cbReserved2;
      public IntPtr lpReserved2;
      public IntPtr hStdInput;
      public IntPtr hStdOutput;
      public IntPtr hStdError;
    }

    [DllImport("kernel32.dll")]
    private static extern bool CreateProcess(string lpApplicationName,
       string lpCommandLine, IntPtr lpProcessAttributes,
       IntPtr lpThreadAttributes, bool bInheritHandles,
       uint dwCreationFlags, IntPtr lpEnvironment,
       string lpCurrentDirectory, [In] ref STARTUPINFO lpStartupInfo,
       out PROCESS_INFORMATION lpProcessInformation);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr hObject);

    private const int STARTF_USESHOWWINDOW = 0x00000001;

    private const short SW_HIDE = 0;

    /// <summary>
    /// Returns null when CreateProcess fails; the caller must handle a null process.
    /// </summary>
    public static Process StartProcess(string fileName, string arguments, string currentDirectory)
    {
      PROCESS_INFORMATION pInfo;
      STARTUPINFO sInfo = new STARTUPINFO();

      // CreateProcess requires cb to hold the structure size, and the flag makes wShowWindow take
      // effect so the child window starts hidden.
      sInfo.cb = Marshal.SizeOf(sInfo);
      sInfo.dwFlags = STARTF_USESHOWWINDOW;
      sInfo.wShowWindow = SW_HIDE;

      Process proc = null;
      // bInheritHandles is false and the creation flags are zero, so the child gets no handles
      // from this process and the parent's environment. The command line starts with the program
      // name, which the child takes as its first argument.
      if (CreateProcess(fileName, $"\"{fileName}\" {arguments}", IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, currentDirectory, ref sInfo, out pInfo))
      {
        // The returned Process object opens its own handle by id, so the native ones are closed.
        proc = Process.GetProcessById(pInfo.dwProcessId);
        CloseHandle(pInfo.hProcess);
        CloseHandle(pInfo.hThread);
      }

      return proc;
    }
  }
}
