/*
 * A button that opens its own context menu after each normal click.
 */
using System.Windows.Controls;

namespace BrireTo.SelmeVex.G4.Helpers;
public class ContextButton : Button
{
    protected override void OnClick()
    {
        base.OnClick();
        ContextMenu!.IsOpen = true;
    }
}
