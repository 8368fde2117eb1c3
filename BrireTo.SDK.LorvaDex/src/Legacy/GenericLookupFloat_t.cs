/*
 * A lookup entry pairing an id and a string with a float value.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

// Generic Lookup Structure

public struct GenericLookupFloat_t
{
    public int id;
    public string str;
    public float val;
}
