/*
 * Loads build metadata once, when the type is first used, from the entry assembly's
 * AssemblyMetadata attributes into a static dictionary. It then makes sure four keys exist by
 * adding fixed fallback values for any that are missing. The four static properties only read that
 * dictionary, so they never fail on a missing key.
 */
using System.Reflection;

namespace BrireTo.SDK.LorvaDex.Core;

public class BuildConstants : BrireTo.SDK.LorvaDex.Interface.IBuildConstants
{
    static BuildConstants()
    {
        // Each attribute's two constructor arguments become a key and a value, and attributes with
        // another argument count are skipped. A key repeated across attributes makes ToDictionary
        // throw during type initialization.
        var constants = (Assembly.GetEntryAssembly()?.CustomAttributes
                        .ToList())
                        ?.Where(m => m.AttributeType == typeof(AssemblyMetadataAttribute))
                        .Select(m => m.ConstructorArguments.Select(a => $"{a.Value}"))
                        .Where(m => (m?.Count() == 2) && (m?.FirstOrDefault() != null) && (m?.Skip(1).FirstOrDefault() != null))
                        .ToDictionary(
                            a => a.First(),
                            b => b.Last()
                        );
        // A null here means GetEntryAssembly found no entry assembly, so the dictionary starts
        // empty and only the fallbacks below fill it.
        if (constants == null)
        {
            _constants = [];
        }
        else
        {
            _constants = constants;
        }

        if (!_constants.ContainsKey("BuildVersion"))
        {
            _constants.Add("BuildVersion", "0.0.0.1");
        }
        if (!_constants.ContainsKey("BuildType"))
        {
            _constants.Add("BuildType", "test");
        }
        if (!_constants.ContainsKey("BuildDate"))
        {
            _constants.Add("BuildDate", "2026-01-01T8:00:00Z");
        }
        if (!_constants.ContainsKey("BuildYear"))
        {
            _constants.Add("BuildYear", "2026");
        }
    }

    public static string BuildVersion => _constants["BuildVersion"] ?? "";
    public static string BuildType => _constants["BuildType"] ?? "";
    public static string BuildDate => _constants["BuildDate"] ?? "";
    public static string BuildYear => _constants["BuildYear"] ?? "";
    static Dictionary<string, string> _constants;
}
