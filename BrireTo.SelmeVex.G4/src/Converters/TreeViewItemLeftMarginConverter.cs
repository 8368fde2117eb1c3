using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace BrireTo.SelmeVex.G4.Converters
{
    public class TreeViewItemLeftMarginConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A lot of digging in the debugger ended me up here:
            // The parent of the ItemsPresenter is the container that contains the
            // expand arrow, image, and text.
            var tvi = (TreeViewItem)value;
            // A null value skips the grid adjustment but still returns a zero margin.
            if (tvi != null)
            {
                // Assumes the template defines an element named ItemsHost; FindName returns null
                // otherwise and the column change is skipped.
                var itemsPresenter = (ItemsPresenter)tvi.Template.FindName("ItemsHost", tvi);
                if (itemsPresenter != null)
                {
                    // The reason for this is the grid cell where the items are added,
                    // is the same as the cell that contains the expand arrow.
                    // By setting the grid to span one column, will prevent the
                    // items from being rendered over the top of the expand arrow.
                    Grid.SetColumn(itemsPresenter, 0);
                }
            }

            // return the margin based on how we set the Grid column span above
            return new Thickness(
                0.0,
                0.0,
                0.0,
                0.0
                );
        }

        // Leave alone, we don't need it
        public object ConvertBack(object value
            , Type targetType
            , object parameter
            , CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
