using Microsoft.Maui.Controls;
using Microsoft.Maui.Platform;
using Syncfusion.Maui.Core.Annotations;
using Syncfusion.Maui.Core.Internals;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Interactive;
using Syncfusion.Pdf.Parsing;
using Syncfusion.Pdf.Primitives;
using Syncfusion.Pdf.Security;
using Syncfusion.Pdf.Widget;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Microsoft.Maui.Graphics;
using System.Globalization;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Controls.Shapes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Graphics.Text;
using RectangleF = Syncfusion.Drawing.RectangleF;

namespace Syncfusion.Maui.PdfViewer
{
    /// <summary>
    /// Manages all annotations.
    /// </summary>
    internal class AnnotationsLoader : INotifyPropertyChanged
    {

        #region Fields

        /// <summary>
        /// Set to true only for the annotation pass inside SaveDocumentForPrinting. While it is
        /// true, SaveAnnotations writes to the copied document in pdfLoadedDocument, treats every
        /// annotation as flattened, and passes true to SaveToPage; RemoveFromCopiedPage also acts
        /// on the copy.
        /// </summary>
        private bool isPrinting = false;

        /// <summary>
        /// Holds the flatten status of form and annotationson save.
        /// </summary>
        private bool isFlattenRequiredOnSave = false;

        /// <summary>
        /// The document manager.
        /// </summary>
        private PdfDocumentManager documentManager;

        /// <summary>
        /// Guards FormWidgets between the adds made in LoadFormFields and the ToList snapshots
        /// taken in LoadAnnotations and RenderFormFields, so readers work on a copy taken under the
        /// same lock the writer uses.
        /// </summary>
        private readonly object formWidgetsLock = new object();

        /// <summary>
        /// Guards FormFields between the adds in LoadFormFields and the snapshot that
        /// CheckInkOverlapsSignatureField takes before filtering for signature fields.
        /// </summary>
        private readonly object formFieldLock = new object();

        /// <summary>
        /// The hovered sticky note annotation.
        /// </summary>
        private Annotation hoveredStickyNote;

        /// <summary>
        /// Annotation mode type
        /// </summary>
        private AnnotationMode annotationMode;

        /// <summary>
        /// Page Layout mode
        /// </summary>
        private PageLayoutMode pageLayoutMode;

        /// <summary>
        /// PDF annotations queued for deletion by UpdateRemovedAnnotationCollection. Only objects
        /// already present as values in PdfAnnotationMap can be queued;
        /// RemoveDeletedAnnotationsFromDocument removes them from their pages at the end of
        /// SaveAnnotations and then empties the list.
        /// </summary>
        private List<Syncfusion.Pdf.Interactive.PdfAnnotation> removedPdfAnnotations;

        /// <summary>
        /// PDF annotations that CreateExistingAnnotation found no viewer type for. They stay in the
        /// document, and on each save or print PreserveUnsupportedAnnotations sets their flags to
        /// Print and regenerates their appearance.
        /// </summary>
        private List<Syncfusion.Pdf.Interactive.PdfAnnotation> unsupportedPdfAnnotations;

        /// <summary>
        /// A copy of the document, reloaded from an in-memory save, that serves as the write target
        /// when flattening on save or printing. Save and SaveDocumentForPrinting create and dispose
        /// it within the same call, and Save resets the field to null afterwards.
        /// </summary>
        private Syncfusion.Pdf.Parsing.PdfLoadedDocument pdfLoadedDocument;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the document link navigation enable/disable.
        /// </summary>
        internal bool EnableDocumentLinkNavigation { get; set; }

        /// <summary>
        /// Gets or sets the hyperlink navigation enable/disable.
        /// </summary>
        internal bool EnableHyperlinkNavigation { get; set; }

        #endregion

        #region Internal Properties

