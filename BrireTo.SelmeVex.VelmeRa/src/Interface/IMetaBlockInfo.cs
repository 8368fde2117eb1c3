/*
 * Adds a 64-bit offset and length and a string of extra text to IMetaBlock.
 */
namespace BrireTo.SelmeVex.VelmeRa.Interface
{
    public interface IMetaBlockInfo : IMetaBlock
    {
        long Offset { get; set; }
        long Length { get; set; }
        string ExtraInfo { get; set; }
    }
}
