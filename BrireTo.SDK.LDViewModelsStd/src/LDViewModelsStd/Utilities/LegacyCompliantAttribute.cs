using System;

namespace BrireTo.SDK.LDViewModelsStd
{
    /// <summary>
    /// Names the legacy page script a view model stands in for, e.g. "lwdo_831CMeter.js".
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class LegacyCompliantAttribute : Attribute
    {
        public LegacyCompliantAttribute(string scriptName) => ScriptName = scriptName;

        public string ScriptName { get; }
    }
}