        /// <summary>
        /// Gets or sets the annotation settings.
        /// </summary>
        internal AnnotationSettings Settings { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a search is started.
        /// </summary>
        internal bool IsSearchStarted { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a polyline or polygon drawing is started.
        /// </summary>
        internal bool IsPolylineOrPolygonStarted { get; set; } = false;

        /// <summary>
        /// Gets or sets the previously tapped page number.
        /// </summary>
        internal int PreviouslyTappedPageNumber { get; set; } = 0;

        /// <summary>
        /// Gets or sets a value indicating whether the tap happened on the same page.
        /// </summary>
        internal bool TappedOnSamePage { get; set; } = false;

        /// <summary>
        /// Gets or sets the all loaded annotation in document view.
        /// </summary>
        internal ObservableCollection<Annotation> Annotations { private set; get; } = new ObservableCollection<Annotation>();

        /// <summary>
        /// Gets or sets the form fields.
        /// </summary>
        internal ObservableCollection<FormField> FormFields { private set; get; } = new ObservableCollection<FormField>();

        /// <summary>
        /// Gets or sets the custom bookmarks.
        /// </summary>
        internal ObservableCollection<Bookmark> CustomBookmarks { private set; get; } = new ObservableCollection<Bookmark>();

        /// <summary>
        /// Gets or sets the bookmarks customized by user.
        /// </summary>
        internal List<Bookmark> Bookmarks { private set; get; } = new List<Bookmark>();

        /// <summary>
        /// Gets or sets the form widgets.
        /// </summary>
        internal ObservableCollection<Widget> FormWidgets { private set; get; } = new ObservableCollection<Widget>();

        /// <summary>
        /// Gets or sets the locally added ink annotations.
        /// </summary>
        internal List<InkAnnotation> UnconfirmedInks { get; set; } = new List<InkAnnotation>();

        /// <summary>
        /// Gets or sets the collection of backup annotations after the show/hide is invoked.
        /// </summary>
        internal List<Annotation> BackupAnnotation { get; set; } = new List<Annotation>();

        #endregion

        #region Private Properties

        /// <summary>
        /// Links each viewer annotation to the PDF annotation it was read from or was first saved
        /// as. SaveAnnotations passes the mapped object to SaveToPage (null for an annotation never
        /// saved) and records the returned object the first time; deletion, re-adding and import
        /// de-duplication all look up through this map.
        /// </summary>
        private Dictionary<Annotation, Syncfusion.Pdf.Interactive.PdfAnnotation> PdfAnnotationMap = new Dictionary<Annotation, Syncfusion.Pdf.Interactive.PdfAnnotation>();

        /// <summary>
        /// Every visible viewer annotation across all parsed pages, plus those added later through
        /// AddToAnnotationsList. LoadAnnotations replaces Annotations with a new collection built
        /// from this list after each page, so an annotation that is in Annotations but not here
        /// disappears from Annotations at the next page parse.
        /// </summary>
        private List<Annotation> annotationsList = new List<Annotation>();

        /// <summary>
        /// Page numbers (1-based) whose annotations have been fully parsed. LoadAnnotations skips
        /// them, and HandleAnnotationRendering switches to reading the live Annotations collection
        /// once this list's count equals the document's page count.
        /// </summary>
        private List<int> parsedAnnotationPageNumbers = new List<int>();
        /// <summary>
        /// Page numbers whose parse has started but not finished. LoadAnnotations adds a page
        /// before reading it and removes it after adding it to the parsed list, or on cancellation;
        /// WaitForParsingPageAnnotations polls both lists to learn the outcome.
        /// </summary>
        private List<int> parsingAnnotationPageNumbers = new List<int>();

        /// <summary>
        /// Annotations found on each page when it was first parsed, keyed by 1-based page number.
        /// HandleAnnotationRendering draws from this cache until every page has been parsed; the
        /// first list stored for a page is kept, and later parses do not replace it.
        /// </summary>
        private Dictionary<int, List<Annotation>> pageWiseAnnotations =
        new Dictionary<int, List<Annotation>>();

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="AnnotationsLoader"/> class.
        /// </summary>
        internal AnnotationsLoader()
        {
            // These two lists are created here and set to null by Dispose, which is why the code
            // that reads them checks for null first.
            removedPdfAnnotations = new List<Syncfusion.Pdf.Interactive.PdfAnnotation>();
            unsupportedPdfAnnotations = new List<Syncfusion.Pdf.Interactive.PdfAnnotation>();
        }

        /// <summary>
        /// Polls every millisecond until another caller finishes parsing this page, then renders
        /// it; if that parse is cancelled, the page is parsed again here.
        /// </summary>
        private async void WaitForParsingPageAnnotations(PdfPageView page)
        {
            // The method is async void, so RenderAnnotations does not await it; RenderAnnotations
            // goes on to HandleAnnotationRendering at once, and this loop renders the page again
            // later once the other parse has finished.
            bool parsed = false;
            while (!parsed)
            {
                // The parsed list is read before the parsing list, and LoadAnnotations adds to the
                // parsed list before removing from the parsing list, so a finished parse is always
                // seen as parsed here rather than as cancelled.
                if (parsedAnnotationPageNumbers != null)
                    parsed = parsedAnnotationPageNumbers.Contains(page.PageNumber);

                // A parse cancelled meanwhile takes the page out of the parsing list without
                // marking it parsed, so the page is parsed again and rendered.
                if (!parsed && parsingAnnotationPageNumbers != null && !parsingAnnotationPageNumbers.Contains(page.PageNumber))
                {
                    RenderAnnotations(page);
                    return;
                }

                // Awaiting the delay yields the calling thread between checks and resumes on the
                // captured synchronization context; the real wait is usually longer than one
                // millisecond because of system timer resolution.
                await System.Threading.Tasks.Task.Delay(1);
            }

            // The page is now in the parsed list, so rendering reads from the cache without going
            // through the parse checks in RenderAnnotations again.
            HandleAnnotationRendering(page);
        }

        #endregion

        #region Events

        /// <summary>
        /// Occurs while the link views is tapped.
        /// </summary>
        internal event EventHandler<LinkTappedEventArgs> LinkTapped;

        /// <summary>
        /// Occurs while the annotation container is tapped.
        /// </summary>
        internal event EventHandler AnnotationContainerTapped;

        /// <summary>
        /// Occurs while form fields is tapped.
        /// </summary>
        internal event EventHandler<FormFieldEventArgs> FormFieldTapped;

        /// <summary>
        /// Occurs while any property changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Occurs while pan mode change requested.
        /// </summary>
        internal event EventHandler<PanModeChangeRequestedEventArgs> PanModeChangeRequested;

        /// <summary>
        /// Occurs when an annotation is selected.
        /// </summary>
        internal event EventHandler<AnnotationEventArgs> AnnotationSelected;

        /// <summary>
        /// Occurs when an annotation is deselected.
        /// </summary>
        internal event EventHandler<AnnotationEventArgs> AnnotationDeselected;

        /// <summary>
        /// Event that gets raised while added a new annotation.
        /// </summary>
        internal event EventHandler<AnnotationEventArgs> AnnotationAdded;

        /// <summary>
        /// Event that gets raised while ink session ended.
        /// </summary>
        internal event EventHandler<InkSessionEndedEventArgs> InkSessionEnded;

        /// <summary>
        /// Event that gets raised while a property of annotation is changing.
        /// </summary>
        internal event EventHandler<AnnotationPropertyChangingEventArgs> AnnotationPropertyChanging;

        /// <summary>
        /// Event that gets raised while a property of annotation is changed.
        /// </summary>
        internal event EventHandler<PropertyChangedEventArgs> AnnotationPropertyChanged;

        /// <summary>
        /// Event that gets raised while a property of form field is changed.
        /// </summary>
        internal event EventHandler<PropertyChangedEventArgs> FormFieldPropertyChanged;

        /// <summary>
        /// Event that gets raised while a property of form widget is changed.
        /// </summary>
        internal event EventHandler<PropertyChangedEventArgs> FormWidgetPropertyChanged;

        /// <summary>
        /// Event that gets raised while focus status is changed in form field.
        /// </summary>
        internal event EventHandler<FormFieldFocusChangedEvenArgs> FormFieldFocusChanged;

        /// <summary>
        /// Event that gets raised while erasing an ink annotation.
        /// </summary>
        internal event EventHandler<InkErasedEventArgs> InkErased;

        #region Signature Dialog

        /// <summary>
        /// Event that gets raised while when pdf viewer page is tapped to add signature.
        /// </summary>
        internal event EventHandler PageTapped;

        /// <summary>
        /// Event that gets raised while tapping page view to add signature.
        /// </summary>
        internal event EventHandler<AnnotationEventArgs> PageTappedToAddSignature;

        #endregion Signature Dialog

        #region StickyNote Dialog

        /// <summary>
        /// Event that gets raised while sticky note icon tapped.
        /// </summary>
        internal event EventHandler<AnnotationEventArgs> StickyNoteDoubleTapped;

        /// <summary>
        /// Event that gets raised while sticky note icon tapped.
        /// </summary>
        internal event EventHandler<AnnotationEventArgs> StickyNoteSelected;

        /// <summary>
        /// Event that gets raised while pointer entered sticky note icon.
        /// </summary>
        internal event EventHandler<AnnotationEventArgs> StickyNotePointerEntered;

        /// <summary>
        /// Event that gets raised while pointer exited sticky note icon.
        /// </summary>
        internal event EventHandler<AnnotationEventArgs> StickyNotePointerExited;

        #endregion StickyNote Dialog

        #region FreeText Dialog 

        /// <summary>
        /// Raised by OnFreeTextDoubleTapped, with the double-tapped free text annotation in the
        /// event arguments.
        /// </summary>
        internal event EventHandler<AnnotationEventArgs> FreeTextAnnotationDoubleTapped;

        #endregion FreeText Dialog

        #endregion

        #region InternalMethods

        /// <summary>
        /// Called while a pan mode change requested.
        /// </summary>
        /// <param name="enablePan">Indicates whether the pan property value.</param>
        /// <param name="pointerType">Indicates the pointer device type.</param>
        internal void RequestPanModeChange(bool enablePan, PointerDeviceType pointerType)
        {
            // The loader only relays this request; whichever listener handles
            // PanModeChangeRequested decides whether panning is actually switched.
            this.PanModeChangeRequested?.Invoke(this, new PanModeChangeRequestedEventArgs(enablePan, pointerType));
        }

        /// <summary>
        /// Called while an annotation is selected.
        /// </summary>
        /// <param name="e">Indicates the annotation event arguments.</param>
        internal void OnAnnotationSelected(AnnotationEventArgs e)
        {
            this.AnnotationSelected?.Invoke(this, e);
        }

        /// <summary>
        /// Called while an annotation is deselected.
        /// </summary>
        /// <param name="e">Indicates the annotation event arguments.</param>
        internal void OnAnnotationDeselected(AnnotationEventArgs e)
        {
            this.AnnotationDeselected?.Invoke(this, e);
        }

        /// <summary>
        /// Relays erase details to InkErased listeners with the loader as sender.
        /// </summary>
        internal void OnInkErased(InkErasedEventArgs e)
        {
            this.InkErased?.Invoke(this, e);
        }

        /// <summary>
        /// Called while pdf viewer page is tapped to add stamp.
        /// </summary>
        /// <param name="pageView">returns the pdf view page while tapping.</param>
        internal void OnPageTapped(PdfPageView pageView)
        {
            // Unlike the other events raised here, the sender is the tapped page view rather than
            // the loader, so handlers can tell which page was tapped.
            this.PageTapped?.Invoke(pageView, EventArgs.Empty);
        }

        /// <summary>
        /// Called while tapping pdf viewer page to add signature.
        /// </summary>
        /// <param name="pageNumber">Indicates the page number.</param>
        /// <param name="pagePosition">Indicates the page position.</param>
        internal void OnTapToAddSignature(int pageNumber, Syncfusion.Drawing.PointF pagePosition)
        {
            // convert to system zoom factor
            pagePosition = new Syncfusion.Drawing.PointF(
                (float)(pagePosition.X * AnnotationConstants.ZoomFactor),
                (float)(pagePosition.Y * AnnotationConstants.ZoomFactor));

            // Remains null when no signature item is current, when an image item has no image
            // stream, or when the item already carries an annotation of an unexpected type;
            // PageTappedToAddSignature is raised in all of these cases, with a null annotation.
            Annotation newAnnotation = null;

            // Each signature kind has two paths: if the current item already carries an
            // annotation, that object is reused and moved to the tapped page and position;
            // otherwise a new annotation is built from the item's content.
            if (SignatureHelper.CurrentSignatureItem is DrawSignatureItem)
            {
                DrawSignatureItem mDrawSignatureItem = SignatureHelper.CurrentSignatureItem as DrawSignatureItem;

                // Rescales the drawn strokes and recentres them on the tapped point, so the
                // signature appears centred where the user tapped.
                List<List<float>> inkPoints =
                ConvertInkPointOriginToTappedPoint(mDrawSignatureItem.InkPoints, pagePosition);

                if (SignatureHelper.CurrentSignatureItem.Annotation != null)
                {
                    if (SignatureHelper.CurrentSignatureItem.Annotation is InkAnnotation)
                    {
                        InkAnnotation mInkAnnotation = SignatureHelper.CurrentSignatureItem.Annotation as InkAnnotation;
                        mInkAnnotation.PageNumber = pageNumber;
                        mInkAnnotation.PointsCollection = inkPoints;
                        newAnnotation = mInkAnnotation;
                    }
                }
                else
                {
                    // A newly built ink signature is flagged IsSignature and uses the signature
                    // stroke width constant instead of the ink settings' thickness.
                    InkAnnotation mInkAnnotation = new InkAnnotation(inkPoints, pageNumber);
                    mInkAnnotation.IsSignature = true;
                    mInkAnnotation.Color = mDrawSignatureItem.Color;
                    mInkAnnotation.BorderWidth = AnnotationConstants.SignatureInkStrokeSize;
                    newAnnotation = mInkAnnotation;
                }
            }
            else if (SignatureHelper.CurrentSignatureItem is TypeSignatureItem)
            {
                // For a typed signature the tapped point is passed as the stamp's position; how
                // StampAnnotation places its box around that point is decided by that class.
                TypeSignatureItem mTypeSignatureItem = SignatureHelper.CurrentSignatureItem as TypeSignatureItem;

                if (SignatureHelper.CurrentSignatureItem.Annotation != null)
                {
                    if (SignatureHelper.CurrentSignatureItem.Annotation is StampAnnotation)
                    {
                        StampAnnotation mStampAnnotation = SignatureHelper.CurrentSignatureItem.Annotation as StampAnnotation;
                        mStampAnnotation.PageNumber = pageNumber;
                        mStampAnnotation.Position = new Point(pagePosition.X, pagePosition.Y);
                        newAnnotation = mStampAnnotation;
                    }
                }
                else
                {
                    StampAnnotation mStampAnnotation =
                        new StampAnnotation(pageNumber, new Point(pagePosition.X, pagePosition.Y), mTypeSignatureItem.Text, mTypeSignatureItem.FontFamily, mTypeSignatureItem.TextColor);
                    newAnnotation = mStampAnnotation;
                }
            }
            else if (SignatureHelper.CurrentSignatureItem is ImageSignatureItem)
            {
                ImageSignatureItem mImageSignatureItem = SignatureHelper.CurrentSignatureItem as ImageSignatureItem;

                if (mImageSignatureItem.ImageStream != null)
                {
                    // The image is centred on the tap: with a tap at (300, 400) and an image of
                    // 200 by 100, the box starts at (200, 350).
                    double x = pagePosition.X - mImageSignatureItem.ImageSize.Width / 2;

                    double y = pagePosition.Y - mImageSignatureItem.ImageSize.Height / 2;

                    if (SignatureHelper.CurrentSignatureItem.Annotation != null)
                    {
                        if (SignatureHelper.CurrentSignatureItem.Annotation is StampAnnotation)
                        {
                            StampAnnotation mStampAnnotation = SignatureHelper.CurrentSignatureItem.Annotation as StampAnnotation;
                            mStampAnnotation.PageNumber = pageNumber;
                            mStampAnnotation.SetBounds(new Rect(x, y, mImageSignatureItem.ImageSize.Width, mImageSignatureItem.ImageSize.Height));
                            newAnnotation = mStampAnnotation;
                        }
                    }
                    else
                    {
                        StampAnnotation mStampAnnotation =
                            new StampAnnotation(mImageSignatureItem.ImageStream, pageNumber, new Rect(x, y, mImageSignatureItem.ImageSize.Width, mImageSignatureItem.ImageSize.Height));
                        // New image stamps are flagged IsSignature here, whereas the
                        // typed-signature stamp built above is not flagged in this method.
                        mStampAnnotation.IsSignature = true;
                        newAnnotation = mStampAnnotation;
                    }
                }
            }

            // The item's annotation reference is cleared before the item itself, because once
            // CurrentSignatureItem is null the annotation can no longer be reached through it;
            // this stops the next tap from reusing the placed annotation.
            if (SignatureHelper.CurrentSignatureItem != null)
            {
                SignatureHelper.CurrentSignatureItem.Annotation = null;
            }

            SignatureHelper.CurrentSignatureItem = null;
            // Raised after clearing, so handlers already see no current signature item.
            this.PageTappedToAddSignature?.Invoke(this, new AnnotationEventArgs(newAnnotation));
        }

        /// <summary>
        /// Each stroke is a flat list of alternating x and y values, so every stroke must hold an
        /// even number of values. The bounding box is taken over all strokes together; if its
        /// shorter side exceeds MaximumFreeHandSignatureDimension, both sides are scaled so that
        /// the shorter side equals that constant, keeping the aspect ratio. Each point is then
        /// moved so the box is centred on the tapped point. With no strokes, an empty list is
        /// returned.
        /// </summary>
        private List<List<float>> ConvertInkPointOriginToTappedPoint(List<List<float>> pointsToConvert, Syncfusion.Drawing.PointF tappedPoint)
        {
            List<List<float>> convertedPoints = new List<List<float>>();

            if (pointsToConvert.Count > 0)
            {
                // Even indexes are x values and odd indexes are y values; the four extremes span
                // every stroke, so all strokes share one scale and one offset.
                float minX = pointsToConvert.SelectMany(list => list.Where((x, index) => index % 2 == 0)).Min();
                float minY = pointsToConvert.SelectMany(list => list.Where((y, index) => index % 2 != 0)).Min();
                float maxX = pointsToConvert.SelectMany(list => list.Where((x, index) => index % 2 == 0)).Max();
                float maxY = pointsToConvert.SelectMany(list => list.Where((y, index) => index % 2 != 0)).Max();

                float realWidth = maxX - minX;
                float realHeight = maxY - minY;

                float targetWidth = realWidth;
                float targetHeight = realHeight;

                // Only the shorter side is compared with the cap. For a box 400 wide and 200 high,
                // the height is checked; if it exceeds the cap, the height becomes the cap and the
                // width becomes twice the cap.
                if (targetWidth < targetHeight)
                {
                    if (targetWidth > AnnotationConstants.MaximumFreeHandSignatureDimension)
                    {
                        targetHeight = AnnotationConstants.MaximumFreeHandSignatureDimension * (targetHeight / targetWidth);
                        targetWidth = AnnotationConstants.MaximumFreeHandSignatureDimension;
                    }
                }
                else
                {
                    if (targetHeight > AnnotationConstants.MaximumFreeHandSignatureDimension)
                    {
                        targetWidth = AnnotationConstants.MaximumFreeHandSignatureDimension * (targetWidth / targetHeight);
                        targetHeight = AnnotationConstants.MaximumFreeHandSignatureDimension;
                    }
                }

                // A horizontal stroke, a vertical stroke or a single point gives a zero extent; a
                // scale of 1 then avoids dividing by zero and leaves that axis unscaled.
                float scaleX = realWidth > 0 ? (float)(targetWidth / realWidth) : 1;
                float scaleY = realHeight > 0 ? (float)(targetHeight / realHeight) : 1;

                foreach (List<float> list in pointsToConvert)
                {
                    List<float> convertedPoint = new List<float>();
                    for (int i = 0; i < list.Count; i += 2)
                    {
                        // Subtracting the minimum anchors the box at the origin, and scaling then
                        // fits it to the target size. Without scaling, a box from (10, 20) to
                        // (410, 220) maps its corner (10, 20) to the tap minus (200, 100), which
                        // is half the box size.
                        float x = tappedPoint.X + (list[i] - minX) * scaleX;
                        float y = tappedPoint.Y + (list[i + 1] - minY) * scaleY;
                        x = x - targetWidth / 2;
                        y = y - targetHeight / 2;
                        convertedPoint.Add(x);
                        convertedPoint.Add(y);
                    }
                    convertedPoints.Add(convertedPoint);
                }
            }

            return convertedPoints;
        }

        /// <summary>
        /// Called while an annotation is was added by the user.
        /// </summary>
        /// <param name="annotation">The annotation that got added by the user.</param>
        internal void OnAnnotationAdded(Annotation annotation)
        {
            // Subscribing here lets property changes on user-added annotations reach
            // AnnotationPropertyChanging and AnnotationPropertyChanged, as
            // CreateExistingAnnotation already does for loaded ones.
            annotation.PropertyChanging += this.Annotation_PropertyChanging;
            annotation.PropertyChanged += this.Annotation_PropertyChanged;

            // Ink strokes are collected as unconfirmed only when aggregation is enabled;
            // EndInkSession later hands this list to InkSessionEnded listeners.
            if (annotation is InkAnnotation inkAnnotation && this.Settings != null && this.Settings.Ink.AggregateInkStrokes)
            {
                this.UnconfirmedInks?.Add(inkAnnotation);
            }

            this.Annotations?.Add(annotation);

            // Also added to the master list because LoadAnnotations rebuilds Annotations from that
            // list; without this, the annotation would vanish from Annotations after the next page
            // is parsed.
            this.AddToAnnotationsList(annotation);
            var eventArgs = new AnnotationEventArgs(annotation);
            this.AnnotationAdded?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Relays the annotation's own PropertyChanging event, keeping the annotation as sender.
        /// </summary>
        private void Annotation_PropertyChanging(object sender, AnnotationPropertyChangingEventArgs e)
        {
            AnnotationPropertyChanging?.Invoke(sender, e);
        }
        #endregion

        #region publicProperties

        /// <summary>
        /// Gets or sets a value indicating whether the current annotation mode.
        /// </summary>
        internal AnnotationMode AnnotationMode
        {
            get { return this.annotationMode; }
            set
            {
                // Setting the mode that is already active does nothing and raises no notification.
                if (this.annotationMode != value)
                {
                    var previousAnnotationMode = this.annotationMode;
                    this.annotationMode = value;
                    // Leaving ink mode ends the ink session before PropertyChanged is raised, so
                    // InkSessionEnded listeners receive the unconfirmed strokes before mode
                    // listeners react.
                    if (previousAnnotationMode == AnnotationMode.Ink) EndInkSession();
                    this.OnPropertyChanged("AnnotationMode");
                }
            }
        }


        /// <summary>
        /// Gets or sets a value indicating whether the current page layout mode.
        /// </summary>
        internal PageLayoutMode PageLayoutMode
        {
            get { return this.pageLayoutMode; }
            set
            {
                if (this.pageLayoutMode != value)
                {
                    this.pageLayoutMode = value;
                    this.OnPropertyChanged("PageLayoutMode");
                }
            }
        }

        /// <summary>
        /// True for the four text markup modes, highlight, strikeout, underline and squiggly, which
        /// all work on text selection.
        /// </summary>
        internal bool IsTextMarkupAnnotationMode
        {
            get
            {
                return
                annotationMode == AnnotationMode.Highlight ||
                annotationMode == AnnotationMode.StrikeOut ||
                annotationMode == AnnotationMode.Underline ||
                annotationMode == AnnotationMode.Squiggly;
            }
        }

        /// <summary>
        /// Stylus-only ink needs both ink mode and the ink settings' stylus input mode; it is false
        /// while Settings has not been assigned.
        /// </summary>
        internal bool IsInkModeWithStylus
        {
            get
            {
                if (Settings != null)
                    return annotationMode == AnnotationMode.Ink && Settings.Ink.TouchScreenInputMode == TouchScreenInputMode.Stylus;

                return false;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Called while ink session ended.
        /// </summary>
        /// <param name="pageNumberToSkip">Indicates the page number to skip</param>
        internal void EndInkSession(int pageNumberToSkip = -1)
        {
            // The live UnconfirmedInks list is passed, not a copy, and this method does not clear
            // it. The default of -1 marks that no page is to be skipped, since page numbers start
            // at 1.
            if (this.UnconfirmedInks != null)
            {
                var eventArgs = new InkSessionEndedEventArgs(this.UnconfirmedInks, pageNumberToSkip);
                this.InkSessionEnded?.Invoke(this, eventArgs);
            }
        }

        /// <summary>
        /// Called while a property changed.
        /// </summary>
        /// <param name="propertyName">Indicates the property name.</param>
        private void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Save all annotations to the stream.
        /// </summary>
        /// <param name="outputStream">Save the document as a stream.</param>
        /// <param name="cancellationToken">Cancellation Token</param>
        internal void Save(Stream outputStream, CancellationToken cancellationToken = default)
        {
            // The document manager's annotation-loading task is cancelled first, so pages are not
            // being parsed into the map while it is being written out.
            this.documentManager?.CancelAnnotationsLoadingTask(false);

            // Form values are committed into the loaded document first, so both the in-memory copy
            // made below and a direct save include them.
            this.SaveForm();

            // Flattening is needed as soon as any annotation or any form field requests it; the
            // flag then steers SaveAnnotations toward the copy.
            if (this.Annotations != null && this.FormFields != null)
                this.isFlattenRequiredOnSave = this.Annotations.Any(annotation => annotation.FlattenOnSave) || this.FormFields.Any(formField => formField.FlattenOnSave);

            if (isFlattenRequiredOnSave)
            {
                // The loaded document is saved to memory and reloaded as a separate copy, so
                // annotations and flatten flags are written into the copy rather than into the
                // document the viewer keeps showing.
                MemoryStream tempStream = new MemoryStream();
                documentManager?.LoadedDocument?.Save(tempStream);
                tempStream.Position = 0;
                pdfLoadedDocument = new PdfLoadedDocument(tempStream);
            }

            // Writes every annotation into the copy when flattening, otherwise into the loaded
            // document, and then removes queued deletions.
            this.SaveAnnotations(cancellationToken);

            this.SaveCustomBookmarks();

            this.PreserveUnsupportedAnnotations();

            // Marks fields on the copy by their position in the loaded document, which relies on
            // the copy having the same field order since it was reloaded from that document.
            if (isFlattenRequiredOnSave)
                FlattenRelevantFormFieldsOnSave();

            if (isFlattenRequiredOnSave)
                pdfLoadedDocument?.Save(outputStream);
            else
            {
                if (documentManager != null)
                    documentManager.LoadedDocument?.Save(outputStream);
            }

            // Resetting the flag sends later calls to SaveAnnotations, such as from
            // ExportAnnotations, back to the loaded document. The output stream must be seekable
            // because it is rewound for the caller.
            isFlattenRequiredOnSave = false;
            outputStream.Position = 0;

            // The copy is disposed and the field cleared, so a later print or save starts from a
            // fresh copy.
            pdfLoadedDocument?.Dispose();
            pdfLoadedDocument = null;
        }

        /// <summary>
        /// Called while save and flatten the flattened form fields while save as
        /// </summary>
        internal void FlattenRelevantFormFieldsOnSave()
        {
            // Only has an effect while the copy in pdfLoadedDocument exists, which is during Save
            // with flattening. A field found third in the loaded document's field list marks the
            // third field of the copy for flattening.
            if (FormFields != null)
            {
                foreach (FormField formField in FormFields)
                {
                    PdfLoadedField pdfLoadedField = formField.LoadedField;
                    if (documentManager != null && documentManager.LoadedDocument != null && pdfLoadedDocument != null)
                    {
                        int index = documentManager.LoadedDocument.Form.Fields.IndexOf(pdfLoadedField);
                        if (formField.FlattenOnSave)
                            pdfLoadedDocument.Form.Fields[index].Flatten = true;
                    }
                }

            }
        }

        /// <summary>
        /// Stores custom bookmarks in the catalog's Names dictionary as one string of "name/page"
        /// pairs, each followed by a comma; bookmarks "Intro" on page 1 and "End" on page 9 give
        /// "Intro/1,End/9,". GetLoadedCustomBookmarks splits on both separators, so names must not
        /// contain ',' or '/'. Nothing is written when there are no custom bookmarks.
        /// </summary>
        private void SaveCustomBookmarks()
        {
            string concatString = string.Empty;

            if (CustomBookmarks != null && CustomBookmarks.Count > 0)
            {
                for (int i = 0; i < CustomBookmarks.Count; i++)
                {
                    var customBookMark = CustomBookmarks[i].Name + "/" + CustomBookmarks[i].PageNumber;
                    concatString = concatString + customBookMark + ",";
                }

                var pdfCatalog = documentManager?.LoadedDocument?.Catalog;
                if (pdfCatalog != null)
                {
                    var pdfCatalogNames = pdfCatalog.Names;
                    if (pdfCatalogNames == null)
                    {
                        // The Names dictionary is created when the catalog has none, and the local
                        // is read again below because the earlier read returned null.
                        pdfCatalog.CreateNamesIfNone();
                    }

                    pdfCatalogNames = pdfCatalog.Names;
                    // Stored as an indirect string under the key "CustomBookmarks", replacing any
                    // value written by an earlier save.
                    pdfCatalogNames.m_dictionary["CustomBookmarks"] = new PdfReferenceHolder(new PdfString(concatString));
                }
            }
        }

        /// <summary>
        /// Keeps the caller's list itself, not a copy, so the Clear calls in Unload and Dispose
        /// later empty that same list object.
        /// </summary>
        internal void AssignCustomBookmark(List<Bookmark> bookmarks)
        {
            this.Bookmarks = bookmarks;
        }

        /// <summary>
        /// Save all annotations to the stream for printing.
        /// </summary>
        /// <param name="outputStream">Save the document as a stream.</param>
        /// <param name="cancellationToken">Cancellation Token</param>
        internal void SaveDocumentForPrinting(Stream outputStream, CancellationToken cancellationToken = default)
        {
            // Without a loaded document nothing is written to the output stream and its position
            // is left unchanged.
            if (documentManager?.LoadedDocument != null)
            {
                this.SaveForm();

                // Printing works on a reloaded copy, so the flattening below does not change the
                // document shown in the viewer.
                MemoryStream tempStream = new MemoryStream();
                documentManager.LoadedDocument.Save(tempStream);
                tempStream.Position = 0;
                // A password-protected document must be reopened with its password; the copy's
                // permissions are then reset to the default flags and both passwords emptied
                // before it is saved for printing.
                if (documentManager.Password == null)
                {
                    pdfLoadedDocument = new PdfLoadedDocument(tempStream);
                }
                else
                {
                    pdfLoadedDocument = new PdfLoadedDocument(tempStream, documentManager.Password);
                    pdfLoadedDocument.Security.Permissions = PdfPermissionsFlags.Default;
                    pdfLoadedDocument.Security.UserPassword = string.Empty;
                    pdfLoadedDocument.Security.OwnerPassword = string.Empty;
                }

                // While this flag is set, SaveAnnotations treats every annotation as flattened and
                // targets the copy, whatever each annotation's FlattenOnSave value.
                isPrinting = true;

                this.SaveAnnotations(cancellationToken);

                this.PreserveUnsupportedAnnotations();

                // Every form field on the copy is flattened for printing, not only the fields
                // marked FlattenOnSave.
                if (pdfLoadedDocument.Form != null)
                {
                    pdfLoadedDocument.Form.FlattenFields();
                }

                isPrinting = false;

                pdfLoadedDocument.Save(outputStream);

                outputStream.Position = 0;

                // The copy and its source stream are disposed once the printable output has been
                // written and rewound.
                pdfLoadedDocument.Dispose();
                tempStream.Dispose();
            }
        }

        /// <summary>
        /// Save the form fields.
        /// </summary>
        private void SaveForm()
        {
            // Each field commits its current viewer value to its underlying PDF field; every save
            // or export that reads the document calls this first.
            if (this.FormFields != null)
            {
                foreach (FormField formField in this.FormFields)
                    formField.Save();
            }
        }

        /// <summary>
        /// Called while saving document before/after loading to preserve unsupported fields.
        /// </summary>
        private void PreserveUnsupportedAnnotations()
        {
            if (unsupportedPdfAnnotations != null)
            {
                foreach (Syncfusion.Pdf.Interactive.PdfAnnotation annotation in unsupportedPdfAnnotations)
                {
                    // The flags are replaced by Print alone, which clears any other flag such as
                    // Hidden, and the appearance is regenerated so the annotation shows and prints
                    // as kept.
                    annotation.AnnotationFlags = Pdf.Interactive.PdfAnnotationFlags.Print;
                    annotation.SetAppearance(true);

                    if(isPrinting && documentManager != null && documentManager.LoadedDocument != null && pdfLoadedDocument != null)
                    {
                        PdfLoadedPage loadedPage = annotation.LoadedPage as Syncfusion.Pdf.PdfLoadedPage;
                        int pageIndex = documentManager.LoadedDocument.Pages.IndexOf(loadedPage);
                        int index = documentManager.LoadedDocument.Pages[pageIndex].Annotations.IndexOf(annotation);
                        
                        PdfLoadedPage loadedDestinationPage = pdfLoadedDocument.Pages[pageIndex] as PdfLoadedPage;
                        Syncfusion.Pdf.Interactive.PdfAnnotation newPdfAnnotation = null;

                        if (loadedDestinationPage != null)
                            newPdfAnnotation = loadedDestinationPage.Annotations[index];
                    }
                }
            }
        }

        /// <summary>
        /// Save the annotations.
        /// </summary>
        /// <param name="cancellationToken">Cancellation Token</param>
        internal void SaveAnnotations(CancellationToken cancellationToken)
        {
            // Ending the ink session first hands the unconfirmed strokes to InkSessionEnded
            // listeners before the annotations are written.
            if (annotationMode == AnnotationMode.Ink) EndInkSession();

            if (this.Annotations != null)
            {
                foreach (Annotation annotation in this.Annotations)
                {
                    // Cancellation returns at once: annotations already written stay written, and
                    // queued deletions are not applied.
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    // PageNumber is 1-based, while the document's page collection is indexed from
                    // zero.
                    int pageIndex = annotation.PageNumber - 1;

                    PdfLoadedPage loadedPage = null;

                    // When flattening or printing, the write target is the copy; otherwise it is
                    // the loaded document itself.
                    if (isFlattenRequiredOnSave || isPrinting)
                        loadedPage = pdfLoadedDocument?.Pages[pageIndex] as PdfLoadedPage;
                    else
                    {
                        if (documentManager != null)
                            loadedPage = documentManager.LoadedDocument?.Pages[pageIndex] as PdfLoadedPage;
                    }

                    Syncfusion.Pdf.Interactive.PdfAnnotation pdfAnnotation = null;

                    // An annotation that has never been saved has no entry, so SaveToPage receives
                    // null for it.
                    if (PdfAnnotationMap != null && PdfAnnotationMap.ContainsKey(annotation))
                        pdfAnnotation = PdfAnnotationMap[annotation];

                    // The mapped object belongs to the loaded document, so when writing to the
                    // copy its index on the loaded page locates the matching object on the copied
                    // page; the third annotation on loaded page 2 becomes the third on copied page
                    // 2. An index of -1 keeps the mapped object.
                    if ((annotation.FlattenOnSave || isPrinting) && pdfAnnotation != null && loadedPage != null && documentManager != null)
                    {
                        if (documentManager.LoadedDocument != null)
                        {
                            int index = -1;

                            if (documentManager.LoadedDocument.Pages[pageIndex] is PdfLoadedPage loadedDocumentsPage)
                                index = loadedDocumentsPage.Annotations.IndexOf(pdfAnnotation);

                            if (index >= 0)
                                pdfAnnotation = loadedPage.Annotations[index];
                        }
                    }

                    if (loadedPage != null)
                    {
                        // The printing flag is passed on so SaveToPage can treat the save as a
                        // print.
                        var savedPdfAnnotation = annotation.SaveToPage(loadedPage, pdfAnnotation, isPrinting);

                        // Only a first save adds a mapping; an existing mapping is never replaced
                        // here.
                        if (PdfAnnotationMap != null && !PdfAnnotationMap.ContainsKey(annotation))
                            if (savedPdfAnnotation != null)
                                PdfAnnotationMap.Add(annotation, savedPdfAnnotation);
                    }
                }
            }

            // Deletions are applied after all writes, so an annotation queued for removal and
            // saved in the same pass is still removed.
            this.RemoveDeletedAnnotationsFromDocument();
        }

        private void RemoveDeletedAnnotationsFromDocument()
        {
            if (removedPdfAnnotations != null && removedPdfAnnotations.Any())
            {
                foreach (var annotationToRemove in removedPdfAnnotations)
                {
                    // Finds the viewer annotation by its mapped value, a linear scan of the map,
                    // only to learn which page the PDF object lives on.
                    var outputAnnotation = PdfAnnotationMap?.FirstOrDefault(x => x.Value == annotationToRemove).Key;
                    if (outputAnnotation != null)
                    {
                        int pageIndex = outputAnnotation.PageNumber - 1;

                        PdfLoadedPage loadedPage = documentManager?.LoadedDocument?.Pages[pageIndex] as PdfLoadedPage;

                        if (loadedPage != null)
                        {
                            // When the page's collection does not hold the same object, the
                            // fallback below matches on the underlying PDF dictionary instead.
                            if (loadedPage.Annotations.Contains(annotationToRemove))
                            {
                                // The copy's entry is removed first, by the same index, because
                                // removing from the loaded page would shift the indexes of the
                                // annotations after it.
                                RemoveFromCopiedPage(pageIndex, loadedPage.Annotations.IndexOf(annotationToRemove));
                                loadedPage?.Annotations?.Remove(annotationToRemove);
                            }
                            else
                            {
                                foreach (PdfLoadedAnnotation annotation in loadedPage.Annotations)
                                {
                                    if (annotation.Dictionary == annotationToRemove.Dictionary)
                                    {
                                        RemoveFromCopiedPage(pageIndex, loadedPage.Annotations.IndexOf(annotation));
                                        loadedPage.Annotations.Remove(annotation);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                // The queue is emptied even for entries whose viewer annotation or page was not
                // found.
                removedPdfAnnotations.Clear();
            }
        }

        /// <summary>
        /// Removes the annotation at the same index from the copy written for flattening or printing.
        /// </summary>
        private void RemoveFromCopiedPage(int pageIndex, int index)
        {
            // Does nothing outside flattening or printing, and ignores an index of -1 or one past
            // the end of the copied page's annotations.
            if ((isFlattenRequiredOnSave || isPrinting) && index >= 0 && pdfLoadedDocument?.Pages[pageIndex] is PdfLoadedPage copiedPage && index < copiedPage.Annotations.Count)
                copiedPage.Annotations.RemoveAt(index);
        }

        /// <summary>
        /// True queues the annotation's mapped PDF object for removal at the next save, and false
        /// takes it back out; annotations with no mapping are ignored, and the same object is never
        /// queued twice.
        /// </summary>
        internal void UpdateRemovedAnnotationCollection(Annotation annotation, bool shouldAdd)
        {
            if (PdfAnnotationMap != null && PdfAnnotationMap.ContainsKey(annotation))
            {
                var pdfAnnotationToRemove = PdfAnnotationMap[annotation];
                if (shouldAdd)
                {
                    if (removedPdfAnnotations != null && !removedPdfAnnotations.Contains(pdfAnnotationToRemove))
                        removedPdfAnnotations?.Add(pdfAnnotationToRemove);
                }
                else
                {
                    if(removedPdfAnnotations != null && removedPdfAnnotations.Contains(pdfAnnotationToRemove))
                        removedPdfAnnotations?.Remove(pdfAnnotationToRemove);
                }
            }
        }

        /// <summary>
        /// Puts an annotation's mapped PDF object back on its page if it is missing there; an
        /// annotation with no mapping is left for SaveAnnotations to write.
        /// </summary>
        internal void AddAnnotationToDocument(Annotation annotation)
        {
            PdfLoadedPage loadedPage = documentManager?.LoadedDocument?.Pages[annotation.PageNumber - 1] as PdfLoadedPage;

            Syncfusion.Pdf.Interactive.PdfAnnotation pdfAnnotation = null;

            if (PdfAnnotationMap != null && PdfAnnotationMap.ContainsKey(annotation))
            {
                pdfAnnotation = PdfAnnotationMap[annotation];
                if (loadedPage != null && !loadedPage.Annotations.Contains(pdfAnnotation))
                {
                    loadedPage.Annotations.Add(pdfAnnotation);
                }
            }
        }

        /// <summary>
        /// Exports the current document annotations to the specified stream in the desired format.
        /// </summary>
        /// <param name="exportAnnotationStream">The stream where the annotations will be exported.</param>
        /// <param name="dataFormat">The format in which the annotations will be exported (e.g., XFDF, FDF, JSON, or XML).</param>
        /// <param name="cancellationToken">An optional cancellation token to support task cancellation if needed.</param>
        /// <param name="annotations">The annotations to export, or null to export all annotations of the document.</param>
        internal void ExportAnnotations(Stream exportAnnotationStream, AnnotationDataFormat dataFormat, CancellationToken cancellationToken, List<Annotation> annotations)
        {
            using MemoryStream memoryStream = new MemoryStream();

            // Loading is stopped before the document is read, as in Save.
            documentManager?.CancelAnnotationsLoadingTask(false);

            // With an explicit list, an empty one exports nothing and returns before the export
            // stream is rewound.
            if (annotations != null)
            {
                if (!annotations.Any())
                    return;

                // The copy is stripped of every page annotation and only the requested ones are
                // written into it, with no existing PDF object passed, so the export holds exactly
                // those annotations and the loaded document is not changed.
                MemoryStream tempStream = new MemoryStream();
                documentManager?.LoadedDocument?.Save(tempStream);
                tempStream.Position = 0;
                using (PdfLoadedDocument pdfLoadedDocument = new PdfLoadedDocument(tempStream))
                {
                    foreach (PdfLoadedPage loadedPage in pdfLoadedDocument.Pages)
                    {
                        if (cancellationToken.IsCancellationRequested)
                            return;
                        loadedPage.Annotations.Clear();
                    }

                    foreach (Annotation annotation in annotations)
                    {
                        if (cancellationToken.IsCancellationRequested)
                            return;
                        var pageIndex = annotation.PageNumber - 1;
                        if (pdfLoadedDocument.Pages[pageIndex] is PdfLoadedPage loadedPage)
                            annotation.SaveToPage(loadedPage, null, false);
                    }

                    pdfLoadedDocument.Save(memoryStream);
                }
            }
            else
            {
                // With no list, every annotation is first saved into the loaded document, so the
                // export covers all annotations, including unsaved ones.
                this.SaveAnnotations(cancellationToken);
                documentManager?.LoadedDocument?.Save(memoryStream);
            }

            // The stream stays empty when there is no loaded document, and then nothing is
            // exported.
            if (memoryStream.Length > 0)
            {
                memoryStream.Position = 0;
                using (PdfLoadedDocument stampLoadedDocument = new PdfLoadedDocument(memoryStream))
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;
                    stampLoadedDocument.ExportAnnotations(exportAnnotationStream, dataFormat);
                }
            }

            // The export stream must be seekable; it is rewound so the caller can read it from the
            // start, but not on the early returns for cancellation or an empty list.
            exportAnnotationStream.Position = 0;
        }

        /// <summary>
        /// Exports the form data to the specified stream in the desired format.
        /// </summary>
        /// <param name="exportFormStream">The stream where the form data will be exported.</param>
        /// <param name="dataFormat">The format in which the form data will be exported (e.g., XFDF, FDF, JSON, or XML).</param>
        /// <param name="cancellationToken">An optional cancellation token to support task cancellation if needed.</param>
        internal void ExportFormData(Stream exportFormStream, DataFormat dataFormat, CancellationToken cancellationToken)
        {
            using MemoryStream memoryStream = new MemoryStream();

            // Without a loaded document or a form, nothing is exported and the stream is only
            // rewound.
            if (documentManager?.LoadedDocument?.Form != null)
            {
                this.SaveForm();
                documentManager?.LoadedDocument?.Save(memoryStream);
            }

            if (memoryStream.Length > 0)
            {
                memoryStream.Position = 0;
                using (PdfLoadedDocument stampLoadedDocument = new PdfLoadedDocument(memoryStream))
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;
                    stampLoadedDocument.Form.ExportData(exportFormStream, dataFormat, "");
                }
            }

            exportFormStream.Position = 0;
        }

        /// <summary>
        /// Imports form data from the specified stream into the current document.
        /// </summary>
        /// <param name="stream">The stream containing the form data to import.</param>
        /// <param name="dataFormat">The format of the input data (e.g., XFDF, FDF, JSON, or XML).</param>
        /// <param name="continueImportOnError">A value indicating whether to continue importing if an error occurs. If true, the process will skip over errors and continue; otherwise, it will stop on the first error.</param>
        /// <param name="cancellationToken">An optional cancellation token to support task cancellation if needed.</param>
        internal void ImportFormData(Stream stream, DataFormat dataFormat, bool continueImportOnError, CancellationToken cancellationToken)
        {
            // The input is rewound first, so it must be seekable. With continueImportOnError set,
            // the PDF library's import skips faulty entries instead of stopping.
            stream.Position = 0;
            ImportFormSettings settings = new ImportFormSettings();
            settings.DataFormat = dataFormat;
            settings.IgnoreErrors = continueImportOnError;

            documentManager?.LoadedDocument?.Form.ImportData(stream, settings);

            if (FormFields != null)
            {
                // The values now live in the PDF fields, so each viewer field reloads its imported
                // value from them.
                foreach (FormField field in this.FormFields)
                    field.UpdateImportedValue();
            }
        }

        /// <summary>
        /// Imports annotations from the specified stream and returns a collection of annotation objects.
        /// </summary>
        /// <param name="stream">The stream containing the annotations to import.</param>
        /// <param name="dataFormat">The format of the input data (e.g., XFDF, FDF, JSON, or XML).</param>
        /// <param name="cancellationToken">An optional cancellation token to support task cancellation if needed.</param>
        /// <returns>A collection of imported annotation objects.</returns>
        internal List<Annotation> ImportAndGetAnnotations(Stream stream, AnnotationDataFormat dataFormat, CancellationToken cancellationToken)
        {
            List<Annotation> annotations = new List<Annotation>();
            // Annotations are imported into the loaded document itself, and then every page is
            // scanned for annotations that were not there before.
            documentManager?.LoadedDocument?.ImportAnnotations(stream, dataFormat);

            int? pageCount = documentManager?.LoadedDocument?.Pages?.Count;
            // pageCount is null when there is no loaded document; comparing an int with a null
            // int? gives false, so the loop does not run and an empty list is returned.
            for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
            {
                var loadedPage = documentManager?.LoadedDocument?.Pages?[pageIndex];
                if (loadedPage != null)
                {
                    List<Annotation> annotationList = this.GetImportedAnnotationsFromPage(loadedPage, pageIndex + 1, cancellationToken);
                    // On cancellation, the annotations collected from earlier pages are returned.
                    if (cancellationToken.IsCancellationRequested)
                        return annotations;
                    if (annotationList.Count > 0)
                        annotations.AddRange(annotationList);
                }
            }

            return annotations;
        }

        /// <summary>
        /// Retrieves imported annotations from the specified PDF page and returns them as a collection.
        /// </summary>
        /// <param name="page">The PDF page from which to retrieve the annotations.</param>
        /// <param name="pageNumber">The page number of the page.</param>
        /// <param name="cancellationToken">An optional cancellation token to support task cancellation if needed.</param>
        /// <returns>A collection of annotation objects from the specified page.</returns>
        internal List<Annotation> GetImportedAnnotationsFromPage(PdfPageBase page, int pageNumber, CancellationToken cancellationToken)
        {
            List<Annotation> annotations = new List<Annotation>();
            PdfLoadedAnnotationCollection pdfAnnotations = page.Annotations;
            foreach (PdfAnnotation pdfAnnotation in pdfAnnotations)
            {
                // Link annotations and annotations already in the map are skipped.
                // CreateExistingAnnotation maps each new one, so a later import finds it in the
                // map and does not return it again.
                if (!IsLinkAnnotation(pdfAnnotation) && !IsExistentBeforeImporting(pdfAnnotation))
                {
                    Annotation newAnnotation = this.CreateExistingAnnotation(pdfAnnotation, pageNumber);
                    if (cancellationToken.IsCancellationRequested)
                        return annotations;
                    // Hidden annotations are mapped by CreateExistingAnnotation but are left out
                    // of the returned list.
                    if (newAnnotation != null && !newAnnotation.Hidden)
                    {
                        annotations.Add(newAnnotation);
                    }
                }
            }

            return annotations;
        }

        /// <summary>
        /// Matches on the underlying PDF dictionary rather than on the wrapper object, since the
        /// page's collection can hand out a different wrapper for the same annotation; the check
        /// scans the whole map.
        /// </summary>
        private bool IsExistentBeforeImporting(PdfAnnotation pdfAnnotation)
        {
            if (PdfAnnotationMap != null)
            {
                foreach (KeyValuePair<Annotation, PdfAnnotation> annotation in PdfAnnotationMap)
                {
                    if (annotation.Value.Dictionary == pdfAnnotation.Dictionary)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each loaded field type gets its viewer field class; any other type returns null, and
        /// LoadFormFields skips it. pageIndex is zero-based.
        /// </summary>
        private FormField GetFormField(PdfLoadedField loadedField, int pageIndex, CancellationToken cancellationToken)
        {
            switch (loadedField)
            {
                case PdfLoadedTextBoxField textBoxField:
                    return new TextFormField(textBoxField, pageIndex, cancellationToken);

                case PdfLoadedComboBoxField comboBoxField:
                    return new ComboBoxFormField(comboBoxField, pageIndex, cancellationToken);

                case PdfLoadedRadioButtonListField radioButtonListField:
                    return new RadioButtonFormField(radioButtonListField, pageIndex, cancellationToken);

                case PdfLoadedCheckBoxField checkBoxField:
                    return new CheckboxFormField(checkBoxField, pageIndex, cancellationToken);

                case PdfLoadedListBoxField listBoxField:
                    return new ListBoxFormField(listBoxField, pageIndex, cancellationToken);

                case PdfLoadedSignatureField signatureField:
                    return new SignatureFormField(signatureField, pageIndex, cancellationToken);

                case PdfLoadedButtonField buttonField:
                    return new ButtonFormField(buttonField, pageIndex, cancellationToken);
                default:
                    return null;
            }
        }
        /// <summary>
        /// Loading the form fields.
        /// </summary>
        internal void LoadFormFields(PdfLoadedDocument loadedDocument, CancellationToken cancellationToken)
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                if (loadedDocument.Form != null)
                {
                    PdfLoadedFormFieldCollection formFieldCollection = loadedDocument.Form.Fields;
                    foreach (PdfLoadedField loadedField in formFieldCollection)
                    {
                        if (cancellationToken.IsCancellationRequested)
                            return;
                        // Zero-based page index of the field's page, which is -1 when IndexOf does
                        // not find the page in the document.
                        int pageIndex = loadedDocument.Pages.IndexOf(loadedField.Page);
                        FormField formField = this.GetFormField(loadedField, pageIndex, cancellationToken);
                        if (formField != null)
                        {
                            // The field's change and focus events are relayed through
                            // FormFieldPropertyChanged and FormFieldFocusChanged.
                            formField.PropertyChanged += FormField_PropertyChanged;
                            formField.FormFieldFocusChanged += FormField_FormFieldFocusChanged;
                            if (loadedField.Dictionary.ContainsKey("CustomData"))
                            {
                                formField.CustomData = loadedField.GetValue("CustomData");
                            }
                            lock (this.formFieldLock)
                            {
                                this.FormFields?.Add(formField);
                            }

                            // A signed signature field is still listed in FormFields, but its
                            // widgets are not added, so RenderFormFields draws nothing for it.
                            if (!(loadedField is PdfLoadedSignatureField loadedSignatureField && loadedSignatureField.IsSigned))
                            {
                                foreach (var item in formField.Widgets)
                                {
                                    item.PropertyChanged += Widget_PropertyChanged;
                                    lock (this.formWidgetsLock)
                                    {
                                        this.FormWidgets?.Add(item);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        

        /// <summary>
        /// Attaches an ink or stamp annotation to a signature field on the same page when the
        /// annotation lies inside the field's first widget.
        /// </summary>
        private void CheckInkOverlapsSignatureField(Annotation annotation)
        {
            if (this.FormFields != null)
            {
                List<FormField> formFields = new List<FormField>();

                lock (formFieldLock)
                {
                    formFields = this.FormFields.ToList();
                }

                var signatureFields = formFields.Where(x => x is SignatureFormField && x.PageNumber == annotation.PageNumber);
                foreach (FormField field in signatureFields)
                {
                    var inflatedBounds = annotation.BoundingBox;
                    // The annotation's box is shrunk by 5 on each side before the test, so a
                    // slight overhang still counts as inside: a box at (100, 100) sized 200 by 50
                    // is tested as (105, 105) sized 190 by 40.
                    RectF processedBounds = new RectF(inflatedBounds.X + 5, inflatedBounds.Y + 5, inflatedBounds.Width - 10 , inflatedBounds.Height - 10);
                    if (field is SignatureFormField signatureFormField && signatureFormField.Widgets[0].Bounds.Contains(processedBounds))
                    {
                        signatureFormField.SetSignature(annotation);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the form and other annotations of the page
        /// </summary>
        /// <param name="page">The PDF page</param>
        /// <param name="pageNumber">The page number of the page.</param>
        /// <param name="cancellationToken">The cancellation token to cancel the ongoing loading task.</param>
        internal void LoadAnnotations(PdfPageBase page, int pageNumber, CancellationToken cancellationToken = default)
        {
            // A page already parsed, or being parsed by another caller, is not parsed again;
            // RenderAnnotations handles the waiting case.
            if (parsedAnnotationPageNumbers != null && parsedAnnotationPageNumbers.Contains(pageNumber) ||
            parsingAnnotationPageNumbers != null && parsingAnnotationPageNumbers.Contains(pageNumber))
                return;

            parsingAnnotationPageNumbers?.Add(pageNumber);

            List<Annotation> annotations = new List<Annotation>();
            // FormWidgets is null only after Dispose; then no annotation is read, yet the page is
            // still cached empty and marked parsed below.
            if (this.FormWidgets != null)
            {
                List<Widget> formWidgets = new List<Widget>();

                lock (formWidgetsLock)
                {
                    formWidgets = this.FormWidgets.ToList();
                }

                // Annotations stack above the page's form widgets: with 3 widgets on the page, the
                // first annotation gets ZOrder 3 and the next 4.
                int zOrder = formWidgets.Where(x => x.PageIndex == pageNumber - 1).Count();

                PdfLoadedAnnotationCollection pdfLoadedAnnotations = page.Annotations;
                foreach (PdfAnnotation pdfLoadedAnnotation in pdfLoadedAnnotations)
                {
                    // On cancellation the page number is taken out of the parsing list and the
                    // partial results are dropped, so a later render parses the page again.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        foreach (Annotation partialAnnotation in annotations)
                        {
                            annotationsList.Remove(partialAnnotation);
                            PdfAnnotationMap?.Remove(partialAnnotation);
                        }

                        parsingAnnotationPageNumbers?.Remove(pageNumber);
                        return;
                    }
                    // Links are not turned into annotations; GetLinkViews builds separate link
                    // views for them.
                    if (!this.IsLinkAnnotation(pdfLoadedAnnotation))
                    {
                        Annotation annotation = this.CreateExistingAnnotation(pdfLoadedAnnotation, pageNumber);
                        if (annotation != null)
                        {
                            annotation.ZOrder = zOrder++;
                            // Only ink and stamp annotations can fill a signature field.
                            if (annotation is InkAnnotation || annotation is StampAnnotation)
                            {
                                this.CheckInkOverlapsSignatureField(annotation);
                            }

                            // Hidden annotations stay in the map, so they are still saved, but
                            // they are neither shown nor listed.
                            if (!annotation.Hidden)
                            {
                                annotations.Add(annotation);
                                annotationsList.Add(annotation);
                            }
                        }
                    }
                }

                // Backup annotations for this page are added after the parsed ones, continuing the
                // same z-order count.
                if (BackupAnnotation != null)
                {
                    foreach (Annotation backupAnnotation in BackupAnnotation)
                    {
                        if (backupAnnotation.PageNumber == pageNumber)
                        {
                            var annotation = backupAnnotation;
                            if (annotation != null)
                            {
                                annotation.ZOrder = zOrder++;
                                if (annotation is InkAnnotation || annotation is StampAnnotation)
                                {
                                    this.CheckInkOverlapsSignatureField(annotation);
                                }

                                if (!annotation.Hidden)
                                {
                                    annotations.Add(annotation);
                                    annotationsList.Add(annotation);
                                }
                            }
                        }
                    }
                }
            }

            // Only the first result for a page is cached.
            if (!pageWiseAnnotations.ContainsKey(pageNumber))
            {
                pageWiseAnnotations[pageNumber] = annotations;
            }

            // The parsed list is updated before the page leaves the parsing list, so a caller
            // polling in WaitForParsingPageAnnotations never sees the page in neither list and
            // starts a second parse.
            parsedAnnotationPageNumbers?.Add(pageNumber);

            parsingAnnotationPageNumbers?.Remove(pageNumber);

            // A new collection replaces the old one, so every page parse leaves Annotations equal
            // to the master list in the same order.
            this.Annotations = new ObservableCollection<Annotation>(annotationsList);
        }

        /// <summary>
        /// Keeps the master list free of duplicates, since both OnAnnotationAdded and external
        /// callers add through here.
        /// </summary>
        internal void AddToAnnotationsList(Annotation annotation)
        {
            if (!annotationsList.Contains(annotation))
                annotationsList.Add(annotation);
        }

        /// <summary>
        /// Annotations itself is not changed here; the next LoadAnnotations rebuild leaves the
        /// removed annotation out of it.
        /// </summary>
        internal void RemoveFromAnnotationsList(Annotation annotation)
        {
            if (annotationsList.Contains(annotation))
                annotationsList.Remove(annotation);
        }

        /// <summary>
        /// Reads back the string written by SaveCustomBookmarks and appends one Bookmark per
        /// "name/page" entry to CustomBookmarks.
        /// </summary>
        internal void GetLoadedCustomBookmarks()
        {
            if (documentManager != null && documentManager.LoadedDocument != null)
            {
                var pdfCatalog = documentManager.LoadedDocument.Catalog;
                if (pdfCatalog != null)
                {
                    var pdfCatalogNames = pdfCatalog.Names;
                    if (pdfCatalogNames != null)
                    {
                        foreach (KeyValuePair<PdfName, IPdfPrimitive> keyValuePair in pdfCatalogNames.m_dictionary.Items)
                        {
                            if (keyValuePair.Key.Value == "CustomBookmarks")
                            {
                                // The casts expect the entry in the form SaveCustomBookmarks
                                // writes it, an indirect reference to a string.
                                PdfReferenceHolder refereceHolder = (PdfReferenceHolder)keyValuePair.Value;
                                PdfString value = (PdfString)refereceHolder.Object;

                                string stringValue = value.Value;

                                // Splitting "Intro/1,End/9," gives "Intro/1", "End/9" and a final
                                // empty entry, which the empty-name check below skips.
                                List<string> bookmarkList = stringValue.Split(',').ToList();

                                foreach (string bookmark in bookmarkList)
                                {
                                    List<string> bookMarkNameAndPage = bookmark.Split("/").ToList();

                                    if (bookMarkNameAndPage[0] != string.Empty)
                                    {
                                        string bookmarkName = bookMarkNameAndPage[0];
                                        string bookmarkPageNumber = bookMarkNameAndPage[1];
                                        CustomBookmarks?.Add(new Bookmark(bookmarkName, int.Parse(bookmarkPageNumber)));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        internal void MapAnnotationToPdfAnnotation(Annotation annotation, Syncfusion.Pdf.Interactive.PdfAnnotation pdfAnnotation)
        {
            // Dictionary.Add throws if the annotation is already mapped, so each viewer annotation
            // can be mapped only once.
            PdfAnnotationMap?.Add(annotation, pdfAnnotation);
        }

        #endregion

        #region//Private methods

        /// <summary>
        /// Checks whether the annotation is link annotation.
        /// </summary>
        /// <returns>Returns true if it is a link annotation, false otherwise.</returns>
        private bool IsLinkAnnotation(PdfAnnotation pdfAnnotation)
        {
            // These six link and URI types are kept out of the annotation model entirely.
            return pdfAnnotation is Syncfusion.Pdf.Interactive.PdfLoadedDocumentLinkAnnotation
                   || pdfAnnotation is Syncfusion.Pdf.Interactive.PdfLoadedWebLinkAnnotation
                   || pdfAnnotation is Syncfusion.Pdf.Interactive.PdfLoadedTextWebLinkAnnotation
                   || pdfAnnotation is Syncfusion.Pdf.Interactive.PdfLoadedFileLinkAnnotation
                   || pdfAnnotation is Syncfusion.Pdf.Interactive.PdfUriAnnotation
                   || pdfAnnotation is Syncfusion.Pdf.Interactive.PdfLoadedUriAnnotation;
        }

        /// <summary>
        /// Called while form fields and annotation loaded to create existing annotation.
        /// </summary>
        /// <param name="pdfAnnotation">Indicates PdfAnnotation object.</param>
        /// <returns>Retun annotation object.</returns>
        private Annotation CreateExistingAnnotation(PdfAnnotation pdfAnnotation, int pageNumber)
        {
            // Stays null for types that are not converted; null is returned to the caller, and
            // annotations of unrecognised kinds are also recorded in the unsupported list.
            Annotation outputs = null;
            var pdfLoadedAnnotation = pdfAnnotation as PdfLoadedAnnotation;

            // Annotations not read from a file have no loaded wrapper and are not converted.
            if (pdfLoadedAnnotation == null)
                return null;

            RectF bounds = new RectF(
                pdfLoadedAnnotation.Bounds.X,
                pdfLoadedAnnotation.Bounds.Y,
                pdfLoadedAnnotation.Bounds.Width,
                pdfLoadedAnnotation.Bounds.Height);

            // Styled annotations report their box through ObtainBounds, which replaces the plain
            // Bounds value.
            if (pdfLoadedAnnotation is PdfLoadedStyledAnnotation styledAnnotation)
            {
                bounds = new RectF(
                styledAnnotation.ObtainBounds().X,
                styledAnnotation.ObtainBounds().Y,
                styledAnnotation.ObtainBounds().Width,
                styledAnnotation.ObtainBounds().Height);
            }

            // Bounds are passed through ConversionUtil.AdjustForRotation with the page size and
            // rotation, as every coordinate converted below is, so annotations match the page as
            // displayed.
            bounds = (RectF)ConversionUtil.AdjustForRotation(pdfLoadedAnnotation.Page.Size.Width, pdfLoadedAnnotation.Page.Size.Height, pdfLoadedAnnotation.Page.Rotation, bounds);

            if (pdfLoadedAnnotation is PdfLoadedRectangleAnnotation || pdfLoadedAnnotation is PdfLoadedSquareAnnotation)
            {
                outputs = new SquareAnnotation(bounds, pageNumber);
            }
            else if (pdfLoadedAnnotation is PdfLoadedCircleAnnotation || pdfLoadedAnnotation is PdfLoadedEllipseAnnotation)
            {
                outputs = new CircleAnnotation(bounds, pageNumber);
            }
            else if (pdfLoadedAnnotation is PdfLoadedLineAnnotation loadedLine)
            {
                // LinePoints are x1, y1, x2, y2 in PDF space with the origin at the bottom left;
                // subtracting y from the page height moves the origin to the top, so y 700 on a
                // 792-high page becomes 92.
                var bound = new float[4];
                var page = pdfLoadedAnnotation.Page;
                var pageSize = page.Size;
                bound[0] = loadedLine.LinePoints[0];
                bound[1] = pageSize.Height - loadedLine.LinePoints[1];
                bound[2] = loadedLine.LinePoints[2];
                bound[3] = pageSize.Height - loadedLine.LinePoints[3];

                var upperPoint = ConversionUtil.AdjustForRotation(pageSize.Width, pageSize.Height, page.Rotation, bound[0], bound[1]);
                var lowerPoint = ConversionUtil.AdjustForRotation(pageSize.Width, pageSize.Height, page.Rotation, bound[2], bound[3]);

                upperPoint = new Point(upperPoint.X, upperPoint.Y);
                lowerPoint = new Point(lowerPoint.X, lowerPoint.Y);

                bound[0] = (float)upperPoint.X;
                bound[1] = (float)upperPoint.Y;
                bound[2] = (float)lowerPoint.X;
                bound[3] = (float)lowerPoint.Y;

                // Only an open-arrow end maps to an open line ending; every other end style
                // becomes none.
                if (loadedLine.EndLineStyle == PdfLineEndingStyle.OpenArrow)
                    outputs = new LineAnnotation(bound, pageNumber, bounds, LineEndingStyle.Open);
                else
                    outputs = new LineAnnotation(bound, pageNumber, bounds, LineEndingStyle.None);
            }
            else if (pdfLoadedAnnotation is PdfLoadedPolyLineAnnotation loadedPolyLine)
            {
                var pointsList = new List<Microsoft.Maui.Graphics.PointF>();
                var arrayPoints = loadedPolyLine.PolylinePoints;
                var page = (pdfLoadedAnnotation as PdfLoadedAnnotation).Page;
                var pageSize = page.Size;
                var points = loadedPolyLine.PolylinePoints;
                // Values are read in x,y pairs and a trailing odd value is ignored: 7 values give
                // points from indexes 0, 2 and 4.
                double upperLimit = points.Length - 1;

                for (int i = 0; i < upperLimit; i += 2)
                {
                    PointF currentPoint = new PointF(points[i], pageSize.Height - points[i + 1]);
                    currentPoint = ConversionUtil.AdjustForRotation(pageSize.Width, pageSize.Height, page.Rotation, currentPoint.X, currentPoint.Y);
                    currentPoint = new PointF(currentPoint.X, currentPoint.Y);
                    pointsList.Add(currentPoint);
                }

                // A final point repeating the one before it is dropped, so a closing duplicate
                // does not form a zero-length segment.
                if (pointsList.Count >= 2 && pointsList[pointsList.Count - 1] == pointsList[pointsList.Count - 2])
                    pointsList.RemoveAt(pointsList.Count - 1);

                outputs = new PolylineAnnotation(pointsList, pageNumber, loadedPolyLine.Border.Width);
            }
            else if (pdfLoadedAnnotation is PdfLoadedPolygonAnnotation loadedPolygon)
            {
                var pointsList = new List<Microsoft.Maui.Graphics.PointF>();
                var arrayPoints = loadedPolygon.PolygonPoints;
                var page = (pdfLoadedAnnotation as PdfLoadedAnnotation).Page;
                var pageSize = page.Size;
                var points = loadedPolygon.PolygonPoints;
                double upperLimit = points.Length - 1;

                for (int i = 0; i < upperLimit; i += 2)
                {
                    PointF currentPoint = new PointF(points[i], pageSize.Height - points[i + 1]);
                    currentPoint = ConversionUtil.AdjustForRotation(pageSize.Width, pageSize.Height, page.Rotation, currentPoint.X, currentPoint.Y);
                    currentPoint = new PointF(currentPoint.X, currentPoint.Y);

                    // Unlike the polyline branch, any repeated point is dropped, including a
                    // closing point equal to the first vertex, since a polygon closes itself.
                    if(!pointsList.Contains(currentPoint))
                        pointsList.Add(currentPoint);
                }

                outputs = new PolygonAnnotation(pointsList, pageNumber, loadedPolygon.Border.BorderLineWidth);
            }
            else if (pdfLoadedAnnotation is PdfLoadedInkAnnotation inkItem)
            {
                if (bounds.Y < 0)
                {
                    bounds.Y = 0;
                }

                // The ink is built from the raw stroke points together with the page height.
                outputs = new InkAnnotation(inkItem.BorderWidth, inkItem.InkPointsCollection, pageNumber, inkItem.Page.Size.Height);

                var page = pdfLoadedAnnotation.Page;
                // On a rotated page, each stroke's points are mapped to the rotated page and
                // stored through SetRotatedPointsCollection, while PointsCollection keeps the
                // unrotated values.
                if (page.Rotation != Syncfusion.Pdf.PdfPageRotateAngle.RotateAngle0)
                {
                    List<List<float>> rotatedPointsCollection = new List<List<float>>();

                    if (outputs is InkAnnotation inkAnnotation)
                    {
                        foreach (List<float> points in inkAnnotation.PointsCollection)
                        {
                            List<float> rotatedPointsList = new List<float>();

                            for (int i = 0; i < points.Count; i += 2)
                            {
                                var currentPoint = ConversionUtil.AdjustForRotation(page.Size.Width, page.Size.Height, page.Rotation, points[i], points[i + 1]);

                                currentPoint = new Point(currentPoint.X, currentPoint.Y);

                                rotatedPointsList.Add((float)currentPoint.X);
                                rotatedPointsList.Add((float)currentPoint.Y);
                            }

                            rotatedPointsCollection.Add(rotatedPointsList);

                        }

                        inkAnnotation.SetRotatedPointsCollection(rotatedPointsCollection);
                    }
                }
            }
            else if (pdfLoadedAnnotation is PdfLoadedRubberStampAnnotation stampAnnotation)
            {
                // A stamp with an embedded image uses the first image stream; otherwise it becomes
                // a standard stamp only when its Name entry is one of the names IsValidIconName
                // accepts.
                Stream[] streams = null;
                streams = stampAnnotation.GetImages();
                if (streams != null && streams.Length > 0)
                {
                    if (streams[0] != null)
                    {
                        outputs = new StampAnnotation(streams[0], pageNumber, bounds);
                    }
                }
                else
                {
                    if (stampAnnotation.Dictionary.ContainsKey("Name"))
                    {
                        var iconName = stampAnnotation.Dictionary.Items[new PdfName("Name")]?.ToString();
                        if (iconName != null && IsValidIconName(iconName))
                        {
                            outputs = new StampAnnotation(bounds, pageNumber, stampAnnotation);
                        }
                    }
                }
            }
            else if (pdfLoadedAnnotation is PdfLoadedTextMarkupAnnotation textMarkupAnnotation)
            {
                RectF outerBound = RectF.Zero;

                if (pdfLoadedAnnotation is PdfLoadedStyledAnnotation outerStyledAnnotation)
                {
                    outerBound = ConversionUtil.ConvertRectangleFToRectF(outerStyledAnnotation.ObtainBounds());
                    outerBound = (RectF)ConversionUtil.AdjustForRotation(outerStyledAnnotation.Page.Size.Width, outerStyledAnnotation.Page.Size.Height, outerStyledAnnotation.Page.Rotation, outerBound);
                }
                PdfTextMarkupAnnotationType markupAnnotationType = textMarkupAnnotation.TextMarkupAnnotationType;
                var bondsCollection = textMarkupAnnotation.BoundsCollection;
                List<RectF> cgRects = new List<RectF>();
                var page = (pdfLoadedAnnotation as PdfLoadedAnnotation).Page;
                var pageSize = page.Size;
                // Each markup rectangle is mapped to the rotated page separately, so highlights
                // that span several lines keep one rectangle per line.
                foreach (RectangleF annotBounds in bondsCollection)
                {
                    var cgRect = ConversionUtil.ConvertRectangleFToRectF(annotBounds);
                    cgRect = (RectF)ConversionUtil.AdjustForRotation(pageSize.Width, pageSize.Height, page.Rotation, cgRect);
                    var coordinates = new Microsoft.Maui.Graphics.Point(cgRect.X, cgRect.Y);
                    var modifiedRect = new RectF((Single)coordinates.X, (Single)coordinates.Y, cgRect.Width, cgRect.Height);
                    cgRects.Add(modifiedRect);
                }

                List<RectF> cgRectF = new List<RectF>();
                for (int i = 0; i < cgRects.Count; i++)
                {
                    RectF rect = new RectF((System.Single)cgRects[i].X, (System.Single)cgRects[i].Y, cgRects[i].Width, (Single)cgRects[i].Height);
                    cgRectF.Add(rect);
                }
                // The overall bounds become the box that encloses every line rectangle.
                bounds = ConversionUtil.GetBoundingBox(cgRectF);

                // The page rotation is kept on the markup annotation; markup types other than
                // these four leave the result null.
                switch (markupAnnotationType)
                {
                    case PdfTextMarkupAnnotationType.Highlight:
                        outputs = new HighlightAnnotation(pageNumber, cgRects, bounds) { Rotation = page.Rotation };
                        break;
                    case PdfTextMarkupAnnotationType.Underline:
                        outputs = new UnderlineAnnotation(pageNumber, cgRects, bounds) { Rotation = page.Rotation };
                        break;
                    case PdfTextMarkupAnnotationType.Squiggly:
                        outputs = new SquigglyAnnotation(pageNumber, cgRects, bounds) { Rotation = page.Rotation };
                        break;
                    case PdfTextMarkupAnnotationType.Strikeout:
                        outputs = new StrikeOutAnnotation(pageNumber, cgRects, bounds) { Rotation = page.Rotation };
                        break;
                }
            }
            else if (pdfLoadedAnnotation is PdfLoadedPopupAnnotation popup)
            {
                if (pdfLoadedAnnotation is PdfLoadedStyledAnnotation outerStyledAnnotation)
                {
                    var outerBound = outerStyledAnnotation.ObtainBounds();
                    bounds = new RectF(outerBound.X, outerBound.Y, outerBound.Width, outerBound.Height);

                }
                var page = (pdfLoadedAnnotation as PdfLoadedAnnotation).Page;
                // Sticky notes use their own rotation mapping, which moves the icon's origin but
                // keeps its size.
                bounds = (RectF)this.AdjustForStickyRotation(page.Size.Width, page.Size.Height, page.Rotation, bounds);
                outputs = new StickyNoteAnnotation(pageNumber, bounds, popup.Text, popup.Icon);
                var culture = CultureInfo.CurrentCulture;
                // The modified date is formatted with the current culture's short date and short
                // time patterns, so en-US shows something like "3/14/2024 9:05 AM".
                string date = culture.DateTimeFormat.ShortDatePattern + " " + culture.DateTimeFormat.ShortTimePattern;
                outputs.DateTime = popup.ModifiedDate.ToString(date,culture);
                outputs.Author = popup.Author;
            }
            else if (pdfLoadedAnnotation is PdfLoadedFreeTextAnnotation freeText)
            {
                if (pdfLoadedAnnotation is PdfLoadedStyledAnnotation outerStyledAnnotation)
                {
                    var outerBound = outerStyledAnnotation.ObtainBounds();
                    bounds = new RectF(outerBound.X, outerBound.Y, outerBound.Width, outerBound.Height);

                }

                // Free text uses its own mapping, which swaps width and height for quarter turns.
                bounds = (RectF)this.AdjustForFreeTextRotation(freeText.Page.Size.Width, freeText.Page.Size.Height, freeText.Page.Rotation, bounds);
                outputs = new FreeTextAnnotation(freeText.Text, pageNumber, bounds);
            }
            else
            {
                unsupportedPdfAnnotations.Add(pdfAnnotation);
            }

            // Settings common to every converted type follow, and the result is mapped to its PDF
            // source at the end.
            if (outputs != null)
            {
                outputs.PropertyChanging += this.Annotation_PropertyChanging;
                outputs.PropertyChanged += this.Annotation_PropertyChanged;
                if (pdfLoadedAnnotation.Dictionary.ContainsKey("CustomData"))
                {
                    // Only the first CustomData value is kept.
                    outputs.CustomData = pdfLoadedAnnotation.GetValues("CustomData")?.FirstOrDefault();
                }
                // The PDF annotation's name is carried over through SetName.
                outputs.SetName(pdfLoadedAnnotation.Name);

                // Thickness comes from the PDF border width; square and polygon shapes also take
                // their border style.
                if (outputs is InkAnnotation inkAnnotation)
                    inkAnnotation.SetThickness(pdfLoadedAnnotation.Border.Width);
                else if (outputs is ShapeAnnotation shapeAnnotation)
                {
                    shapeAnnotation.SetThickness(pdfLoadedAnnotation.Border.Width);
                    SetBorderStyle(shapeAnnotation, pdfLoadedAnnotation);
                }
                // The color and the interior fill color are copied channel by channel, alpha
                // included.
                outputs.SetColor(new Microsoft.Maui.Graphics.Color(pdfLoadedAnnotation.Color.R, pdfLoadedAnnotation.Color.G, pdfLoadedAnnotation.Color.B, pdfLoadedAnnotation.Color.A));
                outputs.SetFillColor(new Microsoft.Maui.Graphics.Color(pdfLoadedAnnotation.InnerColor.R, pdfLoadedAnnotation.InnerColor.G, pdfLoadedAnnotation.InnerColor.B, pdfLoadedAnnotation.InnerColor.A));
                outputs.SetOpacity(pdfLoadedAnnotation.Opacity);

                // The flags are compared for equality, not tested bit by bit: Locked with Print
                // locks the annotation, but Locked, Print and NoZoom together do not.
                if (pdfLoadedAnnotation.AnnotationFlags == (Syncfusion.Pdf.Interactive.PdfAnnotationFlags.Locked | Syncfusion.Pdf.Interactive.PdfAnnotationFlags.Print))
                    outputs.SetIsLocked(true);

                // A free text annotation with no rotation of its own follows the page rotation;
                // one with its own rotation gets zero. Its text markup color becomes the
                // annotation color and its annotation color becomes the fill, unlike the other
                // types above.
                if (outputs is FreeTextAnnotation freeTextItem && pdfLoadedAnnotation is PdfLoadedFreeTextAnnotation freeTextAnnot)
                {
                    if (freeTextAnnot.Rotate == Syncfusion.Pdf.Interactive.PdfAnnotationRotateAngle.RotateAngle0)
                        freeTextItem.SetFreeTextRotation(pdfAnnotation.Page.Rotation);
                    else
                        freeTextItem.FreeTextRotation = 0;

                    freeTextItem.IsNewlyAdded = false;
                    freeTextItem.SetBorderThickness(pdfLoadedAnnotation.Border.Width);
                    outputs.SetColor(new Microsoft.Maui.Graphics.Color(freeTextAnnot.TextMarkupColor.R, freeTextAnnot.TextMarkupColor.G, freeTextAnnot.TextMarkupColor.B, freeTextAnnot.TextMarkupColor.A));
                    outputs.SetFillColor(new Microsoft.Maui.Graphics.Color(pdfLoadedAnnotation.Color.R, pdfLoadedAnnotation.Color.G, pdfLoadedAnnotation.Color.B, pdfLoadedAnnotation.Color.A));
                    freeTextItem.SetTextSize(freeTextAnnot.Font.Size);
                    freeTextItem.SetBorderColor(new Microsoft.Maui.Graphics.Color(freeTextAnnot.BorderColor.R, freeTextAnnot.BorderColor.G, freeTextAnnot.BorderColor.B, freeTextAnnot.BorderColor.A));
                }

                // Sticky notes carry NoRotate and NoZoom flags, so their locked and hidden states
                // are recognised from those exact flag combinations.
                if (outputs is StickyNoteAnnotation)
                {
                    if (pdfLoadedAnnotation.AnnotationFlags == (Pdf.Interactive.PdfAnnotationFlags.Locked | Pdf.Interactive.PdfAnnotationFlags.NoRotate | Pdf.Interactive.PdfAnnotationFlags.NoZoom | Pdf.Interactive.PdfAnnotationFlags.Print))
                        outputs.SetIsLocked(true);

                    if (pdfLoadedAnnotation.AnnotationFlags == (Pdf.Interactive.PdfAnnotationFlags.NoRotate | Pdf.Interactive.PdfAnnotationFlags.NoZoom | Pdf.Interactive.PdfAnnotationFlags.Hidden))
                        outputs.Hidden = true;
                }

                // An annotation whose only flag is Hidden is hidden; LoadAnnotations and imports
                // then leave it out of view.
                if (pdfLoadedAnnotation.AnnotationFlags == Syncfusion.Pdf.Interactive.PdfAnnotationFlags.Hidden)
                    outputs.Hidden = true;

                // Mapped even when hidden, so saving and de-duplicating on import still find it.
                MapAnnotationToPdfAnnotation(outputs, pdfAnnotation);
            }

            return outputs;
        }

        /// <summary>
        /// Checks whether the icon name is valid.
        /// </summary>
        /// <param name="iconName">icon name of the stamp</param>
        /// <returns>Returns true if it is a valid icon name, false otherwise.</returns>
        private bool IsValidIconName(string iconName)
        {
            // Accepts 15 standard stamp names, each in bare form or with one of two prefixes,
            // compared after ToUpper so case does not matter: "Draft" and "/SBDraft" pass, while
            // "/Draft" fails.
            if (iconName.ToUpper() == "APPROVED" || iconName.ToUpper() == "/SBAPPROVED" || iconName.ToUpper() == "/#23APPROVED")
                return true;
            else if (iconName.ToUpper() == "ASIS" || iconName.ToUpper() == "/SBASIS" || iconName.ToUpper() == "/#23ASIS")
                return true;
            else if (iconName.ToUpper() == "DEPARTMENTAL" || iconName.ToUpper() == "/SBDEPARTMENTAL" || iconName.ToUpper() == "/#23DEPARTMENTAL")
                return true;
            else if (iconName.ToUpper() == "EXPIRED" || iconName.ToUpper() == "/SBEXPIRED" || iconName.ToUpper() == "/#23EXPIRED")
                return true;
            else if (iconName.ToUpper() == "DRAFT" || iconName.ToUpper() == "/SBDRAFT" || iconName.ToUpper() == "/#23DRAFT")
                return true;
            else if (iconName.ToUpper() == "CONFIDENTIAL" || iconName.ToUpper() == "/SBCONFIDENTIAL" || iconName.ToUpper() == "/#23CONFIDENTIAL")
                return true;
            else if (iconName.ToUpper() == "VOID" || iconName.ToUpper() == "/SBVOID" || iconName.ToUpper() == "/#23VOID")
                return true;
            else if (iconName.ToUpper() == "FINAL" || iconName.ToUpper() == "/SBFINAL" || iconName.ToUpper() == "/#23FINAL")
                return true;
            else if (iconName.ToUpper() == "NOTAPPROVED" || iconName.ToUpper() == "/SBNOTAPPROVED" || iconName.ToUpper() == "/#23NOTAPPROVED")
                return true;
            else if (iconName.ToUpper() == "COMPLETED" || iconName.ToUpper() == "/SBCOMPLETED" || iconName.ToUpper() == "/#23COMPLETED")
                return true;
            else if (iconName.ToUpper() == "FORPUBLICRELEASE" || iconName.ToUpper() == "/SBFORPUBLICRELEASE" || iconName.ToUpper() == "/#23FORPUBLICRELEASE")
                return true;
            else if (iconName.ToUpper() == "NOTFORPUBLICRELEASE" || iconName.ToUpper() == "/SBNOTFORPUBLICRELEASE" || iconName.ToUpper() == "/#23NOTFORPUBLICRELEASE")
                return true;
            else if (iconName.ToUpper() == "FORCOMMENT" || iconName.ToUpper() == "/SBFORCOMMENT" || iconName.ToUpper() == "/#23FORCOMMENT")
                return true;
            else if (iconName.ToUpper() == "PRELIMINARYRESULTS" || iconName.ToUpper() == "/SBPRELIMINARYRESULTS" || iconName.ToUpper() == "/#23PRELIMINARYRESULTS")
                return true;
            else if (iconName.ToUpper() == "INFORMATIONONLY" || iconName.ToUpper() == "/SBINFORMATIONONLY" || iconName.ToUpper() == "/#23INFORMATIONONLY")
                return true;

            // Unrecognised names make CreateExistingAnnotation return null for the stamp.
            return false;
        }

        private void FormField_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Relays form field changes with the field as sender.
            this.FormFieldPropertyChanged?.Invoke(sender, e);
        }

        private void FormField_FormFieldFocusChanged(object sender, FormFieldFocusChangedEvenArgs e)
        {
            // Relays focus changes with the field as sender.
            this.FormFieldFocusChanged?.Invoke(sender, e);
        }

        private void Widget_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Relays widget changes with the widget as sender.
            this.FormWidgetPropertyChanged?.Invoke(sender, e);
        }

        private void Annotation_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Relays annotation changes with the annotation as sender.
            this.AnnotationPropertyChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// Only square shapes, from rectangle or square annotations, and polygons take a border
        /// style from the PDF; the no-notification setter is used, so no change event is raised
        /// during loading.
        /// </summary>
        private void SetBorderStyle(ShapeAnnotation shapeAnnotation, PdfLoadedAnnotation loadedAnnotation)
        {
            if (shapeAnnotation != null && loadedAnnotation != null)
            {
                if (shapeAnnotation is SquareAnnotation squareAnnotation)
                {
                    BorderStyle borderStyle = squareAnnotation.BorderStyle;

                    if (loadedAnnotation is PdfLoadedRectangleAnnotation loadedRect)
                        borderStyle = loadedRect.BorderEffect.Style;
                    else if (loadedAnnotation is PdfLoadedSquareAnnotation loadedSquare)
                        borderStyle = loadedSquare.BorderEffect.Style;

                    squareAnnotation.SetBorderStyleWithoutNotification(borderStyle);
                }
                else if (shapeAnnotation is PolygonAnnotation polygonAnnotation)
                {
                    BorderStyle borderStyle = polygonAnnotation.BorderStyle;

                    if (loadedAnnotation is PdfLoadedPolygonAnnotation loadedPolygon)
                        borderStyle = loadedPolygon.BorderEffect.Style;

                    polygonAnnotation.SetBorderStyleWithoutNotification(borderStyle);
                }
            }
        }

        /// <summary>
        /// Render the annotations in view
        /// </summary>
        /// <param name="page">PdfPageView </param>
        internal void RenderAnnotations(PdfPageView page)
        {
            // A page that has not been parsed is either being parsed by another caller, in which
            // case a polling wait starts, or it is parsed here synchronously with no cancellation.
            if(parsedAnnotationPageNumbers != null && !parsedAnnotationPageNumbers.Contains(page.PageNumber))
            {
                if(parsingAnnotationPageNumbers != null && parsingAnnotationPageNumbers.Contains(page.PageNumber))
                    WaitForParsingPageAnnotations(page);
                else if(documentManager?.LoadedDocument != null)
                    LoadAnnotations(documentManager.LoadedDocument.Pages[page.PageNumber - 1], page.PageNumber, default);
            }

            // Runs in every case; while a wait is in progress the page may get nothing now and is
            // rendered again when the wait ends.
            HandleAnnotationRendering(page);
        }

        internal void HandleAnnotationRendering(PdfPageView page)
        {
            // Once every page is parsed, the live Annotations collection is the source, which also
            // holds annotations added by the user; before that, only the per-page cache is used.
            if (documentManager != null && documentManager.LoadedDocument != null && parsedAnnotationPageNumbers?.Count == documentManager.PageCount && this.Annotations != null && this.Annotations.Any())
            {
                var pageContainedAnnotations = this.Annotations.Where(x => x != null && x.PageNumber == page.PageNumber);
                if (pageContainedAnnotations.Any() && page != null)
                {
                    foreach (var item in pageContainedAnnotations)
                    {
                        page?.AddOrQueueAnnotation(item);
                    }
                }
            }
            else if (pageWiseAnnotations != null && pageWiseAnnotations.Any() && page != null)
            {
                if (pageWiseAnnotations.ContainsKey(page.PageNumber))
                {
                    var annotations = pageWiseAnnotations[page.PageNumber];
                    foreach (var item in annotations)
                    {
                        page?.AddOrQueueAnnotation(item);
                    }
                }
            }

            // Unconfirmed ink strokes belong to the current ink session, so they are added only
            // while ink mode is active.
            if (this.AnnotationMode == AnnotationMode.Ink && this.UnconfirmedInks != null && this.UnconfirmedInks.Any() && page != null)
            {
                var pageContainedAnnotations = this.UnconfirmedInks.Where(x => x != null && x.PageNumber == page.PageNumber);
                if (pageContainedAnnotations.Any())
                {
                    foreach (var item in pageContainedAnnotations)
                    {
                        page?.AddOrQueueAnnotation(item);
                    }
                }
            }
        }

        /// <summary>
        /// Render the Form fields in view
        /// </summary>
        /// <param name="page">PdfPageView </param>
        internal void RenderFormFields(PdfPageView page)
        {
            // Widgets are snapshotted under the lock so LoadFormFields can keep adding to the
            // collection meanwhile.
            if (this.FormWidgets != null)
            {
                List<Widget> formWidgets = new List<Widget>();
                lock (formWidgetsLock)
                {
                    formWidgets = this.FormWidgets.ToList();
                }

                if (formWidgets != null)
                {
                    // PageIndex is zero-based while PageNumber is 1-based, hence the subtraction.
                    var pageContainedFormFields = formWidgets.Where(x => x.PageIndex == page.PageNumber - 1);
                    if (pageContainedFormFields.Any())
                    {
                        foreach (var item in pageContainedFormFields)
                        {
                            page?.AddOrQueueFormWidget(item);
                        }
                    }
                }
            }
        }

        internal void SetDocumentManager(PdfDocumentManager documentManager)
        {
            // A null argument is ignored, so the current document manager is kept.
            if (documentManager != null)
            {
                this.documentManager = documentManager;
            }
        }

        internal void RefreshAnnotations()
        {
            if (this.Annotations != null)
            {
                // A snapshot is iterated, so changes to Annotations during the loop do not break
                // enumeration; each annotation is flagged so its view is redrawn.
                var localStickyCollection = this.Annotations.ToList();
                foreach (var item in localStickyCollection)
                {
                    item.MarkAnnotationViewDirty = true;
                }
                localStickyCollection.Clear();
            }
        }

        /// <summary>
        /// Clears per-document state for the next document but keeps the collection instances, the
        /// document manager, the settings and every event subscriber, unlike Dispose.
        /// </summary>
        internal void Unload()
        {
            parsedAnnotationPageNumbers?.Clear();
            parsingAnnotationPageNumbers?.Clear();
            pageWiseAnnotations?.Clear();
            this.Annotations?.Clear();
            annotationsList.Clear();
            this.FormFields?.Clear();
            this.FormWidgets?.Clear();
            this.CustomBookmarks?.Clear();
            this.PdfAnnotationMap?.Clear();
            removedPdfAnnotations?.Clear();
            unsupportedPdfAnnotations?.Clear();
            this.UnconfirmedInks?.Clear();
            isFlattenRequiredOnSave = false;
            BackupAnnotation?.Clear();
            Bookmarks?.Clear();
        }

        /// <summary>
        /// Render the link views in view
        /// </summary>
        /// <param name="pageView">PdfPageView </param>
        internal void RenderLinkAnnotations(PdfPageView pageView)
        {
            // Link bounds are stored unscaled and multiplied here by the current page size
            // multiplier, which stays 1 without a document manager: (50, 100, 200, 20) at 1.5
            // becomes (75, 150, 300, 30).
            double pageSizeMultiplier = 1;

            if (documentManager != null)
            {
                pageSizeMultiplier = documentManager.PageSizeMultiplier;
            }

            // pageView.PageNumber is 1-based, while GetLinkViews takes a zero-based index.
            List<LinkView> linkViewCollection = this.GetLinkViews(pageView.PageNumber - 1);

            if (linkViewCollection != null && linkViewCollection.Any())
            {
                foreach (LinkView linkView in linkViewCollection)
                {
                    double x = linkView.UnscaledBounds.X * pageSizeMultiplier;
                    double y = linkView.UnscaledBounds.Y * pageSizeMultiplier;
                    double width = linkView.UnscaledBounds.Width * pageSizeMultiplier;
                    double height = linkView.UnscaledBounds.Height * pageSizeMultiplier;

                    Rect bounds = new Rect(x, y, width, height);
                    AbsoluteLayout.SetLayoutBounds(linkView, bounds);

                    pageView.Children.Add(linkView);
                }
            }
        }

        internal void OnFormFieldTapped(Widget fieldItem)
        {
            // The tapped widget is wrapped in the event arguments and the loader is the sender.
            this.FormFieldTapped?.Invoke(this, new FormFieldEventArgs(fieldItem));
        }

        internal void OnLinkTapped(LinkView linkView)
        {
            // The tapped link view is wrapped in the event arguments, with the loader as sender.
            this.LinkTapped?.Invoke(this, new LinkTappedEventArgs(linkView));
        }

        internal void OnAnnotationContainerTapped()
        {
            // Carries no data; listeners only learn that the container was tapped.
            this.AnnotationContainerTapped?.Invoke(this, EventArgs.Empty);
        }

        internal void OnStickyNoteDoubleTapped(Annotation stickyNoteAnnotation)
        {
            StickyNoteDoubleTapped?.Invoke(this, new AnnotationEventArgs(stickyNoteAnnotation));
        }

        internal void OnStickyNoteSelected(Annotation stickyNoteAnnotation)
        {
            StickyNoteSelected?.Invoke(this, new AnnotationEventArgs(stickyNoteAnnotation));
        }

        internal void OnStickyNotePointerEntered(Annotation stickyNoteAnnotation)
        {
            // The note is remembered so that OnStickyNotePointerExited, which gets no argument,
            // can report the same note.
            hoveredStickyNote = stickyNoteAnnotation;
            StickyNotePointerEntered?.Invoke(this, new AnnotationEventArgs(stickyNoteAnnotation));
        }

        internal void OnStickyNotePointerExited()
        {
            // Reports the note from the last pointer-enter.
            StickyNotePointerExited?.Invoke(this, new AnnotationEventArgs(hoveredStickyNote));
        }

        internal void OnFreeTextDoubleTapped(Annotation stickyNoteAnnotation)
        {
            // The parameter holds the double-tapped free text annotation despite its name.
            FreeTextAnnotationDoubleTapped?.Invoke(this, new AnnotationEventArgs(stickyNoteAnnotation));
        }

        internal List<LinkView> GetLinkViews(int pageIndex)
        {
            List<LinkView> linkViewCollection = new List<LinkView>();

            // Builds one transparent, input-transparent view per URI, web link or document link
            // annotation that has a positive width and height; other pages and types yield no
            // view.
            if (documentManager?.LoadedDocument?.Pages[pageIndex] is PdfLoadedPage loadedPage)
            {
                foreach (PdfAnnotation annotation in loadedPage.Annotations)
                {
                    if (annotation is Syncfusion.Pdf.Interactive.PdfUriAnnotation
                    || annotation is Syncfusion.Pdf.Interactive.PdfLoadedUriAnnotation
                    || annotation is Syncfusion.Pdf.Interactive.PdfLoadedTextWebLinkAnnotation
                    || annotation is Syncfusion.Pdf.Interactive.PdfLoadedDocumentLinkAnnotation)
                    {
                        RectangleF rect = annotation.Bounds;

                        if (rect.Height > 0 && rect.Width > 0)
                        {
                            Rect unscaledBounds = new Rect(rect.X, rect.Y, rect.Width, rect.Height);

                            // A link running past the page bottom is cut at the page edge, while
                            // one starting above the top is moved to y 0 and shortened by the
                            // overhang: y -10 with height 30 becomes y 0 with height 20.
                            if (rect.Bottom > loadedPage.Size.Height)
                            {
                                unscaledBounds.Height = unscaledBounds.Height - (rect.Bottom - loadedPage.Size.Height);
                            }
                            else if (rect.Top < 0)
                            {
                                unscaledBounds =
                            new Rect(rect.X, 0, rect.Width, rect.Height + rect.Top);
                            }

                            LinkView linkView = new LinkView()
                            {
                                BackgroundColor = Colors.Transparent,
                                Opacity = 0.25,
                                PageNumber = pageIndex + 1,
                                UnscaledBounds = annotation is PdfUriAnnotation ? unscaledBounds : ConversionUtil.AdjustForRotation(loadedPage.Size.Width, loadedPage.Size.Height, loadedPage.Rotation, unscaledBounds),
                                InputTransparent = true,
                            };

                            switch (annotation)
                            {
                                case PdfLoadedDocumentLinkAnnotation linkAnnotation:
                                    // The destination page is stored 1-based, and the destination
                                    // point is mapped for that page's rotation.
                                    if (linkAnnotation.Destination != null && linkAnnotation.Destination.Page is PdfLoadedPage page)
                                    {
                                        linkView.DestinationPageNumber = this.documentManager.LoadedDocument.Pages.IndexOf(page) + 1;
                                        var newPoint = ConversionUtil.AdjustForRotation(page.Size.Width, page.Size.Height, page.Rotation, linkAnnotation.Destination.Location.X, linkAnnotation.Destination.Location.Y);
                                        linkView.Destination = new Microsoft.Maui.Graphics.Point(newPoint.X, newPoint.Y);
                                    }
                                    break;
                                case PdfLoadedUriAnnotation uriAnnotation:
                                    linkView.Uri = uriAnnotation.Uri;
                                    break;
                                case PdfUriAnnotation uriAnnotation:
                                    linkView.Uri = uriAnnotation.Uri;
                                    break;
                                case PdfLoadedTextWebLinkAnnotation webLinkAnnotation:
                                    linkView.Uri = webLinkAnnotation.Url;
                                    break;
                            }

                            linkViewCollection.Add(linkView);
                        }
                    }

                }
            }

            return linkViewCollection;
        }
        /// <summary>
        /// Moves only the icon's origin for a rotated page and keeps its size. At 90 degrees on a
        /// 792-high page, bounds at (100, 200) move to (592, 100).
        /// </summary>
        private Rect AdjustForStickyRotation(double pageWidth, double pageHeight, PdfPageRotateAngle pageRotationAngle, Rect bounds)
        {
            if (pageRotationAngle == PdfPageRotateAngle.RotateAngle90)
            {
                double modifiedX = pageHeight - bounds.Y;
                double modifiedY = bounds.X;
                return new Rect(modifiedX, modifiedY, bounds.Width, bounds.Height);
            }
            else if (pageRotationAngle == PdfPageRotateAngle.RotateAngle180)
            {
                double modifiedX = pageWidth - bounds.X;
                double modifiedY = pageHeight - bounds.Y;

                return new Rect(modifiedX, modifiedY, bounds.Width, bounds.Height);

            }
            else if (pageRotationAngle == PdfPageRotateAngle.RotateAngle270)
            {
                double modifiedX = bounds.Y;
                double modifiedY = pageWidth - bounds.X;
                return new Rect(modifiedX, modifiedY, bounds.Width, bounds.Height);
            }
            else
            {
                return bounds;
            }
        }
        /// <summary>
        /// Maps the whole box, using its far edges, and swaps width and height for 90 and 270
        /// degrees. At 180 degrees on a 612 by 792 page, a box at (100, 200) sized 150 by 50
        /// becomes (362, 542) with the same size.
        /// </summary>
        private Rect AdjustForFreeTextRotation(double pageWidth, double pageHeight, PdfPageRotateAngle pageRotationAngle, Rect bounds)
        {
            if(pageRotationAngle == PdfPageRotateAngle.RotateAngle90)
            {
                double boundsYCoordinate = bounds.Y + bounds.Height;
                double modifiedX = pageHeight - boundsYCoordinate;
                double modifiedY = bounds.X;
                return new Rect(modifiedX, modifiedY, bounds.Height, bounds.Width);
            }
            else if(pageRotationAngle == PdfPageRotateAngle.RotateAngle180)
            {
                double boundsXCoordinate = bounds.X + bounds.Width;
                double boundsYCoordinate = bounds.Y + bounds.Height;
                double modifiedX = pageWidth - boundsXCoordinate;
                double modifiedY = pageHeight - boundsYCoordinate;

                return new Rect(modifiedX, modifiedY, bounds.Width, bounds.Height);
            }
            else if (pageRotationAngle == PdfPageRotateAngle.RotateAngle270)
            {
                double boundsXCoordinate = bounds.X + bounds.Width;
                double boundsYCoordinate = bounds.Y;
                double modifiedX = pageWidth - boundsXCoordinate;
                return new Rect(boundsYCoordinate, modifiedX, bounds.Height, bounds.Width);
            }
            else
            {
                return bounds;
            }
        }
        private Rect AdjustForCropBox(Rect bounds)
        {
            return Rect.Zero;
        }

        #endregion
        
        /// <summary>
        /// Clears and nulls the collections and references and removes every event subscriber.
        /// Afterwards, the null-conditional accesses elsewhere turn most methods into no-ops;
        /// annotationsList is only cleared, not set to null.
        /// </summary>
        internal void Dispose()
        {
            parsedAnnotationPageNumbers?.Clear();
            parsedAnnotationPageNumbers = null;
            parsingAnnotationPageNumbers?.Clear();
            parsingAnnotationPageNumbers = null;
            this.Annotations?.Clear();
            this.Annotations = null;
            annotationsList.Clear();
            this.FormFields?.Clear();
            this.FormFields = null;
            this.FormWidgets?.Clear();
            this.FormWidgets = null;
            this.CustomBookmarks?.Clear();
            this.CustomBookmarks = null;
            this.PdfAnnotationMap?.Clear();
            this.PdfAnnotationMap = null;
            removedPdfAnnotations?.Clear();
            removedPdfAnnotations = null;
            unsupportedPdfAnnotations?.Clear();
            unsupportedPdfAnnotations = null;
            this.UnconfirmedInks?.Clear();
            this.UnconfirmedInks = null;
            BackupAnnotation?.Clear();
            BackupAnnotation = null;
            Bookmarks?.Clear();
            Bookmarks = null;
            isFlattenRequiredOnSave = false;

            if (documentManager != null)
                documentManager = null;

            if (Settings != null)
                Settings = null;

            LinkTapped = null;
            AnnotationContainerTapped = null;
            FormFieldTapped = null;
            PropertyChanged = null;
            PanModeChangeRequested = null;
            AnnotationSelected = null;
            AnnotationDeselected = null;
            AnnotationAdded = null;
            InkSessionEnded = null;
            AnnotationPropertyChanging = null;
            AnnotationPropertyChanged = null;
            FormFieldPropertyChanged = null;
            FormWidgetPropertyChanged = null;
            FormFieldFocusChanged = null;
            InkErased = null;
            PageTapped = null;
            PageTappedToAddSignature = null;
            StickyNoteDoubleTapped = null;
            StickyNoteSelected = null;
            StickyNotePointerEntered = null;
            StickyNotePointerExited = null;
            FreeTextAnnotationDoubleTapped = null;
        }
    }

}
