/*
 * Provides an attached IsHidden flag that hides an element only inside a designer. Setting it to
 * true in design mode scales the element to zero size, and setting it back to false removes that
 * transform. At runtime the change handler returns at once, so the flag has no visible effect.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace BrireTo.SelmeVex.G4.Helpers;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
public static class DesignModeTool
{
  public static readonly DependencyProperty IsHiddenProperty =
      DependencyProperty.RegisterAttached("IsHidden", typeof(bool), typeof(DesignModeTool),
      new FrameworkPropertyMetadata(false, OnIsHiddenChanged));

  public static void SetIsHidden(FrameworkElement element, bool value)
    => element.SetValue(IsHiddenProperty, value);

  public static bool GetIsHidden(FrameworkElement element)
    => (bool)element.GetValue(IsHiddenProperty);

  private static void OnIsHiddenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
  {
    if (!DesignerProperties.GetIsInDesignMode(d))
      return;

    var fe = (FrameworkElement)d;
    // This assigns RenderTransform outright, so any transform already set on the element is
    // replaced.
    fe.RenderTransform = (bool)e.NewValue ? new ScaleTransform(0, 0) : null;
  }
}
