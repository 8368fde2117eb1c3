/*
 * Holds program options as one in-memory JSON document backed by an IDataStore, and addresses
 * values by slash-separated key paths matched case-insensitively. Reads go through TryGet and
 * GetKeyObject against the cached document. Every successful Set or delete rewrites the whole
 * document to the store. A change notification from the store starts RefreshOptions, which reloads
 * the file, works out which option groups differ from the cached copy, swaps the copy in and
 * raises OptionsChanged with those flags. A fresh or unreadable file yields a document holding
 * only the current build Version.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Utilities;

public class OptionsFileManager : IPersistenceManager, IDisposable
{
    /// <summary>
    /// Separator for key paths such as "Options/Paths"; empty segments are dropped, so leading,
    /// trailing or doubled slashes are ignored.
    /// </summary>
    private static readonly char[] s_separator = [ '/' ];
    private JObject _data;
    private object _lock = new object();
    private IDataStore _dataStore;
    /// <summary>
    /// Set under _lock while a refresh is running, so that overlapping change notifications start
    /// only one reload at a time.
    /// </summary>
    private bool _refreshing = false;
    private bool _disposedValue;
    private readonly ILdEnvironment _ldEnvironment;

    public event EventHandler<OptionChangeType>? OptionsChanged;

    public OptionsFileManager(IDataStoreProvider dataStoreProvider, ILdEnvironment ldEnvironment)
    {
        _ldEnvironment = ldEnvironment;
        Initialize(dataStoreProvider.ProgDataMisc("Options.json"));
    }

    private OptionsFileManager(IDataStore dataStore, ILdEnvironment ldEnvironment)
    {
        _ldEnvironment = ldEnvironment;
        Initialize(dataStore);
    }

    public static OptionsFileManager GetInstance(IDataStore dataStore, ILdEnvironment ldEnvironment)
    {
        return new OptionsFileManager(dataStore, ldEnvironment);
    }

    /// <summary>
    /// Builds a manager that copies the key paths of another persistence manager. The constructor
    /// first loads the default Options.json store; the store and data it loaded are then replaced
    /// below, and SetupFileSystemWatcher subscribes to the replacement store.
    /// </summary>
    public static OptionsFileManager Clone(IPersistenceManager other, IDataStoreProvider dataStoreProvider, ILdEnvironment ldEnvironment)
    {
        var newOption = new OptionsFileManager(dataStoreProvider, ldEnvironment); 
        newOption.KeyRootPath = other.KeyRootPath;
        newOption.KeyBasePath = other.KeyBasePath;
        newOption.KeyCurrPath = other.KeyCurrPath;

        // When the source is another OptionsFileManager, this one watches the same file path and
        // gets a deep copy of the source's document; nothing is written to the store.
        if (other is OptionsFileManager preview)
        {
            newOption._dataStore = dataStoreProvider.CreateDataStore(preview._dataStore.FullPath);
            newOption._data = preview.ToJson();
        }
        else
        {
            newOption._dataStore = dataStoreProvider.ProgDataMisc("Options.json");
            // For any other source, its JSON is stamped with the current build Version and saved
            // into the default Options.json; if exporting it throws, a document holding only
            // Version is saved instead.
            try
            {
                newOption._data = other.ToJson();
                newOption._data["Version"] = BuildConstants.BuildVersion;
            }
            catch
            {
                newOption._data = new JObject
                {
                    ["Version"] = BuildConstants.BuildVersion
                };
            }
            newOption._dataStore.Write(newOption._data.ToString());
        }
        newOption.SetupFileSystemWatcher();

        return newOption;
    }

    private void Initialize(IDataStore dataStore)
    {
        _dataStore = dataStore;
        // The outer catch covers a failing Read, the inner one a failing parse. Either way the
        // manager starts from a document holding only Version, so it never leaves this method with
        // _data unset.
        try
        {
            var jsonText = _dataStore.Read();
            try
            {
                _data = !string.IsNullOrEmpty(jsonText)
                    ? JObject.Parse(jsonText)
                    : new JObject
                    {
                        ["Version"] = BuildConstants.BuildVersion
                    };
            }
            catch
            {
                // Keeps the text that failed to parse as BadOptions.json next to the options file,
                // and only when that file exists; any failure while saving the copy is ignored.
                try
                {
                    if (File.Exists(dataStore.FullPath))
                    {
                        File.WriteAllText(Path.Combine(Path.GetDirectoryName(dataStore.FullPath), "BadOptions.json"), jsonText);
                    }
                }
                catch
                {
                }

                _data = new JObject
                {
                    ["Version"] = BuildConstants.BuildVersion
                };
            }
        }
        catch
        {
            _data = new JObject
            {
                ["Version"] = BuildConstants.BuildVersion
            };
        }

        SetupFileSystemWatcher();
    }

    private void SetupFileSystemWatcher()
    {
        _dataStore.Changed += _dataStore_Changed;
        _dataStore.StartMonitoring();
    }

    /// <summary>
    /// Store change handler; any change notification leads to a full reload through RefreshOptions.
    /// </summary>
    private async Task _dataStore_Changed(IDataStore dataStore)
    {
        await RefreshOptions();
    }

    public string OptionsFileVersion
    {
        get
        {
            try
            {
                // An empty store gives "" even if the cached document holds a Version; otherwise
                // the cached Version is returned, and any exception also gives "".
                if (string.IsNullOrEmpty(_dataStore.Read()))
                {
                    return "";
                }
                return (string?)_data?["Version"];
            }
            catch
            {
            }

            return "";
        }
    }

    public string? KeyRootPath { get; set; }
    public string? KeyBasePath { get; set; }
    public string? KeyCurrPath { get; private set; }

    public bool InManufacturing => _ldEnvironment.InManufacturing;


    /// <summary>
    /// Callers that arrive while a refresh is running return at once without waiting for it. The
    /// running refresh waits 500 ms before its first read, then makes up to 10 attempts to read and
    /// parse; after 10 failures the cached document and listeners are left unchanged.
    /// </summary>
    public async Task RefreshOptions()
    {
        var doExecute = false;
        lock (_lock)
        {
            if (!_refreshing)
            {
                _refreshing = true;
                doExecute = true;
            }
        }

        if (doExecute)
        {
            await Task.Run(async () =>
            {
                var count = 0;
                await Task.Delay(500);
                string jsonText = "";

                while (count < 10)
                {
                    try
                    {
                        jsonText = _dataStore.Read();
                        if (string.IsNullOrEmpty(jsonText))
                        {
                            // An empty file counts as an empty object, so listeners are still
                            // notified and every watched option compares against "".
                            jsonText = "{}";
                        }
                        var newOptions = JObject.Parse(jsonText);
                        // General is always set; a flag is added for each watched option whose
                        // string value differs between the cached document, read through Get, and
                        // the new one. These comparisons must run before _data is swapped below.
                        var changed = OptionChangeType.General;
                        if (Get("Options", "ConfigFolder", "") != ((string?)newOptions["Options"]?["ConfigFolder"] ?? ""))
                        {
                            changed |= OptionChangeType.ConfigFolder;
                        }

                        if (Get("Options", "DownloadFolder", "") != ((string?)newOptions["Options"]?["DownloadFolder"] ?? ""))
                        {
                            changed |= OptionChangeType.DataFolder;
                        }
                        if (Get("Options", "ConnServerAsService", "") != ((string?)newOptions["Options"]?["ConnServerAsService"] ?? ""))
                        {
                            changed |= OptionChangeType.ConnServer;
                        }
                        if (Get("Options", "AutoDownloadAsService", "") != ((string?)newOptions["Options"]?["AutoDownloadAsService"] ?? ""))
                        {
                            changed |= OptionChangeType.AutomationServer;
                        }
                        if (Get("Debug", "DumpCount", "") != ((string?)newOptions["Debug"]?["DumpCount"] ?? "")
                            || Get("Debug", "DumpPath", "") != ((string?)newOptions["Debug"]?["DumpPath"] ?? ""))
                        {
                            changed |= OptionChangeType.DumpFileSettings;
                        }
                        _data = newOptions;

                        this.OptionsChanged?.Invoke(this, changed);
                        LogFileStd.WriteLog("Options updated");
                        break;
                    }
                    catch
                    {
                        count++;
                    }
                }

                // Cleared whether or not any attempt succeeded, which lets the next change
                // notification start a new refresh.
                _refreshing = false;
            });
        }
    }

    public void DeleteAllSubkeys(string subKey, string altKeyBasePath = "")
    {
        var keyObj = GetKeyObject(subKey, false);
        // An empty subKey resolves to the root document, which is never removed; only a nested
        // object is deleted, together with its property name.
        if (keyObj is not null && keyObj != _data)
        {
            RemoveElement(keyObj);
        }
    }

    public void DeleteSubkeyValue<K>(string subKey, K val) where K : Enum
    {
        DeleteSubkeyValue(subKey, val.ToString());
    }

    public void DeleteSubkeyValue(string subKey, string val)
    {
        var keyObj = GetKeyObject(subKey, false);
        // Removes only a scalar or array value whose name matches case-insensitively; a nested
        // object under that name is left in place.
        if (keyObj is not null && keyObj.TryGetValue(val, StringComparison.OrdinalIgnoreCase, out var valObj) && valObj.Type != JTokenType.Object)
        {
            RemoveElement(valObj);
        }
    }

    /// <summary>
    /// Enum overloads use the member name as the value name, so Foo.Bar reads value "Bar" under
    /// subKey.
    /// </summary>
    public T Get<K, T>(string subKey, K valName, T defVal) where K : Enum
    {
        return Get(subKey, valName.ToString(), defVal);
    }

    public T Get<T>(string subKey, string valName, T defVal)
    {
        // Falls back to defVal both when the value is missing and when it cannot be converted to
        // T.
        if (!TryGet<T>(subKey, valName, out var val))
        {
            val = defVal;
        }

        return val;
    }

    public List<string> GetListOfKeys(string subKey)
    {
        // Looks subKey up directly on the root with an exact-case name and does not split it on
        // '/'; the result is null when that entry is missing or is not an object.
        var val = _data[subKey] as JObject;
        return val?.Properties().Select(p => p.Name).ToList();
    }
    public string GetPath(string subKey, string valName, string? defVal)
    {
        if (!TryGetPath(subKey, valName, out var val))
        {
            val = defVal;
        }

        return val;
    }

    public void SetPath(string subKey, string pathName, string path)
    {
        path = _ldEnvironment.ConvertMappedDrivePaths(path);
        Set(subKey, pathName, path);
    }

    public void Set<K, T>(string subKey, K valName, T val) where K : Enum
    {
        Set(subKey, valName.ToString(), val);
    }

    /// <summary>
    /// Uses the enum type name as the subKey, so Set(Foo.Bar, 5) stores value "Bar" under key
    /// "Foo".
    /// </summary>
    public void Set<K, T>(K valName, T val) where K : Enum
    {
        Set(typeof(K).Name, valName, val);
    }


    public void Set<T>(string subKey, string valName, T val)
    {
        // Creates any missing objects along the path; it returns null, and nothing is written,
        // when a path segment exists but holds a non-object value.
        var i = GetKeyObject(subKey, true);
        if (i is null)
        {
            return;
        }

        if (val.Convert(out JToken? newVal))
        {
            // Values are compared by their string form, so setting a value equal to the stored one
            // does not rewrite the store.
            if (i[valName]?.ToString() != newVal?.ToString())
            {
                i[valName] = newVal;
                _dataStore.Write(_data.ToString());
            }
        }
    }

    public bool TryGet<K, T>(string subKey, K valName, out T result) where K : Enum
    {
        return TryGet(subKey, valName.ToString(), out result);
    }

    public bool TryGet<T>(string subKey, string valName, out T result)
    {
        var found = false;
        result = default(T);

        // Any exception during lookup or conversion ends as a false result, with result left at
        // default(T).
        try
        {
            var parentObj = GetKeyObject(subKey);
            if (parentObj is not null && parentObj.TryGetValue(valName, StringComparison.OrdinalIgnoreCase, out var elem))
            {
                found = elem.Convert(out result);
            }
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
        }

        return found;

    }


    public bool TryGet<K, T>(K valName, out T result) where K : Enum
    {
        return TryGet(typeof(K).Name, valName, out result);
    }

    public T Get<K, T>(K valName, T defVal) where K : Enum
    {
        return Get(typeof(K).Name, valName, defVal);
    }


    /// <summary>
    /// Walks the path one segment at a time using case-insensitive name matching. A segment that
    /// holds a non-object value makes the result null, while an empty or whitespace subKey returns
    /// the root document. With createChildren set, a missing segment is added as an empty object
    /// and the walk continues into it.
    /// </summary>
    private JObject? GetKeyObject(string subKey, bool createChildren = false)
    {
        var keyObj = _data;

        if (!string.IsNullOrWhiteSpace(subKey))
        {
            var keys = subKey.Split(s_separator, StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < keys.Length && keyObj is not null; i++)
            {
                if (keyObj.TryGetValue(keys[i], StringComparison.OrdinalIgnoreCase, out var val))
                {
                    keyObj = val as JObject;
                }
                else if (createChildren)
                {
                    keyObj[keys[i]] = new JObject();
                    keyObj = keyObj[keys[i]] as JObject;
                }
            }
        }

        return keyObj;
    }

    private void RemoveElement(JToken toRemove)
    {
        // A value inside an object hangs off a JProperty, so the property is removed so that the
        // name and value go together; any other token, such as an array item, is removed on its
        // own. Either way the whole document is saved.
        if (toRemove.Parent is JProperty parentProperty)
        {
            parentProperty.Remove();
        }
        else
        {
            toRemove.Remove();
        }

        _dataStore.Write(_data.ToString());
    }

    public bool TryGetPath(string subKey, string valName, out string result)
    {
        var val = false;
        result = null;

        try
        {
            // A stored path is translated through ConvertMappedDrivePaths and then validated; a
            // value that fails validation makes the method report false with result set to null.
            if (TryGet(subKey, valName, out result))
            {
                result = _ldEnvironment.ConvertMappedDrivePaths(result);
                if (result.ValidateAsPath())
                {
                    val = true;
                }
                else
                {
                    result = null;
                }
            }
        }
        catch (Exception ex)
        {
            ex.ToFullExceptionString();
        }

        return val;
    }

    public JObject ToJson()
    {
        // Reparsing the serialized text gives callers a deep copy, so changing the returned object
        // does not touch the cached document.
        return JObject.Parse(_data.ToString());
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            if (disposing)
            {
                _dataStore?.Dispose();
                _dataStore = null!;
            }

            _disposedValue = true;
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
