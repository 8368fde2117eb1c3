using Microsoft.Maui;
using Syncfusion.Maui.Core.Internals;
using System;
using System.Linq;
using System.Timers;
using Syncfusion.Maui.PdfViewer.Helper;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls;
#if IOS || MACCATALYST
using Foundation;
using UIKit;
using CoreGraphics;
using ObjCRuntime;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Handlers;
using System.Buffers;
#endif

namespace Syncfusion.Maui.PdfViewer
{
    /// <summary>
    /// Represents an extended version of the <see cref="SfInteractiveScrollView"/> that is used to view a pdf content.
    /// </summary>
    internal class SfInteractiveScrollViewExt : SfInteractiveScrollView
    {
        #region Private Fields

        private double m_contentHorizontalAlignmentProportion = 0.5;

        private double m_contentVerticalAlignmentProportion = 0.5;

        private Timer? m_dataRequestTimer;

        private Size m_originalContentSize = Size.Zero;

        private double m_startZoomFactorX = 1.0;

        private double m_startZoomFactorY = 1.0;

        private Point m_startZoomOrigin = Point.Zero;

        private bool m_isZoomChangeRequested = false;

        private double m_previousScrollX = -1;

        private double m_previousScrollY = -1;

        private ViewportManager? m_viewportManager;

        #endregion

        #region Internal Properties

        /// <summary>
        /// Raised when the zoom changing has been completed.
        /// </summary>
        internal event EventHandler<EventArgs>? ZoomChangingCompleted;

        #endregion

        #region Zoomchangingcompleted event declaration private fields.
        private EventArgs? m_zoomChangingCompletedEventArgs;
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SfInteractiveScrollViewExt"/> class.
        /// </summary>
        internal SfInteractiveScrollViewExt()
        {
            this.InitializeComponent();
        }
        #endregion

#region Private Methods

        /// <summary>
        /// Initializes the child components of the template.
        /// </summary>
        private void InitializeComponent()
        {
            this.AllowZoom = true;

            this.Orientation = ScrollOrientation.Both;
            this.m_dataRequestTimer = new Timer();
            this.m_dataRequestTimer.Interval = 100.0;
            m_dataRequestTimer.Elapsed += this.OnDataRequestTimerElapsed;
            this.ScrollChanged += this.OnScrollChanged;
        }

        /// <summary>
        /// Updates the scroll data in the ViewportManager with the data of scroll view.
        /// </summary>
        /// <param name="isIntermediate">The value indicates whether the scroll is in intermediate phase of scroll.</param>
        /// <param name="isVerticallyIncreased">The value indicates whether the scroll is vertically increased.</param>
        private void UpdateViewportManagerData(bool isIntermediate, bool isVerticallyIncreased = false)
        {
            this.m_viewportManager?.UpdateScrollData(this.ScrollX, this.ScrollY, this.ViewportWidth, this.ViewportHeight, isIntermediate, isVerticallyIncreased);
        }

        /// <summary>
        /// Called when the zooming gesture has started.
        /// </summary>
        /// <param name="sender">The object from which the event is triggered.</param>
        /// <param name="e">The <see cref="ZoomEventArgs"/> instance containing the event data.</param>
        private void OnZoomStarted(object? sender, ZoomEventArgs e)
        {
            if (Content == null)
                return;

            Content.AnchorX = GetDesiredAnchorX(e.ZoomFactor, e.ZoomOrigin.X);
            Content.TranslationX = GetDesiredTranslationX(Content.AnchorX, Content.Scale);
            Content.AnchorY = GetDesiredAnchorY(e.ZoomFactor, e.ZoomOrigin.Y);
            Content.TranslationY = GetDesiredTranslationY(Content.AnchorY, Content.Scale);

            this.m_viewportManager?.InvokeZoomStarted();
        }

