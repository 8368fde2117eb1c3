/*
 * A type that serializes itself against another IArchive passed in.
 */
using System.Runtime.Serialization.Formatters;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IArchive
    {
        void Serialize(IArchive ar);
    }
}
