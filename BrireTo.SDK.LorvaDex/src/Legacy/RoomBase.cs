/*
 * Base for room records read from a legacy archive: schema, subschema, id, room type and name, in
 * that fixed order. Both Serialize overloads are virtual, storing throws, and archives that are
 * not MfcArchive are ignored.
 */
using System;
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;


[Serializable]
public class RoomBase : IArchive
{
    public int Schema { get; set; }
    public int SubSchema { get; set; }
    public int Id { get; set; }
    public RoomType Type { get; set; }
    public string Name { get; set; }

    public virtual void Serialize(IArchive ar)
    {
        if (ar is MfcArchive x)
        {
            Serialize(x);
        }
    }
    public virtual void Serialize(MfcArchive ar)
    {
        // Serialize not currently supported
        if (ar.IsStoring())
        {
            throw new NotImplementedException();
        }

        int size = 0;
        int tmpVal = 0;
        string tmpName = string.Empty;

        // Each read advances the stream, so the order of these fields must not change.
        ar.Read(out size);
        Schema = size;

        ar.Read(out tmpVal);
        SubSchema = tmpVal;

        ar.Read(out tmpVal);
        Id = tmpVal;

        ar.Read(out tmpVal);
        Type = (RoomType)tmpVal;

        ar.Read(out tmpName);
        Name = tmpName;
    }
}
