/*
 * Supplies the item templates for the main page's device list: a factory for a nickname-edit
 * template and a selector that picks a meter or project template per item. The template is a
 * full-size blue header grid holding a centred edit image button wired to the page's nickname-edit
 * click handler. The selector activates each meter view model it inspects, then chooses a template
 * from the meter's tab type, connection and model. Items that match no case get the collection
 * template.
 */
using System.Net;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.MVVM;
using BrireTo.SDK.ObviRa.Interface;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using ReactiveUI;
using Syncfusion.Maui.ListView;
using Syncfusion.Maui.PdfViewer;
using static System.Net.WebRequestMethods;
using File = System.IO.File;

namespace DrariTec.Maui;

public partial class MainPage
{
    private DataTemplate CreateNicknameEditTemplate()
    {
        // The lambda runs each time the template is instantiated, so every list item gets its own
        // button, grids and click subscription.
        return new DataTemplate(() =>
        {
            var editButton = new ImageButton
            {
                BackgroundColor = Colors.Transparent,
                HeightRequest = 35,
                WidthRequest = 35,
                Source = ImageSource.FromFile("edit_white.png")
            };
            Grid.SetColumn(editButton, 0);
            Grid.SetRow(editButton, 0);
            editButton.Clicked += OnEditNicknameClicked;

            var buttonHolder = new Grid
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            buttonHolder.Children.Add(editButton);

            // The header fills the root grid, so the blue background spans the whole cell with the
            // button centred inside it.
            var header = new Grid
            {
                BackgroundColor = Color.FromArgb("#009EDA"),
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };
            Grid.SetColumn(header, 0);
            header.Children.Add(buttonHolder);

            var templateRoot = new Grid();
            templateRoot.Children.Add(header);
            return templateRoot;
        });
    }
}

public class DeviceItemTemplateSelector : DataTemplateSelector
{
    public DataTemplate CollectionItemTemplate { get; set; }
    public DataTemplate BLEMeterItemTemplate { get; set; }
    public DataTemplate M831CMeterItemTemplate { get; set; }
    public DataTemplate SLMLegacyMeterItemTemplate { get; set; }
    public DataTemplate ProjectItemTemplate { get; set; }

    protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
    {
        // Used for items that are neither meters nor projects, and for meters whose tab type is
        // not Meter.
        var template = CollectionItemTemplate;

        if (item is MeterViewModelBase meterVM)
        {
            // Activation runs on every selection of a meter item, before any template is chosen,
            // even if the default is returned.
            meterVM.Activator.Activate();
            // Order matters: a connected Spartan model wins first, an 831C comes next, and any
            // other instrument gets the legacy SLM template. Meters on other tabs keep the
            // default.
            if (meterVM.TabType == TabType.Meter && meterVM.Model.Connection != null &&
                meterVM.Model is ISpartanMeterModel sm0)
            {
                // The Spartan model is activated as well as the meter view model.
                template = BLEMeterItemTemplate;
                ((IActivatableViewModel)sm0).Activator.Activate();
            }
            else if (meterVM.TabType == TabType.Meter && meterVM.Model.MeterType ==
                     BrireTo.SDK.LorvaDex.Legacy.MeterType.M831C)
            {
                template = M831CMeterItemTemplate;
            }
            else if (meterVM.TabType == TabType.Meter)
            {
                template = SLMLegacyMeterItemTemplate;
            }
        }

        else if (item is ProjectTabViewModel projectVm)
        {
            template = ProjectItemTemplate;
        }

        return template;
    }
}
