using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Base.Bluetooth;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Interface.Bluetooth;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDConnectionStd.Monitors;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using BrireTo.Tools.WinSpecific.Connection;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using JalbeLix;
using JalbeLix.Bluetooth;
using Newtonsoft.Json.Linq;
using SolreTix.Bluetooth;
using SolreTix.Gatt;
using Xunit;

namespace BrireTo.Tests.Windows;

/// <summary>The connection server's BLE adapters, the Windows 7 GATT client, device notices to clients.</summary>
public class BleAndServiceTests
{
    internal static T Wait<T>(BlockingCollection<T> items) =>
        items.TryTake(out var item, TimeSpan.FromSeconds(10)) ? item : throw new TimeoutException();

    /// <summary>Options, logs and the known meter list in a temp folder.</summary>
    internal sealed class Home
    {
        public readonly OptionsFileManager Options;
        public readonly LogProvider Logs;
        public readonly KnownMeterManager Manager;

        public Home()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var paths = new PathProvider(dir, dir);
            Options = OptionsFileManager.GetInstance(new DataStore(Path.Combine(dir, "Options.json")), new LdEnvironment(null, Array.Empty<string>()));
            Logs = new LogProvider(paths, Options);
            Manager = new KnownMeterManager(Options, new DataStoreProvider(paths), Logs);
        }
    }

    [Fact]
    public void LoaderThrowsForAMissingAdapterAssembly()
    {
        Assert.Throws<FileNotFoundException>(() => DynamicLoader.Create<IBleAdapter>("LDWin8BLE", null!, null!));
    }

    /// <summary>
    /// Plays the USB dongle behind the HCI socket and a 730 beside it: it answers the scan with the meter's advertisement,
    /// the connection request with a link, ATT requests from the meter's attribute table (serial service 0x10-0x15: TX
    /// declared at 0x11, value 0x12; RX declared at 0x13, value 0x14, its client configuration 0x15), and each write to TX
    /// with an "OK\n" notification on RX once notifications are on.
    /// </summary>
    sealed class PlayedDongle : BluetoothHciSocket
    {
        public readonly List<byte> Written = new();
        ushort _cccd;

        public PlayedDongle() => Instance = this;

        public override bool IsOpen => true;

        static byte[] Le(Guid uuid) => uuid.ToByteArray(true).Reverse().ToArray();

        static byte[] Declaration(byte handle, byte properties, byte value, Guid uuid) => [handle, 0, properties, value, 0, .. Le(uuid)];

        public override void Write(byte[] p)
        {
            var opcode = BitConverter.ToUInt16(p, 1);
            if (p[0] == 0x01 && opcode == Commands.LESetScanEnable && p[4] == 1)
            {
                // Company 1929, serial 0012345, run time, dose, battery, run state, dose state.
                byte[] payload = [0x89, 0x07, .. "0012345"u8, 0, 60, 0, 0, 0, 0, 0, 0, 0, 90, 0, 0];
                byte[] data = [2, 0x01, 0x06, (byte)(payload.Length + 1), 0xFF, .. payload];
                Event([EventCode.EVT_LE_ADVERTISING_REPORT, 1, 0, 0, 6, 5, 4, 3, 2, 0xC1, (byte)data.Length, .. data, unchecked((byte)-50)]);
            }
            else if (p[0] == 0x01 && opcode == Commands.LECreateConnection)
            {
                Event([EventCode.EVT_LE_CONN_COMPLETE, 0, 0x40, 0, 1, 0, .. p[10..16], 6, 0, 0, 0, 0xC8, 0, 0]);
            }
            else if (p[0] == 0x02)
            {
                Att(p[9..]);
            }
        }

        void Att(byte[] a)
        {
            var start = a.Length > 2 ? BitConverter.ToUInt16(a, 1) : 0;
            var end = a.Length > 4 ? BitConverter.ToUInt16(a, 3) : 0;
            byte[] notFound = [GattCmd.OP_ERROR, a[0], a[1], a[2], GattCmd.ECODE_ATTR_NOT_FOUND];
            switch (a[0])
            {
                case GattCmd.OP_READ_BY_GROUP_REQ:
                    Reply(start <= 0x10 ? [GattCmd.OP_READ_BY_GROUP_RESP, 20, 0x10, 0, 0x15, 0, .. Le(BleNodeBase.ServiceUUID)] : notFound);
                    break;
                case GattCmd.OP_READ_BY_TYPE_REQ when BitConverter.ToUInt16(a, 5) == GattCmd.GATT_CHARAC_UUID:
                    var found = new[] { Declaration(0x11, 0x0C, 0x12, BleNodeBase.TransmitUUID), Declaration(0x13, 0x10, 0x14, BleNodeBase.ReceiveUUID) }
                        .Where(d => d[0] >= start && d[0] <= end).SelectMany(d => d).ToArray();
                    Reply(found.Length > 0 ? [GattCmd.OP_READ_BY_TYPE_RESP, 21, .. found] : notFound);
                    break;
                case GattCmd.OP_READ_BY_TYPE_REQ:
                    Reply(start <= 0x15 && end >= 0x15 ? [GattCmd.OP_READ_BY_TYPE_RESP, 4, 0x15, 0, (byte)_cccd, 0] : notFound);
                    break;
                case GattCmd.OP_WRITE_REQ when start == 0x15:
                    _cccd = BitConverter.ToUInt16(a, 3);
                    Reply([GattCmd.OP_WRITE_RESP]);
                    break;
                case GattCmd.OP_WRITE_CMD when start == 0x12:
                    Written.AddRange(a[3..]);
                    if (_cccd == 1)
                    {
                        Reply([GattCmd.OP_HANDLE_NOTIFY, 0x14, 0, .. "OK\n"u8]);
                    }
                    break;
            }
        }

        // ACL data on handle 0x40 (first packet), L2CAP channel 4.
        void Reply(byte[] pdu) => OnPacket([0x02, 0x40, 0x20, (byte)(pdu.Length + 4), 0, (byte)pdu.Length, 0, 0x04, 0, .. pdu]);

        void Event(byte[] parameters) => OnPacket([0x04, EventCode.EVT_LE_META_EVENT, (byte)parameters.Length, .. parameters]);
    }

    // The server relays a client's text to the meter through the adapter: the Windows 7 node links, discovers the
    // serial service, turns RX notifications on, writes to TX and hands the meter's notification back.
    [Fact]
    public async Task Win7NodeDiscoversTheServiceWritesAndGetsTheNotification()
    {
        var dongle = new PlayedDongle();
        var adapter = new BleAdapterWin7(null!, null!);
        var found = new BlockingCollection<BleAdvDataEventArgs>();
        var received = new BlockingCollection<BleDataIdEventArgs>();
        adapter.DeviceFound += (_, e) => found.Add(e);
        adapter.Receive += (_, e) => received.Add(e);

        Assert.True(await adapter.StartScanning());
        var meter = Wait(found);
        Assert.Equal(("C1:02:03:04:05:06", "0012345"), (meter.Id, meter.AdvData.SerialNumber));

        adapter.Send(meter.MeterKey, "R1\r"u8.ToArray());
        var reply = Wait(received);
        Assert.Equal((meter.MeterKey, "OK\n"), (reply.Id, Encoding.ASCII.GetString(reply.Data)));
        Assert.Equal("R1\r", Encoding.ASCII.GetString(dongle.Written.ToArray()));
        adapter.StopScanning();
    }

    // 032's USB detector sends a DFU device on WeakReferenceMessenger; the server hands it to its clients as "dfu",
    // and the client's ConnectionService marks the meter that waits for DFU mode.
    [Fact]
    public void DfuNoticeFromTheUsbDetectorReachesTheClient()
    {
        var home = new Home();
        using var server = new JsonTcpServer(0);
        using var control = new JalbeLixControl(home.Manager, [], server, null!, home.Logs);
        var joined = new BlockingCollection<object>();
        server.NewConnection += (_, c) => joined.Add(c);
        server.Start();
        using var client = new ConnectionService(home.Logs);
        client.Initialize(new JsonTcpClient("127.0.0.1", server.Port), null!, false, false);
        Wait(joined);

        ILDConnection waiting = new Connection(default);
        DfuSwitchboard.ExpectingDfuModeDevice(waiting);
        WeakReferenceMessenger.Default.Send(new MessagePayload("DfuDevice", @"USB\VID_0483&PID_DF11\1"));
        Assert.True(SpinWait.SpinUntil(() => waiting.ConnectionType == ConnectionType.DFU, TimeSpan.FromSeconds(10)));
    }
}

