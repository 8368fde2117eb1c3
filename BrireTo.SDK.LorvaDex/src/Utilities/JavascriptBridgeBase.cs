/*
 * Exposes .NET objects to page JavaScript. InjectObjectIntoJavascript reflects over a target's
 * public methods and properties and appends a JavaScript object definition to Script, and
 * GetScriptWithChecking wraps that script so it waits until ko exists. Calls from the page arrive
 * as JObjects in Invoke, which routes them by __key to the property-filter commands, to a set_
 * property write, or to a reflected method call on the object registered under __target. When a
 * registered target raises PropertyChanged for a property listed in a JS object's filter, the
 * value is turned into a JavaScript literal and an observable call is queued. Queued scripts are
 * batched and passed to the subclass's EvaluateScript, and subclasses also supply CreateEntry and
 * pick the calling convention through IsMobile.
 */
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Converters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace BrireTo.SDK.LorvaDex.Utilities;

public abstract class JavascriptBridgeBase : IDisposable
{
    /// <summary>
    /// Serializes _SetPropFilter requests so that two calls cannot clear and refill the same filter
    /// list at the same time.
    /// </summary>
    private SemaphoreSlim _propFilterSemaphore = new(1);
    /// <summary>
    /// Maps each registered name to its target object. Invoke looks up __target here, and a name is
    /// never replaced once it has been added.
    /// </summary>
    private readonly Dictionary<string, object> _targets = [];
    /// <summary>
    /// Reverse map, because one target can be injected under several names and each of its
    /// PropertyChanged events must reach every one of them.
    /// </summary>
    private readonly Dictionary<object, List<string>> _targetsToNames = [];
    /// <summary>
    /// For each JS object name, the property names the page wants pushed. A list starts empty, so
    /// no values flow for that name until SetPropFilter is called.
    /// </summary>
    private Dictionary<string, List<string>> _propFilter = [];
    /// <summary>
    /// window.setProperty is shared by all injected objects, so it is emitted only with the first
    /// injection.
    /// </summary>
    private bool _propSetterAdded = false;
    public string? Script { get; private set; } = "";
    private readonly IPersistenceManager _options;
    private readonly ILDWebBrowser? _browser;
    /// <summary>
    /// Culture forced while values are formatted, so numbers use '.' decimals in generated script.
    /// It is set to null on dispose.
    /// </summary>
    private CultureInfo? _usCulture = new("en-US");
    /// <summary>
    /// Set to null on dispose, and every use below is null-conditional.
    /// </summary>
    private ConcurrentQueue<string>? _scriptQueue = new();
    /// <summary>
    /// Time a batch was last scheduled. QueueScript schedules another batch once more than a second
    /// has passed, even if the queue is not empty.
    /// </summary>
    private DateTime _lastQueueSendTime = DateTime.Now;
    /// <summary>
    /// Nonzero while a batch is being gathered; exposed through EvaluatingScripts.
    /// </summary>
    private int _scriptsInProgress = 0;
    private bool _isDisposed;

    public JavascriptBridgeBase(IPersistenceManager options, ILDWebBrowser? browser)
    {
        _options = options;
        _browser = browser;
    }

    /// <summary>
    /// Appends window.PrintToPdf. On mobile it only posts the request through invokeCSharp. On
    /// desktop it wraps csBridge.invoke in a Promise that resolves with the parsed reply.
    /// </summary>
    private void AddPrintToPdf()
    {
        if (IsMobile)
        {
            Script += "window.PrintToPdf=function(){invokeCSharp({__key:\"_PrintToPdf\"})}\n";
        }
        else
        {
            Script += "window.PrintToPdf=function(){return new Promise(function(resolve,reject){csBridge.invoke(JSON.stringify({__key:\"_PrintToPdf\"}), function(data){resolve(JSON.parse(data));}, reject, function(data){resolve(data);});});}\n";
        }
    }

    /// <summary>
    /// Wraps Script in injectMe, which retries every 200 ms until a global ko is defined, so
    /// definitions that call ko.observable do not run before it exists. The braces are doubled
    /// because this is an interpolated string.
    /// </summary>
    public string GetScriptWithChecking() => $"function injectMe() {{if (typeof(ko) != 'undefined'){{{Script}}}else {{setTimeout(injectMe,200);}}}}injectMe();";

