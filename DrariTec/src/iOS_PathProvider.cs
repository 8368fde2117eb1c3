/*
 * Places log files in an LD subfolder of the Personal special folder, e.g. "app.log" gives
 * "<Personal>/LD/app.log". The folder is not created here, and the constructor only forwards its
 * arguments to PathProvider.
 */
using BrireTo.SDK.LorvaDex.Attributes;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using Foundation;

public class iOS_PathProvider : PathProvider
{
    public iOS_PathProvider(Lazy<ILogProvider> logProvider, Lazy<IPersistenceManager> options, ILdEnvironment ldEnvironment) : base(logProvider, options, ldEnvironment)
    {
    }

    public override string Logs(string fileName)
    {
        var library = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        return System.IO.Path.Combine(library, "LD", fileName);
    }
}
