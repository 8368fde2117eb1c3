using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Interface;

/// <summary>
/// Provides convenience wrappers around  <see cref="IFileSystemProvider"/> methods.
/// </summary>
public interface IDataStore : IDisposable
{
    /// <summary>
    /// Absolute path the store reads and writes.
    /// </summary>
    string FullPath { get; }

    /// <summary>
    /// Handlers return a Task, so the one raising the event can await them.
    /// </summary>
    event Func<IDataStore, Task> Changed;

    string Read();
    /// <summary>
    /// Returns whether the write succeeded.
    /// </summary>
    bool Write(string content);
    void Delete();
    bool Exists();
    /// <summary>
    /// Returns whether the move succeeded.
    /// </summary>
    bool Move(string newPath);
    /// <summary>
    /// Opens read-only unless access says otherwise, and creates the file if it is missing; the
    /// caller disposes the stream.
    /// </summary>
    Stream GetStream(FileMode mode = FileMode.OpenOrCreate, FileAccess access = FileAccess.Read);
    /// <summary>
    /// Changed is raised only once monitoring has started.
    /// </summary>
    void StartMonitoring();
    DateTime LastWriteTime { get; }
}

/// <summary>
/// Hands out data stores rooted in the app's known folders.
/// </summary>
public interface IDataStoreProvider
{
    IPathProvider GetPathProvider();

    /// <summary>
    /// Misc, Data and OldMisc each take a path relative to their own root folder.
    /// </summary>
    IDataStore Misc(string path);

    IDataStore Data(string path);

    /// <summary>
    /// OldMisc points at the earlier misc location.
    /// </summary>
    IDataStore OldMisc(string path);

    #region legacy

    /// <summary>
    ///     Creates or gets a path to a subdirectory of UserSetups with the specified meter type subpath (i.e. setups\type).
    /// </summary>
    /// <param name="type">type of subdirectory.</param>
    /// <returns>Path to the subdirectory or empty string.</returns>
    string GetPathToSetups(string type);

    #endregion legacy

    IDataStore ProgDataMisc(string path);

    IDataStore Docs(string path);

    IDataStore VersionedFileIndexFile();

    /// <summary>
    /// Store for a firmware file, found by file name.
    /// </summary>
    IDataStore Firmware(string fileName);

    IDataStore CreateDataStore(string path, string name);

    /// <summary>
    /// Takes a full path, unlike the overload that takes a folder and a name.
    /// </summary>
    IDataStore CreateDataStore(string fullName);

    /// <summary>
    /// One store per locale file.
    /// </summary>
    IEnumerable<IDataStore> Locales();

    /// <summary>
    /// get a stream for any path, extremely useful with versided files
    /// </summary>
    /// <param name="fullName"></param>
    /// <param name="mode"></param>
    /// <returns></returns>
    Stream GetStream(string fullName, FileMode mode = FileMode.OpenOrCreate);

    /// <summary>
    /// Gets the text from a file given by an absolute path anywhere on drive accessible to the app (use with care)
    /// </summary>
    /// <param name="fullName"></param>
    /// <returns></returns>
    string GetString(string fullName);

    #region legacy

    /// <summary>
    /// Meter type defaults to M831C when not given.
    /// </summary>
    string GetPathToLegacySetups(string type, MeterType meterType = MeterType.M831C);

    #endregion legacy

    IDataStore ProgDataPath(string path);

    IDataStore ProgDataPcbRoot(string path);

    /// <summary>
    /// Returns whether the path exists.
    /// </summary>
    bool Exists(string path);

    /// <summary>
    /// Open stream to a resource file
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    Stream GetResourceStream(string name);
}
