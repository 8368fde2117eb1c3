using System.IO;
using BrireTo.Modules.LDAudioPlayer;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    /// <summary>
    /// The export helpers the command line and the main window call: token file names and the
    /// sound records of a record as WAV files.
    /// </summary>
    public partial class BaseViewModel
    {
        /// <summary>
        /// Expands the file name tokens the options dialog lists: $N file name (fileName, else the
        /// input file's), $F ldbin file name, $S serial number, $L meter location, $T sound record
        /// type, $E epoch time of the start, $Y $M $D $h $m $s the start's date and time. Values come
        /// from records[index]; without a record only $N and $F are filled. Characters a file name
        /// cannot hold become '_'.
        /// </summary>
        public static string ProcessTokenizedFileName(string outpath, IList<ILDRecord>? records, int index, string inputFile,
            string pattern, string soundRecordType = "", string location = "", string fileName = "")
        {
            var record = records != null && index >= 0 && index < records.Count ? records[index] : null;
            var name = string.IsNullOrEmpty(fileName) ? Path.GetFileNameWithoutExtension(inputFile) : fileName;
            var ldbinName = (record as SlmRecord)?.LdbinFileName;
            var start = SlmConstants.Epoch.AddSeconds(record?.StartTimeSeconds ?? 0);
            var tokens = new Dictionary<char, string>
            {
                ['N'] = name,
                ['F'] = Path.GetFileNameWithoutExtension(string.IsNullOrEmpty(ldbinName) ? inputFile : ldbinName),
                ['S'] = record?.SerialNumber ?? string.Empty,
                ['L'] = string.IsNullOrEmpty(record?.Location) ? location : record.Location,
                ['T'] = soundRecordType,
                ['E'] = (record?.StartTimeSeconds ?? 0).ToString(),
                ['Y'] = start.ToString("yyyy"),
                ['M'] = start.ToString("MM"),
                ['D'] = start.ToString("dd"),
                ['h'] = start.ToString("HH"),
                ['m'] = start.ToString("mm"),
                ['s'] = start.ToString("ss"),
            };
            var result = new System.Text.StringBuilder();
            for (int i = 0; i < pattern.Length; i++)
            {
                if (pattern[i] == '$' && i + 1 < pattern.Length && tokens.TryGetValue(pattern[i + 1], out var value))
                {
                    result.Append(value);
                    i++;
                }
                else
                {
                    result.Append(pattern[i]);
                }
            }
            foreach (var c in Path.GetInvalidFileNameChars())
                result.Replace(c, '_');
            return result.ToString();
        }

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
