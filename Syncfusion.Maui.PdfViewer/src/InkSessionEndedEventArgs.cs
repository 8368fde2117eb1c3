using System;
using System.Collections.Generic;

namespace Syncfusion.Maui.PdfViewer
{
    /// <summary>
    /// Provides data for the InkSessionEnded event.
    /// </summary>
    internal class InkSessionEndedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the unconfirmedInks.
        /// </summary>
        internal List<InkAnnotation> UnconfirmedInks { get; set; }

        /// <summary>
        /// Gets or sets the pageNumberToSkip.
        /// </summary>
        internal int PageNumberToSkip { get; set; }

        /// <summary>
        /// Initializes an instance of the InkSessionEndedEventArgs class.
        /// </summary>
        public InkSessionEndedEventArgs(List<InkAnnotation> unconfirmedInks, int pageNumberToSkip)
        {
            // The list is stored as passed, not copied, so handlers see later changes the raiser
            // makes to it, and a null list stays null.
            this.UnconfirmedInks = unconfirmedInks;
            // No range check is made here, so any integer is kept, including zero or negative
            // values that match no page.
            this.PageNumberToSkip = pageNumberToSkip;
        }
    }
}
