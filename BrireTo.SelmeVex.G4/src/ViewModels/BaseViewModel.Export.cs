using System.IO;
using BrireTo.Modules.LDAudioPlayer;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    /// <summary>
    /// The sound records of a record as WAV files under the command line's file name pattern
    /// (apart from BaseViewModel.cs because it waits on CommandLine).
    /// </summary>
    public partial class BaseViewModel
    {
        /// <summary>
        /// Writes the record's sound records (and voice notes) into outFilePath as WAV files named
        /// by the command line's file name pattern, $T giving "Sound Record n" / "Voice Record n".
        /// which: "sound" or "voice" exports only that kind, anything else both. monitorId stands
        /// in for $L when the record names no location. Returns false if a record was not written.
        /// </summary>
        public static bool ExportAllAudio(SlmRecord record, string outFilePath, string which, CommandLine cmdLine,
            string monitorId, string fileName = "")
        {
            var pattern = string.IsNullOrEmpty(cmdLine?.CmdLineFileNamePattern) ? cmdLine?.DefCmdLineFileNamePattern ?? "$N_$T" : cmdLine.CmdLineFileNamePattern;
            var tmpDir = Path.Combine(Path.GetTempPath(), "G4Audio_" + Guid.NewGuid().ToString("N"));
            try
            {
                // The player writes "Sound Record n.wav" / "Voice Record n.wav"; each is then moved
                // to its pattern name.
                bool result = new LDAudioPlayer(record).SaveAllSoundRecords(tmpDir);
                Directory.CreateDirectory(outFilePath);
                foreach (var file in Directory.GetFiles(tmpDir, "*.wav"))
                {
                    var type = Path.GetFileNameWithoutExtension(file);
                    if ((which == "sound" && !type.StartsWith("Sound")) || (which == "voice" && !type.StartsWith("Voice")))
                        continue;
                    var name = ProcessTokenizedFileName(outFilePath, new List<ILDRecord> { record }, 0,
                        record.FilePath ?? record.DataFileName ?? string.Empty, pattern, type, monitorId, fileName);
                    File.Move(file, Path.Combine(outFilePath, name + ".wav"), true);
                }
                return result;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (Directory.Exists(tmpDir))
                    Directory.Delete(tmpDir, true);
            }
        }
    }
}