        /// <summary>
        /// Called when the zooming gesture has changed.
        /// </summary>
        /// <param name="sender">The object from which the event is triggered.</param>
        /// <param name="e">The <see cref="ZoomEventArgs"/> instance containing the event data.</param>
        private void OnZoomChanged(object? sender, ZoomEventArgs e)
        {
            if (Content == null)
                return;

            if (Content.AnchorX == m_contentHorizontalAlignmentProportion)
            {
                if (m_originalContentSize.Width > 0 && m_originalContentSize.Width * e.ZoomFactor > this.Width)
                {
                    Content.AnchorX = GetDesiredAnchorX(e.ZoomFactor, e.ZoomOrigin.X + (m_originalContentSize.Width * Content.Scale - this.Width) * m_contentHorizontalAlignmentProportion * 2);
                    Content.TranslationX = GetDesiredTranslationX(Content.AnchorX, Content.Scale);
                }
            }

            if (Content.AnchorY == m_contentVerticalAlignmentProportion)
            {
                if (m_originalContentSize.Height > 0 && m_originalContentSize.Height * e.ZoomFactor > this.Height)
                {
                    Content.AnchorY = GetDesiredAnchorY(e.ZoomFactor, e.ZoomOrigin.Y + (m_originalContentSize.Height * Content.Scale - this.Height) * m_contentVerticalAlignmentProportion * 2);
                    Content.TranslationY = GetDesiredTranslationY(Content.AnchorY, Content.Scale);
                }
            }

            Content.Scale = e.ZoomFactor;
            this.m_viewportManager?.InvokeZoomChanged();
        }

        /// <summary>
        /// Called when the zooming gesture has finished.
        /// </summary>
        /// <param name="sender">The object from which the event is triggered.</param>
        /// <param name="e">The <see cref="ZoomEventArgs"/> instance containing the event data.</param>
        private async void OnZoomEnded(object? sender, ZoomEventArgs e)
        {
            this.m_viewportManager?.UpdateZoomData(e.ZoomFactor);

            if (Content == null)
                return;

            var xZoomChange = e.ZoomFactor / this.m_startZoomFactorX;
            var yZoomChange = e.ZoomFactor / this.m_startZoomFactorY;
            var xOffset = Math.Max(0, (this.m_startZoomOrigin.X * (xZoomChange - 1)) + this.ScrollX);
            var yOffset = Math.Max(0, (this.m_startZoomOrigin.Y * (yZoomChange - 1)) + this.ScrollY);

            this.ExtentSize = new Size(this.m_originalContentSize.Width * e.ZoomFactor, this.m_originalContentSize.Height * e.ZoomFactor);
            Content.TranslationX = GetDesiredTranslationX(Content.AnchorX, Content.Scale);
            Content.TranslationY = GetDesiredTranslationY(Content.AnchorY, Content.Scale);

            if (xOffset != this.ScrollX || yOffset != this.ScrollY)
            {
                if (this.m_originalContentSize.Height > 0)
                {
                    double maxContentEnd = this.m_originalContentSize.Height * this.ZoomFactor;
                    double currentViewEnd = yOffset + this.ViewportHeight;

                    if (currentViewEnd > maxContentEnd)
                    {
                        double viewportOverflow = currentViewEnd - maxContentEnd;
                        double newScrollY = yOffset - viewportOverflow;
                        await this.ScrollToAsync(this.ScrollX, newScrollY, false);
                    }
                    else
                    {
                        await this.ScrollToAsync(xOffset, yOffset, false); // Directly scroll to the desired position
                    }
                }
                this.m_isZoomChangeRequested = true;
            }
            else
            {
                if (this.ExtentSize.Value != Size.Zero)
                {
                    this.UpdateViewportManagerData(true);

                    if (this.m_dataRequestTimer != null && !this.m_dataRequestTimer.Enabled)
                    {
                        this.m_dataRequestTimer?.Start();
                        this.m_isZoomChangeRequested = true;
                    }
                }
            }

            this.m_viewportManager?.InvokeZoomEnded();
        }

