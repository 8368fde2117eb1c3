using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using System;
using System.IO;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// A file guarded by a named, cross-process mutex derived from its full path, with optional
    /// change monitoring through FileSystemWatcher.
    /// </summary>
    public class DataStore : IDataStore
    {
        public virtual bool IsDisposed { get; set; } = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    CleanUpWatcher();

                    if (_storeMutex != null)
                    {
                        _storeMutex.Dispose();
                        _storeMutex = null;
                    }
                }

                IsDisposed = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }

        FileSystemWatcher _watcher = null;

        public string FullPath
        {
            get
            {
                return _fullPath;
            }
        }
        public event Func<IDataStore, Task> Changed;
        Mutex _storeMutex = null;
        string _fullPath;
        string _dir;
        string _mutexName;
        IDisposable _watcherSubModified = null;
        IDisposable _watcherSubRename = null;
        bool _monitoringFile = false;
        private DateTime _lastWriteTime = DateTime.MinValue;

        public DateTime LastWriteTime
        {
            get
            {
                if (!_monitoringFile)
                {
                    // Without monitoring, the time is read from disk on every call. With
                    // monitoring, it is the time cached at the last watched event.
                    return File.GetLastWriteTime(_fullPath);
                }

                return _lastWriteTime;
            }
        }

        public DataStore(string fullPath)
        {
            _fullPath = System.IO.Path.GetFullPath(fullPath);
            _dir = System.IO.Path.GetDirectoryName(_fullPath) ?? string.Empty;

            if (!string.IsNullOrEmpty(_dir))
            {
                System.IO.Directory.CreateDirectory(_dir);
            }
            
            _mutexName = GetMutexName(_fullPath);
            // The mutex is named from the path, so every DataStore on the same file, in any
            // process, shares one lock.
            _storeMutex = LDMutexFactory.GetMutex(false, _mutexName, out bool created);            
        }

        public string Read()
        {
            string contents = string.Empty;
            bool success = false;
            int tries = 5;

            while (!success && tries > 0)
            {
                // The mutex taken is the one released, even if Move swaps _storeMutex meanwhile.
                Mutex mutex = _storeMutex;
                try
                {
                    mutex.WaitOne();
                    // A file stamped in the future is skipped and reads as empty.
                    if (File.Exists(_fullPath) && File.GetLastWriteTime(_fullPath) < DateTime.Now)
                    {
                        using (var stream = new FileStream(_fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // A single read attempt can only end in success. Failed attempts retry
                            // up to 5 times, and once all fail the result is empty.
                            contents = new StreamReader(stream).ReadToEnd();
                        }
                    }

                    success = true;
                    break;
                }
                catch (Exception e)
                {
                    e.ToFullExceptionString();
                    tries--;
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
            return contents;
        }

        public bool Write(string content)
        {
            bool success = false;
            // Captured before writing, so access is granted only when this call created the file.
            bool wasNew = !File.Exists(_fullPath);
            bool acquired = false;
            int tries = 10;

            while (!acquired && tries > 0)
            {
                Mutex mutex = _storeMutex;
                try
                {
                    mutex.WaitOne();
                    File.WriteAllText(_fullPath, content);
                    success = true;
                    acquired = true;
                    break;
                }
                catch (Exception e)
                {
                    e.ToFullExceptionString();
                    tries--;
                }
                finally
                {
                    // Make sure the end user can read/write this file (from BrireToUpdate.exe)
                    if (wasNew)
                    {
                        // This runs in finally, so it also happens on a failed attempt.
                        _fullPath.GrantAccessToFile();
                    }
                    mutex.ReleaseMutex();
                }
            }
            return success;
        }

        /// <summary>
        /// This RELIES on the user calling release mutex in NotifyClose (See implementation below)
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="access"></param>
        /// <returns></returns>
        public Stream GetStream(System.IO.FileMode mode = System.IO.FileMode.OpenOrCreate, System.IO.FileAccess access = System.IO.FileAccess.Read)
        {
            // This causes other threads to wait UNTIL NotifyClose is called on 
            // the returned stream
            if (mode == FileMode.OpenOrCreate || mode == FileMode.Create || mode == FileMode.CreateNew)
            {
                // Any mode that can create the file is forced to ReadWrite.
                access = FileAccess.ReadWrite;
            }
            // The mutex stays held until the stream raises NotifyClose. A caller that never
            // disposes the stream blocks every other user of this file.
            Mutex mutex = _storeMutex;
            mutex.WaitOne();
            try
            {
                // Make sure dir exists
                if (!System.IO.Directory.Exists(_dir))
                {
                    System.IO.Directory.CreateDirectory(_dir);
                }

                var notifyStream = new NotifyingFileStream(_fullPath, mode, access);
                FileEventHandler onClose = null;
                onClose = (sender, e) => Res_NotifyClose(sender, onClose, mutex);
                notifyStream.NotifyClose += onClose;
                return notifyStream;
            }
            catch
            {
                mutex.ReleaseMutex();
                throw;
            }
        }

        private void Res_NotifyClose(object sender, FileEventHandler handler, Mutex mutex)
        {
            if (sender is INotifyingStream stream)
            {
                stream.NotifyClose -= handler;
            }
            // The release must happen on the thread that called GetStream, because a Mutex is
            // owned by a thread. It releases the mutex GetStream took, even after a Move.
            mutex.ReleaseMutex();
        }

        public void Delete()
        {
            Mutex mutex = _storeMutex;
            try
            {
                mutex.WaitOne();
                if (File.Exists(_fullPath))
                {
                    File.Delete(_fullPath);
                }
            }
            catch (Exception e)
            {
                e.ToFullExceptionString();
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        public bool Exists()
        {
            // Doesn't change any of the fields...just works with _fullPath
            bool exists = false;
            Mutex mutex = _storeMutex;
            try
            {
                 mutex.WaitOne();
                exists = File.Exists(_fullPath);
            }
            catch (Exception e)
            {
                e.ToFullExceptionString();
            }
            finally
            {
                mutex.ReleaseMutex();
            }
            return exists;
        }

        public bool Move(string newPath)
        {
            // Protect the entire method...
            bool success = false;
            // The old mutex is kept so it can be released after the path, and so the mutex name,
            // changes. It is not disposed here: a thread waiting on it still takes and releases it.
            Mutex tmp = _storeMutex;
            try
            {
                tmp.WaitOne();

                // If just a filename we assume it's in the same directory
                if (string.IsNullOrEmpty(Path.GetPathRoot(newPath) ?? string.Empty))
                {
                    newPath = Path.Combine(_dir, newPath);
                }

                // Make sure the directory exists...
                string ndir = System.IO.Path.GetDirectoryName(newPath) ?? string.Empty;
                if (!string.IsNullOrEmpty(ndir) && !System.IO.Directory.Exists(ndir))
                {
                    System.IO.Directory.CreateDirectory(ndir);
                }

                // Create the full path (for comparison to existing path, format has to be the same)
                newPath = System.IO.Path.GetFullPath(newPath);
                if (newPath != _fullPath)
                {
                    // Calculate final path - outwith the move so we can return it, if there is a clash
                    string ext = System.IO.Path.GetExtension(newPath);
                    if (System.IO.File.Exists(newPath))
                    {
                        // iterate until we find a "path.xxx" that doesn't exist
                        int count = 1;
                        // Example: with "a.json" taken, it tries "a.1.json", then "a.2.json", and
                        // so on. Replace changes every match of the extension text in the path.
                        while (System.IO.File.Exists(newPath.Replace(ext, $".{ count}{ ext}")))
                        {
                            count++;
                        }

                        // found a non existant one - use that name!
                        newPath = newPath.Replace(ext, $".{ count}{ ext}");
                    }

                    // If our target doesn't exist - but what if we're the same file...doesn't matter we should always do the move - but careful
                    if (System.IO.File.Exists(newPath) == false)
                    {
                        // ONLY MOVE THE FILE IF IT EXISTS IN THE SOURCE - if not...just change paths!
                        if (Exists())
                        { 
                            System.IO.File.Move(_fullPath, newPath);
                        }
                        _fullPath = newPath;

                        // Make sure to update dir
                        _dir = System.IO.Path.GetDirectoryName(_fullPath) ?? string.Empty;
                        success = true;
                    }
                }
            }
            catch (Exception e)
            {
                e.ToFullExceptionString();
            }
            finally
            {
                _mutexName = GetMutexName(_fullPath);
                // Always recreated, even when the move failed, so _storeMutex always matches the
                // current _fullPath.
                _storeMutex = LDMutexFactory.GetMutex(false, _mutexName, out bool created);
                
                tmp.ReleaseMutex();
            }
            return success;
        }

        // This function lets us deal with files not in our normal location
        string GetMutexName(string fullPath)
        {
            // Backslashes and colons are swapped so the path forms a valid mutex name. For example
            // "C:\a\b" becomes "mtxC=-a-b".
            return $"mtx{ fullPath.Replace('\\', '-').Replace(':', '=')}";
        }

        public void StartMonitoring()
        {
            // Monitoring runs only on Windows. On other platforms LastWriteTime keeps reading from
            // disk.
            if(string.IsNullOrEmpty(_fullPath) == false && OSHelpers.IsWindows())
            {
                CleanUpWatcher();

                _watcher = new FileSystemWatcher()
                {
                    Path = _dir,
                    Filter = "*" + Path.GetExtension(_fullPath),
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime
                };
                
                _watcherSubModified = Observable.FromEventPattern<FileSystemEventHandler, FileSystemEventArgs>(
                    h => _watcher.Changed += h,
                    h => _watcher.Changed -= h)
                    .Select(x => x.EventArgs)
                    .Throttle(TimeSpan.FromSeconds(1))
                    .Subscribe(e =>
                    {
                        if(e.FullPath == _fullPath)
                        {
                            _lastWriteTime = File.GetLastWriteTime(_fullPath);
                            Changed?.Invoke(this);
                        }
                    });

                _watcherSubRename = Observable.FromEventPattern<RenamedEventHandler, RenamedEventArgs>(
                   h => _watcher.Renamed += h,
                   h => _watcher.Renamed -= h)
                   .Select(x => x.EventArgs)
                   .Throttle(TimeSpan.FromSeconds(1))
                   .Subscribe(e =>
                   {
                       if (e.FullPath == _fullPath)
                       {
                           _lastWriteTime = File.GetLastWriteTime(_fullPath);
                           Changed?.Invoke(this);
                       }
                   });

                _watcher.EnableRaisingEvents = true;
                _lastWriteTime = File.GetLastWriteTime(_fullPath);
                _monitoringFile = true;
            }
        }

        private void CleanUpWatcher()
        {
            if(_watcherSubModified != null)
            {
                _watcherSubModified.Dispose();
            }

            if(_watcherSubRename != null)
            {
                _watcherSubRename.Dispose();
            }

            if(_watcher != null)
            {
                _watcher.Dispose();
                _watcher = null;
            }
        }
    }

}
