/*
 * An empty class with only a parameterless constructor; it holds no state, and none of the
 * imported namespaces are used by its code.
 */
using Newtonsoft.Json;
using System.Reactive.Subjects;
using System.Net.Sockets;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using NeoSmart.AsyncLock;

namespace BrireTo.SDK.LDConnectionStd.Models
{
    public class DownloadManager
    {
        public DownloadManager()
        {

        } // constructor
    } // class
} // namespace
