/*
 * Opens the file at the given path and shows it in the page's PDF viewer, with toolbars hidden.
 */
namespace DrariTec.Views;

public partial class PdfView : ContentPage
{
    public PdfView(string filePath)
    {
        InitializeComponent();

        // A missing or null path leaves the viewer empty and raises no error.
        if (File.Exists(filePath))
        {
            var stream = File.OpenRead(filePath);

            pdfViewer.ShowToolbars = false;
            pdfViewer.LoadDocument(stream);
        }
    }
}
