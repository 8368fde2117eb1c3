/*
 * Json.NET contract resolver that shows or hides members by a filter attribute and can wrap
 * members that carry display units in a unit-writing converter. CreateProperty first lets the
 * default resolver build each property, then adjusts it: members with no TAttr are left alone.
 * Members with TAttr are serialized and deserialized only if the predicate accepts at least one
 * attribute Value. Json.NET caches contracts per resolver instance, so changing AddUnits may not
 * affect types already resolved.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Linq;
using System.Reflection;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class CustomContractResolver<TAttr, TVal> : DefaultContractResolver where TAttr : Attribute, Interface.IFilterAttribute<TVal>
    {
        readonly Predicate<TVal> _filter;
        bool _addUnits;

        public CustomContractResolver(Predicate<TVal> filter, bool addUnits = false)
        {
            _filter = filter;
            _addUnits = addUnits;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);

            var attrs = member.GetCustomAttributes<TAttr>();
            if (attrs != null && attrs.Any())
            {
                // doIt is worked out once per member here, so both lambdas ignore the instance and
                // give the same answer for every object.
                bool doIt = attrs.Any(attr => _filter(attr.Value));
                property.ShouldDeserialize = (inst) => doIt;
                property.ShouldSerialize = (inst) => doIt;
            }

            // if units requested and the member has display units, add a unit serializing converter
            if (_addUnits && member.GetCustomAttribute<DisplayUnitsAttribute>() != null)
            {
                // The converter already on the property is passed in as the inner converter, so
                // its own value format is kept inside the units wrapper.
                var converter = property.Converter; // save the found converter, if it exists
                var converterResults = ReflectionUtilities.GetInstance<JsonConverter, JsonConverter, Func<string>>(
                                            converter, 
                                            () => member.GetLocalizedUnits(),
                                            typeof(UnitSerializingConverter<>),
                                            [property.PropertyType] );

                // The converter is replaced only when Item1 reports that the instance was made.
                if (converterResults.Item1)
                {
                    property.Converter = converterResults.Item2;
                }
            }

            return property;
        }

        public bool AddUnits
        {
            get
            {
                return _addUnits;
            }
            set
            {
                _addUnits = value;
            }
        }
    }
}
