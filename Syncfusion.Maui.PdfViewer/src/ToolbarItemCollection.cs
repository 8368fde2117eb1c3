using System;
using System.Collections.Generic;
using System.Linq;

namespace Syncfusion.Maui.PdfViewer
{
    /// <summary>
    /// Represents a collection of toolbar items associated with a <see cref="Toolbar"/>.
    /// Provides methods for adding, retrieving, and managing toolbar items dynamically.
    /// </summary>
    public class ToolbarItemCollection
    {
        /// <summary>
        /// Parent toolbar that mirrors items added through this collection; may be null, in which
        /// case only the list is updated.
        /// </summary>
        private Toolbar Toolbar;

        /// <summary>
        /// Gets the number of toolbar items in the collection. 
        /// This property is read-only and internally managed.
        /// </summary>
        public int Count { get; internal set; } = 0;

        /// <summary>
        /// Internal list storing toolbar items.
        /// </summary>
        internal List<ToolbarItem> toolbarItems { get; set; } = new List<ToolbarItem>();

        /// <summary>
        /// Next position handed out by Add and AddExistingItem; Insert neither reads nor advances
        /// it, so indexes assigned after an Insert can repeat.
        /// </summary>
        private int index = 0;

        /// <summary>
        /// Internal so that only a toolbar can create its own collection and receive the
        /// AddItemInToolbar calls.
        /// </summary>
        internal ToolbarItemCollection(Toolbar toolbar)
        {
            // Initializes the ToolbarItemCollection.
            this.Toolbar = toolbar;
        }

        /// <summary>
        /// Gets the toolbar item at the specified index.
        /// </summary>
        /// <param name="index">The index of the toolbar item.</param>
        /// <returns>The toolbar item at the specified index.</returns>
        public ToolbarItem this[int index]
        {
            // Throws ArgumentOutOfRangeException for an index outside 0..Count-1, as List does.
            get
            {
                // Retrieves the toolbar item at the given index.
                return toolbarItems[index];
            }
            // Replaces only the list entry; the view already shown in the toolbar is not swapped.
            set
            {
                // Sets the toolbar item at the given index.
                toolbarItems[index] = value;
            }
        }

        /// <summary>
        /// Adds a toolbar item to the collection and associates it with the parent toolbar.
        /// </summary>
        /// <param name="toolbarItem">The toolbar item to add.</param>
        public void Add(ToolbarItem toolbarItem)
        {
            // Adds a toolbar item to the collection.
            Count++;
            // Index follows call order, so three Adds give 0, 1 and 2 whatever the list already
            // holds.
            toolbarItem.Index = index;
            index++;
            toolbarItems.Add(toolbarItem);
            // Passing -1 tells the toolbar to append rather than insert at a position.
            this.Toolbar?.AddItemInToolbar(toolbarItem, -1);
        }

        /// <summary>
        /// Inserts a toolbar item at a specified position within the collection.
        /// </summary>
        /// <param name="index">The zero-based index at which the toolbar item should be inserted.</param>
        /// <param name="toolbarItem">The toolbar item to insert.</param>
        public void Insert(int index, ToolbarItem toolbarItem)
        {
            toolbarItem.Index = index;
            // Inserting at exactly toolbarItems.Count is allowed and appends, matching
            // List.Insert. An index past the end stores nothing and leaves Count as it is.
            if (toolbarItems.Count >= index)
            {
                Count++;
                toolbarItems.Insert(index, toolbarItem);
                this.Toolbar?.AddItemInToolbar(toolbarItem, index);
            }
        }

        /// <summary>
        /// Retrieves a toolbar item by its name.
        /// </summary>
        /// <param name="name">The name of the toolbar item to search for.</param>
        /// <returns>The toolbar item with the specified name, or <c>null</c> if not found.</returns>
        public ToolbarItem GetByName(string name)
        {
            // Returns the first toolbar item with the matching name.
            return toolbarItems?.FirstOrDefault(toolbar => toolbar?.Name == name);
        }

        /// <summary>
        /// Removes the specified toolbar item from the toolbar.
        /// </summary>
        /// <param name="toolbarItem">The toolbar item to remove.</param>
        public void Remove(ToolbarItem toolbarItem)
        {
            // Items without a view or not in this collection are ignored, leaving Count unchanged.
            if (toolbarItem?.View != null && toolbarItems.Contains(toolbarItem))
            {
                toolbarItems.Remove(toolbarItem);
                // The view is hidden, not detached from the toolbar.
                toolbarItem.View.IsVisible = false;
                Count--;
            }
        }
        /// <summary>
        /// For items whose view the toolbar has already placed itself; records them without calling
        /// AddItemInToolbar, so the view is not added twice.
        /// </summary>
        internal void AddExistingItem(ToolbarItem toolbarItem)
        {
            // Adds a toolbar item to the collection.
            Count++;
            toolbarItem.Index = index;
            index++;
            toolbarItems.Add(toolbarItem);
        }

    }
}
