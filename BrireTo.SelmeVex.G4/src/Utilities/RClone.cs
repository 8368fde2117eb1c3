using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.DependencyInjection;

namespace BrireTo.SelmeVex.G4.Utilities
{
    /// <summary>
    /// The meter tab's cloud storage through the rclone program (rclone.exe beside G4, else rclone on the path), run
    /// as CommandLineApp runs its helper programs: it obscures the SFTP password and signs in to Dropbox / Google
    /// Drive in the web browser.
    /// </summary>
    public static class RClone
    {
        static string ProgramPath
        {
            get
            {
                var beside = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "rclone.exe" : "rclone");
                return File.Exists(beside) ? beside : "rclone";
            }
        }

        static Task<CommandLineApp.ProcessResult> Run(params string[] args)
        {
            ProcessStartInfo startInfo = new(ProgramPath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var arg in args) startInfo.ArgumentList.Add(arg);
            return Ioc.Default.GetService<CommandLineApp>().RunProcessAsync(startInfo);
        }

        public static string EncryptPassword(string password) => Run("obscure", "--", password).GetAwaiter().GetResult().Output?.Trim();

        public static string ConfigureSFTP(string host, string user, string password, string port) =>
            JsonSerializer.Serialize(new { type = "sftp", host, user, port, pass = password });

        public static Task<string> AuthorizeDropbox() => Authorize("dropbox");

        public static string ConfigureGoogleDrive() => Authorize("drive").GetAwaiter().GetResult();

        /// <summary>
        /// The token rclone prints between its paste marks once the sign-in is done; null when rclone cannot start,
        /// fails or prints none.
        /// </summary>
        static async Task<string> Authorize(string backend)
        {
            try
            {
                var result = await Run("authorize", backend).ConfigureAwait(false);
                var output = result.Output ?? "";
                var start = output.IndexOf("--->", StringComparison.Ordinal);
                var end = output.IndexOf("<---End paste", StringComparison.Ordinal);
                return result.ExitCode == 0 && start >= 0 && end > start ? output[(start + 4)..end].Trim() : null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }
}
