/*
 * Five Level_t readings in the same detector order as DetectorTs_t.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct Detector_t : ISupportByteArrayConversion
{
    public Level_t peak;
    public Level_t impulse;
    public Level_t fast;
    public Level_t slow;
    public Level_t linear;
}
