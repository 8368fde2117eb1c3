/*
 * Reads a partition from a legacy archive: one leading int, then the type, id and name, then the
 * Rx and Tx room objects in that order. The constructor gives defaults and fresh room objects,
 * which must exist when Serialize calls into them. Storing throws.
 */
using System;
using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;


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
        get => _rx;
        set => _rx = value;
    }
    public RoomTx Tx
    {
        get => _tx;
        set => _tx = value;
    }

    public Partition()
    {
        Name = "P1";
        Id = 0;
        Type = PartitionType.Airborne;
        _rx = new RoomRx();
        _tx = new RoomTx();
    }

    public void Serialize(IArchive ar)
    {
        if (ar is MfcArchive x)
        {
            Serialize(x);
        }
    }
    public void Serialize(MfcArchive ar)
    {
        // Serialize not currently supported
        if (ar.IsStoring())
        {
            throw new NotImplementedException();
        }

        int size = 0;
        int tmpVal = 0;
        string tmpName = string.Empty;


        // This int is read only to advance the stream.
        ar.Read(out size);
        ar.Read(out tmpVal);
        Type = (PartitionType)tmpVal;
        ar.Read(out tmpVal);
        Id = tmpVal;
        ar.Read(out tmpName);
        Name = tmpName;

        // Rx then Tx read their own fields next, so this order must match the stream.
        Rx.Serialize(ar);
        Tx.Serialize(ar);
    }
}
