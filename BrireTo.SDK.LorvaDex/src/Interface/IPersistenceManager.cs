/*
 * Stores and retrieves typed values under sub-keys of a current key path. KeyRootPath and
 * KeyBasePath are settable, while KeyCurrPath is read-only. Values are addressed by a string or an
 * enum value name, and the enum overloads without a sub-key use the implementation's default
 * location. Get returns the supplied default when a value is absent, whereas TryGet reports
 * success and gives back the value through an out parameter. OptionsChanged reports an
 * OptionChangeType, and ToJson exports the store as a JObject.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    using BrireTo.SDK.LorvaDex.Core;

    public interface IPersistenceManager
    {
        #region Properties
        public string KeyRootPath { get; set; }
        public string KeyBasePath { get; set; }
        
        public string KeyCurrPath { get; }

        public bool InManufacturing { get; }

        #endregion

        #region Methods

        /// <summary>
        /// The optional altKeyBasePath defaults to an empty string; what an empty value selects is
        /// up to the implementation.
        /// </summary>
        public void DeleteAllSubkeys(string subKey, string altKeyBasePath = "");

        public void DeleteSubkeyValue<K>(string subKey, K val) where K : Enum;
        public void DeleteSubkeyValue(string subKey, string val);

        /// <summary>
        /// TryGetPath reports success through its bool, while GetPath returns defVal when it cannot
        /// resolve a path.
        /// </summary>
        public bool TryGetPath(string subKey, string valName, out string result);
        public string GetPath(string subKey, string valName, string defVal);

        public T? Get<T>(string subKey, string valName, T? defVal);

        public List<string>? GetListOfKeys(string subKey);

        public void Set<K, T>(string subKey, K valName, T val) where K : Enum;
        public void Set<K, T>(K valName, T val) where K : Enum;
        public void Set<T>(string subKey, string valName, T val);

        public bool TryGet<T>(string subKey, string valName, out T? result);
        public Newtonsoft.Json.Linq.JObject ToJson();

        public bool TryGet<K, T>(string subKey, K valName, out T? result) where K : Enum;
        public bool TryGet<K, T>(K valName, out T? result) where K : Enum;
        public T? Get<K, T>(string subKey, K valName, T? defVal) where K : Enum;
        public T? Get<K, T>(K valName, T? defVal) where K : Enum;
        #endregion

        public event EventHandler<OptionChangeType>? OptionsChanged;
    }
}
