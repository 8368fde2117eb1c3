/*
 * Five LevelTs_t readings, one per detector, in the order peak, impulse, fast, slow, linear.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct DetectorTs_t : ISupportByteArrayConversion
{
        public LevelTs_t peak;
        public LevelTs_t impulse;
        public LevelTs_t fast;
        public LevelTs_t slow;
        public LevelTs_t linear;
}
