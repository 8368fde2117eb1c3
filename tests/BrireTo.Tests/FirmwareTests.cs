/*
 * Uploads a firmware package to an 831C model over TCP, against a local HTTP fake meter, and
 * checks both the bytes the fake receives and the reported result. Played831C answers each request
 * by its func query value and collects the chunk bodies into a shared stream between startupload
 * and endupload. It refuses a completed upload whose last four bytes are not the CRC-32 of the
 * rest. Crc32 computes that checksum both for the fake and for the test's package.
 */
using System.Net;
using System.Net.Sockets;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.ObviRa.Models;
using Xunit;

namespace BrireTo.Tests;

public class FirmwareTests
{
    /// <summary>
    /// Reflected CRC-32 with polynomial 0xEDB88320, starting from all ones and inverted at the end,
    /// processing one bit per inner step.
    /// </summary>
    static uint Crc32(ReadOnlySpan<byte> data)
    {
        uint c = ~0u;
        foreach (var b in data)
        {
            c ^= b;
            for (int i = 0; i < 8; i++) c = (c & 1) != 0 ? (c >> 1) ^ 0xEDB88320u : c >> 1;
        }
        return ~c;
    }

    /// <summary>An 831C on 127.0.30.31: keeps each posted chunk and, at "endupload complete", accepts the package
    /// only when what it received ends with the CRC-32 of the rest (the package's own check), else answers 400.</summary>
    static (HttpListener, int, MemoryStream) Played831C()
    {
        // Binding port 0 lets the system pick a free port, which is read and then released so the
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Parse("127.0.30.31"), 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var received = new MemoryStream();
        var meter = new HttpListener();
        meter.Prefixes.Add($"http://127.0.30.31:{port}/");
        meter.Start();
        _ = Task.Run(async () =>
        {
            while (meter.IsListening)
            {
                var ctx = await meter.GetContextAsync();
                var q = ctx.Request.QueryString;
                string answer = """{"Result":"Success","Success":true}""";
                if (q["func"] == "updatestatus") answer = """{"Result":"Success","Status":{}}""";
                if (q["func"] == "startupload") received.SetLength(0);
                if (q["func"] == "uploadchunk")
                {
                    await ctx.Request.InputStream.CopyToAsync(received);
                    // Each chunk is acknowledged with the next sequence number the uploader should
                    // send.
                    answer = $$"""{"Success":true,"expected":{{int.Parse(q["seqnum"]!) + 1}}}""";
                }
                var got = received.ToArray();
                // The trailing four bytes are read with BitConverter, matching how the test
                // appends the CRC. A package under 4 bytes, or one with any changed byte,
                // therefore gets 400.
                if (q["func"] == "endupload" && q["cause"] == "complete"
                    && (got.Length < 4 || Crc32(got.AsSpan(0, got.Length - 4)) != BitConverter.ToUInt32(got, got.Length - 4)))
                    ctx.Response.StatusCode = 400;
                await ctx.Response.OutputStream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(answer));
                ctx.Response.Close();
            }
        });
        return (meter, port, received);
    }

    [Fact]
    public async Task M831CUploadPostsEachBlocksOwnBytesAndACorruptPackageRefusedAtTheEndFails()
    {
        LDConnectionStdTests.UseIoc(OptionsFileManager.GetInstance(new DataStore(Path.Combine(Directory.CreateTempSubdirectory("fw30").FullName, "o.json")),
            new LdEnvironment(null, Array.Empty<string>())));
        var (listener, port, received) = Played831C();
        using var _ = listener;
        var conn = new Connection(new ConnectionParams { host = "127.0.30.31", port = (ushort)port, serialNumber = "0001",
            connectionType = ConnectionType.TCPIP, meterType = MeterType.M831C, timeOutMS = 10000 });
        await conn.Initialization;
        var env = new LdEnvironment(); // 50 KiB blocks
        var utilities = ObviRaTests.Stub.Of<ICommonUtilities>((m, _) => m.Name == "get_Environment" ? env
            : m.Name == "get_LogProvider" ? System.Reflection.DispatchProxy.Create<ILogProvider, ObviRaTests.NoLog>() : null);
        var model = (M831CMeterModel)await M831CMeterModel.FactoryCreateAsync(conn, utilities);

        // A package of 60,000 bytes and its CRC: one full block and a short last one.
        var package = Enumerable.Range(0, 60000).Select(i => (byte)(i * 13)).ToArray();
        package = package.Concat(BitConverter.GetBytes(Crc32(package))).ToArray();
        var file = Path.Combine(Directory.CreateTempSubdirectory("fw30").FullName, "831C.fw");
        File.WriteAllBytes(file, package);
        // The package is 60,004 bytes, sent in 51,200-byte blocks: one of 51,200 and one of 8,804.
        // A received stream equal to the package shows each block was posted once and in order.
        Assert.True((await model.UpdateMeterAsync(file, UpdateFileType.M831CFirmware)).Success);
        Assert.Equal(package, received.ToArray());

        package[100] ^= 0xFF;
        // Flipping byte 100 leaves the appended CRC stale, so the fake answers 400 at endupload
        // and the update reports failure.
        File.WriteAllBytes(file, package);
        Assert.False((await model.UpdateMeterAsync(file, UpdateFileType.M831CFirmware)).Success);
    }
}
