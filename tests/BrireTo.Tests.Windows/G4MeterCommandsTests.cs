/*
 * Runs the meter tab's command methods against local HttpListener servers that record each request
 * as text and reply with whatever the swappable answer function returns. The constructor swaps the
 * process-wide Ioc provider for one built over a temp folder, and Dispose puts the old one back.
 * Meter builds a real Connection and meter model against a played server, then a bare
 * MeterViewModel holding just the fields the commands read. It then clears the record, so each
 * assertion on Sent compares only the requests the test's own calls made, in order.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.ViewModels;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.Tests.Windows;

// The meter tab's commands (MeterViewModel) against a meter played on 127.0.24.1. The tab is made without its
// constructor (which, like its other WPF-bound members, needs PresentationCore), as G4DialogTests does.
[Collection("G4 Ioc")]
public class G4MeterCommandsTests : IDisposable
{
    /// <summary>
    /// The default reply: a success body, which every played server returns until a test reassigns
    /// answer.
    /// </summary>
    const string Ok = """{"Result":"Success","Success":true}""";
    /// <summary>
    /// Listener tasks on the thread pool append to this list while the test reads it, so every
    /// access locks on the list itself.
    /// </summary>
    readonly List<string> queries = new();
    readonly List<HttpListener> listeners = new();
    /// <summary>
    /// The single private instance field of Ioc that holds its IServiceProvider; Single throws
    /// unless exactly one such field exists.
    /// </summary>
    readonly FieldInfo iocField = typeof(Ioc).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Single(f => f.FieldType == typeof(IServiceProvider));
    readonly object? savedIoc;
    /// <summary>
    /// Read afresh for every request, so a test that reassigns it after Meter changes only the
    /// replies to the calls that follow.
    /// </summary>
    Func<string, string> answer = _ => Ok;

    public G4MeterCommandsTests()
    {
        // Kept so Dispose can restore the provider that other tests in the same collection expect.
        savedIoc = iocField.GetValue(Ioc.Default);
        // Clearing the field lets ConfigureServices run again, since Ioc refuses to be configured
        // a second time.
        iocField.SetValue(Ioc.Default, null);
        var dir = Directory.CreateTempSubdirectory("g4cmds").FullName;
        var env = new LdEnvironment(null, []);
        var paths = new PathProvider(dir, dir);
        var options = OptionsFileManager.GetInstance(new DataStore(Path.Combine(dir, "Options.json")), env);
        // Each service is a singleton over the temp folder; CommandLineApp is registered as a
        // ready-made instance.
        Ioc.Default.ConfigureServices(new ServiceCollection()
            .AddSingleton<ILdEnvironment>(env).AddSingleton<IPathProvider>(paths).AddSingleton<IDataStoreProvider>(new DataStoreProvider(paths))
            .AddSingleton<IPersistenceManager>(options).AddSingleton<ILogProvider>(new LogProvider(paths, options))
            .AddSingleton<IPlatformUtilities, NullPlatformUtilities>().AddSingleton<IDispatcherHelper, ServiceDispatcherHelper>()
            .AddSingleton<IHttpClientFactory>(new HttpClientFactoryPC(options)).AddSingleton<IAsyncConditional, AsyncConditional>()
            .AddSingleton<ICommonUtilities, CommonUtilities>().AddSingleton(new CommandLineApp(env, null!, null!, null)).BuildServiceProvider());
    }

    public void Dispose()
    {
        // Stopping a listener makes IsListening false, which ends its request loop in Play.
        listeners.ForEach(l => l.Stop());
        iocField.SetValue(Ioc.Default, savedIoc);
    }

    // A server on host answering each query (path and query; a session id in []; a POST's body after " <- ") with answer().
    ushort Play(string host, string who)
    {
        // Binding port 0 lets the OS pick a free port on that host; the probe is stopped so the
        // HttpListener can take the same port.
        var probe = new TcpListener(IPAddress.Parse(host), 0);
        probe.Start();
        var port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new HttpListener();
        server.Prefixes.Add($"http://{host}:{port}/");
        server.Start();
        listeners.Add(server);
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var ctx = await server.GetContextAsync();
                // Percent-escapes are decoded, so expected queries are written in plain text.
                var q = Uri.UnescapeDataString(ctx.Request.Url!.PathAndQuery);
                // A session header is shown after the query, e.g. "/v2/sdk?func=download&...
                // [meter-sid]".
                if (!string.IsNullOrEmpty(ctx.Request.Headers["X-SessionId"]))
                    q += $" [{ctx.Request.Headers["X-SessionId"]}]";
                // A request body follows " <- ", which tests split on to get the payload.
                if (ctx.Request.HasEntityBody)
                    q += " <- " + await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                // The who prefix tells servers apart: meter requests have none, the PC's start
                // with "PC".
                lock (queries) queries.Add(who + q);
                // Latin1 writes each character of the reply as one byte.
                await ctx.Response.OutputStream.WriteAsync(System.Text.Encoding.Latin1.GetBytes(answer(q)));
                ctx.Response.Close();
            }
        });
        return port;
    }

    async Task<MeterViewModel> Meter(MeterType type)
    {
        // The connect status names the same model and serial as the parameters, so the connection
        // matches the meter type asked for.
        var conn = new Connection(new ConnectionParams
        {
            host = "127.0.24.1", port = Play("127.0.24.1", ""), serialNumber = "10001", connectionType = ConnectionType.TCPIP, meterType = type, id = 1,
            timeOutMS = 10000, hldVersion = "4.9.0",
            connectJsonObject = JObject.FromObject(new { ResultCode = 0, Status = new { sModel = type.ToString(), sSerialNumber = "10001" } }),
        });
        // The connection finishes initializing before any model is built on it.
        await conn.Initialization;
        var logs = Ioc.Default.GetRequiredService<ILogProvider>();
        // M831C and LxT get their own models; any other type, M730 included, gets an
        // M730MeterModel with three null dependencies.
        IMeterModel model = type switch
        {
            MeterType.M831C => new M831CMeterModel(conn, Ioc.Default.GetRequiredService<ICommonUtilities>()),
            MeterType.LxT => new LxTMeterModel(conn, logs),
            _ => new M730MeterModel(conn, logs, null!, null!, null!),
        };
        // No constructor runs and every field is left at its default; only the fields set below
        // are filled.
        var meter = (MeterViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MeterViewModel));
        meter.Model = model;
        meter.Is831C = type == MeterType.M831C;
        // The calibration settings model and dispatcher are private fields, so they are set by
        // reflection.
        typeof(MeterViewModel).GetField("_calSettings", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(meter, new BrireTo.SelmeVex.G4.Models.CalSettingsModel());
        typeof(MeterViewModel).GetField("_dispatcherHelper", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(meter, new ServiceDispatcherHelper());
        // Drops any requests made while setting up, so Sent starts empty for the test.
        lock (queries) queries.Clear();
        return meter;
    }

    /// <summary>
    /// Returns a copy taken under the lock, so later requests don't change what a test already
    /// read.
    /// </summary>
    List<string> Sent() { lock (queries) return queries.ToList(); }

    // Format and restore: an 831C gets the reset, then the one-stop format / format-and-restore (018's category 0,
    // 129 / 130, id 1001); an LxT the reset, then CmdFormat (0x9110).
    [Fact]
    public async Task FormatAndRestoreSendTheirRequests()
    {
        // Format and restore sends p2=130 and format only p2=129, each after its own reset, in
        // that order.
        var m831c = await Meter(MeterType.M831C);
        Assert.True((await m831c.SendFormatRestore(MeterViewModel.FormatRestoreSet.FormatAndRestore, true)).Success);
        Assert.True((await m831c.SendFormatRestore(MeterViewModel.FormatRestoreSet.FormatOnly, false)).Success);
        Assert.Equal(new[] { "/sdk?func=sendCommand&id=1", "/sdk?func=cmd&p1=0&p2=130&id=1001", "/sdk?func=sendCommand&id=1", "/sdk?func=cmd&p1=0&p2=129&id=1001" }, Sent());

        // Meter clears the record, so Sent shows only the LxT's requests; 37136 is 0x9110 in
        // decimal.
        var lxt = await Meter(MeterType.LxT);
        Assert.True((await lxt.SendFormatRestore(MeterViewModel.FormatRestoreSet.FormatOnly, false)).Success);
        Assert.Equal(new[] { "/sdk?func=sendCommand&id=1", "/sdk?func=sendCommand&id=37136" }, Sent());
    }

    // Once, a meter that answers Busy: the reset fails, so no format is sent and the format reads as failed.
    [Fact]
    public async Task BusyMeterFailsTheFormat()
    {
        var meter = await Meter(MeterType.LxT);
        // Set after Meter, so setup still got Ok and only the reset sees Busy.
        answer = _ => """{"Result":"Busy"}""";
        // A refused reset gives null, not a failed result, and no second request follows.
        Assert.Null(await meter.SendFormatRestore(MeterViewModel.FormatRestoreSet.FormatOnly, false));
        Assert.Equal(new[] { "/sdk?func=sendCommand&id=1" }, Sent());
    }

    [Fact]
    public async Task MeterModeIsWrittenAndLatched()
    {
        var meter = await Meter(MeterType.M831C);
        // Mode 1 goes out as value=1, and the latch uses data=2 here where the other settings use
        // data=1.
        Assert.True(await meter.WriteMeterMode((InstrumentMode)1));
        Assert.Equal(new[] { $"/sdk?func=setProperty&tagid={(uint)PropertyTag.InstrumentMode}&value=1&type=int", "/sdk?func=LATCHSETTINGS&data=2&marksettingschanged=true" }, Sent());
    }

    // Console lines of the setup manager's pages: the SFTP password is obscured by the rclone program (rclone reveal
    // gives it back) and set as a string; the SMTP password is encoded by the PC's daemon (setup manager port,
    // 127.0.0.1) and set as base64; a cloud configuration sets the storage type, latches, then sets the
    // configuration, its SFTP password obscured when new and passed on as it is when already obscured.
    [Fact]
    public async Task PasswordsAndCloudStorageFromConsoleLines()
    {
        var meter = await Meter(MeterType.M831C);
        // A bare setup manager stands in for the static one, its Port pointing at the PC server so
        // encode requests go there.
        var setupManager = (ConfigManagerViewModel)RuntimeHelpers.GetUninitializedObject(typeof(ConfigManagerViewModel));
        ((BaseViewModel)setupManager).Port = Play("127.0.0.1", "PC");
        var field = typeof(MainWindowViewModel).GetField("s_setupManager", BindingFlags.Static | BindingFlags.NonPublic)!;
        field.SetValue(null, setupManager);
        // The encode reply is fixed text, which the SMTP set is expected to carry base64-encoded
        // once more.
        answer = q => q.StartsWith("/sdk?func=encode") ? "c2VjcmV0" : Ok;
        try
        {
            meter.InterposeEncryption("SendProperty(TAG_SFTP_PASSWORD:-pw1)", null!);
            meter.InterposeEncryption("SendProperty(TAG_SMTP_PASSWORD:pw2)", null!);
            // InterposeEncryption is not awaited, so the test polls up to 100 times at 50 ms, 5 s
            // in all, for both setproperty requests.
            for (int i = 0; i < 100 && Sent().Count(q => q.Contains("setproperty")) < 2; i++) await Task.Delay(50);
        }
        finally { field.SetValue(null, null); }
        var sent = Sent();
        // Single also checks that the SFTP password was set exactly once; its body is the obscured
        // text.
        var obscured = sent.Single(q => q.StartsWith($"/sdk?func=setproperty&tagid={(uint)PropertyTag.SftpPassword}&type=6 <- ")).Split(" <- ")[1];
        Assert.Equal("-pw1", Reveal(obscured));
        Assert.Contains("PC/sdk?func=encode&b64=true <- pw2", sent);
        Assert.Contains($"/sdk?func=setproperty&tagid={(uint)PropertyTag.SmtpPassword}&type=12 <- {Convert.ToBase64String("c2VjcmV0"u8.ToArray())}", sent);

        lock (queries) queries.Clear();
        var failure = "";
        // With newpassword true, the plain password "x" must reach the meter obscured in the
        // config's "pass" field.
        await meter.DoCloudStorageConfigure("""{"type":0,"host":"sftp.example","user":"u","password":"x","newpassword":true}""", m => failure = m);
        var config = JObject.Parse(Sent().Last().Split(" <- ")[1]);
        Assert.Equal("x", Reveal((string)config["pass"]!));

        lock (queries) queries.Clear();
        // With newpassword false, the already-obscured value from the first step must pass through
        // unchanged.
        await meter.DoCloudStorageConfigure($$"""{"type":0,"host":"sftp.example","user":"u","password":"{{obscured}}","newpassword":false}""", m => failure = m);
        Assert.Equal("", failure);
        Assert.Equal(new[]
        {
            $"/sdk?func=setproperty&tagid={(uint)PropertyTag.CloudStorageType}&type=1&value=0",
            "/sdk?func=latchsettings&data=1&marksettingschanged=false",
            $"/sdk?func=setproperty&tagid={(uint)PropertyTag.CloudStorageConfig}&type=13 <- " + $$"""{"type":"sftp","host":"sftp.example","user":"u","port":"22","pass":"{{obscured}}"}""",
        }, Sent());
    }

    static string Reveal(string obscured)
    {
        // "--" ends rclone's options, so a value starting with a dash is read as the argument;
        // rclone must be on the PATH.
        using var rclone = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("rclone", ["reveal", "--", obscured]) { RedirectStandardOutput = true })!;
        var plain = rclone.StandardOutput.ReadToEnd().Trim();
        rclone.WaitForExit();
        return plain;
    }

    [Fact]
    public async Task LockSettingsAreReadAndSet()
    {
        var meter = await Meter(MeterType.LxT);
        // Lock mode replies 3, the lock code 4321, and every other tag 1, which the test expects
        // to read as fully locked, code 4321, calibration locked.
        answer = q => q.Contains($"tagid={(uint)PropertyTag.LockMode}&") ? """{"Result":"Success","Success":true,"value":3}"""
            : q.Contains($"tagid={(uint)PropertyTag.LockCom}&") ? """{"Result":"Success","Success":true,"value":4321}"""
            : """{"Result":"Success","Success":true,"value":1}""";
        MeterViewModel.LockSettings? read = null;
        await meter.GetLockSettingsFromMeter(s => read = s);
        Assert.Equal(new MeterViewModel.LockSettings(LockMode.FullyLocked, 4321, true), read);

        lock (queries) queries.Clear();
        // LockedWAutoStore goes out as 2 and false as 0, each set before one latch.
        await meter.SendLockSettingsToMeter(LockMode.LockedWAutoStore, 1234, false);
        Assert.Equal(new[]
        {
            $"/sdk?func=setproperty&tagid={(uint)PropertyTag.LockMode}&value=2&type=int",
            $"/sdk?func=setproperty&tagid={(uint)PropertyTag.LockCom}&value=1234&type=int",
            $"/sdk?func=setproperty&tagid={(uint)PropertyTag.LockCal}&value=0&type=int",
            "/sdk?func=LATCHSETTINGS&data=1&marksettingschanged=true",
        }, Sent());
    }

    [Fact]
    public async Task CertificateRemindersAreReadAndSet()
    {
        var meter = await Meter(MeterType.M831C);
        // The interval tag replies 2 and every other tag, the reminder included, replies 4.
        answer = q => q.Contains($"tagid={(uint)PropertyTag.CertInterval}&") ? """{"Result":"Success","Success":true,"value":2}""" : """{"Result":"Success","Success":true,"value":4}""";
        MeterViewModel.CertSettings? read = null;
        await meter.GetCertSettingsFromMeter(s => read = s);
        Assert.Equal((2, 4), (read!.Interval, read.Reminder));

        lock (queries) queries.Clear();
        await meter.SendCalCertInfoToMeter(1, 3);
        Assert.Equal(new[]
        {
            $"/sdk?func=setproperty&tagid={(uint)PropertyTag.CertInterval}&value=1&type=int",
            $"/sdk?func=setproperty&tagid={(uint)PropertyTag.CertReminder}&value=3&type=int",
            "/sdk?func=LATCHSETTINGS&data=1&marksettingschanged=true",
        }, Sent());
    }

    // The clock: an 831C gets DateTimeEx (type 8, seconds and microseconds since the epoch), a 730 its Spartan S13.
    [Fact]
    public async Task ClockIsSetOnAn831CAndA730()
    {
        // SendDateTimeToMeter is private, so it is found and invoked by reflection.
        var send = typeof(MeterViewModel).GetMethod("SendDateTimeToMeter", BindingFlags.Instance | BindingFlags.NonPublic)!;
        // 1,700,000,000.25 s after the epoch: 1700000000 whole seconds and 250000 microseconds, as
        // the expected value shows.
        var when = SlmConstants.Epoch.AddSeconds(1_700_000_000.25);
        var m831c = await Meter(MeterType.M831C);
        await (Task)send.Invoke(m831c, [when])!;
        Assert.Equal(new[] { $"/sdk?func=setproperty&tagid={(uint)PropertyTag.DateTimeEx}&type=8&index=0&value=1700000000,250000" }, Sent());

        var m730 = await Meter(MeterType.M730);
        // The 730 replies with plain SUCCESS; only a request ending in whole seconds,
        // S13=1700000000, is checked.
        answer = _ => "SUCCESS";
        await (Task)send.Invoke(m730, [when])!;
        Assert.Contains(Sent(), q => q.EndsWith("S13=1700000000"));
    }

    // The edit-settings dialog's lists: calibrators from CalString1-4 / CalLevel1-4, the microphone from MicInfo.
    [Fact]
    public async Task CalibrationSettingsAreReadIntoTheDialogsLists()
    {
        var meter = await Meter(MeterType.M831C);
        answer = q =>
        {
            if (!q.Contains("tagid="))
                return Ok;
            // The tag is the number between "tagid=" and the next '&'.
            var tag = (PropertyTag)uint.Parse(q.Split("tagid=")[1].Split('&')[0]);
            // CalString n replies "CALn" and the levels count down from 114, so CalLevel1 gives
            // 114 and CalLevel4 111.
            return tag == PropertyTag.MicInfo ? """{"Result":"Success","Success":true,"value":"377B02"}"""
                : tag is >= PropertyTag.CalString1 and <= PropertyTag.CalString4 ? $$"""{"Result":"Success","Success":true,"value":"CAL{{tag - PropertyTag.CalString1 + 1}}"}"""
                : $$"""{"Result":"Success","Success":true,"value":{{114 - (tag - PropertyTag.CalLevel1)}}.0}""";
        };
        await meter.GetCalSettingsFromMeter();
        Assert.Equal(new[] { "CAL1 114", "CAL2 113", "CAL3 112", "CAL4 111" }, meter.CalSettings.CalibratorList.Select(c => $"{c.Name} {c.Level}"));
        Assert.Equal("377B02", meter.CalSettings.MicrophonesList.Single().Name);
        Assert.Equal("377B02", meter.CalSettings.SelectedMicName);

        // The dialog's Upload: the picked microphone goes back as MicInfo, then the settings are latched.
        lock (queries) queries.Clear();
        await meter.SendCalSettingsToMeter();
        Assert.Equal(new[] { $"/sdk?func=setproperty&tagid={(uint)PropertyTag.MicInfo}&type=6 <- 377B02", "/sdk?func=LATCHSETTINGS&data=1&marksettingschanged=true" }, Sent());
    }

    // Setup manager, meter -> PC: TransferPropertyFile's copy with the session ids its pages give. A system file is
    // downloaded from the meter and uploaded to the PC's daemon as the system type, each side under its page's session.
    [Fact]
    public async Task SetupManagerCopiesASystemFileFromTheMeterToThePc()
    {
        var meter = await Meter(MeterType.M831C);
        // The PC side is a local-host meter model on a second server whose requests carry the "PC"
        // prefix.
        using var pc = await NewMeterModel.CreateLocalHostMeterModel(Ioc.Default.GetRequiredService<ILogProvider>(), Play("127.0.0.1", "PC"));
        // The download returns the 8 bytes "SYSPROPS", which is where fileSize=8 in the upload
        // start comes from.
        answer = q => q.StartsWith("/v2/sdk?func=download") ? "SYSPROPS"
            : q.Contains("stage=start") ? """{"Result":"Success","Success":true,"blockSize":4096,"key":7}""" : Ok;
        var setupManager = (ConfigManagerViewModel)RuntimeHelpers.GetUninitializedObject(typeof(ConfigManagerViewModel));
        var copy = typeof(ConfigManagerViewModel).GetMethod("CopyPropertyFile", BindingFlags.Instance | BindingFlags.NonPublic)!;
        lock (queries) queries.Clear();
        // Source then target connection, property type, source and target names, then each side's
        // session id.
        Assert.True(await (Task<bool>)copy.Invoke(setupManager, [meter.Model.Connection, pc.Connection, PropertyType.System, "Site.sp", "Site.sp", "meter-sid", "pc-sid"])!);
        var type = (int)VerbatimTransferFileType.SystemProperties;
        Assert.Contains($"/v2/sdk?func=download&type={type}&filename=Site.sp [meter-sid]", Sent());
        Assert.Contains($"PC/v2/sdk?func=upload&stage=start&filename=Site.sp&type={type}&fileSize=8 [pc-sid]", Sent());

        // In two blocks, the first refused by the PC: the copy ends and says it failed.
        answer = q => q.StartsWith("/v2/sdk?func=download") ? "SYSPROPS"
            : q.Contains("stage=start") ? """{"Result":"Success","Success":true,"blockSize":4,"key":7}"""
            : q.Contains("blockNum=0") ? """{"Result":"Failed","Success":false}""" : Ok;
        // WaitAsync bounds the copy to 10 s, so a copy that never ends fails the test.
        Assert.False(await ((Task<bool>)copy.Invoke(setupManager, [meter.Model.Connection, pc.Connection, PropertyType.System, "Site.sp", "Site.sp", "meter-sid", "pc-sid"])!).WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
