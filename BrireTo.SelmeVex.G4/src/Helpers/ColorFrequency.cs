/*
 * Pairs a WPF color with an integer frequency count.
 */
using System.Windows.Media;

namespace BrireTo.SelmeVex.G4.Helpers;
public class ColorFrequency
{
    public Color Color { get; set; }
    public int Frequency { get; set; }
}
