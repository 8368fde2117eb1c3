// Stand-in for Syncfusion.Maui.PdfViewer, which no registry here serves: a plain view that renders nothing.
using Microsoft.Maui.Controls;

namespace Syncfusion.Maui.PdfViewer;

public class SfPdfViewer : ContentView
{
    public bool ShowToolbars { get; set; } = true;

    public void LoadDocument(Stream documentStream)
    {
    }
}
