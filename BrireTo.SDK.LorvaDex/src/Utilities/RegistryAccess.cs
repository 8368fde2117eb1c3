using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.MimeMex.Properties;
using Microsoft.Win32;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	/// <summary>
	/// Registry-backed IPersistenceManager; every read and write is rooted at KeyRootPath plus
	/// KeyBasePath, and registry errors are swallowed rather than thrown.
	/// </summary>
	public sealed class RegistryAccess : IPersistenceManager
	{
        static IPersistenceManager _instance = null;
        static object _mutex = new Object();
        string _keyBasePath;
		string _keyCurrPath;
		bool _inManufacturing;

		[GalaSoft.MvvmLight.Ioc.PreferredConstructor]
		public RegistryAccess() : this(@"SOFTWARE\PCB Lornetro\G4\")
		{
		}

		string _keyRootPath = @"HKEY_CURRENT_USER\";

		/// <summary>
		/// The manufacturing flag depends only on whether the marker file exists under
		/// CommonApplicationData, not on its contents.
		/// </summary>
		public RegistryAccess(string basePath)
		{
			var appdata = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			var manufacturingPath = Path.Combine(appdata, @"PCB Lornetro\G4\Manufacturing.txt");
			_inManufacturing = File.Exists(manufacturingPath);
			// Assigning through the property rather than the field keeps _keyCurrPath in step with
			// the base path.
			KeyBasePath = basePath;
		}

		private void RefreshKeyPaths()
		{
			// Combine only adds a separator when the root lacks one, so with the defaults this
			// yields HKEY_CURRENT_USER\SOFTWARE\PCB Lornetro\G4\.
			_keyCurrPath = Path.Combine(_keyRootPath, _keyBasePath);
		}

        public static IPersistenceManager Instance
        {
            get
            {
                lock (_mutex)
                {
                  if (_instance == null)
                  {
						// The value after "--registry" replaces the default base path; if the flag
						// is the last argument, Skip(1) leaves nothing and the default is used.
						var registryArg = LDEnvironmentLegacy.CommandLineArgs
							.SkipWhile(arg => arg != "--registry")
							.Skip(1)
							.FirstOrDefault();
						if (string.IsNullOrEmpty(registryArg))
						{
							_instance = new RegistryAccess();
						}
						else
						{
							_instance = new RegistryAccess(registryArg);
						}
					}
				}
				return _instance;
			}
            // Lets a replacement manager be injected without the lock, so it should be set before
            // the first concurrent read of Instance.
            internal set => _instance = value;
		}

		public string KeyRootPath
		{
			get
			{
				return _keyRootPath;
			}
			set
			{
				_keyRootPath = value;
				RefreshKeyPaths();
			}
		}

		public string KeyBasePath
		{
			get
			{
				return _keyBasePath;
			}
			set
			{
				_keyBasePath = value;
				RefreshKeyPaths();
			}
		}

		public string KeyCurrPath
		{
			get
			{
				return _keyCurrPath;
			}
		}

		public bool InManufacturing
		{
			get
			{
				return _inManufacturing;
			}
			set
			{
				_inManufacturing = value;
			}
		}

		/// <summary>
		/// This method sets the value name to val for the sub-path of RegistryKey starting at keyBasePath
		/// the sanitation of T val needs to be taken care of explicity before the call depending on type
		/// This prevents unexpected causes of data corruption with asxure byte conversions prior to write
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="subKey"></param>
		/// <param name="valName"></param>
		/// <param name="val"></param>
		public void Set<T>(string subKey, string valName, T val)
		{
			if (!string.IsNullOrEmpty(valName))
			{
        		// The subKey is appended by plain concatenation, so it relies on KeyCurrPath
        		// ending in a backslash and must not start with one.
        		var subKeyPath = subKey != null ? this.KeyCurrPath + subKey : this.KeyCurrPath;

				try
                {
					// A null val writes nothing and leaves any existing value in place.
					if (val != null)
                    {
						Registry.SetValue(subKeyPath, valName, val);
					}
				}
				catch { }
			}
		}

		/// <summary>
		/// Returns false, with result left at default(T), when the name is empty, the value is
		/// missing, or the stored type cannot be converted to T.
		/// </summary>
		public bool TryGet<T>(string subKey, string valName, out T result)
		{
			var found = false;
			result = default(T);
			if (!string.IsNullOrEmpty(valName))
			{
				var subKeyPath = subKey != null ? this.KeyCurrPath + subKey : this.KeyCurrPath;
				try
				{
					var _val = Registry.GetValue(subKeyPath, valName, null);
					if (_val != null)
					{
						found = this.Convert<object, T>(_val, out result);
					}
				}
				catch { }
			}
			return found;
		}

		public bool TryGetPath(string subKey, string valName, out string result)
		{
			var found = false;
			result = string.Empty;
			if (!string.IsNullOrEmpty(valName))
			{
				var subKeyPath = subKey != null ? this.KeyCurrPath + subKey : this.KeyCurrPath;
				try
				{
					// A non-string value makes the cast throw, and the catch then reports not
					// found.
					var _val = (string)Registry.GetValue(subKeyPath, valName, null);
					// An empty or null stored value passes ValidatePath and then fails the null
					// check, so an unset path counts as not found.
					if (!ValidatePath(_val, true))
                    {
						_val = null;
					}
					if (_val != null)
					{
						result = _val;
						found = true; ;
					}
				}
				catch { }
			}
			return found;
		}

		/// <summary>
		/// Gets a Windows path from the registry at KeyCurrPath + subKey after validating that the path exists or we have
		/// permissions for it.
		/// If the value is missing or the path is not valid, defVal is returned.
		/// An invalid path sends a PathInSettingsInvalid notification.
		/// </summary>
		/// <param name="subKey"></param>
		/// <param name="valName"></param>
		/// <param name="defVal"></param>
		/// <returns></returns>
		public string GetPath(string subKey, string valName, string defVal)
		{
			var result = defVal;
			if (!string.IsNullOrEmpty(valName))
			{
				var subKeyPath = subKey != null ? this.KeyCurrPath + subKey : this.KeyCurrPath;
				var _val = "";
				try
				{
					// The default also goes through validation, so an unusable defVal clears _val
					// and then comes straight back as the result.
					_val = (string)Registry.GetValue(subKeyPath, valName, defVal);
					if (!ValidatePath(_val, true))
					{
						_val = null;
					}
					result = (_val != null) ? _val : defVal;
				}
				catch { }
			}
			return result;
		}

		/// <summary>
		/// A path that is neither a file nor a directory is probed by creating it and deleting it
		/// again. Null or empty input returns true without any probing.
		/// </summary>
		public static bool ValidatePath(string path, bool notify = true)
		{
			var result = false;
			try
			{
				if (!string.IsNullOrEmpty(path) && !File.Exists(path) && !Directory.Exists(path))
				{
					Directory.CreateDirectory(path);
					Directory.Delete(path);
				}
				result = true;
			}
			catch
			{
				if (notify)
				{
					// Subscribers to this message receive the failing path; passing notify=false
					// keeps the check silent.
					Messenger.Default.Send<MessagePayload>(
					new MessagePayload("PathInSettingsInvalid", path));
				}
			}
			return result;
		}

		/// <summary>
		/// This function gets values from the registry and converts it to T.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="subKey"></param>
		/// <param name="valName"></param>
		/// <param name="defVal"></param>
		/// <returns>T val as dword if not found or err returns default value </returns>
		public T Get<T>(string subKey, string valName, T defVal)
		{
			var value = defVal;
			if (!string.IsNullOrEmpty(valName))
			{
				var subKeyPath = subKey != null ? this.KeyCurrPath + subKey : this.KeyCurrPath;

				try
				{
					// Passing defVal as the registry default means a missing value is still run
					// through Convert, so defVal must be convertible to T.
					var _tValue = Registry.GetValue(subKeyPath, valName, defVal);
					if (_tValue == null || !Convert<object, T>(_tValue, out value))
					{
						value = defVal;
					}
				}
				catch (Exception) { }
			}
			return value;
		}

		/// <summary>
		/// Only int (DWORD) and string registry data are handled; anything else, including QWORD or
		/// binary data, returns false.
		/// </summary>
		private bool Convert<T1, TOut>(T1 input, out TOut output)
		{
			var result = false;
			output = default(TOut);
			try
			{
				if (typeof(TOut) == typeof(bool))
				{
					if (input is int temp)
					{
						output = (TOut)(dynamic)(temp != 0);
						result = true;
					}
					else if (input is string str)
					{
						// When parsing fails, TryParse puts false or zero into output, but result
						// is also false, so callers fall back to their default.
						result = bool.TryParse(str, out bool success);
						output = (TOut)(dynamic)success;
					}
				}
				else if (typeof(TOut) == typeof(int))
				{
					if (input is int temp)
					{
						output = (TOut)(dynamic)temp;
						result = true;
					}
					else if (input is string str)
					{
						result = int.TryParse(str, out temp);
						output = (TOut)(dynamic)temp;
					}
				}
				else if (typeof(TOut) == typeof(double))
				{
					if (input is int temp)
					{
						output = (TOut)(dynamic)temp;
						result = true;
					}
					else if (input is string str)
					{
						result = double.TryParse(str, out double success);
						output = (TOut)(dynamic)success;
					}
				}
				else if (typeof(TOut) == typeof(float))
				{
					if (input is int temp)
					{
						output = (TOut)(dynamic)temp;
						result = true;
					}
					else if (input is string str)
					{
						result = float.TryParse(str, out float success);
						output = (TOut)(dynamic)success;
					}
				}
				else if (typeof(TOut) == typeof(string))
				{
					if (input is int temp)
					{
						output = (TOut)(dynamic)temp.ToString();
						result = true;
					}
					else if (input is string str)
					{
						output = (TOut)(dynamic)str;
						result = true;
					}
				}
			}
			catch { }
			return result;
		}

		/// <summary>
		///	Starts at the HKEY_CURRENT_USER and Deletes all keys and sub-keys for the passed in sub-key path
		///	e.g.  To Delete all key and sub-keys for SettingKey:
		///	HKEY_CURRENT_USER\SOFTWARE\PCB Lornetro\G4\Global Settings\SettingKey
		///	you would call DeleteAllSubkeys("Global Settings\\SettingKey");
		///	To be safe and not risk writing to Registry a empty or null path is not accepted
		///	and an exit will occur
		/// </summary>
		/// <param name="subKey"></param>
		public void DeleteAllSubkeys(string subKey, string altKeyBasePath = "")
		{
			var subKeyPath = string.Empty;
			if (!string.IsNullOrEmpty(subKey))
			{
				if (string.IsNullOrEmpty(altKeyBasePath))
				{
					altKeyBasePath = _keyBasePath;
				}
				// Path.Combine ignores altKeyBasePath if subKey starts with a backslash, which
				// would delete relative to the root of HKEY_CURRENT_USER.
				subKeyPath = Path.Combine(altKeyBasePath, subKey);
				try
				{
					Registry.CurrentUser.DeleteSubKeyTree(subKeyPath);
				}
				catch { }
			}
		}

		/// <summary>
		/// Starts at HKEY_CURRENT_USER\ "keyBasePath" and deletes the value
		/// of the sub-folder
		/// changing KeyBasePath will change the position where the registry access is reading and writing after this assignment
		/// DeleteSubkeyValue() OperatesoOn Current KeyBasePath
		/// </summary>
		/// <param name="subKey"></param>
		/// <param name="val"></param>
		public void DeleteSubkeyValue(string subKey, string val)
		{
			if (!string.IsNullOrEmpty(subKey))
			{
                // Concatenated like the Get methods, so KeyBasePath needs a trailing backslash.
                var subKeyPath = KeyBasePath + subKey;
				try
				{
					RegistryKey rk = Registry.CurrentUser.OpenSubKey(subKeyPath, true);
					if (rk != null)
					{
						if (rk.GetValue(val, null) != null)
						{
							rk.DeleteValue(val);
						}
						rk.Close();
					}

				}
				catch { }
			}
		}

		/// <summary>
		/// Starts at HKEY_CURRENT_USER\keyBasePath 
		/// and returns a list of sub-keys under the current provided path in keyBasePath + subKey
		/// changing KeyBasePath would change the position where the registry access is reading and writing after this assignment
		/// </summary>
		/// <param name="subKey"></param>
		/// <returns>List of keys if not returns empty list</returns>
		public List<string> GetListOfKeys(string subKey = "")
		{
			var subKeyNames = new List<string>();
			// With the default empty subKey this lists the keys directly under the base path.
			var subKeyPath = Path.Combine(_keyBasePath, subKey);
			try
			{
				RegistryKey rk = Registry.CurrentUser.OpenSubKey(subKeyPath, true);
				if (rk != null)
				{
					var names = rk.GetSubKeyNames();
					foreach (var name in names)
					{
						subKeyNames.Add(name);
					}
				}
			}
			catch { }
			return subKeyNames;
		}

		/// <summary>
		/// Starts at HKEY_CURRENT_USER\keyBasePath 
		/// and returns a list of value names under the current provided path in keyBasePath + subKey
		/// changing KeyBasePath would change the position where the registry access is reading and writing after this assignment
		/// </summary>
		/// <param name="subKey"></param>
		/// <returns>List of value names if not returns empty list</returns>
		public List<string> GetListOfValueNames(string subKey)
		{
			var valueNames = new List<string>();
			if (!string.IsNullOrEmpty(subKey))
			{
				var subKeyPath = Path.Combine(_keyBasePath, subKey);
				try
				{
					RegistryKey rk = Registry.CurrentUser.OpenSubKey(subKeyPath, true);
					if (rk != null)
					{
						var names = rk.GetValueNames();
						foreach (var name in names)
						{
							valueNames.Add(name);
						}
					}
				}
				catch { }
			}
			return valueNames;
		}

		public event EventHandler<OptionChangeType>? OptionsChanged;

		public void DeleteSubkeyValue<K>(string subKey, K val) where K : Enum => DeleteSubkeyValue(subKey, val.ToString());
		public void Set<K, T>(string subKey, K valName, T val) where K : Enum => Set(subKey, valName.ToString(), val);
		public void Set<K, T>(K valName, T val) where K : Enum => Set(typeof(K).Name, valName, val);
		public bool TryGet<K, T>(string subKey, K valName, out T result) where K : Enum => TryGet(subKey, valName.ToString(), out result);
		public bool TryGet<K, T>(K valName, out T result) where K : Enum => TryGet(typeof(K).Name, valName, out result);
		public T Get<K, T>(string subKey, K valName, T defVal) where K : Enum => Get(subKey, valName.ToString(), defVal);
		public T Get<K, T>(K valName, T defVal) where K : Enum => Get(typeof(K).Name, valName, defVal);

		/// <summary>
		/// One object per sub-key under the base path, holding that key's values by name: the layout
		/// the options file keeps.
		/// </summary>
		public Newtonsoft.Json.Linq.JObject ToJson()
		{
			var json = new Newtonsoft.Json.Linq.JObject();
			foreach (var subKey in GetListOfKeys())
			{
				var values = new Newtonsoft.Json.Linq.JObject();
				foreach (var valName in GetListOfValueNames(subKey))
				{
					var val = Registry.GetValue(this.KeyCurrPath + subKey, valName, null);
					if (val != null)
					{
						values[valName] = Newtonsoft.Json.Linq.JToken.FromObject(val);
					}
				}
				json[subKey] = values;
			}
			return json;
		}
    } /* End RegistryAccess class */
}