// The server's BLE detector reads the program's arguments from Ioc.Default, and 003's handler needs a device panel: both
// come from the automation client LDAutomationClientTests builds once on Ioc.Default.
[Collection("G4 Ioc")]
public class BleMonitorAndAutoDownloadTests
{
    static LDAutomationClient.LDAutomationClient AutomationClient() =>
        ((Lazy<LDAutomationClient.LDAutomationClient>)typeof(LDAutomationClientTests).GetField("Shared", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!).Value;

    // ConsoleHelper asks `cmd` for its version banner: a `cmd` on PATH plays the Windows the detector asks about.
    static IBleAdapter BuildBleMonitor(string windowsVersion, Func<KnownMeterManager, ushort, BleDetector> detector)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var cmd = Path.Combine(dir, "cmd");
        File.WriteAllText(cmd, $"#!/bin/sh\nwhile read l; do case \"$l\" in ver*) echo \"Microsoft Windows [Version {windowsVersion}]\";; exit*) exit 0;; esac; done\n");
        File.SetUnixFileMode(cmd, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
        try
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            AutomationClient();
            var home = new BleAndServiceTests.Home();
            var ble = detector(home.Manager, port);
            _ = new LocalMonitor(home.Manager, ble, null, false);
            return (IBleAdapter)typeof(BleDetector).GetField("_bleAdapter", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(ble)!;
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    // 009 StartServer with BLE on: on Windows 10 the loader makes LDWin10BLE's adapter with the detector's two services.
    [Fact]
    public void ServerBuildsItsBleMonitorWithTheWin10AdapterOnWindows10()
    {
        IPersistenceManager? options = null;
        var adapter = BuildBleMonitor("10.0.19045.3803", (manager, port) => new BleDetector(null, options = manager.PersistenceManager, manager, port));
        Assert.IsType<BleAdapterWin10>(adapter);
        Assert.Same(options, typeof(BleAdapterWin10).GetField("_persistenceManager", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(adapter));
    }

    // 015 OnStart with a configured dongle (as JalbeLixControl's late dongle): before Windows 10 the loader makes SolreTix's adapter.
    [Fact]
    public void ConnectionServiceBuildsItsBleMonitorWithTheWin7AdapterBeforeWindows10()
    {
        var adapter = BuildBleMonitor("6.1.7601", (manager, port) => new BleDetector(new BleAndServiceTests.Home().Logs, manager, port));
        Assert.IsType<BleAdapterWin7>(adapter);
    }

    // The BLE relay's port serves the HLDs the server starts on this machine: it listens on loopback, where they reach it.
    [Fact]
    public void BleRelayListensOnLoopbackOnly()
    {
        BleDetector? ble = null;
        BuildBleMonitor("6.1.7601", (manager, port) => ble = new BleDetector(null, manager, port));
        var relay = (IPEndPoint)((TcpListener)typeof(BleDetector).GetField("_tcpListener", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(ble)!).LocalEndpoint;
        Assert.Equal(IPAddress.Loopback, relay.Address);
        using var hld = new TcpClient("127.0.0.1", relay.Port);
    }

    // G4 starting and ending each sends one request, and the server answers each request with an "autoDownload"
    // notice to every client: 003 asks once per change of G4's state, however many notices come.
    [Fact]
    public void AutomationServiceSendsOneRequestPerChangeOfG4sState()
    {
        var home = new BleAndServiceTests.Home();
        using var server = new JsonTcpServer(0);
        using var control = new JalbeLixControl(home.Manager, [], server, null!, home.Logs);
        var channels = new BlockingCollection<ILDMessageChannel<JObject>>();
        var requests = new ConcurrentQueue<string>();
        server.NewConnection += (_, c) => channels.Add(c);
        server.Start();

        // ServiceBase cannot be made off Windows: the service is taken unconstructed, with the fields OnStart sets.
        var service = (PelnoTix.PelnoTix)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(PelnoTix.PelnoTix));
        var client = new ConnectionService(home.Logs);
        var panel = (DevicePanelViewModel)typeof(LDAutomationClient.LDAutomationClient).GetField("_devPanelViewModel", BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(AutomationClient())!;
        panel.DownloadManager ??= Ioc.Default.GetService<IAutomatedDownloadManager>()!;
        void Set(string field, object value) => typeof(PelnoTix.PelnoTix).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(service, value);
        Set("_connectionService", client);
        Set("_devPanelViewModel", panel);
        Set("_logGeneral", home.Logs.GetLog(LogType.GeneralLog));
        client.UpdateAutoDownloadState += (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), service, "_connectionService_UpdateAutoDownloadState");
        client.Initialize(new JsonTcpClient("127.0.0.1", server.Port), null!, false, false);
        BleAndServiceTests.Wait(channels).Received += (_, m) => requests.Enqueue(m.Properties().First().Name);

        using var g4 = new ConnectionService(home.Logs);
        g4.Initialize(new JsonTcpClient("127.0.0.1", server.Port), null!, false, false);
        BleAndServiceTests.Wait(channels);
        var exe = Path.Combine(Directory.CreateTempSubdirectory().FullName, "G4");
        File.Copy("/bin/sleep", exe);
        var process = Process.Start(exe, "30");
        try
        {
            Thread.Sleep(200);
            g4.ExcludeForAutoDownload().Wait();
            Thread.Sleep(1500);
            Assert.Equal(["excludeForAutoDownload"], requests);
        }
        finally
        {
            process.Kill();
            process.WaitForExit();
        }
        g4.IncludeForAutoDownload().Wait();
        Thread.Sleep(1500);
        Assert.Equal(["excludeForAutoDownload", "includeForAutoDownload"], requests);
        client.Dispose();
    }
}