    public bool ShowDebug { get; set; } = false;
    /// <summary>
    /// Chooses the calling convention in every generated stub: true emits invokeCSharp(obj), false
    /// emits csBridge.invoke(JSON.stringify(obj)).
    /// </summary>
    protected virtual bool IsMobile => true;

    /// <summary>
    /// Handles one request from the page: __target selects a registered object (an empty name skips
    /// the lookup) and __key selects the action, while an unknown target returns null. Example:
    /// {__key:"set_Speed", __target:"pump", __value:5} sets pump's public Speed to 5 after
    /// GetValueFromTypeName converts the value.
    /// </summary>
    public async Task<object?> Invoke(JObject json)
    {
        object? result = null;
        string key = json["__key"]!.ToString() ?? string.Empty;
        string targetName = json["__target"]?.ToString() ?? string.Empty;
        if (_targets.TryGetValue(targetName, out var targ) || targetName == string.Empty)
        {
            switch (key)
            {
                // Replaces the target's filter with __filters, pushes each listed property's
                // current value, then tells an IBridgeTarget which properties are now needed. It
                // does nothing for a name with no filter entry.
                case "_SetPropFilter":
                {
                    if (_propFilter.TryGetValue(targetName, out var filters))
                    {
                        await _propFilterSemaphore.WaitAsync();
                        try
                        {
                            filters.Clear();
                            foreach (var filter in (json["__filters"]!))
                            {
                                string filterText = filter.ToString();
                                filters.Add(filterText);
                                // Pushes each newly listed property at once, so the page gets
                                // current values without waiting for a change.
                                ViewModel_PropertyChanged(targ, new PropertyChangedEventArgs(filterText));
                            }

                            if (targ is IBridgeTarget bridgeTarget)
                            {
                                await bridgeTarget.SetDataNeeded(filters);
                            }
                        }
                        finally
                        {
                            _propFilterSemaphore.Release();
                        }
                    }

                    break;
                }
                // Returns the current filter as a JArray, or an empty array for an unknown name.
                case "_GetPropFilter":
                    if (_propFilter.TryGetValue(targetName, out var filters1))
                    {
                        result = new JArray(filters1);
                    }
                    else
                    {
                        result = new JArray();
                    }

                    break;
                // Re-pushes the current value of every filtered property without changing the
                // filter.
                case "_RefreshProps":
                    if (_propFilter.TryGetValue(targetName, out var filters2))
                    {
                        foreach (var filter in filters2)
                        {
                            string filterText = filter.ToString();
                            ViewModel_PropertyChanged(targ, new PropertyChangedEventArgs(filterText));
                        }
                    }


                    break;
                default:
                    // A set_ key writes a property. A property that is missing or marked
                    // JsonIgnore is skipped silently.
                    if (key.StartsWith("set_"))
                    {
                        // Strips the four-character set_ prefix, so set_Speed gives Speed.
                        string prop = key[4..];
                        Type ttype = targ.GetType();
                        var p = ttype.GetProperty(prop, BindingFlags.Instance | BindingFlags.Public)!;
                        if (p is null || p.GetCustomAttribute(typeof(JsonIgnoreAttribute)) != null)
                        {
                            break;
                        }

                        object jsonValue = GetValueFromTypeName(json["__value"]!, p.PropertyType)!;
                        p.SetValue(_targets[targetName], jsonValue);
                    }
                    else
                    {
                        // Any other key is treated as a method name. Every failure, including a
                        // missing, static, special-name or JsonIgnore method, is returned to the
                        // page as a JObject with Result Failure and the full exception text, and
                        // nothing is thrown.
                        try
                        {
                            Type type = targ.GetType();
                            List<object?> objIn = [];
                            MethodInfo method = type.GetMethod(key)!;
                            if (method is null || method.IsStatic || method.IsSpecialName || method.GetCustomAttribute(typeof(JsonIgnoreAttribute)) != null)
                            {
                                throw new MissingMethodException(type.FullName, key);
                            }

                            var browserType = _browser?.GetType();
                            foreach (ParameterInfo obj in method.GetParameters())
                            {
                                Type parType = obj.ParameterType;

                                // A parameter whose type can hold the browser receives the browser
                                // instance, so the page never passes it. With no browser,
                                // browserType is null and IsAssignableFrom returns false.
                                if (parType.IsAssignableFrom(browserType))
                                {
                                    objIn.Add(_browser!);
                                }
                                else
                                {
                                    // Other parameters are matched to JSON properties by parameter
                                    // name, which is the same naming that the generated stubs use.
                                    var t = json[obj.Name!];
                                    if (t is null)
                                    {
                                        //No value was passed for this one, so see if there's a default
                                        objIn.Add(obj.DefaultValue);
                                    }
                                    else
                                    {
                                        //Value was passed, act accordingly
                                        object value = GetValueFromTypeName(t, parType)!;
                                        objIn.Add(value);
                                    }
                                }
                            }

                            var bindingFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod;

                            // The method is looked up by name, so an overloaded name makes
                            // GetMethod throw AmbiguousMatchException, which is reported as
                            // Failure.
                            result = type.InvokeMember(key, bindingFlags, null, _targets[targetName], [.. objIn]);
                        }
                        catch (Exception e)
                        {
                            string failure = e.ToFullExceptionString();
                            result = new JObject
                            {
                                { "Result", $"Failure" },
                                { "Message", failure },
                            };
                        }
                    }

                    break;
            }

        }

        // For async methods, a plain Task is not awaited here and is reported as null. A Task<T>
        // is awaited and its Result is read by reflection, so the page receives the value rather
        // than the task.
        if (result is Task task)
        {
            if (task.GetType() == typeof(Task))//Task
            {
                result = null;
            }
            else//Task<T>
            {
                await task;
                var resultProperty = task.GetType().GetProperty("Result", BindingFlags.Instance | BindingFlags.Public);
                result = resultProperty?.GetValue(task) ?? null;
            }
        }

        return result;
    }

