/*
 * Loads a time-history header and its records from an MFC archive; storing is rejected. SetNumVals
 * then derives item counts from the three flag words. Call SetNumVals after Serialize, because
 * THFlags3 is read last. GetTmsIndex depends on the NumTimeHistoryItems that SetNumVals computes.
 */
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public class TimeHistoryManager : IArchive
{
    public TimeHistoryManager()
    {
        _thRecs = [];
    }

    private IList<TimeHistoryRecord> _thRecs;


    private int _numTHRecs;

    public int NumTHRecords
    {
        get
        {
            // Zero means "not cached", so the record count is taken on first read. After that a
            // nonzero cached value is returned even if the list later changes.
            if (_numTHRecs == 0)
            {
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
    public int DurFracIndex { get; set; } = -1;
    public bool DurFracEnable { get; set; }

    public int NumTimeHistoryItems { get; private set; }

    public IList<TimeHistoryRecord> THRecs
    {
        get => _thRecs;
        set => _thRecs = value;
    }

    public void SetNumVals()
    {
        NumOba11Vals = 0;
        NumOba13Vals = 0;
        NumFloatVals = 0;
        // Bits 24–27 of THFlags2 each add one Oba11 value and bits 28–31 each add one Oba13 value.
        // For example, 0x31000000 gives 1 Oba11 and 2 Oba13.
        if ((THFlags2 & 0x01000000u) > 0)
        {
            ++NumOba11Vals;
        }

        if ((THFlags2 & 0x02000000u) > 0)
        {
            ++NumOba11Vals;
        }

        if ((THFlags2 & 0x04000000u) > 0)
        {
            ++NumOba11Vals;
        }

        if ((THFlags2 & 0x08000000u) > 0)
        {
            ++NumOba11Vals;
        }

        if ((THFlags2 & 0x10000000u) > 0)
        {
            ++NumOba13Vals;
        }

        if ((THFlags2 & 0x20000000u) > 0)
        {
            ++NumOba13Vals;
        }

        if ((THFlags2 & 0x40000000u) > 0)
        {
            ++NumOba13Vals;
        }

        if ((THFlags2 & 0x80000000u) > 0)
        {
            ++NumOba13Vals;
        }


        DurFracEnable = (THFlags3 & 0x800u) != 0;
        NumTimeHistoryItems = GetNumTimeHistoryItems();
        // Float values are all set flag bits minus the octave ones. With THFlags1 = 0x7, THFlags2
        // = 0x31000000 and THFlags3 = 0, the total is 6, so the float count is 6 − 1 − 2 = 3.
        NumFloatVals = NumTimeHistoryItems;
        NumFloatVals -= NumOba11Vals;
        NumFloatVals -= NumOba13Vals;
    }

    private int GetNumTimeHistoryItems()
    {
        int num = 0;
        long num2 = 1L;

        // Tests the same bit position in all three flag words on each pass, so this counts every
        // set bit across 96 bits.
        for (int i = 0; i < 32; i++)
        {
            if (((uint)num2 & (ulong)THFlags1) > 0)
            {
                ++num;
            }

            if (((uint)num2 & (ulong)THFlags2) > 0)
            {
                ++num;
            }

            if (((uint)num2 & (ulong)THFlags3) > 0)
            {
                ++num;
            }

            num2 <<= 1;
        }

        return num;
    }

    /// <summary>
    /// Returns the position of Dur_Frac among items that are not FullOctave or ThirdOctave, or -1
    /// if it is absent. thItems needs at least NumTimeHistoryItems entries. Before SetNumVals runs,
    /// that count is 0, so the result is -1. For example, types [other, FullOctave, other,
    /// Dur_Frac] give 2.
    /// </summary>
    public int GetTmsIndex(IList<stTHItemInfo_t> thItems)
    {
        int result = -1;
        int num = 0;

        int num2 = 0;
        while (num2 < NumTimeHistoryItems)
        {
            stTHItemInfo_t sTHItemInfo_t = thItems[num2];
            if (sTHItemInfo_t.id == THOptionId.Dur_Frac)
            {
                result = num;
                break;
            }

            switch (sTHItemInfo_t.type)
            {
                case THOptionType.FullOctave:
                case THOptionType.ThirdOctave:
                    break;
                default:
                    num++;
                    break;
            }

            num2++;
        }

        return result;
    }

    public void Serialize(IArchive ar)
    {
        // An archive that is not an MfcArchive is ignored without reading anything.
        if (ar is MfcArchive a)
        {
            Serialize(a);
        }
    }

    public void Serialize(MfcArchive ar)
    {
        if (ar.IsStoring())
        {
            throw new NotSupportedException("Storing time history data is not supported.");
        }

        int num1 = 0;
        int num2 = 0;
        int num3 = 0;
        uint num4 = 0U;

        // The reads must follow the archive layout: a leading int, four counts, THFlags1,
        // THFlags2, then the record count.
        ar.Read(out num1);
        ar.Read(out num3);
        NumFloatVals = num3;
        ar.Read(out num3);
        NumOba11Vals = num3;
        ar.Read(out num3);
        NumOba13Vals = num3;
        ar.Read(out num3);
        MiscStartIndex = num3;
        ar.Read(out num4);
        THFlags1 = num4;
        ar.Read(out num4);
        THFlags2 = num4;
        ar.Read(out num2);


        for (int i = 0; i < num2; i++)
        {
            var record = new TimeHistoryRecord();

            ar.Read(out num4);
            // The high bit of a record's leading word selects the overload that reads without
            // counts. Otherwise the header counts read above are used.
            if ((0x80000000u & num4) > 0)
            {
                record.Serialize(ar);
            }
            else
            {
                record.Serialize(ar, NumFloatVals, NumOba11Vals, NumOba13Vals);
            }


            // Records are appended to the existing list, so loading twice accumulates records.
            THRecs.Add(record);
        }

        // THFlags3 comes after all records. SetNumVals replaces the counts read here with ones
        // derived from the flags.
        ar.Read(out num4);
        THFlags3 = num4;
    }
}
