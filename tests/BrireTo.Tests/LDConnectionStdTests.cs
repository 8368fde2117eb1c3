using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.LDConnectionStd.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.Tests;

public class LDConnectionStdTests
{
    private static T Wait<T>(BlockingCollection<T> items) =>
        items.TryTake(out var item, TimeSpan.FromSeconds(10)) ? item : throw new TimeoutException();

    [Fact]
    public void JsonTcpServerAndClientExchangeMessagesAndReportTheClose()
    {
        using var server = new JsonTcpServer(0);
        var serverSide = new BlockingCollection<ILDMessageChannel<JObject>>();
        var atServer = new BlockingCollection<JObject>();
        server.NewConnection += (_, channel) =>
        {
            channel.Received += (_, m) => atServer.Add(m);
            // The server greets a new client with the full device list, as the connection server does.
            channel.Send(new JObject { ["full"] = new JArray() });
            serverSide.Add(channel);
        };
        server.Start();

        var atClient = new BlockingCollection<JObject>();
        var closed = new ManualResetEventSlim();
        using var client = new JsonTcpClient("127.0.0.1", Task.FromResult(server.Port));
        client.Received += (_, m) => atClient.Add(m);
        client.Disconnected += (_, _) => closed.Set();

        Assert.NotNull(Wait(atClient)["full"]);
        var channel = Wait(serverSide);
        channel.Send(new JObject { ["added"] = new JArray(new JObject { ["SerialNumber"] = "12345" }) });
        channel.Send(new JObject { ["removed"] = new JArray(new JObject { ["SerialNumber"] = "12345" }) });
        Assert.Equal("12345", (string)Wait(atClient)["added"][0]["SerialNumber"]);
        Assert.NotNull(Wait(atClient)["removed"]);

        client.Send(new JObject { ["registerForExit"] = 4242 });
        client.Send(new JObject { ["exportRequested"] = new JObject { ["ExportCsv"] = true } });
        Assert.Equal(4242, (int)Wait(atServer)["registerForExit"]);
        Assert.True((bool)Wait(atServer)["exportRequested"]["ExportCsv"]);

        server.Dispose();
        Assert.True(closed.Wait(TimeSpan.FromSeconds(10)));
        Assert.Throws<ConnectionClosedException>(() => client.Send(new JObject()));
    }

    [Fact]
    public void JsonTcpClientSkipsLinesThatAreNotJsonObjects()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var atClient = new BlockingCollection<JObject>();
        using var client = new JsonTcpClient("127.0.0.1", (ushort)((IPEndPoint)listener.LocalEndpoint).Port);
        client.Received += (_, m) => atClient.Add(m);
        using var peer = listener.AcceptTcpClient();
        var writer = new StreamWriter(peer.GetStream()) { AutoFlush = true };
        writer.Write("not json\n[1,2]\n{\"full\":[]}\n");
        Assert.NotNull(Wait(atClient)["full"]);
        listener.Stop();
    }

    [Fact]
    public void JsonTcpClientWithoutServerReportsDisconnected()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var closed = new ManualResetEventSlim();
        using var client = new JsonTcpClient("127.0.0.1", Task.Delay(200).ContinueWith(_ => port));
        client.Disconnected += (_, _) => closed.Set();
        Assert.True(closed.Wait(TimeSpan.FromSeconds(10)));
        Assert.False(client.IsConnected);
    }

    [Fact]
    public void PortProviderHandsOutFreePortsOnceAndTakesThemBack()
    {
        var provider = new PortProvider();
        using var busy = new TcpListener(IPAddress.Loopback, 0);
        busy.Start();
        var taken = (ushort)((IPEndPoint)busy.LocalEndpoint).Port;

        var first = provider.GetNextAvailablePort(taken, (ushort)(taken + 50));
        Assert.NotEqual(taken, first);
        Assert.False(provider.IsPortAvailable(taken));
        Assert.False(provider.IsPortAvailable(first));
        Assert.NotEqual(first, provider.GetNextAvailablePort(first, (ushort)(first + 50)));

        provider.ReturnPort(first);
        Assert.True(provider.IsPortAvailable(first));
        Assert.Equal(first, provider.GetNextAvailablePort(first, (ushort)(first + 50)));

        var named = provider.GetNamedPort(PortName.SetupManager);
        Assert.Equal(named, provider.GetNamedPort(PortName.SetupManager));
        provider.ReturnPort(named);
        Assert.False(provider.IsPortAvailable(named));
        Assert.Equal((ushort)0, provider.GetNextAvailablePort(taken, taken));
    }
}
