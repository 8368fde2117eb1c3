using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.MimeMex.Properties;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// ManualOnly is 1 and the trigger values 2 and 4 are separate bits; OnConnectOrStore is 6,
    /// i.e. 2 | 4.
    /// </summary>
    public enum DownloadEvent
    {
        [DisplayString("", Name = "Use Default")]
        Default = 0,
        [DisplayString("", Name = "Off")]
        ManualOnly = 1,
        [DisplayString("", Name = "On Connect")]
        OnConnect = 2,
        [DisplayString("", Name = "On Store")]
        OnStore = 4,
        [DisplayString("", Name = "Both")]
        OnConnectOrStore = 6, //needs to be or on others - can't be sequential
        /// <summary>
        /// Further triggers, each a bit of its own as the members above.
        /// </summary>
        OnMeterChange = 8,
        MeterDetailsPageVisit = 16
    }
}
