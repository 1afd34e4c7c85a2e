/*
 * Manages the stored authorization provider records from the command line. The next argument picks
 * add, set, remove or list; each of these reads its own parameters, queries ConnectorEntities and
 * saves through the DB context when something changed. Anything else, including no argument,
 * prints the usage text.
 */
using System.Linq;

using TokenVault.RepositoryMeta;
using TokenVault.Data;

namespace TokenVault.CLI;

[ProcessorBehavior("provider", UseDatabase = true)]
internal class ProviderCommandProcessor : CommandProcessor
{
    private readonly CommandLineArgumentReader arguments;
    private readonly DB db;

    public ProviderCommandProcessor(CommandLineArgumentReader arguments, DB db)
    {
        this.arguments = arguments;
        this.db = db;
    }

    public override void Run()
    {
        switch (arguments.TakeNext(false))
        {
            case "add":
                AddConnector(arguments);
                break;

            case "set":
                SetConnector(arguments);
                break;

            case "remove":
                RemoveConnector(arguments);
                break;

            case "list":
                ListConnectors();
                break;

            default:
                Console.WriteLine(@"
    Usage: tokenvault provider [command] <SETTING_NAME>

    Manage Token Vault authorization providers.

    Commands:
        add     Register a new authorization provider with the specified parameters.
        set     Update the property of an authorization provider.
        remove  Remove an authorization provider.
        list    Return all authorization providers.
");
                break;
        }
    }

    private void AddConnector(CommandLineArgumentReader args)
    {
        var displayName = args.GetParameter("displayName", true);
        var pluginName = args.GetParameter("pluginName", true);

        // Names are compared lower-cased on both sides, so 'Main' and 'MAIN' count as duplicates
        // and the second add throws.
        var displayNameLower = displayName.ToLower();

        var existingConnector = db.ConnectorEntities.FirstOrDefault(c => c.DisplayName.ToLower() == displayNameLower);

        if (existingConnector != null) throw new CommandLineException("Authorization provider with the same display name already exists.");

        // Only the two dates and the two names are set; Enabled and Id keep whatever the entity
        // and the database give them.
        db.ConnectorEntities.Add(new()
        {
            DateCreated = DateTime.UtcNow,
            DateModified = DateTime.UtcNow,
            DisplayName = displayName,
            PluginName = pluginName,
        });

        db.SaveChanges();

        Console.WriteLine("Authorization provider has been created.");
    }

    private void ListConnectors()
    {
        // The empty check and the listing are separate queries; with no rows only the message
        // prints.
        if (!db.ConnectorEntities.Any())
        {
            Console.WriteLine("No authorization providers are configured.");
            return;
        }

        foreach (var connector in db.ConnectorEntities)
        {
            Console.WriteLine($"id: {connector.Id}, displayName: {connector.DisplayName}");
        }
    }

    private void SetConnector(CommandLineArgumentReader args)
    {
        // The ID is the next positional argument, as in 'provider set 3 displayName:New'; a
        // missing or non-numeric value fails TryParse and throws.
        if (!int.TryParse(args.TakeNext(false), out var pluginID)) throw new CommandLineException("The provided ID must be numberic.");

        var displayName = args.GetParameter("displayName", false);
        var pluginName = args.GetParameter("pluginName", false);
        var enabled = args.GetParameter("enabled", false);

        var connector = db.ConnectorEntities.FirstOrDefault(c => c.Id == pluginID);

        if (connector == null) throw new CommandLineException("Authorization provider cannot be found.");

        if (displayName != null) connector.DisplayName = displayName;
        if (pluginName != null) connector.PluginName = pluginName;
        // Only '1' or 'true' in any case enables the provider; any other given value, such as
        // 'yes', disables it.
        if (enabled != null) connector.Enabled = enabled == "1" || string.Equals(enabled, "true", StringComparison.OrdinalIgnoreCase);

        // Entry reports Unchanged when no tracked value actually differs, for example when the
        // same display name is set again. DateModified is therefore bumped and the row saved only
        // on a real change.
        if (db.Entry(connector).State != Microsoft.EntityFrameworkCore.EntityState.Unchanged)
        {
            connector.DateModified = DateTime.UtcNow;

            db.SaveChanges();

            Console.WriteLine("Authorization provider has been changed.");
        }
        else
        {
            Console.WriteLine("Authorization provider was not changed.");
        }
    }

    private void RemoveConnector(CommandLineArgumentReader args)
    {
        // Unlike set, the ID is read with the required flag, and an unknown ID throws instead of
        // printing a message.
        if (!int.TryParse(args.TakeNext(true), out var pluginID)) throw new CommandLineException("The provided ID must be numberic.");

        var connector = db.ConnectorEntities.FirstOrDefault(c => c.Id == pluginID);

        if (connector != null)
        {
            db.ConnectorEntities.Remove(connector);

            db.SaveChanges();

            Console.WriteLine("Authorization provider has been removed.");
        }
        else
        {
            throw new CommandLineException("Authorization provider cannot be found.");
        }
    }
}
