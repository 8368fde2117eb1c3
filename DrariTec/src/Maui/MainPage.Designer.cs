using DrariTec.Helpers;
using DrariTec.Utilities;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;
using Syncfusion.Maui.ListView;

namespace DrariTec.Maui
{
	public partial class MainPage : ContentPage
	{
		[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
		[global::System.Diagnostics.CodeAnalysis.MemberNotNull("MainPageView")]
		[global::System.Diagnostics.CodeAnalysis.MemberNotNull("DeviceListTop")]
		[global::System.Diagnostics.CodeAnalysis.MemberNotNull("AppTitleVersion")]
		[global::System.Diagnostics.CodeAnalysis.MemberNotNull("RefreshIcon")]
		[global::System.Diagnostics.CodeAnalysis.MemberNotNull("VertDotsImage")]
		[global::System.Diagnostics.CodeAnalysis.MemberNotNull("MetersText")]
		[global::System.Diagnostics.CodeAnalysis.MemberNotNull("SortMetersIcon")]
		[global::System.Diagnostics.CodeAnalysis.MemberNotNull("DeviceListView")]
		[global::System.Diagnostics.CodeAnalysis.MemberNotNull("LeftSwipeTemplate")]
		[global::System.Diagnostics.CodeAnalysis.MemberNotNull("RightSwipeTemplate")]
		private void InitializeComponent()
		{
			var imageConv = new ImagePathConverter();
			var resources = new ResourceDictionary();

			var slmLegacyMeterHeaderItemTemplate = new DataTemplate();
			var m831CMeterHeaderItemTemplate = new DataTemplate();
			var bleMeterHeaderItemTemplate = new DataTemplate();
			var collectionHeaderItemTemplate = new DataTemplate();
			var projectHeaderItemTemplate = new DataTemplate();
			var deviceItemTemplateSelector = new DeviceItemTemplateSelector();

			var deviceListTop = new StackLayout();
			var topSpacer = new BoxView();
			var titleGrid = new Grid();
			var addDeviceTap = new TapGestureRecognizer();
			var addDeviceSource = new FileImageSource();
			var addDeviceImage = new Image();
			var appTitleVersion = new Label();
			var refreshTap = new TapGestureRecognizer();
			var refreshIcon = new Image();
			var appSettingsTap = new TapGestureRecognizer();
			var vertDotsImage = new Image();
			var appSettingsView = new ContentView();
			var separator = new BoxView();
			var metersGrid = new Grid();
			var metersTrigger = new DataTrigger(typeof(Grid));
			var metersTriggerSetter = new Setter();
			var metersText = new Label();
			var sortMetersTap = new TapGestureRecognizer();
			var sortMetersSource = new FileImageSource();
			var sortMetersIcon = new Image();
			var leftSwipeTemplate = new DataTemplate();
			var rightSwipeTemplate = new DataTemplate();
			var deviceListView = new SfListView();

			INameScope nameScope = NameScope.GetNameScope(this) ?? new NameScope();
			NameScope.SetNameScope(this, nameScope);
			nameScope.RegisterName("MainPageView", this);
			StyleId ??= "MainPageView";
			nameScope.RegisterName("DeviceListTop", deviceListTop);
			deviceListTop.StyleId ??= "DeviceListTop";
			nameScope.RegisterName("AppTitleVersion", appTitleVersion);
			appTitleVersion.StyleId ??= "AppTitleVersion";
			nameScope.RegisterName("RefreshIcon", refreshIcon);
			refreshIcon.StyleId ??= "RefreshIcon";
			nameScope.RegisterName("VertDotsImage", vertDotsImage);
			vertDotsImage.StyleId ??= "VertDotsImage";
			nameScope.RegisterName("MetersText", metersText);
			metersText.StyleId ??= "MetersText";
			nameScope.RegisterName("SortMetersIcon", sortMetersIcon);
			sortMetersIcon.StyleId ??= "SortMetersIcon";
			nameScope.RegisterName("DeviceListView", deviceListView);
			deviceListView.StyleId ??= "DeviceListView";
			nameScope.RegisterName("LeftSwipeTemplate", leftSwipeTemplate);
			nameScope.RegisterName("RightSwipeTemplate", rightSwipeTemplate);

			MainPageView = this;
			DeviceListTop = deviceListTop;
			AppTitleVersion = appTitleVersion;
			RefreshIcon = refreshIcon;
			VertDotsImage = vertDotsImage;
			MetersText = metersText;
			SortMetersIcon = sortMetersIcon;
			DeviceListView = deviceListView;
			LeftSwipeTemplate = leftSwipeTemplate;
			RightSwipeTemplate = rightSwipeTemplate;

			Resources = resources;
			resources.Add("imageConv", imageConv);

			var slmLegacyLoader = new SLMLegacyMeterHeaderItemLoader { root = this, parentValues = new object[] { slmLegacyMeterHeaderItemTemplate, resources, this } };
			slmLegacyMeterHeaderItemTemplate.LoadTemplate = slmLegacyLoader.LoadDataTemplate;
			resources.Add("SLMLegacyMeterHeaderItemTemplate", slmLegacyMeterHeaderItemTemplate);

			var m831CLoader = new M831CMeterHeaderItemLoader { root = this, parentValues = new object[] { m831CMeterHeaderItemTemplate, resources, this } };
			m831CMeterHeaderItemTemplate.LoadTemplate = m831CLoader.LoadDataTemplate;
			resources.Add("M831CMeterHeaderItemTemplate", m831CMeterHeaderItemTemplate);

			var bleLoader = new BLEMeterHeaderItemLoader { root = this, parentValues = new object[] { bleMeterHeaderItemTemplate, resources, this } };
			bleMeterHeaderItemTemplate.LoadTemplate = bleLoader.LoadDataTemplate;
			resources.Add("BLEMeterHeaderItemTemplate", bleMeterHeaderItemTemplate);

			var collectionLoader = new CollectionHeaderItemLoader { root = this, parentValues = new object[] { collectionHeaderItemTemplate, resources, this } };
			collectionHeaderItemTemplate.LoadTemplate = collectionLoader.LoadDataTemplate;
			resources.Add("CollectionHeaderItemTemplate", collectionHeaderItemTemplate);

			var projectLoader = new ProjectHeaderItemLoader { root = this, parentValues = new object[] { projectHeaderItemTemplate, resources, this } };
			projectHeaderItemTemplate.LoadTemplate = projectLoader.LoadDataTemplate;
			resources.Add("ProjectHeaderItemTemplate", projectHeaderItemTemplate);

			deviceItemTemplateSelector.M831CMeterItemTemplate = m831CMeterHeaderItemTemplate;
			deviceItemTemplateSelector.SLMLegacyMeterItemTemplate = slmLegacyMeterHeaderItemTemplate;
			deviceItemTemplateSelector.BLEMeterItemTemplate = bleMeterHeaderItemTemplate;
			deviceItemTemplateSelector.CollectionItemTemplate = collectionHeaderItemTemplate;
			deviceItemTemplateSelector.ProjectItemTemplate = projectHeaderItemTemplate;
			resources.Add("deviceItemTemplateSelector", deviceItemTemplateSelector);

			SetValue(global::Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page.UseSafeAreaProperty, true);
			BackgroundColor = new Color(0.22745098f, 0.2509804f, 0.2901961f, 1f);
			Resources = resources;

			deviceListTop.Spacing = 0d;
			deviceListTop.Padding = new Thickness(0d);
			deviceListTop.VerticalOptions = LayoutOptions.FillAndExpand;

			topSpacer.Color = new Color(0.22745098f, 0.2509804f, 0.2901961f, 1f);
			topSpacer.HorizontalOptions = LayoutOptions.Fill;
			topSpacer.HeightRequest = 0d;
			deviceListTop.Children.Add(topSpacer);

			titleGrid.ColumnSpacing = 0d;
			titleGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(10d, GridUnitType.Star)));
			titleGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(10d, GridUnitType.Star)));
			titleGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(60d, GridUnitType.Star)));
			titleGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(8d, GridUnitType.Star)));
			titleGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(12d, GridUnitType.Star)));
			titleGrid.RowDefinitions.Add(new RowDefinition(new GridLength(30d)));

			Grid.SetRow(addDeviceImage, 0);
			Grid.SetColumn(addDeviceImage, 0);
			addDeviceImage.WidthRequest = 20d;
			addDeviceImage.VerticalOptions = LayoutOptions.Center;
			addDeviceImage.HorizontalOptions = LayoutOptions.Center;
			addDeviceTap.Tapped += AddDeviceTapped;
			addDeviceImage.GestureRecognizers.Add(addDeviceTap);
			addDeviceSource.File = "add_new.png";
			addDeviceImage.Source = addDeviceSource;
			titleGrid.Children.Add(addDeviceImage);

			Grid.SetRow(appTitleVersion, 0);
			Grid.SetColumn(appTitleVersion, 2);
			appTitleVersion.Text = "BrireTo Atlas";
			appTitleVersion.TextColor = Colors.White;
			appTitleVersion.FontFamily = "Arial";
			appTitleVersion.FontSize = Device.GetNamedSize(NamedSize.Small, appTitleVersion.GetType());
			appTitleVersion.VerticalOptions = LayoutOptions.Center;
			appTitleVersion.HorizontalOptions = LayoutOptions.Center;
			titleGrid.Children.Add(appTitleVersion);

			Grid.SetRow(refreshIcon, 0);
			Grid.SetColumn(refreshIcon, 3);
			refreshIcon.Source = ImageSource.FromFile("refresh.png");
			refreshIcon.WidthRequest = 24d;
			refreshIcon.HorizontalOptions = LayoutOptions.Fill;
			refreshIcon.VerticalOptions = LayoutOptions.Start;
			refreshTap.Tapped += RefreshListTapped;
			refreshIcon.GestureRecognizers.Add(refreshTap);
			titleGrid.Children.Add(refreshIcon);

			Grid.SetRow(appSettingsView, 0);
			Grid.SetColumn(appSettingsView, 4);
			appSettingsTap.Tapped += AppSettingsTapped;
			appSettingsView.GestureRecognizers.Add(appSettingsTap);
			vertDotsImage.Source = ImageSource.FromFile("vert_dots.png");
			vertDotsImage.WidthRequest = 24d;
			vertDotsImage.Margin = new Thickness(0d, 0d, 8d, 3d);
			appSettingsView.Content = vertDotsImage;
			titleGrid.Children.Add(appSettingsView);
			deviceListTop.Children.Add(titleGrid);

			separator.Color = new Color(0.4745098f, 0.4745098f, 0.4745098f, 1f);
			separator.HorizontalOptions = LayoutOptions.Fill;
			separator.HeightRequest = 1d;
			deviceListTop.Children.Add(separator);

			metersGrid.HeightRequest = 50d;
			metersGrid.BackgroundColor = new Color(0.078431375f, 0.101960786f, 0.13333334f, 1f);
			metersGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(12d, GridUnitType.Star)));
			metersGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(78d, GridUnitType.Star)));
			metersGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(12d, GridUnitType.Star)));
			metersTrigger.Value = "true";
			metersTriggerSetter.Property = VisualElement.BackgroundColorProperty;
			metersTriggerSetter.Value = Color.FromArgb("#1A00FF00");
			metersTrigger.Setters.Add(metersTriggerSetter);
			metersGrid.Triggers.Add(metersTrigger);

			Grid.SetColumn(metersText, 1);
			var metersTranslation = new TranslateExtension { Text = "GIDS_meters" };
			metersText.SetValue(Label.TextProperty, metersTranslation.ProvideValue(null));
			metersText.FontSize = 24d;
			metersText.TextColor = Colors.White;
			metersText.FontFamily = "Arial";
			metersText.VerticalOptions = LayoutOptions.CenterAndExpand;
			metersText.HorizontalOptions = LayoutOptions.CenterAndExpand;
			metersGrid.Children.Add(metersText);

			Grid.SetColumn(sortMetersIcon, 2);
			sortMetersIcon.WidthRequest = 30d;
			sortMetersIcon.VerticalOptions = LayoutOptions.Center;
			sortMetersIcon.HorizontalOptions = LayoutOptions.Center;
			sortMetersTap.Tapped += SortMeters_Tapped;
			sortMetersTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
			sortMetersIcon.GestureRecognizers.Add(sortMetersTap);
			sortMetersSource.File = "sort_ascending_wf.png";
			sortMetersIcon.Source = sortMetersSource;
			metersGrid.Children.Add(sortMetersIcon);
			deviceListTop.Children.Add(metersGrid);

			deviceListView.AutomationId = "MeterList";
			deviceListView.BackgroundColor = new Color(0.22745098f, 0.2509804f, 0.2901961f, 1f);
			deviceListView.SetBinding(SfListView.ItemsSourceProperty, new Binding("FlatTabHeaderList"));
			deviceListView.DragStartMode = DragStartMode.OnHold;
			deviceListView.SetBinding(BindableObject.BindingContextProperty, new Binding("devicePanelViewModel"));
			deviceListView.VerticalOptions = LayoutOptions.Fill;
			deviceListView.AutoFitMode = AutoFitMode.Height;
			deviceListView.AllowSwiping = true;
			deviceListView.ItemTemplate = deviceItemTemplateSelector;
			deviceListView.ItemTapped += MeterList_ItemTapped;
			deviceListView.ItemDragging += ListView_ItemDragging;
			deviceListView.ItemDoubleTapped += MeterList_ItemDoubleTapped;

			var leftSwipeLoader = new LeftSwipeTemplateLoader { root = this, parentValues = new object[] { leftSwipeTemplate, deviceListView, deviceListTop, this } };
			leftSwipeTemplate.LoadTemplate = leftSwipeLoader.LoadDataTemplate;
			deviceListView.StartSwipeTemplate = leftSwipeTemplate;

			var rightSwipeLoader = new RightSwipeTemplateLoader { root = this, parentValues = new object[] { rightSwipeTemplate, deviceListView, deviceListTop, this } };
			rightSwipeTemplate.LoadTemplate = rightSwipeLoader.LoadDataTemplate;
			deviceListView.EndSwipeTemplate = rightSwipeTemplate;

			deviceListTop.Children.Add(deviceListView);
			Content = deviceListTop;
		}
	}
}
