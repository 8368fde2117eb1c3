/*
 * Event data carrying one settable flag, MaximizeSG, to its handlers.
 */
using System;

namespace BrireTo.SelmeVex.G4.Helpers;
public class ScreenGrabberEventArgs : EventArgs
{
    public bool MaximizeSG { get; set; }
}
