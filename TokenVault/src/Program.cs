using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using TokenVault.CLI;
using TokenVault.Connectors;
using TokenVault.Core;
using TokenVault.RepositoryMeta;

namespace TokenVault;

/// <summary>
/// The command line: the first argument picks the command processor (none, or "--console", hosts
/// the web service); the settings come from appsettings.json beside the program, and the
/// service-wide ones from the database.
/// </summary>
public class Program
{
    public static string ProductFileVersion => typeof(Program).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "";

    public static string InstallLocation => AppContext.BaseDirectory;

    public static IHostApplicationLifetime? ApplicationLifetime { get; set; }

    private static string SettingsFile => Path.Combine(InstallLocation, "appsettings.json");

    public static int Main(string[] args)
    {
        try
        {
            var arguments = new CommandLineArgumentReader(args);
            var info = CommandProcessor.GetInfo(arguments.TakeNext(optional: true)!);
            // config reads and writes the stored settings itself, so a value that cannot be read stays mendable.
            var configuration = LoadConfiguration(info.UseDatabase && info.Type != typeof(ConfigCommandProcessor));

            var services = new ServiceCollection()
                .AddSingleton<IConfiguration>(configuration)
                .AddSingleton(arguments)
                .AddSingleton<Core.ILogger, FileLogger>()
                .AddOptionsSubSections(configuration);
            if (info.UseDatabase)
            {
                services.AddRepositories().AddSingleton<ServerNodeManager>();
            }

            using var provider = services.BuildServiceProvider();
            ((CommandProcessor)ActivatorUtilities.CreateInstance(provider, info.Type)).Run();
            return 0;
        }
        catch (CommandLineException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// appsettings.json with, for a command that uses the database, the service-wide settings stored
    /// there (SettingFields.GetSettingFields) over its "AppSettings" section; the log takes its
    /// settings from the result.
    /// </summary>
    internal static IConfiguration LoadConfiguration(bool useDatabase)
    {
        var configuration = new ConfigurationManager();
        configuration.AddJsonFile(SettingsFile, optional: false, reloadOnChange: false);
        if (useDatabase)
        {
            using var provider = new ServiceCollection().AddSingleton<IConfiguration>(configuration).AddRepositories().BuildServiceProvider();
            var settings = provider.GetRequiredService<ISettingRepository>();
            configuration.AddInMemoryCollection(new SettingFields().GetSettingFields()
                .Select(field => KeyValuePair.Create("AppSettings:" + field.SettingName, (string?)settings.GetValue(null, field.SettingName!)))
                .Where(setting => setting.Value != null));
        }

        Logger.Instance.ApplyConfiguration(configuration);
        return configuration;
    }

    /// <summary>
    /// Writes one value of the "AppSettings" section into appsettings.json; the service reads it at
    /// its next start.
    /// </summary>
    internal static void SaveAppSetting(string name, string? value)
    {
        var settings = JsonNode.Parse(File.ReadAllText(SettingsFile))!;
        (settings["AppSettings"] ??= new JsonObject())[name] = value;
        File.WriteAllText(SettingsFile, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}
