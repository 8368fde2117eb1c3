/*
 * Holds one RoomRx and one RoomTx and loads them from an MfcArchive. The constructor sets
 * defaults: name P1, id 0, Airborne type and new rooms. Serialize skips a schema int, then reads
 * type, id and name, and finally passes the same archive to Rx and then to Tx. The stream must
 * therefore hold the partition header followed by the two room records in that order.
 */
using BrireTo.SelmeVex.VelmeRa.Archive;
using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    [Serializable]
    public class Partition : IArchive
    {
        private RoomRx _rx;
        private RoomTx _tx;

        public string Name { get; set; }
        public int Id { get; set; }
        public PartitionType Type { get; set; }
        public RoomRx Rx
        {
            get { return _rx; }
            set { _rx = value; }
        }
        public RoomTx Tx
        {
            get { return _tx; }
            set { _tx = value; }
        }
        public Partition()
        {
            Name = "P1";
            Id = 0;
            Type = PartitionType.Airborne;
            _rx = new RoomRx();
            _tx = new RoomTx();
        }
        /// <summary>
        /// Only an MfcArchive is handled; any other IArchive makes this call a no-op.
        /// </summary>
        public void Serialize(IArchive ar)
        {
            var ar2 = ar as MfcArchive;
            if (ar2 != null)
            {
                Serialize(ar2);
            }
        }
        public void Serialize(MfcArchive ar)
        {
            if (ar.IsStoring())
            {
                throw new NotImplementedException();
            }
            var readCount = 0;
            var tempString = string.Empty;
            ar.Read(out readCount); // schema
            ar.Read(out readCount);
            Type = (PartitionType)readCount;
            ar.Read(out readCount); // id
            Id = readCount;
            ar.Read(out tempString);
            Name = tempString;
            Rx.Serialize(ar);
            Tx.Serialize(ar);
        }
    }
}
