/*
 * Plain holder for a calibrator's description, level and frequency.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
    public class Calibrator
    {
        public string Description { get; set; }
        public float Level { get; set; }
        public float Frequency { get; set; }
    }
}
