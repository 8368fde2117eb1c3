/*
 * Holds one time-history record and fills it from an MfcArchive: fixed header fields first, then
 * as many level values and full- and third-octave band rows as the caller asks for. Only reading
 * is supported. The counts are not stored in the record itself, so callers that know them use the
 * four-argument Serialize, and the shorter overloads read only the header.
 */
using System;
using BrireTo.SelmeVex.VelmeRa.Archive;
using BrireTo.SelmeVex.VelmeRa.Core;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    [Serializable]
    public class TimeHistoryRecord : IArchive
    {
        public UInt32 Action { get; set; }
        public UInt32 Flag { get; set; }
        public int RecordNum { get; set; }
        public long TimeStamp { get; set; }
        public float[] THFloatVals { get; set; }        //mono; stereo L,R; quadro p,x,y,z; 
        public float[,] THFullOctaveOba { get; set; }
        public float[,] THThirdOctaveOba { get; set; }
        public float Duration { get; set; }

        /// <summary>
        /// Returns 0 when no values are allocated or the index is at or past the end.
        /// </summary>
        public float GetValue(int nDx)
        {
            float dataSample = 0;
            if (THFloatVals != null && nDx < THFloatVals.Length)
            {
                dataSample = THFloatVals[nDx];
            }
            return dataSample;
        }

        /// <summary>
        /// A count of zero or less leaves that array as it was, so values from an earlier read can
        /// remain. Band arrays get one row per count, with the fixed bin count in each row.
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

        public void Serialize(IArchive ar)
        {
            // Archives other than MfcArchive are ignored without error.
            MfcArchive mfcAr = ar as MfcArchive;
            if (mfcAr != null)
            {
                Serialize(mfcAr);
            }
        }
        public void Serialize(MfcArchive ar)
        {
            Serialize(ar, 0, 0, 0);
        }

        public void Serialize(MfcArchive ar, int numFloat, int numOba11, int numOba13)     //called directly by histogram
        {
            if (ar.IsStoring())
            {
                throw new NotImplementedException();
            }

            int iVal = 0;
            int iRecNum = 0;
            UInt32 uiVal = 0;
            float val = 0.0f;
            string timeText = string.Empty;        //the date text

            // Fields must be read in exactly the archive's order. This first int is consumed only
            // to advance the position and is not kept.
            ar.Read(out iVal);      //mono or stereo
            ar.Read(out uiVal);
            Flag = uiVal;
            ar.Read(out iRecNum);
            RecordNum = iRecNum;

            ar.Read(out val);
            Duration = val;
            ar.Read(out uiVal);
            Action = uiVal;
            ar.Read(out timeText);
            TimeStamp = SlmConvert.GetSecondsFromArchiveString(timeText);

            // With counts 2, 1, 0, the reads below take 2 floats, then FullOctaveBins floats
            // filling row 0, and no third-octave data.
            AllocArrays(numFloat, numOba11, numOba13);
            for (int i = 0; i < numFloat; i++)
            {
                ar.Read(out val);
                THFloatVals[i] = val;
            }

            for (int nOct = 0; nOct < numOba11; nOct++)
            {
                for (int nBnd = 0; nBnd < SlmConstants.FullOctaveBins; nBnd++)
                {
                    ar.Read(out val);
                    THFullOctaveOba[nOct, nBnd] = val;
                }
            }

            for (int nOct = 0; nOct < numOba13; nOct++)
            {
                for (int nBnd = 0; nBnd < SlmConstants.ThirdOctaveBins; nBnd++)
                {
                    ar.Read(out val);
                    THThirdOctaveOba[nOct, nBnd] = val;
                }
            }
        }
    }
}
