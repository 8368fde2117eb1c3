/*
 * When triggered, finds the tab panel in the target TabControlExt's template and its next,
 * previous and menu buttons, paints the next and previous arrow paths grey, and hooks hover
 * handlers that turn those arrows and the menu button's path red while the mouse is directly over
 * them and grey otherwise. It then hides the close button of each tab whose item is a
 * BaseViewModel with IsNewTab set. Any exception, such as one from a template part that is not
 * found, is caught and ignored, so steps already done stay in effect.
 */
using Microsoft.Xaml.Behaviors;
using Syncfusion.Windows.Tools.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BrireTo.SelmeVex.G4.Helpers;

public class TabControlLoadedAction : TargetedTriggerAction<TabControlExt>
{
    /// <summary>
    /// These button fields are filled on each Invoke; the menu button field is read again inside
    /// its hover handler whenever the mouse state changes.
    /// </summary>
    private Button Part_NextButton;
    private Button Part_PrevButton;
    private System.Windows.Controls.Primitives.ToggleButton PART_ToggleButton;

    protected override void Invoke(object parameter)
    {
        try
        {
            TabControlExt tbControl = this.TargetObject as TabControlExt;

            // Get the instance of the TabPanelAdv
            TabPanelAdv tabPanel = tbControl.Template.FindName("PART_TabPanel", tbControl) as TabPanelAdv;
            if (tabPanel != null)
            {
                // Get the instance of the Scroll next/previous buttons
                this.Part_NextButton = tabPanel.Template.FindName("PART_NextTab", tabPanel) as Button;
                this.Part_PrevButton = tabPanel.Template.FindName("PART_PrevTab", tabPanel) as Button;
                this.PART_ToggleButton = tabPanel.Template.FindName("PART_MenuButton", tabPanel) as System.Windows.Controls.Primitives.ToggleButton;

                Path nextBtnPath = this.Part_NextButton.Template.FindName("PART_Path1", this.Part_NextButton) as Path;
                Path prevBtnPath = this.Part_PrevButton.Template.FindName("PART_Path1", this.Part_PrevButton) as Path;

                // Starting grey matches the false case of the hover handlers below.
                if (nextBtnPath != null)
                {
                    nextBtnPath.Fill = Brushes.Gray;
                }
                if (prevBtnPath != null)
                {
                    prevBtnPath.Fill = Brushes.Gray;
                }

                // NewValue carries the new IsMouseDirectlyOver value as a boxed bool: true paints
                // red, false restores grey.
                this.Part_NextButton.IsMouseDirectlyOverChanged += (s, e) =>
                {
                    if (nextBtnPath != null)
                    {
                        nextBtnPath.Fill = ((bool)e.NewValue == true) ? Brushes.Red : Brushes.Gray;
                    }
                };

                if (this.PART_ToggleButton != null)
                {
                    this.PART_ToggleButton.IsMouseDirectlyOverChanged += (s, e) =>
                    {
                        // The path is looked up on every hover change rather than once, unlike the
                        // arrow paths captured above.
                        Path pathButton = this.PART_ToggleButton.Template.FindName("pathButton", this.PART_ToggleButton) as Path;
                        if (pathButton != null)
                        {
                            pathButton.Fill = ((bool)e.NewValue == true) ? Brushes.Red : Brushes.Gray;
                        }
                    };
                }

                this.Part_PrevButton.IsMouseDirectlyOverChanged += (s, e) =>
                {
                    if (prevBtnPath != null)
                    {
                        prevBtnPath.Fill = ((bool)e.NewValue == true) ? Brushes.Red : Brushes.Gray;
                    }
                };

                // ContainerFromItem returns null for an item whose tab container has not been
                // generated, and such items are skipped.
                foreach (var item in tbControl.Items)
                {
                    if (item is ViewModels.BaseViewModel && (item as ViewModels.BaseViewModel).IsNewTab == true)
                    {
                        TabItemExt tbControlItem = tbControl.ItemContainerGenerator.ContainerFromItem(item as ViewModels.BaseViewModel) as TabItemExt;
                        if (tbControlItem != null)
                        {
                            var closeButton = tbControlItem.Template.FindName("PART_CloseButton", tbControlItem) as System.Windows.Controls.Primitives.ToggleButton;

                            closeButton.Visibility = Visibility.Collapsed;
                        }
                    }
                }
            }
        }
        catch
        {
        }
    }
}
