using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Interface;
using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The source room of a partition, the sibling of RoomRx. It holds the source room level L1;
    /// the archive keeps only the room record itself for it.
    /// </summary>
    [Serializable]
    public class RoomTx : RoomBase
    {
        public MeasureRta L1 { get; set; }

        public RoomTx()
        {
            Name = "Tx";
            Id = 0;
            Type = RoomType.Tx;
            L1 = new MeasureRta() { Name = "L1", Id = 0, Type = MeasureType.L1, SubType = MeasureSubType.None };
        }
        public override void Serialize(IArchive ar)
        {
            if (ar is MfcArchive ar2)
            {
                Serialize(ar2);
            }
        }
        public override void Serialize(MfcArchive ar)
        {
            base.Serialize(ar);
        }
    }
}
