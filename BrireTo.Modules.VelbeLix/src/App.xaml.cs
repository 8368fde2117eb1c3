using System.Windows;
using BrireTo.Modules.VelbeLix.DataAccess;
using BrireTo.SDK.LorvaDex.Utilities;
using Mehdime.Entity;

namespace BrireTo.Modules.VelbeLix;

/// <summary>
/// ImportAuditDB.exe, which G4 starts as "ImportAuditDB.exe -db &lt;AUDit file&gt;" and whose exit code it reads:
/// 0 when the file was imported, 1 when not. Not partial: no XAML part adds start-up or resources here.
/// </summary>
public class App : Application
{
    public App() { }

    [STAThread]
    public static int Main() => new App().Run();

    /// <summary>
    /// Imports the AUDit database named after -db into G4's audiometer-calibration database (the Options/AudCalDataPath
    /// option of G4's options file, else Data/AudCal.ldaud in G4's program data) and ends with the exit code.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        var exitCode = 1;
        var at = Array.IndexOf(e.Args, "-db") + 1;
        if (at > 0 && at < e.Args.Length)
        {
            try
            {
                var paths = new PathProvider(null, null);
                var options = OptionsFileManager.GetInstance(new DataStore(paths.ProgDataMisc("Options.json")), new LdEnvironment());
                var audCal = options.GetPath("Options", "AudCalDataPath", paths.ProgDataData("AudCal.ldaud"));
                using (var import = new AuditImport(new DbContextScopeFactory(new AudCalFile(audCal))))
                    import.Import(e.Args[at]);
                exitCode = 0;
            }
            catch (Exception)
            {
            }
        }
        Shutdown(exitCode);
    }

    /// <summary>Opens the calibration database file for the import's context scope.</summary>
    private sealed class AudCalFile(string path) : IDbContextFactory
    {
        public T CreateDbContext<T>() where T : System.Data.Entity.DbContext => (T)(System.Data.Entity.DbContext)new AudCalContext(path);
    }
}
