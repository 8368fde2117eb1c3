// Stand-in for the rclone tool G4's cloud storage calls, which no registry here serves: rclone's password obscuring
// and its SFTP remote configuration do the real work; the sign-in is plain (RCloneSignIn.cs).
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace RCloneStandIn
{
    /// <summary>
    /// The rclone pieces the meter tab's cloud storage needs: rclone's password obscuring (AES-256-CTR with
    /// rclone's published fixed key and a random IV, base64url without padding of IV + cipher text) and its
    /// remote configurations; the Dropbox / Google Drive sign-in is RCloneSignIn, plain.
    /// </summary>
    public static class RClone
    {
        static readonly byte[] cryptKey =
        {
            0x9c, 0x93, 0x5b, 0x48, 0x73, 0x0a, 0x55, 0x4d, 0x6b, 0xfd, 0x7c, 0x63, 0xc8, 0x86, 0xa9, 0x2b,
            0xd3, 0x90, 0x19, 0x8e, 0xb8, 0x12, 0x8a, 0xfb, 0xf4, 0xde, 0x16, 0x2b, 0x8b, 0x95, 0xf6, 0x38,
        };

        public static string EncryptPassword(string password)
        {
            var plain = System.Text.Encoding.UTF8.GetBytes(password ?? "");
            var output = new byte[16 + plain.Length];
            RandomNumberGenerator.Fill(output.AsSpan(0, 16));
            using var aes = Aes.Create();
            aes.Key = cryptKey;
            var counter = output[..16];
            for (int i = 0; i < plain.Length; i += 16)
            {
                var stream = aes.EncryptEcb(counter, PaddingMode.None);
                for (int j = i; j < plain.Length && j < i + 16; j++)
                    output[16 + j] = (byte)(plain[j] ^ stream[j - i]);
                for (int k = 15; k >= 0 && ++counter[k] == 0; k--) { }
            }
            return Convert.ToBase64String(output).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static string ConfigureSFTP(string host, string user, string password, string port) =>
            JsonSerializer.Serialize(new { type = "sftp", host, user, port, pass = password });

        public static Task<string> AuthorizeDropbox() => RCloneSignIn.AuthorizeDropbox();

        public static string ConfigureGoogleDrive() => RCloneSignIn.ConfigureGoogleDrive();
    }
}