    /// <summary>
    /// Appends raw script text, which later runs inside injectMe along with the rest.
    /// </summary>
    public void AddToInjectScript(string script) => Script += script;

    /// <summary>
    /// Converts a JSON token to the requested type. Arrays are built element by element
    /// recursively, and everything else is chosen by Type.Name: int, float, double, bool, JObject,
    /// JArray, string and enums (read as Int32) are converted, and any other type yields null.
    /// </summary>
    private static object? GetValueFromTypeName(JToken json, Type type)
    {
        object? value = null;
        //See if this is an array
        if (type.IsArray)
        {
            if (json is JArray jArray)
            {
                var array = Array.CreateInstance(type.GetElementType()!, jArray.Count);
                value = array;
                for (int i = 0; i < jArray.Count; ++i)
                {
                    array.SetValue(GetValueFromTypeName(jArray[i], type.GetElementType()!), i);
                }

                return value;
            }
        }

        switch (type.Name)
        {
            case nameof(Int32):
                value = (int)json;
                break;
            case nameof(Single):
                value = (float)json;
                break;
            case nameof(Double):
                value = (double)json;
                break;
            case nameof(Boolean):
                // Accepts true/false text, or an integer where any value above zero counts as
                // true; anything else gives false. Example: "2" gives true, while "0" and "-1"
                // give false.
                if (!Boolean.TryParse(json.ToString(), out bool bool1))
                {
                    if (Int32.TryParse(json.ToString(), out int int1))
                    {
                        bool1 = int1 > 0;
                    }
                }

                value = bool1;
                break;
            case nameof(JObject):
                value = (JObject)json;
                break;
            case nameof(JArray):
                value = (JArray)json;
                break;
            case nameof(String):
            case "string":
                value = (string)json;
                break;
            default:
                if (type.IsEnum)
                {
                    // Enums travel as their integer value, so 2 maps to the enum member whose
                    // value is 2.
                    value = GetValueFromTypeName(json, typeof(Int32));
                    value = Enum.ToObject(type, value!);
                }

                break;
        }

        return value;
    }

