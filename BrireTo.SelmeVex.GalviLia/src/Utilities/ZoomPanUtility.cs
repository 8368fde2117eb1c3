#nullable enable
using System;
using System.Runtime.Versioning;
using BrireTo.SelmeVex.GalviLia.Views;

namespace BrireTo.SelmeVex.GalviLia.Utilities;

[SupportedOSPlatform("windows10.0.19041")]
public class ZoomPanUtility
{
    private const double SCROLL_FACTOR = 0.05;    // ScrollBar Change = 5%
    private const double ZOOM_FACTOR = 0.8;      // Zoom in by 20% of range navigator size.

    /// <summary>
    /// zoomPanDirection gives only the direction; positive means zoom in or pan right, and 0 does
    /// nothing. ZoomFactor is the visible fraction of the full range, and ZoomPosition is where its
    /// start sits, between 0 and 1 - ZoomFactor.
    /// </summary>
    public static void ZoomAndPan(GalviLiaView? view, DateTime fullRangeStartTime, DateTime fullRangeEndTime, 
        int zoomPanDirection, bool zoom = false)
    {
        if (view != null && zoomPanDirection != 0)
        {
            if (zoom)
            {
                // If you're at maximum natural zoom, don't continue to allow zooming in. 
                // If you're at minimal zoom, don't continue to zoom out
                if ((zoomPanDirection < 0 && view.RangeNavigator.ZoomFactor == 1.0 && view.RangeNavigator.ZoomPosition == 0.0) ||
                    (zoomPanDirection > 0 && view.RangeNavigator.ZoomFactor < .000125))
                {
                    return;
                }

                // Determine if we need a new zoom center based on where we currently are.
                var max = fullRangeEndTime.Subtract(fullRangeStartTime);
                var days = max.Days;
                // Fallback centre, used when the trackball position can't be read. It is whole
                // days only, so ranges under two days put it at the range end.
                var minBoundary = fullRangeEndTime.AddDays(-(days/2));

                try
                {
                    minBoundary = DateTime.FromOADate(view.TrackBallBehavior.valX);
                }
                catch { }
                // Each step scales the visible fraction by 0.8 or 1/0.8, up to at most 1.0. For example, 1.0 becomes
                // 0.8 when zooming in.
                var newZoomFactor = zoomPanDirection > 0 ? view.RangeNavigator.ZoomFactor * ZOOM_FACTOR : view.RangeNavigator.ZoomFactor/ZOOM_FACTOR;
                newZoomFactor = Math.Min(1.0, newZoomFactor);
                // Scales the anchor's share of the full range by the space left after zooming. For
                // example, an anchor at 50% with factor 0.8 gives a position of 0.5 * 0.2 = 0.1.
                var newZoomPosition = (minBoundary - fullRangeStartTime).TotalSeconds * (1.0 - newZoomFactor) / (fullRangeEndTime - fullRangeStartTime).TotalSeconds;

                view.RangeNavigator.ZoomFactor = newZoomFactor;
                view.RangeNavigator.ZoomPosition = newZoomPosition;
            }
            else
            {
                if ((zoomPanDirection < 0 && view.RangeNavigator.ZoomPosition == 0.0) || // Panning and at the very begining or
                    (zoomPanDirection > 0 && view.RangeNavigator.ZoomPosition == 1 - view.RangeNavigator.ZoomFactor)) // we're in a zoomed view but at the end of the range
                {
                    return;
                }
                // Each pan step moves by 5% of the visible width, so the on-screen step size stays
                // the same at any zoom.
                var newZoomPosition = view.RangeNavigator.ZoomPosition + SCROLL_FACTOR * view.RangeNavigator.ZoomFactor * zoomPanDirection;
                if ((zoomPanDirection > 0) && ((newZoomPosition) > 1 - view.RangeNavigator.ZoomFactor)) // dragging the "scroll bar" over the maximum
                    newZoomPosition = 1 - view.RangeNavigator.ZoomFactor;
                // The position is clamped to 0 when panning left past the start.
                view.RangeNavigator.ZoomPosition = (zoomPanDirection < 0 && newZoomPosition < 0) ? 0 : newZoomPosition;
            }
            view.UpdateChart();
        }
    }
}