        /// <summary>
        /// Called when the data request timer has elapsed, i.e when the user stopped interacting with the viewer.
        /// </summary>
        /// <param name="sender">The object from which the event is triggered.</param>
        /// <param name="e">The <see cref="ElapsedEventArgs"/> instance containing the event data.</param>
        private void OnDataRequestTimerElapsed(object? sender, ElapsedEventArgs e)
        {
            if (this.m_previousScrollX == this.ScrollX && this.m_previousScrollY == this.ScrollY)
            {
                StopDataRequestTimer();
                if (m_isZoomChangeRequested)
                {
                    if (this.ZoomChangingCompleted != null)
                    {
                        m_zoomChangingCompletedEventArgs ??= new System.EventArgs();
                        this.ZoomChangingCompleted?.Invoke(this, m_zoomChangingCompletedEventArgs);
                    }
                    m_isZoomChangeRequested = false;
                }
                this.UpdateViewportManagerData(false, false);
            }
            else
            {
                this.m_previousScrollX = ScrollX;
                this.m_previousScrollY = ScrollY;
            }
        }

        /// <summary>
        /// Called when the property value has been changed.
        /// </summary>
        /// <param name="sender">The object from which the event is triggered.</param>
        /// <param name="e">The <see cref="ScrollChangedEventArgs"/> instance containing the event data.</param>
        internal void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
        {
            if (e.VerticalChange != 0 || e.HorizontalChange != 0)
            {
                this.UpdateViewportManagerData(true, e.VerticalChange > 0);

                if (this.m_dataRequestTimer != null && !this.m_dataRequestTimer.Enabled)
                {
                    this.m_previousScrollX = this.ScrollX;
                    this.m_previousScrollY = this.ScrollY;
                    this.m_dataRequestTimer.Start();
                }
            }
            this.m_viewportManager?.InvokeScrollChanged();
        }

        /// <summary>
        /// Assigns the ViewportManager to the SfInteractiveScrollViewExt.
        /// </summary>
        /// <param name="viewportManager">The ViewportManager associated with the SfInteractiveScrollViewExt.</param>
        internal void AssignViewportManager(ViewportManager viewportManager)
        {
            this.m_viewportManager = viewportManager;
            if (this is SinglePageScrollView)
            {
                this.m_viewportManager.ScrollRequested -= this.OnViewportManagerScrollRequested;
                this.m_viewportManager.SinglePageScrollRequested += this.OnSinglePageScrollRequested;
            }
            else
                this.m_viewportManager.ScrollRequested += this.OnViewportManagerScrollRequested;
            this.m_viewportManager.PauseScrollRequested += this.OnPauseScrollRequested;
            this.m_viewportManager.ResumeScrollRequested += this.OnResumeScrollRequested;
        }

        private void OnSinglePageScrollRequested(object? sender, EventArgs e)
        {
            var viewportManager = sender as ViewportManager;

            if (viewportManager != null && this is SinglePageScrollView pageView && pageView.PageIndex + 1 == viewportManager.CurrentPageNumber)
            {
                DispatcherUtils.Dispatch(this, () =>
                {
                    this.ScrollToWithoutEvent(viewportManager.HorizontalOffset, viewportManager.VerticalOffset);
                });
            }
        }

        private void OnResumeScrollRequested(object? sender, EventArgs e)
        {
            Orientation = ScrollOrientation.Both;
        }

        private void OnPauseScrollRequested(object? sender, EventArgs e)
        {
            Orientation = ScrollOrientation.Neither;
        }

        /// <summary>
        /// Scrolls the content within the control without triggering the scroll event, avoiding confusion based on intermediate-phase.
        /// </summary>
        /// <param name="x">The target horizontal scroll position.</param>
        /// <param name="y">The target vertical scroll position.</param>
        /// <remarks>
        /// This method sets the scroll position to the specified (x, y) coordinates.
        /// The scroll event is temporarily disabled during this operation to prevent the relevant handler from being invoked.
        /// The scroll event is restored after the ScrollTo method is called, ensuring that the event will be raised for subsequent scroll actions.
        /// </remarks>
        internal void ScrollToWithoutEvent(double x, double y)
        {
            this.ScrollChanged -= this.OnScrollChanged;
            double xToSet = this.ExtentSize is Size size ? Math.Max(0, Math.Min(x, size.Width - this.ViewportWidth)) : x;
            double yToSet = this.ExtentSize is Size size1 ? Math.Max(0, Math.Min(y, size1.Height - this.ViewportHeight)) : y;
            this.m_viewportManager?.SetScrollData(xToSet, yToSet, this.ViewportWidth, this.ViewportHeight);

            this.ScrollTo(x, y, false);
            this.ScrollChanged += this.OnScrollChanged;
        }

