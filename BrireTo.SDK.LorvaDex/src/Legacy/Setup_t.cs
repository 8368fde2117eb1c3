/*
 * Describes a 56-byte settings record whose fields are packed back to back as a fixed-size value
 * type that implements the byte array conversion interface. Field order is byte order, so
 * inserting, removing or resizing any field shifts every later offset.
 */
using Newtonsoft.Json;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Setup_t : BrireTo.SDK.LorvaDex.Interface.ISupportByteArrayConversion
    {
        public byte startOfRecord;
        public byte mode;
        public byte averaging;
        public byte gainX, gainY, gainZ;
        public byte storeTimeHour, storeTimeMinute;
        public byte sensor;
        public byte selectedUnits;
        public byte dbReference;
        public byte integration;

        public short sumX, sumY, sumZ;
        public byte weightX, weightY, weightZ;
        public byte acDcOutX, acDcOutY, acDcOutZ;

        public byte autostore;
        public byte storepeak;

        public short nu1;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12, ArraySubType = UnmanagedType.U1)]
        public byte[] fileName;//[12];

        public short sensitivityMantX;
        public byte sensitivityExpX;
        /// <summary>
        /// Starts at offset 43 only because of Pack = 1; default packing would pad it to 44.
        /// </summary>
        public short sensitivityMantY;
        public byte sensitivityExpY;

        public short sensitivityMantZ;
        public byte sensitivityExpZ;

        public byte nu2;
        public byte nu3;
        public byte nu4;

        public byte exposureReference;
        public byte nu5;
        public byte nu6;
        public byte nu7;
    };
}
