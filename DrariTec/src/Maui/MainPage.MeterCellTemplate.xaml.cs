/*
 * Builds the visual tree of one list row for a meter in code: an icon, an editable nickname header
 * with status and connection icons, an info panel that can be shown or hidden, and an info tap
 * target. MeterCellTemplate keeps the owning page so that the page's event handlers and its
 * "imageConv" converter resource can be wired into each new cell. Every binding without an
 * explicit source resolves against the row item that becomes the cell's BindingContext.
 * TemplateServiceProvider gives NamedSourceExtension the target entry, its property and the root
 * page, so the "DevPanelVM" source can be resolved without XAML.
 */
using DrariTec.Utilities;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;

namespace DrariTec.Maui;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Holds only the page reference, so each call to LoadDataTemplate builds a brand-new ViewCell
    /// and rows share no views.
    /// </summary>
    private sealed class MeterCellTemplate
    {
        private readonly MainPage root;

        public MeterCellTemplate(MainPage root)
        {
            this.root = root;
        }

        /// <summary>
        /// Looks up the converter once, then assembles the cell from the outside in: the cell, a
        /// StackLayout, a three-column grid with its children, and a separator line.
        /// </summary>
        internal object LoadDataTemplate()
        {
            // Null when "imageConv" is in neither the page's nor the application's resources, in
            // which case the icon bindings pass their values through unconverted.
            IValueConverter imageConverter = FindConverter("imageConv");

            ViewCell viewCell = new ViewCell();
            // Each cell gets its own name scope, so the names NicknameEntry, hidden_panel and
            // InfoButton are registered once per cell rather than repeatedly in one shared scope.
            NameScope nameScope = new NameScope();
            NameScope.SetNameScope(viewCell, nameScope);
            // Matches the grid's HeightRequest of 80, so the row height and its content agree.
            viewCell.Height = 80.0;

            StackLayout cellLayout = new StackLayout
            {
                BackgroundColor = new Microsoft.Maui.Graphics.Color(58f / 255f, 64f / 255f, 74f / 255f)
            };

            Grid cellGrid = new Grid { HeightRequest = 80.0 };
            // Star weights 12:78:10 add up to 100, so a 400-unit-wide row gives columns of 48, 312
            // and 40.
            cellGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(12.0, GridUnitType.Star)));
            cellGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(78.0, GridUnitType.Star)));
            cellGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(10.0, GridUnitType.Star)));

            DataTrigger debugTrigger = new DataTrigger(typeof(Grid));
            debugTrigger.Value = "true";
            debugTrigger.Setters.Add(new Setter
            {
                Property = VisualElement.BackgroundColorProperty,
                Value = new Microsoft.Maui.Graphics.Color(0f, 1f, 0f, 0.101960786f)
            });
            cellGrid.Triggers.Add(debugTrigger);

            // meter icon
            FileImageSource meterIconSource = new FileImageSource();
            // The row's MeterIcon value goes through the converter before it becomes the image
            // file name.
            meterIconSource.SetBinding(FileImageSource.FileProperty, new Binding("MeterIcon", converter: imageConverter));
            Image meterIcon = new Image
            {
                WidthRequest = 35.0,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Source = meterIconSource
            };
            Grid.SetColumn(meterIcon, 0);
            cellGrid.Children.Add(meterIcon);

            // header
            Grid headerGrid = new Grid();
            Grid.SetColumn(headerGrid, 1);
            // Of 78 star units, the nickname gets 60 (about 77%) and each 6-unit column about
            // 7.7%; column 1 stays empty, and columns 2 and 3 hold the run-state and connection
            // icons.
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(60.0, GridUnitType.Star)));
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(6.0, GridUnitType.Star)));
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(6.0, GridUnitType.Star)));
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(6.0, GridUnitType.Star)));

            // The label and the entry share column 0; only the entry's visibility is bound, so the
            // entry, added later, draws over the label when IsHeaderTextEditable is true.
            Label nicknameLabel = new Label();
            Grid.SetColumn(nicknameLabel, 0);
            nicknameLabel.SetBinding(Label.TextProperty, new Binding("Nickname"));
            nicknameLabel.FontSize = 24.0;
            nicknameLabel.TextColor = Colors.White;
            nicknameLabel.FontFamily = "Arial";
            nicknameLabel.VerticalOptions = LayoutOptions.CenterAndExpand;
            nicknameLabel.HorizontalOptions = LayoutOptions.StartAndExpand;
            headerGrid.Children.Add(nicknameLabel);

            Entry nicknameEntry = new Entry();
            ((INameScope)nameScope).RegisterName("NicknameEntry", nicknameEntry);
            // Mirrors the name registered in the cell's scope.
            nicknameEntry.StyleId = "NicknameEntry";
            Grid.SetColumn(nicknameEntry, 0);
            nicknameEntry.Text = "";
            nicknameEntry.MaxLength = 24;
            nicknameEntry.FontSize = 24.0;
            // An edit can be committed in two ways: losing focus goes to the page's handler, and
            // pressing Done runs the bound return command.
            nicknameEntry.Unfocused += root.NicknameEntry_Unfocused;
            nicknameEntry.ReturnType = ReturnType.Done;
            // The resolved object becomes the binding source, so the return command comes from the
            // DevPanelVM source rather than from the row item.
            object devPanelSource = ProvideNamedSource("DevPanelVM", nicknameEntry, Entry.ReturnCommandProperty);
            nicknameEntry.SetBinding(Entry.ReturnCommandProperty, new Binding("TextBoxLostFocusCommandMobile", source: devPanelSource));
            // Binding to itself sends the entry's current text as the command parameter.
            nicknameEntry.SetBinding(Entry.ReturnCommandParameterProperty, new Binding("Text", source: RelativeBindingSource.Self));
            nicknameEntry.TextColor = Colors.Black;
            nicknameEntry.BackgroundColor = Colors.White;
            nicknameEntry.FontFamily = "Arial";
            nicknameEntry.VerticalOptions = LayoutOptions.CenterAndExpand;
            nicknameEntry.WidthRequest = 576.0;
            nicknameEntry.HorizontalOptions = LayoutOptions.StartAndExpand;
            nicknameEntry.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsHeaderTextEditable"));
            nicknameEntry.PropertyChanged += root.NicknameEntry_PropertyChanged;
            headerGrid.Children.Add(nicknameEntry);

            // status icon
            Image runStateIcon = new Image
            {
                WidthRequest = 20.0,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(runStateIcon, 2);
            // Both header icons are hidden while the row's IsOnline is false.
            runStateIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsOnline"));
            FileImageSource runStateSource = new FileImageSource();
            // Uses the same converter as the other icons, with the parameter "Run", on a path that
            // reaches through the row's Model.
            runStateSource.SetBinding(FileImageSource.FileProperty, new Binding("Model.MeterRunState", converter: imageConverter, converterParameter: "Run"));
            runStateIcon.Source = runStateSource;
            headerGrid.Children.Add(runStateIcon);

            // connection icon
            Image connectionIcon = new Image
            {
                WidthRequest = 25.0,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(connectionIcon, 3);
            connectionIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsOnline"));
            FileImageSource connectionIconSource = new FileImageSource();
            connectionIconSource.SetBinding(FileImageSource.FileProperty, new Binding("ConnectionIcon", converter: imageConverter));
            connectionIcon.Source = connectionIconSource;
            headerGrid.Children.Add(connectionIcon);

            cellGrid.Children.Add(headerGrid);

            // information panel
            StackLayout infoPanelLayout = new StackLayout { VerticalOptions = LayoutOptions.CenterAndExpand };
            // Shares cell column 1 with the header grid in a single row, so when
            // IsInfoPanelVisible is true the panel is laid over the header.
            Grid.SetColumn(infoPanelLayout, 1);

            Grid infoPanel = new Grid();
            ((INameScope)nameScope).RegisterName("hidden_panel", infoPanel);
            infoPanel.StyleId = "hidden_panel";
            Grid.SetColumn(infoPanel, 1);
            infoPanel.SetBinding(VisualElement.BackgroundColorProperty, new Binding("InfoPanelColor"));
            // Left inset of 5 and top and bottom insets of 10; no right inset.
            infoPanel.Padding = new Thickness(5.0, 10.0, 0.0, 10.0);
            infoPanel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsInfoPanelVisible"));
            // A 55:45 split; the three default row definitions are equal star rows.
            infoPanel.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(55.0, GridUnitType.Star)));
            infoPanel.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(45.0, GridUnitType.Star)));
            infoPanel.RowDefinitions.Add(new RowDefinition());
            infoPanel.RowDefinitions.Add(new RowDefinition());
            infoPanel.RowDefinitions.Add(new RowDefinition());

            // The four info blocks fill a 2x2 block in rows 0 and 1 and hide when the row is
            // offline; the host label in row 2, column 1 has no visibility binding and stays
            // shown.
            infoPanel.Children.Add(CreateInfoLabel("InfoBlock1", 0, 0, true));
            infoPanel.Children.Add(CreateInfoLabel("InfoBlock2", 1, 0, true));
            infoPanel.Children.Add(CreateInfoLabel("InfoBlock3", 0, 1, true));
            infoPanel.Children.Add(CreateInfoLabel("InfoBlock4", 1, 1, true));
            // host label
            infoPanel.Children.Add(CreateInfoLabel("Model.Connection.Host", 1, 2, false));

            infoPanelLayout.Children.Add(infoPanel);
            cellGrid.Children.Add(infoPanelLayout);

            // info tap area
            ContentView infoArea = new ContentView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetColumn(infoArea, 2);
            // Each view gets its own recognizer from CreateInfoTap, with the same parameter
            // binding and handler.
            infoArea.GestureRecognizers.Add(CreateInfoTap());
            cellGrid.Children.Add(infoArea);

            // info button
            Image infoButton = new Image();
            ((INameScope)nameScope).RegisterName("InfoButton", infoButton);
            infoButton.StyleId = "InfoButton";
            Grid.SetColumn(infoButton, 2);
            // A fixed file image with no binding, unlike the other icons.
            infoButton.Source = ImageSource.FromFile("circle_info.png");
            infoButton.WidthRequest = 30.0;
            infoButton.VerticalOptions = LayoutOptions.Center;
            infoButton.HorizontalOptions = LayoutOptions.Center;
            infoButton.IsVisible = true;
            infoButton.GestureRecognizers.Add(CreateInfoTap());
            cellGrid.Children.Add(infoButton);

            cellLayout.Children.Add(cellGrid);

            // A one-unit black line under the grid that separates rows.
            BoxView boxView = new BoxView
            {
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Fill,
                HeightRequest = 1.0,
                Color = new Microsoft.Maui.Graphics.Color(0f, 0f, 0f, 1f)
            };
            cellLayout.Children.Add(boxView);

            viewCell.View = cellLayout;

            return viewCell;
        }

        /// <summary>
        /// The binding path is relative to the row item; when bindVisibility is true the label is
        /// tied to IsOnline, otherwise it is always shown.
        /// </summary>
        private static Label CreateInfoLabel(string path, int column, int row, bool bindVisibility)
        {
            Label label = new Label();
            Grid.SetColumn(label, column);
            Grid.SetRow(label, row);
            label.SetBinding(Label.TextProperty, new Binding(path));
            label.TextColor = Colors.Black;
            label.FontFamily = "Arial";
            label.VerticalOptions = LayoutOptions.Center;
            if (bindVisibility)
            {
                label.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsOnline"));
            }
            return label;
        }

        private TapGestureRecognizer CreateInfoTap()
        {
            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
            // The path "." passes the whole row item as the parameter, so the page's Tapped
            // handler can tell which meter was tapped.
            tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            tapGestureRecognizer.Tapped += root.Info_OnTapped;
            return tapGestureRecognizer;
        }

        /// <summary>
        /// Checks page resources before application resources. The first key found wins: a
        /// non-converter "imageConv" on the page returns null without checking the application.
        /// </summary>
        private IValueConverter FindConverter(string key)
        {
            if (root.Resources != null && root.Resources.TryGetValue(key, out object value))
            {
                return value as IValueConverter;
            }
            if (Application.Current != null && Application.Current.Resources != null
                && Application.Current.Resources.TryGetValue(key, out value))
            {
                return value as IValueConverter;
            }
            return null;
        }

        private object ProvideNamedSource(string name, object targetObject, BindableProperty targetProperty)
        {
            NamedSourceExtension namedSourceExtension = new NamedSourceExtension();
            namedSourceExtension.Source = name;
            // The extension receives a provider that reports the entry and ReturnCommandProperty
            // as the target and the page as the root object.
            return ((IMarkupExtension)namedSourceExtension).ProvideValue(new TemplateServiceProvider(targetObject, targetProperty, root));
        }
    }

    /// <summary>
    /// A minimal service provider that carries the three values passed in when it is built and
    /// answers only the two interfaces it implements.
    /// </summary>
    private sealed class TemplateServiceProvider : IServiceProvider, IProvideValueTarget, IRootObjectProvider
    {
        public TemplateServiceProvider(object targetObject, object targetProperty, object rootObject)
        {
            TargetObject = targetObject;
            TargetProperty = targetProperty;
            RootObject = rootObject;
        }

        public object TargetObject { get; }

        public object TargetProperty { get; }

        public object RootObject { get; }

        public object GetService(Type serviceType)
        {
            // Any other requested service gets null, so a markup extension that needs further
            // services gets nothing from this provider.
            if (serviceType == typeof(IProvideValueTarget) || serviceType == typeof(IRootObjectProvider))
            {
                return this;
            }
            return null;
        }
    }
}
