/*
 * Manifest packs the letters M, F, S and T into one int, first letter highest: 0x4D465354.
 */
namespace BrireTo.SelmeVex.VelmeRa.Core
{
    public enum MetaToken
    {
        Manifest = ('M' << 24) | ('F' << 16) | ('S' << 8) | 'T',
    }
}
