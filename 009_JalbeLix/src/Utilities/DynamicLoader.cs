using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace JalbeLix
{
    /// <summary>
    /// Creates a plug-in by assembly name (e.g. "LDWin10BLE", "SolreTix"): the assembly is loaded from
    /// beside the program, and the first public concrete type implementing T is made with its
    /// parameterless constructor. Throws when the assembly or such a type is missing.
    /// </summary>
    public static class DynamicLoader
    {
        public static T Create<T>(string assemblyName) where T : class
        {
            string path = Path.Combine(AppContext.BaseDirectory, assemblyName + ".dll");
            Assembly assembly = File.Exists(path) ? Assembly.LoadFrom(path) : Assembly.Load(assemblyName);
            Type type = assembly.GetExportedTypes()
                .FirstOrDefault(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                ?? throw new TypeLoadException($"{assemblyName} holds no {typeof(T).Name}.");
            return (T)Activator.CreateInstance(type);
        }
    }
}
