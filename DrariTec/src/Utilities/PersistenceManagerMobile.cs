/*
 * Settings store that keeps nothing. Set and delete calls are ignored, Get returns the caller's
 * default, TryGet returns false with a default value, key lists are empty and ToJson gives an
 * empty object. The enum-keyed overloads use valName.ToString() as the key name and, when no
 * subkey is given, typeof(K).Name as the subkey, then call the string-keyed methods.
 * OptionsChanged is never raised.
 */
using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json.Linq;
using Microsoft.Maui.Storage;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Utilities;

namespace DrariTec.Utilities
{
    public class PersistenceManagerMobile
        : IPersistenceManager
    {
        public event EventHandler<OptionChangeType> OptionsChanged;

        /// <summary>
        /// These path properties only store values; no method here reads them.
        /// </summary>
        public string KeyRootPath  { get; set; }
        public string KeyBasePath  { get; set; }
        public string KeyCurrPath  { get; set; }
        public bool InManufacturing { get; set; }= false;

        public void DeleteAllSubkeys(string subKey, string altKeyBasePath = "")
        {
        }

        public void DeleteSubkeyValue(string subKey, string val)
        {
        }

        public bool Get(string subKey, string keyName, bool defVal)
        {
            return defVal;
        }

        public double Get(string subKey, string keyName, double defVal)
        {
            return defVal;
        }

        /// <summary>
        /// The one case that returns something other than the default.
        /// Get&lt;LogLevel&gt;("Logging", "LogLevel", LogLevel.Info) returns Debug. T must be a
        /// type that LogLevel converts to explicitly at run time; with string, the dynamic binder
        /// throws.
        /// </summary>
        public T Get<T>(string subKey, string keyName, T defVal)
        {
            if (subKey == "Logging" && keyName == "LogLevel")
            {
                // This is essentially a hack because we were only using it for Android...just to make this conform, and the mobile log
                // is a place holder anyway....
                defVal = (T)(dynamic)BrireTo.SDK.LorvaDex.Core.LogLevel.Debug;
            }

            return defVal;
        }

        public List<string> GetListOfKeys(string subKey)
        {
            return new List<string>();
        }

        /// <summary>
        /// Gives an empty string rather than null, together with false.
        /// </summary>
        public bool TryGetPath(string subKey, string keyName, out string result)
        {
            result = string.Empty;
            return false;
        }

        public string GetPath(string subKey, string keyName, string defVal)
        {
            return defVal;
        }

        public void Set<T>(string subKey, string keyName, T val)
        {
        }

        public bool TryGet<T>(string subKey, string keyName, out T result)
        {
            result = default(T);
            return false;
        }

        public JObject ToJson()
        {
           return new JObject();
        }

        public void DeleteSubkeyValue<K>(string subKey, K val) where K : Enum
        {

        }

        public void Set<K, T>(string subKey, K valName, T val) where K : Enum
        {
        }

        /// <summary>
        /// The subkey is the enum's type name: for a member of an enum named Color, the subkey
        /// becomes "Color".
        /// </summary>
        public void Set<K,T>(K valName, T val) where K : Enum
        {
            Set<K,T>(typeof(K).Name, valName, val);
       }


        public bool TryGet<K,T>(string subKey, K valName, out T result) 
            where K : Enum
        {
            return TryGet<T>(subKey, valName.ToString(), out result);
        }

        /// <summary>
        /// Resolves to the generic Get&lt;T&gt;, so an enum value named LogLevel used with subkey
        /// "Logging" also returns Debug.
        /// </summary>
        public T Get<K, T>(string subKey, K valName, T defVal) where K : Enum
        {
            return Get(subKey, valName.ToString(), defVal);
        }

        public bool TryGet<K, T>(K valName, out T result) where K : Enum
        {
            return TryGet(typeof(K).Name, valName, out result);
        }

        /// <summary>
        /// For an enum type named Logging with a member LogLevel, this ends in the Debug case.
        /// </summary>
        public T Get<K, T>(K valName, T defVal) 
            where K : Enum
        {
            return Get(typeof(K).Name, valName, defVal);
        }
    }
}
