using System;
using Java.IO;

namespace HybridWebView.Platforms.Android;

/// <summary>
/// Callback handler for Android PdfExporter async results
/// </summary>
public class PdfExporterBridgeCallback : Java.Lang.Object, 
                                         Com.Brireto.Webviewpdf.PdfExporterBridge.IBridgeCallback
{
    /// <summary>
    /// Called when PDF export succeeds
    /// </summary>
    public EventHandler<File> SuccessCallback;
    
    /// <summary>
    /// Called when PDF export fails
    /// </summary>
    public EventHandler<string> FailureCallback;

    /// <summary>
    /// Runs on whatever thread Java calls back on; it does nothing when no handler is attached.
    /// </summary>
    public void OnSuccess(File p0)
    {
        SuccessCallback?.Invoke(this, p0);
    }

    /// <summary>
    /// Does nothing when no failure handler is attached.
    /// </summary>
    public void OnFailure(string p0)
    {
        FailureCallback?.Invoke(this, p0);
    }
}
