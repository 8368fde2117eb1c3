/*
 * Registers itself with the PDF viewer as a keyboard listener so the viewer delivers key events to
 * it. A helper passes a key down or key up to each list box form field in the viewer's FormFields
 * collection.
 */
using Syncfusion.Maui.Core;
using Syncfusion.Maui.Core.Internals;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Syncfusion.Maui.PdfViewer
{
    internal class KeyboardGestureManager : IKeyboardListener
    {
        private SfPdfViewer m_pdfViewer;
        internal KeyboardGestureManager(SfPdfViewer pdfViewer)
        {
            m_pdfViewer = pdfViewer;
            // Registration happens in the constructor, so creating the manager is enough for the
            // viewer to start calling OnKeyDown and OnKeyUp.
            m_pdfViewer.AddKeyboardListener(this);
        }

        [UnconditionalSuppressMessage("Trimming", "IL2026:Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break functionality when trimming application code", Justification = "<Pending>")]
        public void OnKeyDown(KeyEventArgs args)
        {
        }

        private void CheckEditableListBoxReceivesKeyEvent(bool keyDown, KeyEventArgs args)
        {
            // Only ListBoxFormField entries are visited, and the keyDown flag picks whether the
            // field's OnKeyDown or OnKeyUp is called.
            var editableListBoxFields = m_pdfViewer.FormFields.Where((field) => field is ListBoxFormField);
            foreach (var field in editableListBoxFields)
            {
                if (field is ListBoxFormField listBoxFormField)
                {
                    if (keyDown)
                        listBoxFormField.OnKeyDown(args);
                    else
                        listBoxFormField.OnKeyUp(args);
                }
            }
        }

        public void OnKeyUp(KeyEventArgs args)
        {
        }
    }
}
