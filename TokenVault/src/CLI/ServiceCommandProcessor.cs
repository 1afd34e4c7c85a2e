/*
 * Starts, stops or restarts the local Windows service named TokenVaultService from the command
 * line. It looks the service up among all installed services, disposes the controllers it does not
 * keep, and turns the operation argument into stop and start flags. Each wait on a status change
 * lasts up to 30 seconds. On other platforms it prints a message and does nothing.
 */
using System.Linq;

using System.ServiceProcess;

namespace TokenVault.CLI;

[ProcessorBehavior("service")]
internal class ServiceCommandProcessor : CommandProcessor
{
    private readonly CommandLineArgumentReader arguments;

    public ServiceCommandProcessor(CommandLineArgumentReader arguments)
    {
        this.arguments = arguments;
    }

    public override void Run()
    {
        if (OperatingSystem.IsWindows())
        {
            ServiceController[] services = ServiceController.GetServices();
            using ServiceController service = services.FirstOrDefault(sc => OperatingSystem.IsWindows() && sc.ServiceName == "TokenVaultService");
            // Every controller GetServices returned except the kept one is disposed here; the kept
            // one is disposed by the using declaration when Run returns.
            foreach (var other in services.Where(sc => sc != service))
                other.Dispose();

            if (service != null)
            {
#pragma warning disable CA1416
                var stop = false;
                var start = false;

                var operation = arguments.TakeNext(false);

                if (operation != null)
                {
                    // An operation other than start, stop or restart sets neither flag, so nothing
                    // is done and no usage text is printed.
                    switch (operation)
                    {
                        case "start":
                            start = true;
                            break;

                        case "stop":
                            stop = true;
                            break;

                        case "restart":
                            stop = true;
                            start = true;
                            break;
                    }

                    // The stop path does not wait: a plain stop returns right after requesting it,
                    // and restart does its waiting in the start branch below.
                    if (stop)
                    {
                        if (service.Status != ServiceControllerStatus.Stopped
                            &&
                            service.Status != ServiceControllerStatus.StopPending)
                        {
                            Console.WriteLine("Stopping service...");
                            service.Stop();
                        }
                        else
                        {
                            Console.WriteLine("Service was already stopped.");
                        }
                    }

                    // The 'already running' shortcut applies only to a plain start. A start while
                    // StopPending falls to the else branch, waits for Stopped and then starts the
                    // service.
                    if (start && !stop && service.Status != ServiceControllerStatus.Stopped && service.Status != ServiceControllerStatus.StopPending)
                    {
                        Console.WriteLine("Service is already running.");
                    }
                    else if (start)
                    {
                        // Waits for Stopped first so a restart does not call Start while the stop
                        // is still pending.
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        Console.WriteLine("Starting service...");
                        service.Start();
                        // WaitForStatus throws a System.ServiceProcess.TimeoutException if the
                        // status is not reached within 30 seconds.
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        Console.WriteLine("Service started.");
                    }
                }
                else
                {
                    Console.WriteLine(@"
    Usage: tokenvault service [command]

    Manage the status of the ""Contoso Token Vault Service"" Windows service.

    Commands:
        start    Waits until the Windows service stopped and starts it.
        stop     Stops the Windows service.
        restart  Restarts the Windows service.
");
                    return;
                }
#pragma warning restore CA1416
            }
            else
            {
                throw new CommandLineException("\"Contoso Token Vault Service\" cannot be found.");
            }
        }
        else
        {
            Console.WriteLine("This command is supported only on Windows.");
        }
    }
}
