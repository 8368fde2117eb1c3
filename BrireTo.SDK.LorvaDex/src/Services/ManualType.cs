/*
 * Identifies manuals and release-history documents. Values run from G4 = 0 to
 * ReleaseHistory_HVM200 = 21, so inserting a member renumbers every later one.
 */
namespace BrireTo.SDK.LorvaDex.Services
{
    public enum ManualType
    {
        G4,
        I831,
        I831C,
        Spartan730,
        SpartanX21,
        SoundExpertX21,
        I770,
        INT_ET,
        NMS044,
        NMS045,
        IHVM200,
        IAUDCal,
        ManualsAndSupport,
        ReleaseHistory_G4,
        ReleaseHistory_831,
        ReleaseHistory_831C,
        ReleaseHistory_Spartan,
        ReleaseHistory_X21,
        ReleaseHistory_X21SE,
        ReleaseHistory_LxT,
        ReleaseHistory_INT_ET,
        ReleaseHistory_HVM200
    }
}
