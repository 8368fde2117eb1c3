/*
 * Declares an empty class that has only a parameterless constructor and no members.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public class LDImages
    {
        public LDImages()
        {
        }
    }

}