        /// <summary>
        /// Updates the content <see cref="Size"/> of the SfInteractiveScrollView with the provided width and height.
        /// </summary>
        /// <param name="width">The width of the content size.</param>
        /// <param name="height">The height of the content size.</param>
        internal void UpdateContentSize(double width, double height)
        {
            this.m_originalContentSize.Width = width;
            this.m_originalContentSize.Height = height;
            this.ExtentSize = m_originalContentSize;
        }

        /// <summary>
        /// Activates the SfInteractiveScrollView by wiring zoom events and allowing user interaction.
        /// </summary>
        /// <remarks>
        /// This method is responsible for activating the SfInteractiveScrollView, which includes setting up
        /// necessary event handlers for zooming and enabling user interaction with the control.
        /// </remarks>
        internal void Activate()
        {
            this.WireZoomEvents();
            this.AllowUserInteraction();
        }

        /// <summary>
        /// Deactivates the SfInteractiveScrollView by unregistering events and resetting content-related properties.
        /// </summary>
        /// <remarks>
        /// This method is responsible for deactivating the SfInteractiveScrollView, which includes disabling user interaction,
        /// unregistering zoom-related events and content-related events, and resetting specific properties to their default values.
        /// </remarks>
        internal void Unload()
        {
            this.ScrollChanged -= this.OnScrollChanged;
            m_startZoomFactorX = 1.0;
            m_startZoomFactorY = 1.0;
            m_startZoomOrigin = Point.Zero;

            this.ScrollXProportion = this.ScrollYProportion = 0.0;
            this.UpdateContentSize(0, 0);

            if (this.ZoomFactor != 1)
                this.ZoomTo(1);

            this.RestrictUserInteraction();
            this.UnWireZoomEvents();

            ScrollChanged += OnScrollChanged;
            m_zoomChangingCompletedEventArgs = null;
        }

        /// <summary>
        /// Sets up the event handlers for zooming events in the SfInteractiveScrollView.
        /// </summary>
        /// <remarks>
        /// This method configures the event handlers for zooming events, including <see cref="OnZoomStarted"/>,
        /// <see cref="OnZoomChanged"/>, and <see cref="OnZoomEnded"/>. These event handlers enable the control to respond
        /// appropriately when users initiate zooming gestures.
        /// </remarks>

        internal void WireZoomEvents()
        {
            this.ZoomStarted += this.OnZoomStarted;
            this.ZoomChanged += this.OnZoomChanged;
            this.ZoomEnded += this.OnZoomEnded;
        }

        /// <summary>
        /// Allows user interaction with the control.
        /// </summary>
        internal void AllowUserInteraction()
        {
            this.InputTransparent = false;
        }
        internal Object GetCoercedMinZoom(Object minZoom)
        {
            if (minZoom != null && double.TryParse(minZoom!.ToString(), out double doubleValue))
            {
                if (doubleValue > this.MaxZoomFactor)
                    minZoom = this.MaxZoomFactor;
            }

            return minZoom!;
        }

        internal Object GetCoercedMaxZoom(Object maxZoom)
        {
            if (maxZoom != null && double.TryParse(maxZoom!.ToString(), out double doubleValue))
            {
                if (doubleValue < this.MinZoomFactor)
                    maxZoom = this.MinZoomFactor;
            }

            return maxZoom!;
        }

        internal Object GetCoercedZoom(Object zoom)
        {
            if (zoom != null && double.TryParse(zoom!.ToString(), out double doubleValue))
            {
                if (doubleValue > this.MaxZoomFactor)
                    zoom = this.MaxZoomFactor;
                else if (doubleValue < this.MinZoomFactor)
                    zoom = this.MinZoomFactor;
            }
            return zoom!;
        }

