/*
 * Shows a page image from a caller's stream by copying it into memory, so the shown image does not
 * depend on that stream. The latest source stream is kept and disposed when a newer one is set or
 * DisposeSource clears the image.
 */
using Microsoft.Maui.Controls;
using System;
using System.IO;

namespace Syncfusion.Maui.PdfViewer
{
    internal class PdfPageContentView : Image
    {
        private Stream? m_currentContentStream;
        internal void SetSource(Stream source)
        {
            if (source != null && !IsStreamClosed(source))
            {
                MemoryStream copiedStream = new();
                source.CopyTo(copiedStream);
                Source = ImageSource.FromStream(() =>
                {
                    // Rewinding lets the factory hand back the same copy each time it is invoked;
                    // otherwise a second read would start at the end.
                    copiedStream.Position = 0;
                    return copiedStream;
                });
                // The previous source is disposed; the new source is kept open until replaced.
                DisposeCurrentStream();
                m_currentContentStream = source;
            }
        }

        private bool IsStreamClosed(Stream stream)
        {
            // A disposed stream reports false for CanRead, and only reading is needed to copy it,
            // so an unreadable stream is treated as closed.
            return !stream.CanRead;
        }

        internal void DisposeSource()
        {
            if (Source is StreamImageSource source)
                source.Stream = null!;

            Source = null;
            DisposeCurrentStream();
        }

        private void DisposeCurrentStream()
        {
            if (m_currentContentStream != null)
            {
                m_currentContentStream.Dispose();
                m_currentContentStream = null;
            }
        }
    }
}
