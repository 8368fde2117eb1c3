using Microsoft.Maui.Controls;
using Syncfusion.Maui.ListView;

namespace DrariTec.Maui;

/// <summary>
/// The named elements InitializeComponent sets, and the template loaders InitializeComponent hands to the list's data templates: each builds the
/// content of its template from the page's own template parts. The list takes views, so a cell's
/// view is handed on.
/// </summary>
public partial class MainPage : ContentPage
{
    private MainPage MainPageView;
    private StackLayout DeviceListTop;
    private Label AppTitleVersion;
    private Image RefreshIcon;
    private Image VertDotsImage;
    private Label MetersText;
    private Image SortMetersIcon;
    private SfListView DeviceListView;
    private DataTemplate LeftSwipeTemplate;
    private DataTemplate RightSwipeTemplate;

    private abstract class TemplateLoader
    {
        internal MainPage root;
        internal object[] parentValues;

        internal abstract object LoadDataTemplate();
    }

    private sealed class SLMLegacyMeterHeaderItemLoader : TemplateLoader
    {
        internal override object LoadDataTemplate() => ((ViewCell)new MeterCellTemplate(root).LoadDataTemplate()).View;
    }

    private sealed class M831CMeterHeaderItemLoader : TemplateLoader
    {
        internal override object LoadDataTemplate() => ((ViewCell)new MeterCellTemplate(root).LoadDataTemplate()).View;
    }

    private sealed class BLEMeterHeaderItemLoader : TemplateLoader
    {
        internal override object LoadDataTemplate() => ((ViewCell)new MeterCellTemplate(root).LoadDataTemplate()).View;
    }

    private sealed class CollectionHeaderItemLoader : TemplateLoader
    {
        internal override object LoadDataTemplate() => root.CreateNicknameCell().View;
    }

    private sealed class ProjectHeaderItemLoader : TemplateLoader
    {
        internal override object LoadDataTemplate() => root.CreateNicknameCell().View;
    }

    /// <summary>The start swipe offers the nickname edit.</summary>
    private sealed class LeftSwipeTemplateLoader : TemplateLoader
    {
        internal override object LoadDataTemplate() => root.CreateNicknameEditTemplate().CreateContent();
    }

    /// <summary>The end swipe offers hiding the meter.</summary>
    private sealed class RightSwipeTemplateLoader : TemplateLoader
    {
        internal override object LoadDataTemplate() => root.CreateHideMeterTemplate().CreateContent();
    }
}
