namespace BrireTo.SDK.LorvaDex.Legacy;

/// <summary>
/// One entry of a time-history metrics mapping: its place (Order) and the index it maps to (Map).
/// </summary>
public class THMapperObject
{
    public THMapperObject(int order, int map)
    {
        Order = order;
        Map = map;
    }

    public int Order { get; }

    public int Map { get; }
}
