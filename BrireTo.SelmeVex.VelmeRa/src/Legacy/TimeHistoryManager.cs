/*
 * Reads the time history section of a legacy archive: a header of value counts and option flags, a
 * list of records, and a final flag word. THFlags1 to THFlags3 are bitmasks of enabled items.
 * SetNumVals can derive NumFloatVals, NumOba11Vals and NumOba13Vals from those flags. Serialize
 * instead takes the three counts as stored in the archive and passes them to each record that
 * needs them to read itself.
 */
using System;
using System.Collections.Generic;
using BrireTo.SelmeVex.VelmeRa.Archive;

namespace BrireTo.SelmeVex.VelmeRa.Legacy {

    [Serializable]
    public class TimeHistoryManager : IArchive {
        //
        //Time History Manager fields
        //
        IList<TimeHistoryRecord> _thRecs;
        int _numTHRecs;
        public int NumTHRecords {
            get {
                // Zero doubles as "not yet set". The count is taken from the list on first use, or
                // on every read while the list is empty. It then stays fixed even if records are
                // added later, unless the setter overrides it.
                if (_numTHRecs == 0) {
                    _numTHRecs = _thRecs.Count;
                }
                return _numTHRecs;
            }
            set => _numTHRecs = value;
        }
        public uint THFlags1 { get; set; }
        public uint THFlags2 { get; set; }
        public uint THFlags3 { get; set; }
        public int RecLen { get; set; }
        public int THStructVer { get; set; }
        public long THDataOffset { get; set; }
        public int NumFloatVals { get; set; }
        public int NumOba11Vals { get; set; }
        public int NumOba13Vals { get; set; }
        public int MiscStartIndex { get; set; }
        public IList<TimeHistoryRecord> THRecs {
            get => _thRecs;
            set => _thRecs = value;
        }

        public TimeHistoryManager() {
            _thRecs = new List<TimeHistoryRecord>();
        }

        public void SetNumVals() {
            //
            //Set NumOba11Vals
            //
            NumOba11Vals = 0;
            // Each of these four flags set in THFlags2 adds one, so the count runs from 0 to 4.
            if ((THFlags2 & (uint)THOptionBitmask.Leq11) > 0) { NumOba11Vals++; }
            if ((THFlags2 & (uint)THOptionBitmask.Max11) > 0) { NumOba11Vals++; }
            if ((THFlags2 & (uint)THOptionBitmask.Min11) > 0) { NumOba11Vals++; }
            if ((THFlags2 & (uint)THOptionBitmask.Spl11) > 0) { NumOba11Vals++; }

            //
            //Set NumOba13Vals
            //
            NumOba13Vals = 0;
            if ((THFlags2 & (uint)THOptionBitmask.Leq13) > 0) { NumOba13Vals++; }
            if ((THFlags2 & (uint)THOptionBitmask.Max13) > 0) { NumOba13Vals++; }
            if ((THFlags2 & (uint)THOptionBitmask.Min13) > 0) { NumOba13Vals++; }
            if ((THFlags2 & (uint)THOptionBitmask.Spl13) > 0) { NumOba13Vals++; }

            //
            //Set NumFloatVals
            //Add up num of float values first
            //
            NumFloatVals = NumTimeHistoryItems();

            //
            //subtract num oba vals
            //
            NumFloatVals -= NumOba11Vals;
            NumFloatVals -= NumOba13Vals;
        }

        /// <summary>
        /// Counts the set bits in all three flag words, making one pass per bit of a uint.
        /// </summary>
        public int NumTimeHistoryItems() {
            int ret = 0;
            int mask_shifted = 1;
            int num_bits_total = 8 * sizeof(uint);
            // 8 bits per byte:  1 byte per char
            // total =  8 * sizeof(TUINT)
            for (int i = 0; i < num_bits_total; i++) {
                // On the last pass mask_shifted turns negative, but uint & int is evaluated as
                // long, so bit 31 still yields a positive result and is counted.
                if ((THFlags1 & mask_shifted) > 0)
                    ret++;
                if ((THFlags2 & mask_shifted) > 0)
                    ret++;
                if ((THFlags3 & mask_shifted) > 0)
                    ret++;
                mask_shifted <<= 1;
            }
            return ret;
        }

        public void Serialize(IArchive ar) {
            // Only an MfcArchive is handled; other archives are ignored.
            var mfc = ar as MfcArchive;
            if (mfc != null) {
                Serialize(mfc);
            }
        }

        public void Serialize(MfcArchive ar) {

            if (ar.IsStoring()) {
                throw (new NotImplementedException());
            }

            int version = 0;
            int numRecs = 0;
            int tmp = 0;
            uint tmpL = 0;

            // Field order is fixed: version, the three value counts, MiscStartIndex, THFlags1,
            // THFlags2, then the record count. THFlags3 only comes after all records.
            ar.Read(out version);
            ar.Read(out tmp);
            NumFloatVals = tmp;
            ar.Read(out tmp);
            NumOba11Vals = tmp;
            ar.Read(out tmp);
            NumOba13Vals = tmp;
            ar.Read(out tmp);
            MiscStartIndex = tmp;
            ar.Read(out tmpL);
            THFlags1 = tmpL;
            ar.Read(out tmpL);
            THFlags2 = tmpL;
            ar.Read(out numRecs);

            for (int i = 0; i < numRecs; i++) {
                var threc = new TimeHistoryRecord();
                // Each record is preceded by a tag word. If its top bit is set, the record reads
                // itself without the counts; otherwise it is given the counts read above.
                ar.Read(out tmpL);
                if ((tmpL & 0x80000000) > 0) {
                    threc.Serialize(ar);
                }
                else {
                    threc.Serialize(ar, NumFloatVals, NumOba11Vals, NumOba13Vals);
                }
                // Records are appended to whatever THRecs already holds; the list is not cleared
                // first.
                THRecs.Add(threc);
            }

            ar.Read(out tmpL);
            THFlags3 = tmpL;
        }
    }
}
