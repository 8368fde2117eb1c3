/*
 * Serializes SpartanSoundRecord values as plain relative-path strings and writes each recording to
 * its own .wav file beside the export. It also reads such paths back into records. File names use
 * timestamps taken from the session log by CreateAudioRecordTimeStampsArray. Those are indexed by
 * a counter that rises once per written record, so one converter instance serves one export, in
 * session-log order.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class SpartanSoundRecordConverter : JsonConverter<SpartanSoundRecord>
    {
        private string _folderName;
        private string _fileName;
        uint _count;
        private readonly IDataStoreProvider _dataStoreProvider;
        private readonly bool _exportAudio;
        /// <summary>
        /// Holds one entry per written record, indexed by _count.
        /// </summary>
        private readonly string[] _timeStamps;

        public SpartanSoundRecordConverter(IDataStoreProvider dataStoreProvider, string baseName, bool exportAudio, string[] timeStamps)
        {
            _fileName = Path.GetFileName(baseName);
            _folderName = Path.GetDirectoryName(baseName);
            _dataStoreProvider = dataStoreProvider;
            _exportAudio = exportAudio;
            _timeStamps = timeStamps;
        }
        public override void WriteJson(JsonWriter writer, SpartanSoundRecord value, JsonSerializer serializer)
        {
            if (_exportAudio)
            {
                string fileStem = Path.GetFileNameWithoutExtension(_fileName);
                string folderName = fileStem + "_SR";
                // The timestamp is read before _count is incremented, so file numbers start at 1.
                // For example, with baseName "/x/run.json" and stamp "10.20.30" on the first
                // record, the file is "run_SR/run_10.20.30_SOUND.1.wav".
                var fileStemAudio = Path.Combine(folderName, fileStem + "_" + _timeStamps[_count] + "_SOUND." + (++_count) + ".wav");
                string fullPath = Path.Combine(_folderName, fileStemAudio);

                // Write the relative path to the audio contents file
                writer.WriteValue(fileStemAudio);

                // The stream position is restored in finally, whether or not the copy succeeds.
                var storedPos = value.DataStream.Position;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                    value.DataStream.Position = 0;
                    using (Stream output = _dataStoreProvider.GetStream(fullPath, FileMode.Create))
                    {
                        value.DataStream.CopyTo(output);
                        output.Flush();
                    }
                }
                finally { value.DataStream.Position = storedPos; }
            }
            else
            {
                writer.WriteNull();
            }
        }

        public override SpartanSoundRecord ReadJson(JsonReader reader, Type objectType, SpartanSoundRecord existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // Read the relative path to the audio contents file
            SpartanSoundRecord sound = null;
            // Only a string token with no existing value is read. Anything else yields null.
            if (!hasExistingValue && reader.TokenType == JsonToken.String)
            {
                string attachmentFile = Path.Combine(_folderName, (string)reader.Value);
                // A path that resolves outside the export folder, or that names a missing file,
                // yields null.
                if (IsWithinFolder(_folderName, attachmentFile) && _dataStoreProvider.Exists(attachmentFile))
                {
                    // The returned record keeps the opened stream.
                    sound = new SpartanSoundRecord(_dataStoreProvider.GetStream(attachmentFile, FileMode.OpenOrCreate));
                }
            }

            return sound;
        }

        /// <summary>
        /// Resolves both paths to full form and rejects any relative result that is the folder
        /// itself, leaves it, or is rooted. For example, for folder "/x", the path "/x/../y/a.wav"
        /// gives "../y/a.wav", which is rejected. The path "/x/run_SR/a.wav" gives "run_SR/a.wav",
        /// which is accepted. An empty folder means the current directory.
        /// </summary>
        private static bool IsWithinFolder(string folder, string path)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            string rel = Path.GetRelativePath(baseFull, Path.GetFullPath(path));
            return rel != "." && rel != ".." && !Path.IsPathRooted(rel)
                && !rel.StartsWith(".." + Path.DirectorySeparatorChar)
                && !rel.StartsWith(".." + Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Each SoundRec log entry adds its timestamp, as seconds after SlmConstants.Epoch,
        /// formatted "HH.mm.ss". Entries keep log order, and that is the order in which WriteJson
        /// uses them.
        /// </summary>
        public static string[] CreateAudioRecordTimeStampsArray(SpartanRecord spartanRec)
        {
            List<string> timeStampsList = new List<string>();
            foreach (var entry in spartanRec.SessionLog)
            {
                if (entry.TypeId == SpartanSLogType.SoundRec)
                {
                    timeStampsList.Add(SlmConstants.Epoch.AddSeconds((double)entry.Timestamp).ToString("HH.mm.ss"));
                }
            }

            return timeStampsList.ToArray();
        }
    }
}
