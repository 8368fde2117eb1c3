/*
 * Holds an event's time history as one record per sample, each with a level, an optional array of
 * ObaSize floats and a wind entry. SetNumVals sizes empty records ahead of time, while Serialize
 * reads records from an MfcArchive and replaces ETHRecs with them. Storing throws
 * NotImplementedException.
 */
using BrireTo.SelmeVex.VelmeRa.Archive;
using System;
using System.Collections.Generic;
using System.IO;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    [Serializable]
    public class EventTimeHistoryManager : IArchive
    {
        private EventTHRecord_t[] _ethRecs;

        public int NumSamples { get; set; }
        public int ObaSize { get; set; }
        public int EventTHRecordVersion { get; set; }

        public EventTHRecord_t[] ETHRecs
        {
            get => _ethRecs;
            set => _ethRecs = value;
        }

        /// <summary>
        /// Discards any existing records; an obaSize of zero or less leaves oba null in every
        /// record.
        /// </summary>
        public void SetNumVals(int samples, int obaSize)
        {
            NumSamples = samples;
            ObaSize = obaSize;

            ETHRecs = new EventTHRecord_t[samples];
            for (int i = 0; i < samples; i++)
            {
                if (obaSize > 0)
                {
                    ETHRecs[i].oba = new float[obaSize];
                }
                ETHRecs[i].wind = new EventTHWind_t();
            }
        }

        /// <summary>
        /// Only an MfcArchive is handled; any other archive leaves the records untouched.
        /// </summary>
        public void Serialize(IArchive ar)
        {
            MfcArchive archive = ar as MfcArchive;
            if (archive != null) { Serialize(archive); }
        }

        public void Serialize(MfcArchive ar)
        {
            if (ar.IsStoring()) { throw new NotImplementedException(); }

            int schema = 0;
            int v32i;
            float v32f;

            // Layout: schema, sample count, floats per sample, then each sample's level followed
            // by ObaSize floats. Example: NumSamples 2 and ObaSize 3 read 2 × (1 + 3) = 8 floats.
            ar.Read(out schema);
            ar.Read(out v32i); NumSamples = v32i;
            ar.Read(out v32i); ObaSize = v32i;
            // Negative counts stop the read before any record is built; ETHRecs keeps its previous
            // array, though NumSamples and ObaSize already hold the new values.
            if (NumSamples < 0 || ObaSize < 0)
            {
                throw new InvalidDataException("Invalid event time history dimensions.");
            }

            // Records are collected as they are read so that storage grows
            // with the data actually present in the archive.
            List<EventTHRecord_t> recs = new List<EventTHRecord_t>();
            for (int i = 0; i < NumSamples; i++)
            {
                EventTHRecord_t rec = new EventTHRecord_t();
                ar.Read(out v32f);
                rec.level = v32f;
                if (ObaSize > 0)
                {
                    List<float> oba = new List<float>();
                    for (int j = 0; j < ObaSize; j++)
                    {
                        ar.Read(out v32f);
                        oba.Add(v32f);
                    }
                    rec.oba = oba.ToArray();
                }
                // Wind is not in the archive, so every record gets a fresh default entry.
                rec.wind = new EventTHWind_t();
                recs.Add(rec);
            }
            ETHRecs = recs.ToArray();
        }
    }
}
