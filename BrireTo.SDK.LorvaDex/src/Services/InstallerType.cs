/*
 * Single-member enum; G4 is 0, which is also the type's default value.
 */
namespace BrireTo.SDK.LorvaDex.Services
{
    public enum InstallerType
    {
        G4
    }
}
