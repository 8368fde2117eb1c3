using BrireTo.SDK.LorvaDex.Archive;
using BrireTo.SDK.LorvaDex.MetaData;
using System;
using System.Linq;

namespace BrireTo.SelmeVex.G4.Core
{
    /// <summary>
    /// Class for Edit Band Changed
    /// </summary>
    public class EditBandEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the message.
        /// </summary>
        public EditBandInfo EditBandMsg { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="EditBandEventArgs"/> class.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        public EditBandEventArgs(EditBandInfo msg)
        {
            EditBandMsg = msg;
        }
    }

    /// <summary>
    /// Class for Adding a Comment from Graph
    /// </summary>
    public class CommentEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the message.
        /// </summary>
        public MarkerInfo CommentMsg { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommentEventArgs"/> class.
        /// </summary>
        /// <param name="msg">The MSG.</param>
        public CommentEventArgs(MarkerInfo msg)
        {
            CommentMsg = msg;
        }
    }

    /// <summary>
    /// Carries the height in pixels the chart page asks its browser control to take.
    /// </summary>
    public class BrowserHeightNeedsChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BrowserHeightNeedsChangedEventArgs"/> class.
        /// </summary>
        public BrowserHeightNeedsChangedEventArgs(double newHeight)
        {
            this.NewHeight = newHeight;
        }

        public double NewHeight
        {
            get; private set;
        }
    }
}
