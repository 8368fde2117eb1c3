/*
 * An edit band with an int id, an action, begin and end positions as ints, and an int offset.
 */
using BrireTo.SelmeVex.VelmeRa.Core;

namespace BrireTo.SelmeVex.VelmeRa.Interface
{
    public interface IEditBandInfo
    {
        int Id { get; set; }
        EditBandAction Action { get; set; }
        int Begin { get; set; }
        int End { get; set; }
        int Offset { get; set; }
    }
}
