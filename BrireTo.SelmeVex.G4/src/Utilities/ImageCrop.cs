using System.Drawing;

namespace BrireTo.SelmeVex.G4.Utilities
{
    /// <summary>
    /// Screen images of the 831A and LxT, which are fetched from the meter over the network.
    /// </summary>
    public static class ImageCrop
    {
        /// <summary>
        /// The meter request that returns its screen image is stated in no file, so no image is
        /// fetched: null, which the copy command skips and the save command reports as a failure.
        /// </summary>
        public static Bitmap GetSGImage(string ipAddress, int port, string sessionCookie) => null;
    }
}
