/*
 * Holds a room's octave-band sound levels and its room, noise and noise-rating criteria results.
 * The constructors round the band levels and derive IsObaValid from them. Lookup helpers map a
 * frequency to its band index and an index to a reference curve from SlmConstants. RoomCriteria
 * clamps the RC number into the supported range and builds its display text.
 */
using System;
using System.Linq;

using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class RoomAcoustics : IRoomAcoustics
    {
        public float[]? RaOba { get; set; }
        public RoomCriteria? Rc { get; set; }
        public NoiseCriteria? Nc { get; set; }
        public NoiseRating? Nr { get; set; }

        public bool IsObaValid { get; set; }

        public RoomAcoustics()
            : this(new float[10])
        { }

        public RoomAcoustics(RaObaResult_t raOba)
            : this(raOba.Oba)
        { }

        public RoomAcoustics(float[] raOba)
        {
            // Math.Round uses banker's rounding, so 42.5 becomes 42 and 43.5 becomes 44. A null
            // array makes Select throw ArgumentNullException.
            RaOba = raOba.Select(v => (float)Math.Round(v)).ToArray();

            // logically if raoba is valid, then RC, NC and NR are valid!
            IsObaValid = !RaOba.Any(x => x <= SlmConstants.InvalidVal + 0.05f);
        }

        /// <summary>
        /// Linear search that stops at the first frequency within FloatFudgeFactor of freq. If freq
        /// matches RaObaFrequency[3], the loop ends with 3. If nothing matches, it returns -1.
        /// </summary>
        public int GetRaObaIndex(float freq)
        {
            int result = -1;
            bool found = false;
            int x = 0;

            do
            {
                found = Math.Abs(SlmConstants.RaObaFrequency[x] - freq) < SlmConstants.FloatFudgeFactor;
                result = found ? x : result;
                x++;
            } while (x < SlmConstants.RaObaFrequency.Length && !found);

            return result;
        }
        /// <summary>
        /// Out-of-range indexes give an empty array instead of throwing. Valid ones return the
        /// stored SlmConstants array itself, so writes by callers change the shared curve.
        /// </summary>
        public float[] GetNcCurve(int ndx)
        {
            if (ndx < 0 || ndx >= SlmConstants.NcCurves.Length)
            {
                return Array.Empty<float>();
            }
            return SlmConstants.NcCurves[ndx];
        }

        public float[] GetNcCurveBy5(int ndx)
        {
            if (ndx < 0 || ndx >= SlmConstants.NcCurvesBy5.Length)
            {
                return Array.Empty<float>();
            }
            return SlmConstants.NcCurvesBy5[ndx];
        }


        public float[] GetRcCurve(int ndx)
        {
            if (ndx < 0 || ndx >= SlmConstants.RcCurves.Length)
            {
                return Array.Empty<float>();
            }
            return SlmConstants.RcCurves[ndx];
        }

        public float[] GetNrCurve(int ndx)
        {
            if (ndx < 0 || ndx >= SlmConstants.NrCurves.Length)
            {
                return Array.Empty<float>();
            }
            return SlmConstants.NrCurves[ndx];
        }
    }

    public class RoomCriteria
    {

        public int NumRc { get; set; }
        public float Lmf { get; set; }
        public float Qai { get; set; }
        public int Classification { get; set; }

        public bool IsInValidRange { get; }
        public string Display { get; }

        public RoomCriteria() { }

        public RoomCriteria(RaRcResult_t rc)
            : this(rc.NumRc, rc.Lmf, rc.Qai, rc.Classification) { }


        public RoomCriteria(int numRc, float lmf, float qai, int classification)
        {
            NumRc = numRc;
            Lmf = lmf;
            Qai = qai;
            Classification = classification;

            // If MaxRc were 50 and NumRc 60, ind is " >", numRc is clamped to 50, IsInValidRange
            // is false and Display is "RC >50". An in-range value keeps "-", as in "RC-35".
            string ind = (NumRc > SlmConstants.MaxRc) ? " >" : (NumRc < SlmConstants.MinRc) ? " <" : "-";
            numRc = (NumRc > SlmConstants.MaxRc) ? SlmConstants.MaxRc : (NumRc < SlmConstants.MinRc) ? SlmConstants.MinRc : NumRc;
            IsInValidRange = (NumRc == numRc);

            Display = $"RC{ind}{numRc}";
        }
    }
}
