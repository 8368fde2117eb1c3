/*
 * Holds RMS and peak values for X, Y, Z and their sum in one bin; every value defaults to zero.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    public class H2ObaBin
    {
        public float RmsX { get; set; }
        public float PeakX { get; set; }
        public float RmsY { get; set; }
        public float PeakY { get; set; }
        public float RmsZ { get; set; }
        public float PeakZ { get; set; }
        public float RmsSum { get; set; }
        public float PeakSum { get; set; }
    }
}
