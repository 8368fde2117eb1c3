/*
 * Derives from PathProvider and overrides only log file paths. Each named log file goes into an LD
 * folder under the root of Android's external storage.
 */
using Android.OS;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using System;
using System.IO;

public class AndroidPathProvider : PathProvider
{
    public AndroidPathProvider(Lazy<ILogProvider> logProvider, 
        Lazy<IPersistenceManager> options, 
        ILdEnvironment ldEnvironment) : base(logProvider, options, ldEnvironment)
    {
    }

    public override string Logs(string fileName)
    {
        return Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "LD", fileName);
    }
}
