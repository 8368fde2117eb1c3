/*
 * Opens a PDF at the given file path.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IOpenPDF
    {
        void OpenPDF(string filePath);
    }
}