    /// <summary>
    /// Registers target under name and appends a guarded JS object definition to Script, and a name
    /// that is already registered is ignored. Method stubs come from CreateEntry, and properties
    /// become observables whose shape a KoObservable attribute may choose. SetPropFilter,
    /// GetPropFilter and RefreshProps stubs are added as well.
    /// </summary>
    public void InjectObjectIntoJavascript(string name, object target)
    {
        if (_targets.ContainsKey(name))
        {
            return;
        }

        _ = _targets.TryAdd(name, target);
        if (_targetsToNames.TryGetValue(target, out var targetsList))
        {
            targetsList.Add(name);
        }
        else
        {
            _targetsToNames.Add(target, [name]);
        }

        Type type = target.GetType();
        // Braces are doubled for interpolation. The window.name === undefined guard opens an if
        // block that is closed at the end of this method, so re-running Script keeps an existing
        // object.
        string str = $"if (window.{name} === undefined) {{ window.{name} = {{";
        try
        {
            //Go over all the methods and add any non-property setter
            var methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(m => !m.IsSpecialName).OrderBy(p => p.Name);
            foreach (var meth in methods)
            {
                var jsonIgnoreAttr = meth.GetCustomAttribute(typeof(JsonIgnoreAttribute));
                if (jsonIgnoreAttr != null)
                {
                    continue;
                }

                // pars is the JS parameter list and data is the object-literal body passed to
                // CreateEntry. For Move(x, y), pars is "x,y" and data is "x:x,y:y,", so the JSON
                // keys match the parameter names Invoke reads.
                var parameters = meth.GetParameters();
                string pars = string.Join(",", parameters.Select(p => p.Name));
                string data = string.Empty;
                foreach (var parameter in parameters)
                {
                    data += parameter.Name + ":" + parameter.Name + ",";
                }

                str += CreateEntry(name, meth.Name, pars, data);
            }
        }
        catch (Exception e)
        {
            e.ToFullExceptionString();
        }

        try
        {
            //Go over all the properties and add an observable or observable array for the type
            var props = type.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(m => !m.IsSpecialName).OrderBy(p => p.Name);
            foreach (var prop in props)
            {
                var jsonIgnoreAttr = prop.GetCustomAttribute(typeof(JsonIgnoreAttribute));
                if (jsonIgnoreAttr != null)
                {
                    continue;
                }

                var koOption = prop.GetCustomAttribute(typeof(KoObservableAttribute)) as KoObservableAttribute;
                if (koOption != null)
                {
                    str += koOption.GetString(prop.Name, name);
                }
                else
                {
                    // A property without a KoObservable attribute gets a plain observable that
                    // starts at 0.
                    str += prop.Name + ":ko.observable(0),\n";
                }
            }

            // The handler is subscribed on each injection, and CleanUp removes it.
            if (target is INotifyPropertyChanged notify)
            {
                notify.PropertyChanged += ViewModel_PropertyChanged;
            }

            if (IsMobile)
            {
                str += "SetPropFilter:function(names){invokeCSharp({__key:\"_SetPropFilter\", __target:\"" + name + "\", __filters:names})},\n";
                str += "GetPropFilter:function(){return invokeCSharp({__key:\"_GetPropFilter\", __target:\"" + name + "\"})},\n";
                str += "RefreshProps:function(){return invokeCSharp({__key:\"_RefreshProps\", __target:\"" + name + "\"})},\n";
            }
            else
            {
                str += "SetPropFilter:function(names){csBridge.invoke(JSON.stringify({__key:\"_SetPropFilter\", __target:\"" + name + "\", __filters:names}))},\n";
                str += "GetPropFilter:function(){return csBridge.invoke(JSON.stringify({__key:\"_GetPropFilter\", __target:\"" + name + "\"}))},\n";
                str += "RefreshProps:function(){return csBridge.invoke(JSON.stringify({__key:\"_RefreshProps\", __target:\"" + name + "\"}))},\n";
            }
        }
        catch (Exception e)
        {
            e.ToFullExceptionString();
        }
        finally
        {
            // Always closes the object literal, even if reflecting over the properties failed.
            str += "};";
        }

        // The filter starts empty. Add cannot see a duplicate here because of the early return for
        // known names.
        _propFilter.Add(name, []);

        // Emitted only once, because all injected objects share the global setProperty.
        if (!_propSetterAdded)
        {
            if (IsMobile)
            {
                str += "window.setProperty=function(name, target, value){invokeCSharp({__key:\"set_\" + name, __target:target, __value:value})},\n";
            }
            else
            {
                str += "window.setProperty=function(name, target, value){csBridge.invoke(JSON.stringify({__key:\"set_\" + name, __target:target, __value:value}))};";
            }

            _propSetterAdded = true;
        }

        // Calls an optional window.<name>Ready callback so page code can wait for the object to
        // exist.
        str += $"window.{name}Ready && window.{name}Ready();\n";
        str += "}"; //End of if check for already defined
        Script += str;
    }

