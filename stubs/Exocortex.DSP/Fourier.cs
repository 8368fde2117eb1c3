// Stand-in for Exocortex.DSP (not served by any registry here): the complex type and the in-place FFT
// that LDAudioStreaming calls, computed by MathNet.Numerics.
using MathNet.Numerics.IntegralTransforms;

namespace Exocortex.DSP
{
    /// <summary>A complex number with double parts, as Exocortex.DSP's Complex.</summary>
    public struct Complex
    {
        public double Re;
        public double Im;
    }

    public enum FourierDirection
    {
        Forward = 1,
        Backward = -1,
    }

    public static class Fourier
    {
        /// <summary>Transforms the first <paramref name="length"/> values of <paramref name="data"/> in place, unscaled.</summary>
        public static void FFT(Complex[] data, int length, FourierDirection direction)
        {
            var work = new System.Numerics.Complex[length];
            for (int i = 0; i < length; i++)
                work[i] = new System.Numerics.Complex(data[i].Re, data[i].Im);

            if (direction == FourierDirection.Forward)
                MathNet.Numerics.IntegralTransforms.Fourier.Forward(work, FourierOptions.NoScaling);
            else
                MathNet.Numerics.IntegralTransforms.Fourier.Inverse(work, FourierOptions.NoScaling);

            for (int i = 0; i < length; i++)
            {
                data[i].Re = work[i].Real;
                data[i].Im = work[i].Imaginary;
            }
        }
    }
}
