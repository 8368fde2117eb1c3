using BrireTo.SDK.LorvaDex.Interface;
using CommunityToolkit.Mvvm.DependencyInjection;

namespace DrariTec.Views;

/// <summary>
/// Adds a meter reached over TCP/IP by its host and port: the entry is monitored as a fixed site
/// under the nickname given, and the page closes. An empty host or a port that is not a number
/// keeps the page open.
/// </summary>
public class AddMeterPage : ContentPage
{
    private readonly Entry _host = new() { Placeholder = "Host", Keyboard = Keyboard.Url };
    private readonly Entry _port = new() { Text = "80", Keyboard = Keyboard.Numeric };
    private readonly Entry _nickname = new() { Placeholder = "Nickname", MaxLength = 24 };
    private readonly Switch _secure = new();

    public AddMeterPage()
    {
        Title = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_AddNewTCPIPMeter;
        var add = new Button { Text = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_ADDMETER };
        add.Clicked += async (s, e) => await AddMeter();
        var cancel = new Button { Text = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_CANCEL };
        cancel.Clicked += async (s, e) => await Navigation.PopAsync();
        Content = new VerticalStackLayout
        {
            Padding = 20,
            Spacing = 10,
            Children =
            {
                _host, _port, _nickname,
                new HorizontalStackLayout { Spacing = 10, Children = { new Label { Text = BrireTo.SDK.MimeMex.Properties.Resources.GIDS_SECURE }, _secure } },
                new HorizontalStackLayout { Spacing = 10, Children = { add, cancel } },
            },
        };
    }

    /// <summary>
    /// Opened from the meter list with its device panel; the meter is added the same way.
    /// </summary>
    public AddMeterPage(object devicePanelViewModel) : this()
    {
    }

    public async Task<int> AddMeter()
    {
        var host = _host.Text?.Trim();
        if (string.IsNullOrEmpty(host) || !ushort.TryParse(_port.Text, out var port))
            return 0;
        var connectionService = Ioc.Default.GetService<IConnectionService>();
        var id = await connectionService.AddToMonitoring(host, port, _secure.IsToggled, 0, true, _nickname.Text ?? string.Empty);
        await Navigation.PopAsync();
        return id;
    }
}
