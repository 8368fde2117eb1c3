// Stand-in for rclone's Dropbox and Google Drive sign-in ("rclone authorize", a browser OAuth flow against the
// sign-in services), which no registry here serves and which is not rebuilt: plain, it signs nothing in and gives
// no configuration (null), so G4 reports the authorization as failed.
using System.Threading.Tasks;

namespace RCloneStandIn
{
    public static class RCloneSignIn
    {
        public static Task<string> AuthorizeDropbox() => Task.FromResult<string>(null);

        public static string ConfigureGoogleDrive() => null;
    }
}
