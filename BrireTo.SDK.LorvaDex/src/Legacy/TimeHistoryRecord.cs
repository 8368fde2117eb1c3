/*
 * Loads one time-history record from an MfcArchive. The record is a fixed header of flag, record
 * number, duration, action and a timestamp string, followed by optional float values and full- and
 * third-octave band rows. The caller must pass how many of each follow, because the counts are not
 * read from the archive. AllocArrays sizes the arrays before the loops fill them row by row, and
 * GetValue then reads the float values back by index. Storing is not supported.
 */
using System;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Time History class for Cassyl Time History Records. This
    /// may seem like horrible, but it is actually inherited from
    /// the old MFC TimeHistory class to maintain the ability to
    /// work with trace files.
    /// </summary>
    [Serializable]
    public class TimeHistoryRecord : IArchive
    {
        public uint Action { get; set; }
        public uint Flag { get; set; }
        public int RecordNum { get; set; }
        public long TimeStamp { get; set; }

        public float[] THFloatVals { get; set; }
        public float[,] THFullOctaveOba { get; set; }
        public float[,] THThirdOctaveOba { get; set; }
        public float Duration { get; set; }

        /// <summary>
        /// Returns 0 instead of throwing when no float array has been allocated or nDx is at or
        /// past its end.
        /// </summary>
        public float GetValue(int nDx)
        {
            float val = 0;
            if (THFloatVals != null)
            {
                if (nDx < THFloatVals.Length)
                {
                    val = THFloatVals[nDx];
                }
            }
            return val;
        }


        /// <summary>
        /// Only positive counts allocate, so a zero count leaves that property as it was; each
        /// octave row gets a fixed number of bin columns.
        /// </summary>
        public void AllocArrays(int numFloats, int numFullOctave, int numThirdOctave)
        {
            if (numFloats > 0)
            {
                THFloatVals = new float[numFloats];
            }
            if (numFullOctave > 0)
            {
                THFullOctaveOba = new float[numFullOctave, SlmConstants.FullOctaveBins];
            }
            if (numThirdOctave > 0)
            {
                THThirdOctaveOba = new float[numThirdOctave, SlmConstants.ThirdOctaveBins];
            }
        }


        /// <summary>
        /// Archives other than MfcArchive are ignored without error.
        /// </summary>
        public void Serialize(IArchive ar)
        {
            if (ar is MfcArchive lar)
            {
                Serialize(lar);
            }
        }


        /// <summary>
        /// Reads only the header: with all counts zero, no arrays are allocated or filled.
        /// </summary>
        public void Serialize(MfcArchive ar)
        {
            Serialize(ar, 0, 0, 0);
        }


        public void Serialize(MfcArchive ar, int numFloat, int numOba11, int numOba13)
        {
            if (ar.IsStoring())
            {
                throw new NotSupportedException();
            }

            int temp = 0;
            int reclen = 0;
            uint action = 0;
            float flag = 0;
            string time = string.Empty;

            // The leading int is consumed and discarded; skipping this read would shift every
            // later field.
            ar.Read(out temp);
            ar.Read(out action);
            Flag = action;
            ar.Read(out reclen);
            RecordNum = reclen;
            ar.Read(out flag);
            Duration = flag;
            ar.Read(out action);
            Action = action;
            ar.Read(out time);

            TimeStamp = SlmConvert.GetSecondsFromArchiveString(time);

            AllocArrays(numFloat, numOba11, numOba13);

            // Values are read in this order only; for example, numFloat 3 and numOba11 2 consume 3
            // floats, then 2 times FullOctaveBins floats, row by row.
            for (int i = 0; i < numFloat; i++)
            {
                ar.Read(out flag);
                THFloatVals[i] = flag;
            }

            for (int i = 0; i < numOba11; i++)
            {
                for (int j = 0; j < SlmConstants.FullOctaveBins; j++)
                {
                    ar.Read(out flag);
                    THFullOctaveOba[i, j] = flag;
                }
            }

            for (int i = 0; i < numOba13; i++)
            {
                for (int j = 0; j < SlmConstants.ThirdOctaveBins; j++)
                {
                    ar.Read(out flag);
                    THThirdOctaveOba[i, j] = flag;
                }
            }
        }
    }
}
