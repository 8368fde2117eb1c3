namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    /// <summary>
    /// Define a private calibrator data structure 
    /// to hold values given/requested by the user.
    /// </summary>
    public class Calibrator
    {
        public string Description { get; set; }
        public float Level { get; set; }
        public float Frequency { get; set; }

        public Calibrator()
        {
        }
    }
}
