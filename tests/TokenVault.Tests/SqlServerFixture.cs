/*
 * Runs a separate SqlServer stub process and creates TokenVault databases on it for the tests. The
 * constructor climbs from the test output folder to the folder holding Security.sln and starts the
 * stub's DLL, built under the same configuration, with `dotnet` on a port from FreePort. It then
 * blocks until the stub's standard output announces that port. NewDatabase connects as sa with the
 * generated password, creates a uniquely numbered database and runs TokenVault.sql in it one batch
 * at a time. Dispose kills the process and deletes its data folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Xunit;

namespace TokenVault.Tests;

/// <summary>
/// Starts the SQL Server stand-in (stubs/SqlServer, from the repository's build output) on a free
/// loopback port with a temporary data folder, and stops it at the end. NewDatabase() creates a
/// database with TokenVault's schema (005's TokenVault.sql), as the installer does.
/// </summary>
public sealed class SqlServerFixture : IDisposable
{
    private readonly Process process;
    /// <summary>
    /// A GUID-named temp folder, so separate runs never share data files.
    /// </summary>
    private readonly string dataFolder = Path.Combine(Path.GetTempPath(), "tv-sql-" + Guid.NewGuid().ToString("N"));
    private readonly string saPassword = "Sa-" + Guid.NewGuid().ToString("N");
    private readonly int port;
    /// <summary>
    /// Changed only through Interlocked.Increment, so parallel callers get distinct names: the
    /// constructor's database is TokenVault1 and later calls give TokenVault2, TokenVault3 and so
    /// on.
    /// </summary>
    private int databaseCount;

    public SqlServerFixture()
    {
        var baseDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // For an output path ending in bin/Debug/net10.0 this gives Debug, so the stub is loaded
        // from the same build configuration as the tests.
        var configuration = baseDir.Parent!.Name; // …/bin/<Config>/net10.0
        var root = baseDir;
        while (!File.Exists(Path.Combine(root.FullName, "Security.sln")))
            root = root.Parent ?? throw new InvalidOperationException("Security.sln not found above " + AppContext.BaseDirectory);
        var dll = Path.Combine(root.FullName, "stubs", "SqlServer", "bin", configuration, "net10.0", "SqlServer.dll");

        port = FreePort();
        Directory.CreateDirectory(dataFolder);

        process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--port", port.ToString(), "--data", dataFolder, "--sa-password", saPassword },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        var listening = new TaskCompletionSource();
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data?.Contains($"listening on 127.0.0.1:{port}") == true)
                listening.TrySetResult();
        };
        // Standard error is redirected, so it is read and discarded to keep its pipe from filling.
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // On a 60-second timeout, Dispose runs here before the throw, because a constructor that
        // throws returns no object that anyone could dispose later.
        if (!listening.Task.Wait(TimeSpan.FromSeconds(60)))
        {
            Dispose();
            throw new InvalidOperationException($"The SQL Server stand-in ({dll}) did not start listening.");
        }

        ConnectionString = NewDatabase();
    }

    /// <summary>
    /// A database with the schema, created when the fixture started.
    /// </summary>
    public string ConnectionString { get; }

    /// <summary>
    /// Creates a new database with TokenVault's schema; returns its connection string.
    /// </summary>
    public string NewDatabase()
    {
        var name = "TokenVault" + Interlocked.Increment(ref databaseCount);
        // Connects to master first because the new database does not exist yet.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = $"127.0.0.1,{port}",
            UserID = "sa",
            Password = saPassword,
            Encrypt = SqlConnectionEncryptOption.Optional,
            InitialCatalog = "master",
        };
        using (var connection = new SqlConnection(builder.ConnectionString))
        {
            connection.Open();
            new SqlCommand($"CREATE DATABASE [{name}]", connection).ExecuteNonQuery();
        }

        builder.InitialCatalog = name;
        var script = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "TokenVault.sql"));
        using (var connection = new SqlConnection(builder.ConnectionString))
        {
            connection.Open();
            // Splits on lines holding only GO, in any case and with surrounding spaces allowed. GO
            // separates batches for tools and is not T-SQL. Empty pieces, such as the text after a
            // trailing GO, are skipped.
            foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Where(b => b.Trim().Length > 0))
                new SqlCommand(batch, connection).ExecuteNonQuery();
        }
        return builder.ConnectionString;
    }

    /// <summary>
    /// A loopback port that nothing listens on now.
    /// </summary>
    public static int FreePort()
    {
        // Port 0 lets the OS pick an unused loopback port. The listener is stopped at once so the
        // caller can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Waiting for exit after the kill lets the process release its files before the folder is
        // deleted.
        if (!process.HasExited)
            process.Kill(entireProcessTree: true);
        process.WaitForExit();
        process.Dispose();
        try { Directory.Delete(dataFolder, recursive: true); } catch (IOException) { }
    }
}

/// <summary>
/// Test classes naming this collection share one fixture instance, and xUnit does not run them in
/// parallel with each other.
/// </summary>
[CollectionDefinition(Name)]
public class SqlServerCollection : ICollectionFixture<SqlServerFixture>
{
    public const string Name = "SQL Server";
}
