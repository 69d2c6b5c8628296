using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using CyvaVan.CommandInterpreter.Attributes;
using UnityEngine;

namespace CyvaVan.CommandInterpreter.Attributes
{
    /// <summary>Makes a method a console command, named after the method unless a name is given.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandHandlerAttribute : Attribute
    {
        public CommandHandlerAttribute(string name = null)
        {
            Name = name;
        }

        public string Name { get; }
    }
}

/// <summary>
/// The debug console: types register their [CommandHandler] methods, and a line such as
/// "spawn Enemy 3" calls the method named by its first word with the rest as arguments. An instance
/// method runs on every active object of its type.
/// </summary>
[SingletonLifeTime(LifeTime.Application)]
public class CommandInterpreter : MonoSingleton<CommandInterpreter>
{
    private readonly Dictionary<string, MethodInfo> _handlers = new(StringComparer.OrdinalIgnoreCase);

    public void InitializeCommandHandlers(Type type)
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static |
                                   BindingFlags.Instance | BindingFlags.DeclaredOnly;
        foreach (var method in type.GetMethods(flags))
        {
            var attribute = method.GetCustomAttribute<CommandHandlerAttribute>();
            if (attribute != null) _handlers[attribute.Name ?? method.Name] = method;
        }
    }

    /// <summary>Runs one command line; false when no such command or its arguments do not fit.</summary>
    public bool Execute(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !_handlers.TryGetValue(words[0], out var method)) return false;
        var parameters = method.GetParameters();
        if (words.Length - 1 > parameters.Length) return false;
        var arguments = new object[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
        {
            var type = parameters[i].ParameterType;
            if (i + 1 >= words.Length) arguments[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue : null;
            else arguments[i] = type.IsEnum
                ? Enum.Parse(type, words[i + 1], true)
                : Convert.ChangeType(words[i + 1], type, CultureInfo.InvariantCulture);
        }

        var targets = method.IsStatic
            ? new object[] { null }
            : FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).Where(method.DeclaringType.IsInstanceOfType).ToArray<object>();
        foreach (var target in targets) method.Invoke(target, arguments);
        return true;
    }
}
