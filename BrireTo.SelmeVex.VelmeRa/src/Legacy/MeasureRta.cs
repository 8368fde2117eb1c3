/*
 * Loads an RTA measurement's header record from an MfcArchive. After the MeasureBase fields it
 * reads a byte count and then that many bytes, and reinterprets them as an RtaRecord_t through
 * TaldeFen.ByteArrayToStruct starting at offset 0.
 */
using BrireTo.SelmeVex.VelmeRa.Archive;
using BrireTo.SelmeVex.VelmeRa.Core;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    [Serializable]
    public class MeasureRta : MeasureBase
    {
        private RtaRecord_t _rtaHeader;

        public RtaRecord_t RtaHeader
        {
            get { return _rtaHeader; }
            set { _rtaHeader = value; }
        }
        public uint Flags { get; set; }
        public MeasureRta()
        {
            RtaHeader = new RtaRecord_t();
        }
        public override void Serialize(IArchive ar)
        {
            var ar2 = ar as MfcArchive;
            if (ar2 != null)
            {
                Serialize(ar2);
            }
        }
        public override void Serialize(MfcArchive ar)
        {
            base.Serialize(ar);
            if (ar.IsStoring())
            {
                throw new NotImplementedException();
            }
            var readCount = 0;
            ar.Read(out readCount);
            // A count of 0 or less reads no bytes and keeps the header from the constructor or an
            // earlier load. A blob shorter than the marshalled RtaRecord_t size throws
            // InvalidDataException.
            if (readCount > 0)
            {
                var buf = new byte[readCount];
                ar.Read(out buf, readCount);
                if (buf.Length < Marshal.SizeOf<RtaRecord_t>())
                {
                    throw new InvalidDataException("RTA record is truncated.");
                }
                var s = new RtaRecord_t();
                s = TaldeFen.ByteArrayToStruct<RtaRecord_t>(buf, 0);
                RtaHeader = s;
            }
        }
    }
}
