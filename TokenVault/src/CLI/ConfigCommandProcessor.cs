/*
 * Handles the "config" command by reading an action word, then a setting name and possibly a
 * value, and then printing or changing settings through the setting repository. Known settings
 * come from SettingFields, and a name must equal a field's SettingName exactly or a
 * CommandLineException is thrown. Unknown actions, and "set" without a name, print usage text
 * instead.
 */
using System;
using System.Linq;
using TokenVault.Connectors;
using TokenVault.RepositoryMeta;

namespace TokenVault.CLI;

[CommandProcessor.ProcessorBehavior("config", UseDatabase = true)]
internal class ConfigCommandProcessor(CommandLineArgumentReader arguments, ISettingRepository settings) : CommandProcessor
{
    private readonly CommandLineArgumentReader arguments = arguments;
    private readonly SettingField[] fields = new SettingFields().GetSettingFields();
    private readonly ISettingRepository settings = settings;

    public override void Run()
    {
        // For example, "config get" with no name lists every setting, while "config get X" prints
        // only X.
        var action = arguments.TakeNext(optional: false);
        switch (action)
        {
            case "get":
                var settingName = arguments.TakeNext(optional: false);
                if (settingName != null) WriteValueOfSetting(settingName);
                else WriteValuesForAllSettings();
                break;

            case "set":
                var name = arguments.TakeNext(optional: false);
                if (name != null) ModifyValueOfSetting(name);
                else Console.WriteLine(@"
    Usage: tokenvault config set <SETTING_NAME> <SETTING_VALUE>

    Modifies the value of the given setting.

    Arguments:
        <SETTING_NAME>    Name of the configuration setting to change.
        <SETTING_VALUE>   The new value of the setting.
");
                break;

            default:
                Console.WriteLine(@"
    Usage: tokenvault config [command]

    Gets or sets Token Vault configuration settings.

    Commands:
        get     Show the value of the given setting or all settings if the setting name is not specified.
        set     Modify the value of the given setting.
");
                break;
        }
    }

    private void ModifyValueOfSetting(string settingName)
    {
        var field = fields.FirstOrDefault(f => f.SettingName == settingName) ?? throw new CommandLineException($"Setting named \"{settingName}\" does not exist!");
        // Loads the stored field first, so that only its value is replaced before it is written
        // back.
        field = settings.Get(null, field);
        field.Value = arguments.TakeNext(optional: true); // Erase the setting value on 'null'
        settings.Set(null, field);
        // The confirmation is printed only after both Set and SaveChanges have returned.
        settings.SaveChanges();
        Console.WriteLine($"Setting \"{settingName}\" has been changed to \"{field.Value}\".");
    }

    private void WriteValueOfSetting(string settingName)
    {
        var field = fields.FirstOrDefault(f => f.SettingName == settingName) ?? throw new CommandLineException($"Setting named \"{settingName}\" does not exist!");

        field = settings.Get(null, field);

        Console.WriteLine($"{field.Value}");
    }

    private void WriteValuesForAllSettings()
    {
        // The name column is left-aligned and padded to 50 characters, and the separator under it
        // is 80 '=' characters.
        Console.WriteLine($"    {"Name",-50} | Value");
        Console.WriteLine("".PadLeft(80, '='));

        foreach (var field in fields)
        {
            settings.Get(null, field);
            // Fields marked for encryption show a placeholder in this listing instead of their
            // value.
            var value = field.ShouldEncryptValue ? "--- encrypted ---" : field.Value;
            Console.WriteLine($"    {field.SettingName,-50} | {value}");
        }
    }
}
