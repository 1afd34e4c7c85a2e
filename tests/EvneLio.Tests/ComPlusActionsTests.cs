/*
 * Exercises the COM+ custom actions against a catalog kept as an XML file, whose path each test
 * puts in the COMADMIN_CATALOG environment variable. Each test writes a catalog holding a fixed
 * system application and any named ones. It then runs a shutdown entry point or the register and
 * unregister calls, and reloads the file to check which Application elements, Process children,
 * attributes and Service elements remain. The variable is process-wide and the file is shared
 * state, so the collection turns parallel runs off. Each test instance gets its own random temp
 * directory, which Dispose deletes.
 */
using System;
using System.EnterpriseServices;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using EvneLio.CommonActions;
using EvneLio.ManagedCustomActions.Suite;
using EvneLio.ManagedCustomActions.SuiteExtension;
using EvneLio.Utilities;
using Xunit;

// The Printer API registration below uses this assembly as its COM+ DLL.
[assembly: ApplicationID("5B1E0C7A-3D2F-4A6B-9C8D-7E6F5A4B3C2D")]

namespace EvneLio.Tests
{
    /// <summary>
    /// DisableParallelization makes xUnit run this collection on its own, so no other test can
    /// change COMADMIN_CATALOG while these run.
    /// </summary>
    [CollectionDefinition("COMAdmin catalog", DisableParallelization = true)]
    public class ComAdminCatalogCollection { }

    /// <summary>The COMAdmin stand-in keeps its catalog in the file named by COMADMIN_CATALOG.</summary>
    [Collection("COMAdmin catalog")]
    public class ComPlusActionsTests : IDisposable
    {
        /// <summary>
        /// Braced, lower-case form of the assembly's ApplicationID attribute; the register test
        /// compares the catalog's ID attribute to it as a plain string, so the braces and casing
        /// are part of what it checks.
        /// </summary>
        private const string AppID = "{5b1e0c7a-3d2f-4a6b-9c8d-7e6f5a4b3c2d}";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own directory for the
        /// catalog and the log, and the register tests also pass it as the application directory.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly string catalogFile;
        private readonly string logFile;
        private readonly ComPlusActions actions;

        public ComPlusActionsTests()
        {
            catalogFile = Path.Combine(dir, "catalog.xml");
            logFile = Path.Combine(dir, "log.txt");
            // Set in the constructor, before any action runs, so every catalog access in this test
            // goes to this test's own file.
            Environment.SetEnvironmentVariable("COMADMIN_CATALOG", catalogFile);
            actions = new ComPlusActions(new FileLogger(logFile));
        }

        /// <summary>
        /// Deleting recursively removes the catalog and the log with the directory.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Each call replaces the whole file: a System Application with one Process child, plus one
        /// application per name with a fresh random ID and one Process child each, which marks it
        /// as running.
        /// </summary>
        private void WriteCatalog(params string[] runningApps) =>
            new XElement("Catalog", new XElement("Application", new XAttribute("ID", "{02D4B3F1-FD88-11D1-960D-00805FC79235}"),
                    new XAttribute("Name", "System Application"), new XElement("Process")),
                runningApps.Select(name => new XElement("Application", new XAttribute("ID", "{" + Guid.NewGuid() + "}"),
                    new XAttribute("Name", name), new XElement("Process")))).Save(catalogFile);

        /// <summary>
        /// Returns null when no application has the name, which the removal checks rely on; a
        /// duplicate name would make SingleOrDefault throw.
        /// </summary>
        private XElement App(string name) => XElement.Load(catalogFile).Elements("Application").SingleOrDefault(a => a.Attribute("Name").Value == name);

