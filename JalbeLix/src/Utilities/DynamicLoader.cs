using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace JalbeLix
{
    /// <summary>
    /// Creates a plug-in by assembly name (e.g. "LDWin10BLE", "SolreTix"): the assembly is loaded from
    /// beside the program, and the first public concrete type implementing T is made with the
    /// constructor that takes the given arguments. Throws when the assembly or such a type is missing.
    /// </summary>
    public static class DynamicLoader
    {
        public static T Create<T>(string assemblyName, params object[] args) where T : class
        {
            string path = Path.Combine(AppContext.BaseDirectory, assemblyName + ".dll");
            Assembly assembly = File.Exists(path) ? Assembly.LoadFrom(path) : Assembly.Load(assemblyName);
            Type type = assembly.GetExportedTypes()
                .FirstOrDefault(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructors().Any(c => c.GetParameters().Length == args.Length))
                ?? throw new TypeLoadException($"{assemblyName} holds no {typeof(T).Name}.");
            return (T)Activator.CreateInstance(type, args);
        }
    }
}
