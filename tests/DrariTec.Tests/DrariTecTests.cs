/*
 * Drives the app's code end to end under MauiHost, which supplies a main thread, temporary app
 * folders and the services in Ioc.Default. Web view tests feed bridge messages into
 * OnMessageReceived and read back the scripts that a ScriptRecorder handler captures in place of
 * running them. The meter tests run stub meters on loopback addresses and follow them through the
 * connection service into the main page's device panel. Ioc singletons, the main page and the app
 * folders are shared by every test, so tests that change them reset them afterwards.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LorvaDex.Legacy;
using DrariTec.Connection;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SelmeVex.HybridWebView;
using CommunityToolkit.Mvvm.DependencyInjection;
using DrariTec.Maui.Platforms.Android;
using DrariTec.Maui.Utilities;
using DrariTec.Utilities;
using Newtonsoft.Json.Linq;
using BrireTo.Models;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using DrariTec.ViewModels;
using DrariTec.Views;
using DrariTec.Helpers;
using Microsoft.Maui.Controls;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.ObviRa.Models;

namespace DrariTec.Tests;

public class DrariTecTests
{
    /// <summary>
    /// MauiHost.Start is empty, but calling it runs MauiHost's static initializer first, so the
    /// dispatcher, file system and Ioc services exist before any test body runs.
    /// </summary>
    public DrariTecTests() => MauiHost.Start();

    [Fact]
    public async Task PageScriptSavesPdfThroughBridge()
    {
        var web = new LdWebView();
        var recorder = new ScriptRecorder();
        // With the recorder as handler, each script the view would evaluate is stored in its
        // Scripts list instead of reaching a platform view.
        web.Handler = recorder;
        web.InjectObjectIntoJavascript("pdfBridge", new MobilePDFBridge(Ioc.Default.GetService<IPersistenceManager>()));

        var pdf = "%PDF-1.4 report"u8.ToArray();
        // __target picks the injected object and __key its method. The promise key is __key
        // followed by __keyid, so SavePDF2 with id 7 gives "SavePDF27".
        web.OnMessageReceived(new JObject
        {
            ["__key"] = "SavePDF2", ["__target"] = "pdfBridge", ["__keyid"] = 7,
            ["body"] = Convert.ToBase64String(pdf), ["name"] = "report.pdf", ["silent"] = true,
        }.ToString());

        var resolve = await recorder.WaitFor("window.p_resolve[\"SavePDF27\"]");
        // The bridge is expected to save under AppDataDirectory, which TempFileSystem maps to
        // Root/data.
        var saved = Path.Combine(MauiHost.Root, "data", "report.pdf");
        Assert.Equal(pdf, File.ReadAllBytes(saved));
        Assert.Contains("report.pdf", resolve);

        // A bridged method's text or true/false reaches its promise as a JSON literal.
        web.InjectObjectIntoJavascript("themeManager", new ThemeManager(Ioc.Default.GetService<IPersistenceManager>()));
        // A null rooms source is expected to make IsRoomsDataAvailable resolve false.
        web.InjectObjectIntoJavascript("rooms", new RoomsFileData(null));
        web.OnMessageReceived(new JObject { ["__key"] = "GetTheme", ["__target"] = "themeManager", ["__keyid"] = 8 }.ToString());
        web.OnMessageReceived(new JObject { ["__key"] = "IsRoomsDataAvailable", ["__target"] = "rooms", ["__keyid"] = 9 }.ToString());
        // A text result is quoted ("Dark"), while a bool is written bare (false).
        Assert.Contains("window.p_resolve[\"GetTheme8\"](\"Dark\");", await recorder.WaitFor("window.p_resolve[\"GetTheme8\"]"));
        Assert.Contains("window.p_resolve[\"IsRoomsDataAvailable9\"](false);", await recorder.WaitFor("window.p_resolve[\"IsRoomsDataAvailable9\"]"));
    }

    [Fact]
    public async Task LanguageChangeLocalizesPages()
    {
        // Package is the folder TempFileSystem serves app package files from. Each locale table
        // line has the form KEY, "text".
        Directory.CreateDirectory(Path.Combine(MauiHost.Package, "locale"));
        File.WriteAllText(Path.Combine(MauiHost.Package, "locale", "Strings_en-US.h"), "IDS_TITLE, \"Meters\"\nIDS_BACK, \"Back\"\n");
        File.WriteAllText(Path.Combine(MauiHost.Package, "locale", "Strings_de-DE.h"), "IDS_TITLE, \"Messgeräte\"\n");
        File.WriteAllText(Path.Combine(MauiHost.Package, "page.html"), "<h1>IDS_TITLE</h1><a>IDS_BACK</a>");
        var localizer = new LocalizerDroid();
        try
        {
            localizer.SetCurrentLanguage("de-DE");
            // Loading the language is awaited by polling, up to 100 × 20 ms = 2 s, until Languages
            // lists de-DE.
            for (int i = 0; i < 100 && !localizer.Languages.Contains("de-DE"); i++)
                await Task.Delay(20);

            var output = localizer.Localize("page.html", Path.Combine(localizer.GetLocalizedFilePath(), "page.html"));
            Assert.Equal("de-DE", File.ReadAllText(localizer.AppLangFile));
            // IDS_TITLE comes from the German table. IDS_BACK has no German entry, so the expected
            // text falls back to the en-US "Back".
            Assert.Equal("<h1>Messgeräte</h1><a>Back</a>", File.ReadAllText(output));

            // A language whose table is empty never loads: no empty page is left as its localized copy.
            File.WriteAllText(Path.Combine(MauiHost.Package, "locale", "Strings_fr-FR.h"), "");
            localizer.SetCurrentLanguage("fr-FR");
            var frPage = Path.Combine(localizer.GetLocalizedFilePath(), "page.html");
            localizer.Localize("page.html", frPage);
            Assert.False(File.Exists(frPage));
        }
        finally
        {
            // The chosen language is written to AppLangFile, so it is reset here even when an
            // assertion fails.
            localizer.SetCurrentLanguage("dev");
        }
    }

    [Fact]
    public void ClearingTrustedCertificatesForgetsThem()
    {
        var certs = new TrustedCerts();
        certs.AddTrustedCert([1, 2, 3]);
        Assert.True(certs.IsInList([1, 2, 3]));

        certs.ClearCerts();
        Assert.False(certs.IsInList([1, 2, 3]));
    }

    [Fact]
    public void WavePlayerPlaysWavThroughCompression()
    {
        // 16-bit mono: soft samples (500) and loud ones (29000), past the first 1024-byte chunk
        var path = Path.Combine(MauiHost.Root, "tone.wav");
        // There are 600 samples × 2 bytes = 1200 data bytes. Even indices hold 500 and odd indices
        // hold 29000.
        var data = Enumerable.Range(0, 600).SelectMany(i => BitConverter.GetBytes((short)(i % 2 == 0 ? 500 : 29000))).ToArray();
        using (var writer = new WaveWriter(1, 8000, 16, path))
            writer.WriteData(data, 0, data.Length);
        var wav = File.ReadAllBytes(path);

        var source = new MemoryStream(wav);
        var player = new MobileWavePlayer();
        bool stopped = false;
        player.PlaybackStopped += (_, _) => stopped = true;
        player.Init(source, false);
        player.Play();
        // Play is expected to run to the end synchronously: the stopped event has fired and the
        // source has been read to its end before Play returns.
        Assert.True(stopped);
        Assert.Equal(source.Length, source.Position);
        Assert.Equal(LDPlaybackState.NotPlaying, player.PlaybackState);

        var played = new MemoryStream();
        new MobileWavePlayer.BufferedAudioStream(new MemoryStream(wav), 0.30f, 4.0f, 32.0f).CopyTo(played);
        var output = played.ToArray();
        // The output keeps the input's length and its 44-byte canonical WAV header. Only the
        // sample bytes are changed.
        Assert.Equal(wav.Length, output.Length);
        Assert.Equal(wav[..44], output[..44]);
        // The smoothed gain is applied (not the raw 32 for soft and 0.36 for loud samples), and a
        // product past the 16-bit range is clamped rather than wrapped.
        foreach (var at in new[] { 44, wav.Length - 4 })
        {
            // At 44 is sample 0 and at 1244 − 4 = 1240 is sample 598; both are soft (500) and
            // should land between 12000 and 15000. The loud sample that follows each one must come
            // out as exactly 32767.
            Assert.InRange(BitConverter.ToInt16(output, at), 12000, 15000);
            Assert.Equal(short.MaxValue, BitConverter.ToInt16(output, at + 2));
        }
    }

    [Fact]
    public async Task LoopbackMetersJoinTheListAndAreRenamedHiddenAndForgotten()
    {
        // Two meters answering status over HTTP; the one on port 80 also answers the UDP discovery probe.
        HttpListener Meter(ushort port, string serial)
        {
            // The stub answers a query containing getpagestatus with the model and serial status
            // JSON, and answers anything else with ResultCode 1.
            var http = new HttpListener();
            http.Prefixes.Add($"http://{MauiHost.MeterAddress}:{port}/");
            http.Start();
            var status = Encoding.UTF8.GetBytes($"{{\"ResultCode\":0,\"Status\":{{\"sModel\":\"831C\",\"sSerialNumber\":\"{serial}\",\"fw_ver\":\"4.1.0\"}}}}");
            _ = Task.Run(async () =>
            {
                while (http.IsListening)
                {
                    var ctx = await http.GetContextAsync();
                    await ctx.Response.OutputStream.WriteAsync(ctx.Request.Url!.Query.Contains("getpagestatus") ? status : "{\"ResultCode\":1}"u8.ToArray());
                    ctx.Response.Close();
                }
            });
            return http;
        }
        // Binding to port 0 makes the OS pick a free port. The listener is stopped at once so the
        // HTTP stub can take that port.
        var listener = new TcpListener(MauiHost.MeterAddress, 0);
        listener.Start();
        var port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var tcpMeter = Meter(port, "10001");
        using var udpMeter = Meter(80, "20002");
        // Any datagram arriving on 3890 gets the line-separated reply for serial 20002.
        using var udp = new UdpClient(new IPEndPoint(MauiHost.MeterAddress, 3890));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var probe = await udp.ReceiveAsync();
                await udp.SendAsync("20002\nlab\n831C\n0\n4.1.0"u8.ToArray(), probe.RemoteEndPoint);
            }
        });

        var service = (DrariTecConnectionService)Ioc.Default.GetRequiredService<IConnectionService>();
        var meters = Ioc.Default.GetRequiredService<KnownMeterManager>();
        var found = new BlockingCollection<ILDConnection>();
        var lost = new BlockingCollection<ILDConnection>();
        // Events with a NewConnection go to found. Events without one go to lost, carrying their
        // OldConnection.
        service.ConnectionChange += (_, e) => (e.NewConnection != null ? found : lost).Add(e.NewConnection ?? e.OldConnection);
        // The app starts the connection service when its main page comes up.
        var panel = ((MainPageViewModel)MauiHost.MainPage.BindingContext).devicePanelViewModel;
        async Task<IMeterViewModel?> Listed(string serial, bool present = true)
        {
            // The loop tries 100 times with 100 ms between tries, about 10 s in all. It returns
            // once the serial's presence matches present, which yields null when absence is
            // awaited.
            for (int i = 0; i < 100; i++, await Task.Delay(100))
                if (panel.FlatTabHeaderList.OfType<IMeterViewModel>().FirstOrDefault(m => m.Model.SerialNumber == serial) is var mvm && (mvm != null) == present)
                    return mvm;
            throw new TimeoutException(serial);
        }
        ILDConnection Next(BlockingCollection<ILDConnection> items) => items.TryTake(out var c, TimeSpan.FromSeconds(15)) ? c : throw new TimeoutException();

        // The first meter found is the one the UDP probe discovered; the TCP meter is only added
        // below.
        Assert.Equal("20002", Next(found).SerialNumber);
        Assert.Equal(0, await service.AddToMonitoring("127.0.0.1", port));
        var id = await service.AddToMonitoring(MauiHost.MeterAddress.ToString(), port);
        var tcp = Next(found);
        Assert.Equal(("10001", MeterType.M831C, id), (tcp.SerialNumber, tcp.MeterType, tcp.Id));
        var listed = (await Listed("10001"))!;
        Assert.Equal(id, listed.Id);

        // Tapping the 831C opens its Sound Advisor page, whose web view loads the meter's own UI from the meter.
        panel.SelectedDevice = listed;
        var nav = MauiHost.MainPage.Navigation;
        // The loop waits up to 5 s for the selection to push a second page.
        for (int i = 0; i < 50 && nav.NavigationStack.Count < 2; i++)
            await Task.Delay(100);
        var web = ((FlexLayout)Assert.IsType<SoundAdvisorPage>(nav.NavigationStack[^1]).Content).Children.OfType<LdWebView>().Last();
        Assert.Equal((((M831CMeterViewModel)listed).Location, $"{MauiHost.MeterAddress}:{port}"), (web.MainFile, web.AppHostAddress));
        await nav.PopAsync();

        // Renamed, hidden (it leaves the list and is no longer monitored) and forgotten through the page's panel.
        panel.RenameDevice(id, "Lab meter");
        Assert.Equal("Lab meter", meters.GetEntry(id).Nickname);
        // HideMeter takes the meter's index in the panel's list, not its id.
        panel.HideMeter(panel.FlatTabHeaderList.IndexOf(listed));
        Assert.True(meters.GetEntry(id).Hidden);
        Assert.Null(await Listed("10001", present: false));
        // A hidden meter is expected to drop its connection, so the service reports it as lost.
        Assert.Equal("10001", Next(lost).SerialNumber);
        await panel.ForgetMeter(id);
        Assert.Null(meters.GetEntry(id));
        // The connection service is an Ioc singleton shared with the other tests. It is left
        // paused after this test.
        service.Pause = true;
    }

    [Fact]
    public async Task OnlyActiveModeForgetsInactiveMeters()
    {
        // Settings opens from the running app's main page.
        var panel = ((MainPageViewModel)MauiHost.MainPage.BindingContext).devicePanelViewModel;
        var meters = Ioc.Default.GetRequiredService<KnownMeterManager>();
        var id = await Ioc.Default.GetRequiredService<IConnectionService>().AddToMonitoring("127.0.0.3", 9);
        Assert.NotNull(meters.GetEntry(id));

        var settings = new SettingsPage(panel, Ioc.Default.GetRequiredService<LocalizerMobile>());
        // Single() relies on the settings page having exactly one Switch.
        var onlyActive = settings.GetVisualTreeDescendants().OfType<Switch>().Single();
        onlyActive.IsToggled = true;
        try
        {
            Assert.True(panel.OnlyActiveMode);
            // Only-active mode is kept on disk as a marker file, which turning the mode off
            // removes.
            Assert.True(File.Exists(GetPathProgData.Misc("OnlyActiveMeters.txt")));
            for (int i = 0; i < 50 && meters.GetEntry(id) != null; i++)
                await Task.Delay(100);
            Assert.Null(meters.GetEntry(id));
        }
        finally
        {
            // Switching the mode back off in finally clears the marker file and the panel flag
            // even if the test fails.
            onlyActive.IsToggled = false;
        }
        Assert.False(File.Exists(GetPathProgData.Misc("OnlyActiveMeters.txt")));
    }

    [Fact]
    public void AppStartsWithTheMeterListPage()
    {
        var vm = Assert.IsType<MainPageViewModel>(MauiHost.MainPage.BindingContext);
        // The main page's view model must hold the same singleton instances that Ioc.Default hands
        // out.
        Assert.Same(Ioc.Default.GetRequiredService<IDevicePanelViewModelMobile>(), vm.devicePanelViewModel);
        Assert.Same(Ioc.Default.GetRequiredService<IConnectionService>(), vm.mobileConnService);
    }

    [Fact]
    public async Task ModelFactoryMakesTheMetersModel()
    {
        var utilities = new CommonUtilities(null, null, null, null, null, null, null);
        var factory = new MobileModelFactory(utilities);
        // Offline connections carry only type, serial and host, so the factory can build models
        // without a live meter.
        ILDConnection Meter(MeterType type) => new OfflineConnection(new ConnectionParams { meterType = type, serialNumber = "1234", host = "127.0.0.2" });

        var m730 = await factory.GetMeterModelAsync(Meter(MeterType.M730));
        Assert.IsType<M730MeterModel>(m730);
        // The 730 model's adapter refers back to the model that owns it.
        Assert.Same(m730, Assert.IsType<MobileCommAdapter>(m730.CommAdapter).Model);
        var hvm = await factory.GetMeterModelAsync(Meter(MeterType.HVM200));
        Assert.IsType<Hvm200MeterModel>(hvm);
        // An HVM200 model comes back with no CommAdapter.
        Assert.Null(hvm.CommAdapter);
        Assert.IsType<NewMeterModel>(await factory.GetMeterModelAsync(Meter(MeterType.MCAL1200)));
    }
}
