/*
 * Builds the item template for a hide-meter button: each instance nests an image button in a
 * centred grid on a coloured, fill-stretched grid, and clicks go to the page's OnHideMeterClicked.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace DrariTec.Maui;

public partial class MainPage : ContentPage
{
    private DataTemplate CreateHideMeterTemplate()
    {
        // The factory runs once per realized item, so each item gets its own element tree and its
        // own Clicked subscription.
        return new DataTemplate(() =>
        {
            var imageButton = new ImageButton();
            var grid = new global::Microsoft.Maui.Controls.Grid();
            var grid1 = new global::Microsoft.Maui.Controls.Grid();
            var grid2 = new global::Microsoft.Maui.Controls.Grid();
            // Colour components are floats in the 0–1 range; alpha 1 makes it opaque.
            grid1.SetValue(VisualElement.BackgroundColorProperty, new global::Microsoft.Maui.Graphics.Color(
                0.95686275f,
                0.24705882f,
                0.35686275f,
                1f));
            grid1.SetValue(View.HorizontalOptionsProperty, LayoutOptions.Fill);
            grid1.SetValue(View.VerticalOptionsProperty, LayoutOptions.Fill);
            grid1.SetValue(Microsoft.Maui.Controls.Grid.ColumnProperty, 0);
            grid.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
            grid.SetValue(View.HorizontalOptionsProperty, LayoutOptions.Center);
            imageButton.SetValue(Microsoft.Maui.Controls.Grid.ColumnProperty, 0);
            imageButton.SetValue(Microsoft.Maui.Controls.Grid.RowProperty, 0);
            // A transparent button background lets grid1's colour show behind the image.
            imageButton.SetValue(VisualElement.BackgroundColorProperty, Colors.Transparent);
            imageButton.SetValue(VisualElement.HeightRequestProperty, 35.0);
            imageButton.SetValue(VisualElement.WidthRequestProperty, 100.0);
            imageButton.SetValue(global::Microsoft.Maui.Controls.ImageButton.SourceProperty,
                ImageSource.FromFile("hide_white.png"));
            imageButton.Clicked += OnHideMeterClicked;
            // The nesting order is grid2, then grid1, then grid, then the button, and grid2 is
            // returned as the template root.
            grid.Children.Add(imageButton);
            grid1.Children.Add(grid);
            grid2.Children.Add(grid1);
            return grid2;
        });
    }
}