        internal double GetScreenSpace()
        {
#if IOS || MACCATALYST
            var screenWidth = 0.0;
            var screenHeight = 0.0;
            var extraSpaceHorizontal = 0.0;
            var orientation = DisplayOrientation.Unknown;
            UIApplication.SharedApplication.InvokeOnMainThread(() =>
           {
               screenWidth = DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density;
               screenHeight = DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density;

               extraSpaceHorizontal = screenWidth - this.ViewportWidth;
               orientation = DeviceDisplay.MainDisplayInfo.Orientation;
           });

            if (this.ViewportWidth < this.ViewportHeight || orientation == DisplayOrientation.Portrait)
                return (this.ViewportWidth);
            else
            {
                UIEdgeInsets? safeAreaInsets = null;

                UIApplication.SharedApplication.InvokeOnMainThread(() =>
                 {
                     if (OperatingSystem.IsIOSVersionAtLeast(15) || OperatingSystem.IsMacCatalystVersionAtLeast(15))
                     {
                         safeAreaInsets = UIApplication.SharedApplication.ConnectedScenes
                     .OfType<UIWindowScene>()
                     .SelectMany(scene => scene.Windows)
                     .FirstOrDefault(window => window.IsKeyWindow)?.SafeAreaInsets;
                     }
                     else
                     {
                         safeAreaInsets = UIApplication.SharedApplication.Windows.FirstOrDefault()?.SafeAreaInsets;
                     }
                 });

                    return (screenHeight - extraSpaceHorizontal + (double)(safeAreaInsets?.Left ?? 0) + (double)(safeAreaInsets?.Right ?? 0));
            }
#else
            return this.ViewportWidth;
#endif
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Called when the scroll completion is requested.
        /// </summary>
        /// <param name="sender">The object from which the event is triggered.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void OnViewportManagerScrollRequested(object? sender, EventArgs e)
        {
            var viewportManager = sender as ViewportManager;
            if (viewportManager != null)
            {
                DispatcherUtils.Dispatch(this, () =>
                {
                    this.ScrollToWithoutEvent(viewportManager.HorizontalOffset, viewportManager.VerticalOffset);
                });
            }
        }

        /// <summary>
        /// Removes the event handlers associated with zooming on the current instance of SfInteractiveScrollView.
        /// </summary>
        private void UnWireZoomEvents()
        {
            this.ZoomStarted -= this.OnZoomStarted;
            this.ZoomChanged -= this.OnZoomChanged;
            this.ZoomEnded -= this.OnZoomEnded;
        }

        /// <summary>
        /// Prevents the user from interacting with the control by setting the InputTransparent property to True.
        /// </summary>
        /// <remarks>
        /// Use this method to disable user input and make the control non-interactive. Setting InputTransparent
        /// to True effectively ignores all user input events, causing the control to be transparent to user interactions.
        /// </remarks>
        private void RestrictUserInteraction()
        {
            this.InputTransparent = true;
        }

        private FlowDirection GetEffectiveFlowDirection(Element element)
        {
            Element? current = element;

            while (current != null)
            {
                if (current is VisualElement visualElement && visualElement.FlowDirection != FlowDirection.MatchParent)
                {
                    return visualElement.FlowDirection;
                }
                current = current.Parent;
            }
            return FlowDirection.LeftToRight;
        }

        /// <summary>
        /// Calculates the desired anchor X-coordinate based on the zoom factor and zoom origin.
        /// </summary>
        /// <param name="desiredZoomFactor">The desired zoom factor.</param>
        /// <param name="desiredZoomOriginX">The desired zoom origin proportion in X-direction.</param>
        /// <returns>The calculated anchor X proportion.</returns>
        private double GetDesiredAnchorX(double desiredZoomFactor, double desiredZoomOriginX)
        {
            if (Content == null)
                return this.m_contentHorizontalAlignmentProportion;

            m_startZoomOrigin.X = desiredZoomOriginX;
            var desiredOriginX = this.GetDesiredOriginX(desiredZoomFactor, desiredZoomOriginX);

            this.m_startZoomFactorX = Content.Scale;

            return desiredOriginX;
        }

        /// <summary>
        /// Calculates the desired anchor Y-coordinate based on the zoom factor and zoom origin.
        /// </summary>
        /// <param name="desiredZoomFactor">The desired zoom factor.</param>
        /// <param name="desiredZoomOriginY">The desired zoom origin proportion in Y-direction.</param>
        /// <returns>The calculated anchor Y proportion.</returns>
        private double GetDesiredAnchorY(double desiredZoomFactor, double desiredZoomOriginY)
        {
            if (Content == null)
                return this.m_contentVerticalAlignmentProportion;

            m_startZoomOrigin.Y = desiredZoomOriginY;
            var desiredOriginY = this.GetDesiredOriginY(desiredZoomFactor, desiredZoomOriginY);

            this.m_startZoomFactorY = Content.Scale;

            return desiredOriginY;
        }

        private double GetDesiredOriginX(double desiredZoomFactor, double desiredZoomOriginX)
        {
            if (Content != null && m_originalContentSize.Width > 0 && m_originalContentSize.Width * desiredZoomFactor > this.ViewportWidth)
                desiredZoomOriginX /= Content.Scale * m_originalContentSize.Width;
            else
                desiredZoomOriginX = this.m_contentHorizontalAlignmentProportion;

            return desiredZoomOriginX;
        }

        private double GetDesiredOriginY(double desiredZoomFactor, double desiredZoomOriginY)
        {
            if (Content != null && m_originalContentSize.Height > 0 && m_originalContentSize.Height * desiredZoomFactor > this.ViewportHeight)
                desiredZoomOriginY /= Content.Scale * m_originalContentSize.Height;
            else
                desiredZoomOriginY = this.m_contentVerticalAlignmentProportion;

            return desiredZoomOriginY;
        }

        /// <summary>
        /// Calculates the desired translation in the X-axis based on the provided origin and zoom factor.
        /// </summary>
        /// <param name="originX">The origin's position along the X-axis.</param>
        /// <param name="zoomFactor">The zoom factor to be applied.</param>
        /// <returns>The translation value along the X-axis.</returns>
        private double GetDesiredTranslationX(double originX, double zoomFactor)
        {
            // valid only when alignment proportion is centered
            return (originX - m_contentHorizontalAlignmentProportion) * (m_originalContentSize.Width * (zoomFactor - 1));
        }

        /// <summary>
        /// Calculates the desired value for the translation in the y-axis for the provided origin.
        /// </summary>
        /// <param name="originY">The origin in the y-axis.</param>
        /// <param name="zoomFactor">The zoom factor.</param>
        /// <returns> returns the calculated value.</returns>
        private double GetDesiredTranslationY(double originY, double zoomFactor)
        {
            // valid only when alignment proportion is centered
            return (originY - m_contentVerticalAlignmentProportion) * (m_originalContentSize.Height * (zoomFactor - 1));
        }

        /// <summary>
        /// Stops the data request timer if it is currently initialized.
        /// </summary>
        /// <remarks>
        /// This method is used to stop the data request timer in the SfInteractiveScrollView.
        /// It checks if the data request timer has been initialized, and if so, it disables
        /// the timer and stops it, preventing further data requests.
        /// </remarks>
        private void StopDataRequestTimer()
        {
            if (this.m_dataRequestTimer != null)
            {
                this.m_dataRequestTimer.Enabled = false;
                this.m_dataRequestTimer.Stop();
            }
        }

        internal void Dispose()
        {
            if (this.m_viewportManager != null)
                this.m_viewportManager = null;

            if (this.ZoomChangingCompleted != null)
                this.ZoomChangingCompleted = null;
            if (this.m_panZoomListener != null)
                this.m_panZoomListener = null;
        }
        #endregion
    }
}
