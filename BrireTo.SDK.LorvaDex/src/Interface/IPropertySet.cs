/*
 * Pairs a PropSetType with its property set as a nullable JObject.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    using BrireTo.SDK.LorvaDex.Core;
    using Newtonsoft.Json.Linq;

    public interface IPropertySet
    {
        public PropSetType PropSetType { get; set; }
        public JObject? PropSetJson { get; set; }

    }
}
