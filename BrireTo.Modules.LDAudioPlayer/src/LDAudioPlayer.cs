using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BrireTo.SDK.LorvaDex.Legacy;
using LDAudioStreaming;
using NAudio.Wave;

namespace BrireTo.Modules.LDAudioPlayer
{
    /// <summary>
    /// The sound and voice records of one measurement: saves them as WAV files and plays the one a
    /// report cell names. SLM records hold theirs in the session log; Spartan records have sound
    /// records only.
    /// </summary>
    public class LDAudioPlayer : IDisposable
    {
        /// <summary>
        /// A measurement's sound recording, or a voice note spoken onto it.
        /// </summary>
        public enum SoundType
        {
            WavSoundFile,
            VoiceNoteFile
        }

        private readonly IList<Stream> _soundRecords;
        private readonly IList<Stream> _voiceRecords;
        private WaveOutEvent _output;
        private WaveStream _playing;

        public LDAudioPlayer(SlmRecord record)
        {
            _soundRecords = record?.SessionLog?.AudioData.Select(s => s?.DataStream).ToList() ?? new List<Stream>();
            _voiceRecords = record?.SessionLog?.VoiceData.Select(s => s?.DataStream).ToList() ?? new List<Stream>();
        }

        public LDAudioPlayer(SpartanRecord record)
        {
            _soundRecords = record?.SoundRecords?.Select(s => s?.DataStream).ToList() ?? new List<Stream>();
            _voiceRecords = new List<Stream>();
        }

        /// <summary>
        /// Writes every record into destDir (made if missing) as "Sound Record n.wav" and
        /// "Voice Record n.wav", n counting from 1 as the report cells do. Empty records are skipped.
        /// Returns false if any record could not be written.
        /// </summary>
        public bool SaveAllSoundRecords(string destDir)
        {
            bool result = true;
            try
            {
                Directory.CreateDirectory(destDir);
            }
            catch (Exception)
            {
                return false;
            }
            result &= SaveRecords(_soundRecords, destDir, "Sound Record");
            result &= SaveRecords(_voiceRecords, destDir, "Voice Record");
            return result;
        }

        private static bool SaveRecords(IList<Stream> records, string destDir, string name)
        {
            bool result = true;
            for (int i = 0; i < records.Count; i++)
            {
                if (records[i] == null || records[i].Length == 0)
                    continue;
                try
                {
                    using var source = OpenAudio(records[i]);
                    if (source == null)
                    {
                        result = false;
                        continue;
                    }
                    WaveFileWriter.CreateWaveFile(Path.Combine(destDir, $"{name} {i + 1}.wav"), source);
                }
                catch (Exception)
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Opens a record's bytes as a wave stream: a "RIFF" header is read by LDWaveStream, an "Ogg"
        /// one decoded by LDOggStream. Anything else gives null.
        /// </summary>
        internal static WaveStream OpenAudio(Stream data)
        {
            var header = new byte[4];
            data.Seek(0, SeekOrigin.Begin);
            int read = data.Read(header, 0, 4);
            data.Seek(0, SeekOrigin.Begin);
            string tag = Encoding.ASCII.GetString(header, 0, read);
            if (tag == "RIFF")
                return new LDWaveStream(data, false);
            if (tag.StartsWith("Ogg"))
            {
                var bytes = new byte[data.Length];
                data.ReadExactly(bytes, 0, bytes.Length);
                data.Seek(0, SeekOrigin.Begin);
                return new LDOggStream(bytes, bytes.Length);
            }
            return null;
        }

        /// <summary>
        /// Plays the record a report cell names (index from 0), starting offset seconds in. An index
        /// with no record stops what is playing.
        /// </summary>
        public void GridSoundCellClick(int index, SoundType soundType, double offset)
        {
            Stop();
            var records = soundType == SoundType.WavSoundFile ? _soundRecords : _voiceRecords;
            if (index < 0 || index >= records.Count || records[index] == null)
                return;
            _playing = OpenAudio(records[index]);
            if (_playing == null)
                return;
            if (offset > 0 && _playing.CanSeek)
                _playing.CurrentTime = TimeSpan.FromSeconds(Math.Min(offset, _playing.TotalTime.TotalSeconds));
            _output = new WaveOutEvent();
            _output.Init(_playing);
            _output.Play();
            AudioPlayerDialog.Current = this;
        }

        public void Stop()
        {
            _output?.Stop();
            _output?.Dispose();
            _output = null;
            _playing?.Dispose();
            _playing = null;
            if (AudioPlayerDialog.Current == this)
                AudioPlayerDialog.Current = null;
        }

        public void Dispose() => Stop();
    }
}
