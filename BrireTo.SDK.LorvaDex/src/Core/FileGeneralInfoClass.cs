/*
 * Holds a file's model, serial number, firmware version and descriptive text, together with limit
 * line settings.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public class FileGeneralInfoClass
    {
        public string Model { get; set; }
        public string SerialNumber { get; set; }
        public string FirmwareVersion { get; set; }
        public string User { get; set; }
        public string Location { get; set; }
        public string JobDescription { get; set; }
        public string Note { get; set; }
        public bool DisplayLimitLine { get; set; }
        public double LimitLineValue { get; set; }

        /// <summary>
        /// User, Location, JobDescription and Note start empty rather than null, and the limit line
        /// starts off at 0.0. Model, SerialNumber and FirmwareVersion stay null.
        /// </summary>
        public FileGeneralInfoClass()
        {
            User = string.Empty;
            Location = string.Empty;
            JobDescription = string.Empty;
            Note = string.Empty;
            DisplayLimitLine = false;
            LimitLineValue = 0.0;
        }
    }
}
