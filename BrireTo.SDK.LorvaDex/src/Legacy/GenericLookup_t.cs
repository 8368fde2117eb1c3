/*
 * A lookup entry pairing an id and a string with an int value.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public struct GenericLookup_t
{
    public int id;
    public string str;
    public int val;
}
