// Stand-in for the installer (the setup suite) that calls EvneLio's custom actions. The suite hands
// each entry point a dispatch object; here it is the Hashtable of SuiteProperty values that
// CustomActionHandler accepts (SuiteWrapperHash), filled from a file of Name=Value lines and from
// Name=Value arguments. It calls one entry point by Class.Method, prints the CustomActionReturnValue
// and the properties afterwards, and writes them back to the file.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using EvneLio.ManagedCustomActions.SuiteExtension;

namespace SuiteHost
{
  internal static class Program
  {
    private static int Main(string[] args)
    {
      if (args.Length == 0 || args[0].Split('.').Length != 2)
      {
        Console.Error.WriteLine("usage: mono SuiteHost.exe <Class.Method> [properties file] [Name=Value ...]");
        return 2;
      }

      var properties = new Hashtable();
      string propertiesFile = null;
      foreach (var arg in args.Skip(1))
      {
        if (arg.Contains("="))
        {
          SetProperty(properties, arg);
          continue;
        }

        propertiesFile = arg;
        foreach (var line in File.ReadAllLines(propertiesFile).Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("#")))
          SetProperty(properties, line);
      }

      var className = args[0].Split('.')[0];
      var methodName = args[0].Split('.')[1];
      var type = typeof(CustomActionHandler).Assembly.GetExportedTypes().SingleOrDefault(t => t.Name == className);
      var method = type?.GetMethod(methodName, new[] { typeof(object) });
      if (method == null || method.ReturnType != typeof(CustomActionReturnValue))
      {
        Console.Error.WriteLine($"No entry point {args[0]}.");
        return 2;
      }

      var result = (CustomActionReturnValue)method.Invoke(Activator.CreateInstance(type), new object[] { properties });

      Console.WriteLine($"{args[0]} returned {result} ({(uint)result})");
      var lines = properties.Keys.Cast<SuiteProperty>().OrderBy(key => key.ToString())
        .Select(key => $"{key}={properties[key]}").ToArray();
      foreach (var line in lines)
        Console.WriteLine(line);
      Console.WriteLine("log: " + Path.Combine(Path.GetTempPath(), "EvneLio_Suite.log"));

      if (propertiesFile != null)
        File.WriteAllLines(propertiesFile, lines);

      return result == CustomActionReturnValue.Success ? 0 : 1;
    }

    private static void SetProperty(Hashtable properties, string nameValue)
    {
      var separator = nameValue.IndexOf('=');
      var name = (SuiteProperty)Enum.Parse(typeof(SuiteProperty), nameValue.Substring(0, separator).Trim());
      properties[name] = nameValue.Substring(separator + 1);
    }
  }
}