        [Theory]
        [InlineData("ShutdownDocumentumAPICOMPlusApp", "Galtarix Documentum API")]
        [InlineData("ShutdownDocumentumAPICOMPlusApp_Deprecated", "Normenex Documentum API")]
        [InlineData("ShutdownPrinterAPICOMPlusApp", "Tungsten Printer API")]
        [InlineData("ShutdownPrinterAPICOMPlusApp_Deprecated", "Galtarix Printer API")]
        [InlineData("ShutdownPrinterAPICOMPlusApp_Deprecated2", "Normenex Printer API")]
        [InlineData("ShutdownMAPIProcessStarterCOMPlusApp_Deprecated", "Normenex MAPI-Process Starter")]
        public void Shutdown_StopsOnlyItsApplication_AndSkipsAMissingOne(string method, string appName)
        {
            var tools = new ComPlusTools();
            // The method is looked up by name, so one theory covers every shutdown entry point; an
            // exception inside it arrives wrapped in TargetInvocationException.
            Func<object, CustomActionReturnValue> entryPoint = p => (CustomActionReturnValue)typeof(ComPlusTools).GetMethod(method).Invoke(tools, new[] { p });
            WriteCatalog(appName);
            // First run: the target's Process must be removed while the System Application keeps
            // its single Process.
            Suite.Run(entryPoint, CustomActionReturnValue.Success);
            Assert.Empty(App(appName).Elements("Process"));
            Assert.Single(App("System Application").Elements("Process"));

            // Second run with no matching application: Success is still expected and the file text
            // must be identical, so a missing application leaves the catalog unwritten.
            WriteCatalog();
            string before = File.ReadAllText(catalogFile);
            Suite.Run(entryPoint, CustomActionReturnValue.Success);
            Assert.Equal(before, File.ReadAllText(catalogFile));
        }

        [Fact]
        public void RegisterPrinterApi_CreatesApplicationAndService_UnregisterRemovesIt()
        {
            WriteCatalog();
            // This test assembly carries the ApplicationID attribute above, so it serves as the
            // DLL being registered.
            string dll = typeof(ComPlusActionsTests).Assembly.Location;

            // Mono's RegistrationHelper.InstallAssemblyFromConfig is not implemented: the catalog
            // entries are made before it is called.
            Assert.Throws<NotImplementedException>(() => actions.RegisterPrinterAPICOMPlusService(dll, dir, false, false));
            // Although the call threw, the application is already in the catalog with the
            // attribute's ID, LocalSystem identity, access checks on, the given directory and a
            // Service of the same name.
            XElement app = App("Tungsten Printer API");
            Assert.Equal(AppID, app.Attribute("ID").Value);
            Assert.Equal("LocalSystem", app.Attribute("Identity").Value);
            Assert.Equal("true", app.Attribute("ApplicationAccessChecksEnabled").Value);
            Assert.Equal(dir, app.Attribute("ApplicationDirectory").Value);
            Assert.Equal("Tungsten Printer API", app.Element("Service").Attribute("Name").Value);

            // Registered already under the DLL's ID: nothing more to do.
            actions.RegisterPrinterAPICOMPlusService(dll, dir, false, false);
            // Recreate deletes it first; the interactive user gets no NT service.
            Assert.Throws<NotImplementedException>(() => actions.RegisterPrinterAPICOMPlusService(dll, dir, true, true));
            // With both flags true the application is deleted and made again, and this time it has
            // no Service element.
            Assert.Null(App("Tungsten Printer API").Element("Service"));

            actions.UnregisterPrinterAPICOMPlusService();
            // Unregister removes only the named application; the system entry stays.
            Assert.Null(App("Tungsten Printer API"));
            Assert.NotNull(App("System Application"));

            // A DLL without an ApplicationID: the application gets the catalog's new ID.
            Assert.Throws<NotImplementedException>(() => actions.RegisterPrinterAPICOMPlusService(typeof(FileLogger).Assembly.Location, dir, false, false));
            // Only a parseable GUID is checked, because the ID comes from the catalog rather than
            // from the DLL.
            Assert.True(Guid.TryParse(App("Tungsten Printer API").Attribute("ID").Value, out _));
        }

        [Fact]
        public void RegisterPrinterApi_WithMissingDirectory_FailsBeforeTouchingTheCatalog()
        {
            // The application exists and recreate is true, yet the missing directory must throw
            // FileNotFoundException before anything is deleted, so the file text stays identical.
            WriteCatalog("Tungsten Printer API");
            string before = File.ReadAllText(catalogFile);
            Assert.Throws<FileNotFoundException>(() =>
                actions.RegisterPrinterAPICOMPlusService(typeof(ComPlusActionsTests).Assembly.Location, Path.Combine(dir, "missing"), true, false));
            Assert.Equal(before, File.ReadAllText(catalogFile));
        }
    }
}
