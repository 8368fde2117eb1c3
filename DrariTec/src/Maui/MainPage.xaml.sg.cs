/*
 * Builds in code a list cell that shows a nickname and can also let the user edit it. Both the
 * label and the entry bind to "Nickname", and the entry's visibility follows
 * "IsHeaderTextEditable". The entry's return command comes from "TextBoxLostFocusCommand" on a
 * source object resolved by NamedSourceExtension, which receives a service provider from
 * CreateTemplateServices. That provider carries the cell's own name scope together with the page's
 * name scope.
 */
#nullable enable
using DrariTec.Utilities;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls.Xaml.Internals;
using Microsoft.Maui.Graphics;

namespace DrariTec.Maui
{
    public partial class MainPage : ContentPage
    {
        private ViewCell CreateNicknameCell()
        {
            // Each call creates a fresh name scope for its cell, so the "NicknameEntry" name
            // registered below lives in that cell's scope rather than the page's.
            var cell = new ViewCell { Height = 40d };
            var cellScope = new NameScope();
            NameScope.SetNameScope(cell, cellScope);

            // Star widths are proportional: 12 + 78 + 12 = 102 shares, so the middle column
            // holding the text gets 78/102, about 76% of the row width.
            var grid = new Grid
            {
                HeightRequest = 40d,
                BackgroundColor = Color.FromArgb("#141A22"),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(12d, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(78d, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(12d, GridUnitType.Star) },
                },
            };

            var highlightTrigger = new DataTrigger(typeof(Grid)) { Value = "true" };
            highlightTrigger.Setters.Add(new Setter
            {
                Property = VisualElement.BackgroundColorProperty,
                Value = Color.FromArgb("#1A00FF00"),
            });
            grid.Triggers.Add(highlightTrigger);

            var nicknameLabel = new Label
            {
                FontSize = 24d,
                TextColor = Colors.White,
                FontFamily = "Arial",
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
            };
            Grid.SetColumn(nicknameLabel, 1);
            nicknameLabel.SetBinding(Label.TextProperty, new Binding("Nickname"));
            grid.Children.Add(nicknameLabel);

            var nicknameEntry = new Entry
            {
                MaxLength = 24,
                FontSize = 24d,
                ReturnType = ReturnType.Done,
                TextColor = Colors.Black,
                BackgroundColor = Colors.White,
                FontFamily = "Arial",
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
            };
            ((INameScope)cellScope).RegisterName("NicknameEntry", nicknameEntry);
            // StyleId is filled only when unset, so any value already present is kept.
            if (nicknameEntry.StyleId == null)
            {
                nicknameEntry.StyleId = "NicknameEntry";
            }
            Grid.SetColumn(nicknameEntry, 1);
            nicknameEntry.SetBinding(Entry.TextProperty, new Binding("Nickname", BindingMode.TwoWay));
            // Losing focus is handled here, separately from the return command bound below.
            nicknameEntry.Unfocused += NicknameEntry_Unfocused;

            // The value-target objects run from the entry outward through the grid to the cell.
            object[] entryTargets = { nicknameEntry, grid, cell };
            // The binding's source is whatever the extension resolves for the name "DevPanelVM",
            // looked up with the cell's and the page's name scopes.
            object? devPanelSource = ((IMarkupExtension)new NamedSourceExtension { Source = "DevPanelVM" })
                .ProvideValue(CreateTemplateServices(entryTargets, Entry.ReturnCommandProperty, cellScope));
            nicknameEntry.SetBinding(Entry.ReturnCommandProperty, new Binding("TextBoxLostFocusCommand", source: devPanelSource));

            object? returnParameter = ((IMarkupExtension)new PrimativeExtension { Bool = true })
                .ProvideValue(CreateTemplateServices(entryTargets, Entry.ReturnCommandParameterProperty, cellScope));
            nicknameEntry.SetValue(Entry.ReturnCommandParameterProperty, returnParameter);

            // The label and entry share column 1, so this binding decides whether the edit box
            // appears in the same cell as the label.
            nicknameEntry.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsHeaderTextEditable"));
            grid.Children.Add(nicknameEntry);

            cell.View = grid;
            return cell;
        }

        /// <summary>
        /// One SimpleValueTargetProvider is registered under three service interfaces, so an
        /// extension gets the same targets, property, scopes and root page whichever service it
        /// asks for.
        /// </summary>
        private XamlServiceProvider CreateTemplateServices(object[] targets, object targetProperty, NameScope cellScope)
        {
            var valueTarget = new SimpleValueTargetProvider(
                targets,
                targetProperty,
                new INameScope[] { cellScope, NameScope.GetNameScope(this) },
                this);
            var services = new XamlServiceProvider();
            services.Add(typeof(IProvideValueTarget), valueTarget);
            services.Add(typeof(IReferenceProvider), valueTarget);
            services.Add(typeof(IRootObjectProvider), valueTarget);
            return services;
        }
    }
}
