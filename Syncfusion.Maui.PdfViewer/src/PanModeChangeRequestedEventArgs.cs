using System;

namespace Syncfusion.Maui.PdfViewer
{
    /// <summary>
    /// Provides data for the PanModeChangeRequested event.
    /// </summary>
    internal class PanModeChangeRequestedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets a value indicating whether the pan mode should be enabled.
        /// </summary>
        internal bool EnablePan { get; set; }
        
        /// <summary>
        /// Gets or sets the type of the pointer device.
        /// </summary>
        internal Core.Internals.PointerDeviceType PointerType { get; set; }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="PanModeChangeRequestedEventArgs"/> class.
        /// </summary>
        /// <param name="enablePan">Specifies whether to enable pan mode.</param>
        /// <param name="pointerType">The pointer type that triggered the event.</param>
        public PanModeChangeRequestedEventArgs(bool enablePan, Core.Internals.PointerDeviceType pointerType)
        {
            // The flag is stored unchanged; whether panning actually turns on or off is left to
            // whoever handles the event.
            this.EnablePan = enablePan;
            // Handlers can use the pointer type to treat a touch, mouse or pen request
            // differently.
            this.PointerType = pointerType;
        }
    }
}
