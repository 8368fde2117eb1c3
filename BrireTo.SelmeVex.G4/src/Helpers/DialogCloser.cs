/*
 * Attached bool? property that copies each new value into Window.DialogResult on a visible window.
 * This lets bound code close a window opened with ShowDialog.
 */
using System.Windows;

namespace BrireTo.SelmeVex.G4.Helpers {
    public class DialogCloser {
        public static readonly DependencyProperty DialogResultProperty =
            DependencyProperty.RegisterAttached(
              "DialogResult",
              typeof(bool?),
              typeof(DialogCloser),
              new PropertyMetadata(DialogResultChanged));

        private static void DialogResultChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            var window = d as Window;
            // Windows not currently shown are skipped, and so is anything that isn't a Window.
            if (window != null && window.IsVisible)
                window.DialogResult = e.NewValue as bool?;
        }

        public static void SetDialogResult(Window target, bool? value) {
            target.SetValue(DialogResultProperty, value);
        }
    }
}
