namespace BrireTo.SDK.LorvaDex.Utilities
{
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    using BrireTo.SDK.LorvaDex.Extension;
    using Newtonsoft.Json;

    public static class ReflectionUtilities
    {
        /// <summary>
        /// Helper function that simplifies and makes more readable the calls to allocate new instances of a generic type T.
        /// (Does not work for abstract classes, unfortunately, because they won't have public constructors, only protected constructors.)
        /// </summary>
        /// <typeparam name="T">The interface or class to which the new instance should be cast to</typeparam>
        /// <typeparam name="TArg">The type of the constructor argument of the class to instantiate</typeparam>
        /// <param name="arg">The argument to pass to the object constructor to instantiate</param>
        /// <param name="instanceType">The concrete class of generic type T to instantiate</param>
        /// <param name="genericArgTypes">The generic type of the instance to create, when instance needs to be instantiated with a generic type; empty otherwise</param>
        /// <returns>bool successOrFailure, T returnInstance If successful, bool = true, and T is an instance of the requested.  If fails, bool = false, and T is null.</returns>
        public static (bool successOrFailure, T returnInstance) GetInstance<T, TArg>(TArg arg, Type instanceType, params Type[] genericArgTypes)
        {
            // Any failure, including a missing constructor or one that throws, yields (false,
            // default) rather than an exception.
            bool successOrFailure = false;
            T returnInstance = default(T);

            try
            {
                // An open generic type is closed with genericArgTypes first; a wrong count or
                // constraint mismatch throws and is swallowed.
                if (instanceType.IsGenericType)
                {
                    instanceType = instanceType.MakeGenericType(genericArgTypes);
                }

                // Only a constructor taking exactly TArg as declared is matched, so a constructor
                // whose parameter is a base type of TArg is not found.
                ConstructorInfo ctor = instanceType.GetConstructor(new Type[] { typeof(TArg) });
                if (ctor != null)
                {
                    // The cast to T also runs inside the try, so an instance that is not a T
                    // reports failure.
                    returnInstance = (T)ctor.Invoke(new object[] { arg });
                    successOrFailure = true;
                }
            }
            catch
            { }

            return (successOrFailure, returnInstance);
        }

        public static (bool successOrFailure, T returnInstance) GetInstance<T, TArg1, TArg2>(TArg1 arg1, TArg2 arg2, Type instanceType, params Type[] genericArgTypes)
        {
            bool successOrFailure = false;
            T returnInstance = default(T);

            try
            {
                if (instanceType.IsGenericType)
                {
                    instanceType = instanceType.MakeGenericType(genericArgTypes);
                }

                ConstructorInfo ctor = instanceType.GetConstructor(new Type[] { typeof(TArg1), typeof(TArg2) });
                if (ctor != null)
                {
                    returnInstance = (T)ctor.Invoke(new object[] { arg1, arg2 });
                    successOrFailure = true;
                }
            }
            catch
            { }

            return (successOrFailure, returnInstance);
        }

        /// <summary>
        /// Copies matching JSON properties into a copy of the struct. Properties with no matching
        /// field, or whose value fails conversion, are skipped silently. The caller must use the
        /// returned value, because the argument is passed by value.
        /// </summary>
        public static T CopyPropertiesFromJsonToStruct<T>(JToken properties, T structure) where T : struct
        {
            var fields = GetFieldDictionary<T>();
            // The struct is boxed once so that FieldInfo.SetValue changes this one boxed copy;
            // setting fields on the unboxed value would be lost.
            var boxed = structure as object;
            var castToFlData = typeof(ConversionExtension).GetMethod(nameof(ConversionExtension.Convert), BindingFlags.Public | BindingFlags.Static);

            foreach (var jp in properties)
            {
                // Every child must be a JProperty, so properties must be a JObject; any other
                // token makes this cast throw.
                var jpc = (JProperty)jp;

                if (fields.TryGetValue(jpc.Name, out var fi))
                {
                    var genericCasterPar = new object[] { jpc.Value, null };
                    var generic = castToFlData.MakeGenericMethod(typeof(JToken), fi.FieldType);

                    if ((bool)generic.Invoke(null, genericCasterPar))
                    {
                        // The converter's out parameter comes back in slot 1 of the argument
                        // array.
                        fi.SetValue(boxed, genericCasterPar[1]);
                    }
                }
            }

            return (T)boxed;
        }

        /// <summary>
        /// Keys are the field names, plus the JsonProperty name where it differs, so JSON can use
        /// either. Add throws if an alias equals another field's name.
        /// </summary>
        private static Dictionary<string, FieldInfo> GetFieldDictionary<T>()
        {
            var fi = typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance);
            var fd = new Dictionary<string, FieldInfo>(fi.Length);
            foreach (var field in fi)
            {
                fd.Add(field.Name, field);

                var jpa = field.GetCustomAttribute<JsonPropertyAttribute>();
                if (jpa != null && jpa.PropertyName != null && jpa.PropertyName != field.Name)
                {
                    fd.Add(jpa.PropertyName, field);
                }
            }
            return fd;
        }
    }
}
