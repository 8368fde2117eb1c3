/*
 * Two serializable pairs, each a PropertyHeaderBlock_t followed by its body: measurement controls
 * in one and system preferences in the other.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    [Serializable]
    public struct BareMeasPropFile_t
    {
        public PropertyHeaderBlock_t PropHeader;
        public MeasControls_t MeasProps;
    }

    [Serializable]
    public struct BareSystemPreferencesFile_t
    {
        public PropertyHeaderBlock_t PropHeader;
        public SystemPreferencesFile_t SysPrefs;
    }
}
