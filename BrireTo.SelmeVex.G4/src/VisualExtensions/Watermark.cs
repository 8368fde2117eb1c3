/*
 * Draws grey italic placeholder text over a TextBox or PasswordBox while it is empty, driven by an
 * attached string property. Setting the property adds a Watermark adorner to the element's adorner
 * layer. If the element has no layer yet, adding the adorner waits until Loaded. Setting it again
 * on an element that already carries one clears the cached text and asks for a redraw. Each
 * adorner tracks text or password changes to toggle drawing. OnRender builds the text lazily and
 * shrinks the font so the text fits.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace BrireTo.SelmeVex.G4.VisualExtensions
{
  public class Watermark : Adorner
  {
    public static readonly DependencyProperty WatermarkProperty = DependencyProperty.RegisterAttached(
      "Watermark",
      typeof( string ),
      typeof( Watermark ),
      new PropertyMetadata( "", WatermarkChanged ) );
    public static void SetWatermark( DependencyObject obj, string value )
    {
      obj.SetValue( WatermarkProperty, value );
    }

    public static string GetWatermark( DependencyObject obj )
    {
      return ( string )obj.GetValue( WatermarkProperty );
    }
    private FormattedText _formattedText;
    private Control _control;
    /// <summary>
    /// Stays true for adorned elements that are neither TextBox nor PasswordBox.
    /// </summary>
    private bool _display = true;
    public Watermark( UIElement adornedElement ) : base( adornedElement )
    {
      // Lets clicks and focus reach the control underneath.
      IsHitTestVisible = false;
      if( adornedElement is TextBox tb )
      {
        tb.TextChanged += Tb_TextChanged;
        _display = string.IsNullOrEmpty( tb.Text );
      }
      else if( adornedElement is PasswordBox pb )
      {
        pb.PasswordChanged += Pb_PasswordChanged;
        _display = string.IsNullOrEmpty( pb.Password );
      }
      if( adornedElement is Control c )
      {
        // Stays null for non-Control elements, and then OnRender draws nothing.
        _control = c;
      }
    }

    private void Pb_PasswordChanged( object sender, RoutedEventArgs e )
    {
      _display = AdornedElement is PasswordBox pb && string.IsNullOrEmpty( pb.Password );
      InvalidateVisual();
    }
    private void Tb_TextChanged( object sender, TextChangedEventArgs e )
    {
      _display = AdornedElement is TextBox tb && string.IsNullOrEmpty( tb.Text );
      InvalidateVisual();
    }
    protected override void OnRender( DrawingContext drawingContext )
    {
      if( _display && _control != null )
      {
        string wm = GetWatermark( AdornedElement );
        // The cached text is rebuilt only on the first render or after WatermarkChanged clears it.
        if( _formattedText == null )
        {
          UpdateFormattedText( wm );
        }
        drawingContext.DrawText( _formattedText, new Point( _control.Padding.Left + 5, _control.Padding.Top ) );
      }
    }

    private void UpdateFormattedText( string wm )
    {
      if( AdornedElement is Control e )
      {
        double ratio = 1d;
        double compare = ratio;
        // The do-while runs the body at most five times, because the checks pass for 4, 3, 2 and
        // 1.
        int loops = 4;
        do
        {
          _formattedText = new FormattedText( wm, System.Globalization.CultureInfo.CurrentUICulture, e.FlowDirection,
                                             new Typeface( e.FontFamily, FontStyles.Italic, e.FontWeight, e.FontStretch ), e.FontSize * ratio,
                                             Brushes.LightGray, 1.25 );
          compare = ratio;
          // Font size 12, width 200 and text measuring 380 give 190/380 = 0.5, so the next pass
          // draws at size 6. At about 190 wide that yields 1.0 ≥ 0.5 and stops. Text that already
          // fits gives a ratio above 1 and keeps its full size.
          ratio = ( e.ActualWidth - 10 ) / _formattedText.Width;
          if( ratio >= compare )
            break;
        } while( loops-- > 0 );
      }
    }

    private static void WatermarkChanged( DependencyObject depObj, DependencyPropertyChangedEventArgs args )
    {
      if( depObj is UIElement element )
      {
        AdornerLayer layer = AdornerLayer.GetAdornerLayer( element );
        // Without an adorner layer, for example before the element is in a visual tree, the
        // watermark is added once the element has loaded.
        if( layer != null )
        {
          Adorner[] adorners = layer.GetAdorners( element );
          // GetAdorners returns null when the element has no adorners, hence the null-conditional
          // chain.
          if( ( adorners?.Where( a => a is Watermark ).Select( a => a as Watermark ) )?.FirstOrDefault() is Watermark wm )
          {
            wm.InvalidateVisual();
            wm._formattedText = null;
          }
          else
          {
            layer.Add( new Watermark( element ) );
          }
        }
        else if( element is FrameworkElement fe )
        {
          // Removing the handler first keeps repeated sets before load from subscribing twice.
          fe.Loaded -= Element_Loaded;
          fe.Loaded += Element_Loaded;
        }
      }
    }

    private static void Element_Loaded( object sender, RoutedEventArgs e )
    {
      FrameworkElement fe = ( FrameworkElement )sender;
      // Unsubscribing stops later Loaded events from adding more adorners.
      fe.Loaded -= Element_Loaded;
      // The arguments are unused, so empty ones are passed. If there is still no layer, this
      // subscribes again.
      WatermarkChanged( fe, new DependencyPropertyChangedEventArgs() );
    }
  }
}