    public virtual void RunInjectedScriptsIfLoaded()
    {
        //This is where to only run the scripts if you know the JS is good
    }

    public string GetTheme()
    {
        // GraphTheme falls back to ColorTheme, and then to Dark.
        string theme = _options.Get<string>("Options", "GraphTheme", _options.Get<string>("Options", "ColorTheme", "Dark"));
        return theme;
    }

    public void SetTheme(string theme)
    {
        //Only Dark and Light are supported, anything else falls back to Dark
        if (theme != "Dark" && theme != "Light")
        {
            theme = "Dark";
        }

        _options.Set("Options", "GraphTheme", theme);
    }


    /// <summary>
    /// Handles PropertyChanged events and is also called directly by the filter commands in Invoke.
    /// </summary>
    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs? e)
    {
        ViewModel_PropertyChangedAsync(sender, e);
    }

    /// <summary>
    /// Pushes one changed property to every JS name of the sender whose filter lists it, and
    /// returns early for an unregistered sender, an empty name, or an unlisted property. Example:
    /// pump registered as pump1 with filter [Speed] queues "pump1.Speed(5);" when Speed becomes 5.
    /// The culture is en-US while the value is converted, and is then restored.
    /// </summary>
    private void ViewModel_PropertyChangedAsync(object? sender, PropertyChangedEventArgs? e)
    {
        if (_targetsToNames.TryGetValue(sender!, out var names))
        {
            string propName = e?.PropertyName!;//Ex: Valve1

            // Pairs each JS object name with the list of properties it listens for.
            var filtered = names.Select(n => (n, _propFilter[n])).Where(f => f.Item2 != null);//JS object name and properties they're listening for
            if ((string.IsNullOrEmpty(propName)) || !filtered.Any(f => f.Item2.Contains(propName)))
            {
                return;
            }

            var curCulture = CultureInfo.CurrentCulture;
            if (_usCulture is not null)
            {
                _ = CultureInfo.CurrentCulture = _usCulture;
                _ = CultureInfo.CurrentUICulture = _usCulture;
            }

            var valueProp = sender!.GetType().GetProperty(propName)!;

            if (valueProp is not null && valueProp.GetCustomAttribute(typeof(JsonIgnoreAttribute)) == null)
            {
                // Converted once and reused for each listening name.
                string jsonValue = ConvertValue(valueProp.GetValue(sender), valueProp);

                foreach (var target in filtered)
                {
                    var targetName = target.Item1;
                    if (!target.Item2.Contains(propName))
                    {
                        continue;
                    }

                    string script = $"{targetName}.{propName}({jsonValue});";
                    QueueScript(script);
                }
            }

            CultureInfo.CurrentCulture = curCulture;
            CultureInfo.CurrentUICulture = curCulture;
        }
    }

    /// <summary>
    /// Turns a .NET value into a JavaScript literal. null becomes undefined, and strings are
    /// single-quoted with backslashes doubled and ' replaced by a backtick, so it's becomes 'it`s'.
    /// Enums become their integer, float arrays use InvalidValueToNullConverter when
    /// JsonFloatConversion is present, and everything else is serialized by Json.NET.
    /// </summary>
    private static string ConvertValue(object? propertyValue, PropertyInfo? source = null)
    {
        string resultValue = "";
        switch (propertyValue)
        {
            case null:
                {
                    resultValue = "undefined";
                    break;
                }

            case string v:
                {
                    resultValue = $"'{v.Replace("\\", "\\\\").Replace("'", "`")}'";
                    break;
                }

            case Enum val:
                resultValue = System.Convert.ToInt64(val).ToString(CultureInfo.InvariantCulture);
                break;
            case bool b:
                resultValue = b ? "true" : "false";
                break;
            case float[] floatArray:
                {
                    var attr = source?.GetCustomAttribute<JsonFloatConversionAttribute>();
                    resultValue = attr != null ? JsonConvert.SerializeObject(floatArray, Formatting.None, new InvalidValueToNullConverter(attr.InvalidValue)) : JArray.FromObject(floatArray).ToString(Formatting.None);
                    break;
                }

            default: resultValue = JsonConvert.SerializeObject(propertyValue, Formatting.None); break;
        }

        return resultValue;
    }

    /// <summary>
    /// True while scripts are waiting in the queue or a batch is being gathered.
    /// </summary>
    public bool EvaluatingScripts => (_scriptQueue?.Count ?? 0) > 0 || _scriptsInProgress > 0;

    /// <summary>
    /// A script containing FileList is evaluated at once and skips batching. Other scripts have
    /// their line endings removed and are queued, and a batch is scheduled when the queue holds
    /// just this script or more than a second has passed since the last scheduling.
    /// </summary>
    private void QueueScript(string script)
    {
        if (script.Contains("FileList"))
        {
            EvaluateScript(script).SafeFireAndForget(false);
        }
        else
        {
            _scriptQueue?.Enqueue(script.ReplaceLineEndings().Replace(Environment.NewLine, ""));
            if (_scriptQueue?.Count == 1 || (DateTime.Now - _lastQueueSendTime).TotalSeconds > 1.0)
            {
                _lastQueueSendTime = DateTime.Now;
                SendScriptQueueDelayed().SafeFireAndForget(false);
            }
        }
    }

    /// <summary>
    /// Waits 150 ms so updates that arrive together are collected, then drains the queue into one
    /// concatenated script and evaluates it without awaiting. During the drain, _scriptsInProgress
    /// counts one plus the drained scripts, and it is reset to 0 afterwards.
    /// </summary>
    private async Task SendScriptQueueDelayed()
    {
        string fullScript = string.Empty;

        await Task.Delay(TimeSpan.FromMilliseconds(150));
        _scriptsInProgress = 1;

        while ((_scriptQueue?.Count ?? 0) > 0)
        {
            if (_scriptQueue!.TryDequeue(out var newScript))
            {
                fullScript += newScript;
                ++_scriptsInProgress;
            }
        }

        if (!string.IsNullOrEmpty(fullScript))
        {
            EvaluateScript(fullScript).SafeFireAndForget(false);
        }

        _scriptsInProgress = 0;
    }

    /// <summary>
    /// Returns the JS text for one method entry in the object literal: methodName with parameter
    /// list args, sending data to C#.
    /// </summary>
    abstract protected string CreateEntry(string targetName, string methodName, string args, string data);

    /// <summary>
    /// Runs script in the page. Callers fire it without awaiting.
    /// </summary>
    abstract protected Task EvaluateScript(string script);

    /// <summary>
    /// Unsubscribes from every registered target and clears the name table, but leaves
    /// _targetsToNames and _propFilter as they are.
    /// </summary>
    protected void CleanUp()
    {
        var values = _targets.Values.ToList();
        foreach (var val in values)
        {
            if (val is INotifyPropertyChanged notify)
            {
                notify.PropertyChanged -= ViewModel_PropertyChanged;
            }
        }

        _targets.Clear();
    }

    public virtual bool IsDisposed
    {
        get
        {
            return _isDisposed;
        }

        set
        {
            _isDisposed = value;
        }
    }

    /// <summary>
    /// Managed cleanup (unsubscribing, emptying and dropping the queue) runs only from Dispose(),
    /// while the finalizer just marks the object disposed. Afterwards QueueScript enqueues nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            if (disposing)
            {
                CleanUp();
                while (_scriptQueue?.Count > 0)
                {
                    _scriptQueue.TryDequeue(out var _);
                }

                _scriptQueue = null;
                _usCulture = null;
            }

            _isDisposed = true;
        }
    }


    ~JavascriptBridgeBase()
    {
        Dispose(disposing: false);
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
