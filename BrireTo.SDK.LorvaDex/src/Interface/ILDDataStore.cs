/*
 * A disposable store of text content that can be read, written, moved, deleted or streamed.
 */
using System;
using System.IO;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface ILDDataStore : IDisposable
    {
        string Read();
        bool Write(string content);
        void Delete();
        bool Exists();
        bool Move(string newPath);
        Stream GetStream(FileMode mode = FileMode.OpenOrCreate);
    }
}
