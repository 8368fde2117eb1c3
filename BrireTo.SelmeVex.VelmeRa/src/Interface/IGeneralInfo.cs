/*
 * Four settable string properties; nothing here limits their length or forbids null.
 */
namespace BrireTo.SelmeVex.VelmeRa.Interface
{
    public interface IGeneralInfo
    {
        string User { get; set; }
        string Location { get; set; }
        string JobDescription { get; set; }
        string Note { get; set; }
    }
}
