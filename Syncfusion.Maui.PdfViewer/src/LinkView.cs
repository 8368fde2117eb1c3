using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System;
using System.ComponentModel.DataAnnotations;

namespace Syncfusion.Maui.PdfViewer
{
	/// <summary>
	/// This class represents the UI representation of the PDF hyperlink.
	/// </summary>
	internal class LinkView : InteractiveElement
	{
		#region Properties
		/// <summary>
		/// Target of an external link, used apart from the internal destination below.
		/// </summary>
		internal string Uri { get; set; }

		/// <summary>
		/// Point on the destination page that an internal link goes to.
		/// </summary>
		internal Point? Destination { get; set; }

		internal int DestinationPageNumber { get; set; }
		#endregion
	}
}
