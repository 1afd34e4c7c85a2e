/*
 * Maps a command selector word to the concrete command processor class that handles it, using
 * reflection over the program's assembly. Each concrete subclass declares its selectors, and
 * whether it needs the database, through ProcessorBehaviorAttribute. GetInfo searches those
 * attributes and returns the matching type together with that database flag.
 */
using System;
using System.Linq;
using System.Reflection;
using TokenVault.Core;

namespace TokenVault.CLI;
public abstract class CommandProcessor
{
    /// <summary>
    /// Built once, and holds every non-abstract CommandProcessor subclass in the assembly that
    /// contains Program.
    /// </summary>
    private static readonly Type[] processorTypes = typeof(Program)
            .Assembly
            .GetTypes()
            .Where(t => !t.IsAbstract && typeof(CommandProcessor).IsAssignableFrom(t))
            .ToArray();

    public static Info GetInfo(string commandSelector)
    {
        // Select is lazy, so a class without the attribute throws only when it is reached before a
        // match; if selectors are shared, the first type in GetTypes order wins.
        var (type, behavior) = processorTypes
            .Select(t => (type: t, behavior: t.GetCustomAttribute<ProcessorBehaviorAttribute>() ??
                throw new InvalidOperationException("ProcessorBehaviorAttribute must be added to class " + t.Name)))
            .Where(x => x.behavior.Selectors.Contains(commandSelector)).FirstOrDefault();
        // When nothing matches, FirstOrDefault yields a default tuple whose type is null.
        if (type == null)
            throw new CommandLineException("Invalid command: " + commandSelector);

        return new Info(type, behavior.UseDatabase);
    }

    public record Info(Type Type, bool UseDatabase);

    public abstract void Run();

    [System.AttributeUsage(AttributeTargets.Class)]
    protected class ProcessorBehaviorAttribute : Attribute
    {
        public ProcessorBehaviorAttribute(string selector) : this([selector])
        {
        }

        public ProcessorBehaviorAttribute(params string[] selectors)
        {
            Selectors = selectors;
        }

        public string[] Selectors { get; }
        /// <summary>
        /// Processors opt in with a named argument, for example UseDatabase = true.
        /// </summary>
        public bool UseDatabase { get; set; } = false;

        public override string ToString() => string.Join("|", Selectors);
    }
}
