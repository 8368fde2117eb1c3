using System.Linq;
using Microsoft.Maui.Controls;

namespace Syncfusion.Maui.PdfViewer
{
	/// <summary>
	/// Represents a type that is utility class for collection oprations.
	/// </summary>
	internal class CollectionUtils
	{
		#region Methods

		/// <summary>
		/// Compares two collections and provides a list of added and removed items.
		/// </summary>
		/// <param name="oldItems">Collection of the old items.</param>
		/// <param name="newItems">Collection of the new items.</param>
		/// <param name="addedItems">Collection of the added items.</param>
		/// <param name="removedItems">Collection of the removed items.</param>
		internal static void CompareLists(List<int> oldItems, List<int> newItems, out List<int> addedItems, out List<int> removedItems)
		{
			// Both outputs stay null when both inputs are null; a null input makes every item of
			// the other list added or removed.
			addedItems = null;
			removedItems = null;

			if (oldItems == null && newItems == null)
				return;

			if (oldItems == null)
			{
				if (newItems != null)
					addedItems = new List<int>(newItems);
			}
			else if (newItems == null)
				removedItems = new List<int>(oldItems);
			else
			{
				if (oldItems != null && newItems != null)
				{
					// Contains makes this quadratic in list length, and duplicates in one list are
					// kept in the output.
					removedItems = oldItems.Where(i => !newItems.Contains(i)).ToList();
					addedItems = newItems.Where(i => !oldItems.Contains(i)).ToList();
				}
			}
		}

		#endregion
	}
}
