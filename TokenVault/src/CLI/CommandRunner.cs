/*
 * Starts a hidden copy of the running executable with the given command line, from the application
 * base directory, and does not wait for it to finish.
 */
using System;
using System.Diagnostics;
using TokenVault.Core;

namespace TokenVault.CLI;

public class CommandRunner
{
    public CommandRunner()
    {
        processStartInfo = new ProcessStartInfo()
        {
            CreateNoWindow = true,
            FileName = Process.GetCurrentProcess().MainModule.FileName,
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
        };
    }

    private readonly ProcessStartInfo processStartInfo;

    public void Run(string arguments)
    {
        using var log = Logger.CreateFunctionLogger("arguments: " + arguments);
        processStartInfo.Arguments = arguments;
        // Start may return null; Dispose frees only this process handle and leaves the started
        // process running.
        Process.Start(processStartInfo)?.Dispose();
    }
}
