/*
 * Models a room of type RoomType.Rx that holds one MeasureRt60 and two MeasureRta objects. The
 * constructor gives each of them a fixed name, an id of 0 and a matching measure type. Loading
 * goes through Serialize. The IArchive overload forwards only an MfcArchive, so any other archive
 * makes it a no-op. The MfcArchive overload reads the RoomBase header fields and then hands the
 * same archive to T2, so the stream must hold the room header followed directly by the T2 record.
 */
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Interface;
using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [Serializable]
    public class RoomRx : RoomBase
    {
        private MeasureRt60 _t2;
        private MeasureRta _b2;
        private MeasureRta _l2;

        public MeasureRt60 T2
        {
            get { return _t2; }
            set { _t2 = value; }
        }
        public MeasureRta B2
        {
            get { return _b2; }
            set { _b2 = value; }
        }
        public MeasureRta L2
        {
            get { return _l2; }
            set { _l2 = value; }
        }
        /// <summary>
        /// Averages recalculated from the decays left in: [0] all positions, [n] position n.
        /// </summary>
        public MeasureRt60[] Positions { get; set; }
        public RoomRx()
        {
            Name = "Rx";
            Id = 0;
            Type = RoomType.Rx;
            _t2 = new MeasureRt60() { Name = "T2", Id = 0, Type = MeasureType.T2, SubType = MeasureSubType.None };
            _b2 = new MeasureRta() { Name = "B2", Id = 0, Type = MeasureType.B2, SubType = MeasureSubType.None };
            _l2 = new MeasureRta() { Name = "L2", Id = 0, Type = MeasureType.L2, SubType = MeasureSubType.None };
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
            // Only T2 is read after the room header. B2 and L2 are not read here and keep whatever
            // instances their properties hold.
            T2.Serialize(ar);
        }
    }
}
