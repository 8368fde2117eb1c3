namespace BrireTo.SDK.ObviRa.Models
{
    /// <summary>
    /// A meter as an update reports it: serial number, name, the version its info panel shows,
    /// and whether an update was written to it.
    /// </summary>
    public class MeterInformation
    {
        public string SerialNumber { get; set; }
        public string Name { get; set; }
        public string InfoPanelVersion { get; set; }
        public bool UpdateFlag { get; set; }
    }
}
