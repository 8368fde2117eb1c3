/*
 * Holds one RTA measurement header loaded from a legacy archive. Serialize reads the base fields,
 * then a length-prefixed blob that is converted into RtaHeader when it is large enough. Storing
 * throws, and archives that are not MfcArchive are ignored.
 */
using System;
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public class MeasureRta : MeasureBase
{
    private RtaRecord_t _rtaHeader;
    public RtaRecord_t RtaHeader
    {
        get => _rtaHeader;
        set => _rtaHeader = value;
    }

    public uint Flags { get; set; }

    public MeasureRta()
    {
        RtaHeader = new RtaRecord_t();
    }

    public override void Serialize(IArchive ar)
    {
        if (ar is MfcArchive x)
        {
            Serialize(x);
        }
    }
    public override void Serialize(MfcArchive ar)
    {
        base.Serialize(ar);

        // Serialize not currently supported
        if (ar.IsStoring())
        {
            throw new NotImplementedException();
        }

        int size;

        ar.Read(out size);
        // A zero or negative length skips the blob and keeps the header from the constructor.
        if (size > 0)
        {
            byte[] blob = new byte[size];
            ar.Read(out blob, size);
            // The blob must be at least the marshalled size of RtaRecord_t, or reading fails.
            if (blob == null || blob.Length < System.Runtime.InteropServices.Marshal.SizeOf<RtaRecord_t>())
            {
                throw new System.IO.InvalidDataException("Invalid RTA record.");
            }

            RtaRecord_t curRta = new RtaRecord_t();
            curRta = TaldeFen.ByteArrayToStruct<RtaRecord_t>(blob);
            RtaHeader = curRta;
        }
    }
}
