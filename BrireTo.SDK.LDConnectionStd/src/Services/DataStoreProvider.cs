using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LDConnectionStd.Services
{
	/// <summary>
	/// File-backed data stores at the places the path provider names.
	/// </summary>
	public class DataStoreProvider : IDataStoreProvider
	{
		private readonly IPathProvider _pathProvider;

		public DataStoreProvider(IPathProvider pathProvider)
		{
			_pathProvider = pathProvider;
		}

		public IPathProvider GetPathProvider() => _pathProvider;

		public IDataStore Misc(string path) => new DataStore(_pathProvider.Misc(path));
		public IDataStore Data(string path) => new DataStore(_pathProvider.Data(path));
		/// <summary>The misc folder under ProgramData, where earlier versions kept these files.</summary>
		public IDataStore OldMisc(string path) => new DataStore(_pathProvider.ProgDataMisc(path));
		public IDataStore ProgDataMisc(string path) => new DataStore(_pathProvider.ProgDataMisc(path));
		public IDataStore Docs(string path) => new DataStore(_pathProvider.Docs(path));
		public IDataStore VersionedFileIndexFile() => new DataStore(_pathProvider.VersionedFileIndexPath());
		public IDataStore Firmware(string fileName) => new DataStore(_pathProvider.Firmware(fileName));
		public IDataStore CreateDataStore(string path, string name) => new DataStore(Path.Combine(path, name));
		public IDataStore CreateDataStore(string fullName) => new DataStore(fullName);
		public IDataStore ProgDataPath(string path) => new DataStore(_pathProvider.ProgDataPath(path));
		public IDataStore ProgDataPcbRoot(string path) => new DataStore(_pathProvider.ProgDataPcbRoot(path));

		public string GetPathToSetups(string type) => _pathProvider.Setups(type);

		public string GetPathToLegacySetups(string type, MeterType meterType = MeterType.M831C) =>
			_pathProvider.LegacySetups(type, meterType);

		/// <summary>One store for each file in the HLD locale folder.</summary>
		public IEnumerable<IDataStore> Locales()
		{
			var folder = _pathProvider.Locale();
			if (!Directory.Exists(folder))
				return Enumerable.Empty<IDataStore>();
			return Directory.GetFiles(folder).Select(f => (IDataStore)new DataStore(f)).ToList();
		}

		public Stream GetStream(string fullName, FileMode mode = FileMode.OpenOrCreate) =>
			new FileStream(fullName, mode, mode == FileMode.Open ? FileAccess.Read : FileAccess.ReadWrite, FileShare.ReadWrite);

		public string GetString(string fullName) => File.Exists(fullName) ? File.ReadAllText(fullName) : string.Empty;

		public bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

		/// <summary>A resource embedded in the program's entry assembly, else in a library it has loaded (the
		/// exporters' styles ship in theirs), matched by the end of its name.</summary>
		public Stream GetResourceStream(string name)
		{
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Prepend(Assembly.GetEntryAssembly()).Where(a => a != null && !a.IsDynamic))
			{
				var resource = assembly.GetManifestResourceNames().FirstOrDefault(r => r.EndsWith(name));
				if (resource != null)
					return assembly.GetManifestResourceStream(resource);
			}
			return null;
		}
	}
}
