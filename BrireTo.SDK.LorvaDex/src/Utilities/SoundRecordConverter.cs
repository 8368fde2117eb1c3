/*
 * Serializes SoundRecord values for export. Each record becomes a JSON object holding a relative
 * path, and its audio bytes are written to that file through the data store provider. Naming data
 * comes from two arrays: records with a negative Id take the next voice entry, and other records
 * take the next audio entry. The counters only move forward, so one instance serves one export,
 * and the records must arrive in the same order as the arrays. Reading is not supported.
 */
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json;
using System;
using System.IO;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class SoundRecordConverter : JsonConverter<SoundRecord>
    {
        private readonly string _folderName;
        private readonly string _fileName;
        private readonly IDataStoreProvider _dataStoreProvider;
        private readonly bool _exportAudio;
        /// <summary>
        /// Index of the next unused _audRecs entry.
        /// </summary>
        uint _count;
        private (string timeStamp, string sequenceNumber, int triggeredEvent)[] _audRecs;
        private (string MicDesignator, int sequenceNum)[] _voiceRecs;
        /// <summary>
        /// Index of the next unused _voiceRecs entry.
        /// </summary>
        int _voiceRecsCnt;

        public SoundRecordConverter(IDataStoreProvider dataStoreProvider,
                                            string baseName,
                                            bool exportAudio,
                                            (string timeStamp, string sequenceNumber, int triggeredEvent)[] audRecs,
                                            (string MicDesignator, int sequenceNum)[] voiceRecs)
        {
            // Audio files are placed beside baseName, in a folder named after its stem.
            _fileName = Path.GetFileName(baseName);
            _folderName = Path.GetDirectoryName(baseName);
            _count = 0;
            _voiceRecsCnt = 0;
            _dataStoreProvider = dataStoreProvider;
            _exportAudio = exportAudio;
            _audRecs = audRecs;
            _voiceRecs = voiceRecs;
        }

        public override void WriteJson(JsonWriter writer, SoundRecord value, JsonSerializer serializer)
        {
            if (_exportAudio)
            {
                string fileStem = Path.GetFileNameWithoutExtension(_fileName);

                string? prepend = null;
                string? append = null;
                string? num = null;

                // Negative Ids are voice recordings and take the next voice entry. Once an array
                // runs out, records are written as null.
                if (value.Id < 0 && _voiceRecsCnt < _voiceRecs?.Length)
                {
                    prepend = "_voice-";
                    append = "_" + _voiceRecs[_voiceRecsCnt].MicDesignator;
                    num = $"{_voiceRecs[_voiceRecsCnt].sequenceNum}";
                    _voiceRecsCnt++;
                }
                else
                {
                    // A null array or a used-up array leaves prepend null, so the record is
                    // written as null.
                    if (value.Id >= 0 && _count < _audRecs?.LongLength)
                    {
                        prepend = "_" + _audRecs[_count].timeStamp + "-";
                        append = "_" + _audRecs[_count].sequenceNumber;
                        num = $"{_audRecs[_count].triggeredEvent}";
                        _count++;
                    }
                }

                if (prepend != null)
                {
                    // Wave maps to "wav", Ogg maps to "ogg", and any other format maps to "raw".
                    var ext = (value.Format == AudioFormat.Wave) ? "wav" : (value.Format == AudioFormat.Ogg) ? "ogg" : "raw";
                    // For baseName "/x/meas.json", voice entry ("M1", 3) gives
                    // "meas_SR/meas_M1_voice-3.wav". Audio entry ("t1", "7", 2) gives
                    // "meas_SR/meas_7_t1-2.wav".
                    string fileStemAudio = Path.Combine(fileStem + "_SR", fileStem + append + prepend + num + "." + ext);
                    string fullPath = Path.Combine(_folderName, fileStemAudio);

                    writer.WriteStartObject();

                    // Write the relative path to the audio contents file
                    writer.WritePropertyName("DataStream");
                    writer.WriteValue(fileStemAudio);

                    writer.WriteEndObject();

                    Directory.CreateDirectory(Path.GetDirectoryName(fullPath));

                    using Stream output = _dataStoreProvider.GetStream(fullPath, FileMode.Create);
                    var dataStream = value.DataStream;
                    // The caller's stream position is restored in finally, because the copy below
                    // reads from the start.
                    var storedPos = dataStream.Position;
                    try
                    {
                        dataStream.Position = 0;
                        if (value.Format == AudioFormat.Wave)
                        {
                            bool needHeader = false;
                            // Wave data without a leading "RIFF" marker is raw samples. A header
                            // built from the record's format fields is put in front through
                            // ConcatenatedStream.
                            var marker = dataStream.ReadBytes(4);
                            if (System.Text.Encoding.UTF8.GetString(marker) != "RIFF")
                            {
                                needHeader = true;
                            }

                            // The marker read moved the stream four bytes forward, so it is
                            // rewound before the copy.
                            dataStream.Position = 0;

                            if (needHeader)
                            {
                                var concat = new ConcatenatedStream
                                {
                                    WaveAudio.CreateHeader(value.SampleRate, value.Channels, value.NumBitsPerSample, value.DataSize),
                                    dataStream
                                };
                                dataStream = concat;
                            }
                        }

                        dataStream.CopyTo(output);
                        output.Flush();
                    }
                    finally { value.DataStream.Position = storedPos; }
                }
                else
                {
                    writer.WriteNull();
                }
            }
            else
            {
                writer.WriteNull();
            }
        }

        public override SoundRecord ReadJson(JsonReader reader, Type objectType, SoundRecord existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
