/*
 * Saves HTML-style body text as a PDF or prints a browser view to PDF. Only SavePDF2 returns a
 * string and takes a silent flag.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IPDFBridge
    {

        Task<string> SavePDF2(string body, string name, bool silent);
        Task SavePDF(string body, string name);

        Task PrintViewToPdf(string defaultFileName, ILDWebBrowser browser);
    }
}
