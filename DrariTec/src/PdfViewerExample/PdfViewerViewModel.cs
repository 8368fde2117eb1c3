namespace PdfViewerExample
{
	using System.ComponentModel;
	using System.IO;
	using System.Reflection;
    using DrariTec.Maui;

    /// <summary>
    /// ViewModel of the PdfViewer.
    /// </summary>
    internal class PdfViewerViewModel : INotifyPropertyChanged
	{
		#region Variables

		/// <summary>
		/// Going to hold the stream of the PDF document
		/// </summary>
		private Stream pdfDocumentStream;
        
        #endregion
        
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PdfViewerViewModel"/> class.
        /// </summary>
        public PdfViewerViewModel()
		{
			// The resource name passed here is empty, so the stream holds whatever
			// GetManifestResourceStream returns for it; bind only after assigning a real stream.
			this.pdfDocumentStream = typeof(App).GetTypeInfo().Assembly.GetManifestResourceStream(@"");
		}

		#endregion

        #region Interface Members

        /// <summary>
        /// Implemented to raise the PropertyChanged event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the stream for the document.
        /// </summary>
        public Stream PdfDocumentStream
		{
			get
			{
				return this.pdfDocumentStream;
			}
			set
			{
				this.pdfDocumentStream = value;
				// The name must match the property exactly or bindings to PdfDocumentStream will
				// not refresh.
				this.OnPropertyChanged("PdfDocumentStream");
			}
		}
        #endregion

        #region Methods

        /// <summary>
        /// Notification for the property changed.
        /// </summary>
        /// <param name="name">Property name.</param>
        public void OnPropertyChanged(string name)
		{
			// Raised on the calling thread; with no subscribers the null check makes this a no-op.
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		#endregion
	}
}
