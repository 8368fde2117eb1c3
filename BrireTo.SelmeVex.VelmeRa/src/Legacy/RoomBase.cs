/*
 * Reads the five header fields a room record starts with (schema, subschema, id, type and name)
 * from an MfcArchive, in that fixed order.
 */
using BrireTo.SelmeVex.VelmeRa.Archive;
using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    [Serializable]
    public class RoomBase : IArchive
    {
        public int Schema { get; set; }
        public int SubSchema { get; set; }
        public int Id { get; set; }
        public RoomType Type { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Forwards only an MfcArchive. Because the call is virtual, a subclass's MfcArchive
        /// override is the one that runs.
        /// </summary>
        public virtual void Serialize(IArchive ar)
        {
            var ar2 = ar as MfcArchive;
            if (ar2 != null)
            {
                Serialize(ar2);
            }
        }
        /// <summary>
        /// An override that calls this first finds its own data placed directly after these five
        /// fields in the stream.
        /// </summary>
        public virtual void Serialize(MfcArchive ar)
        {
            if (ar.IsStoring())
            {
                throw new NotImplementedException();
            }
            var readCount = 0;
            var tempString = string.Empty;
            ar.Read(out readCount); // schema
            Schema = readCount;
            ar.Read(out readCount); // subschema
            SubSchema = readCount;
            ar.Read(out readCount); // room id
            Id = readCount;
            ar.Read(out readCount); // room type
            Type = (RoomType)readCount;
            ar.Read(out tempString);
            Name = tempString;
        }
    }
}
