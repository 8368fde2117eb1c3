/*
 * Declares G4Enums, an internal class with no members.
 */
namespace BrireTo.SelmeVex.G4.Core
{
    class G4Enums
    {
    }
}
