/*
 * Tests for the ObviRa meter models, the M831C firmware file utility, the file re-export model,
 * the file manager and the model factory. Many tests build an ILDConnection with FakeMeter, a
 * DispatchProxy whose Answer function maps each query string to a JSON reply, or to null for a
 * failed one. FakeMeter records every query and body, so assertions can check the exact URLs a
 * model built. Stub and NoLog build other interfaces the same way and give default values for
 * calls they do not answer. One test runs a real Connection against a listener from
 * LDConnectionStdTests to exercise the framed, CRC-carrying download path, and Crc32 predicts the
 * checksums the models should produce.
 */
using System.IO.Compression;
using System.Reflection;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using CoreState = BrireTo.SDK.ObviRa.CoreState;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.ObviRa.Entities;
using BrireTo.SDK.TeldeVex;
using BrireTo.SDK.ObviRa.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.Tests;

public class ObviRaTests
{
    /// <summary>
    /// Shared by the nested proxies to make an interface instance backed by a proxy class;
    /// DispatchProxy requires T to be an interface and TProxy to have a parameterless constructor.
    /// </summary>
    static T Create<T, TProxy>() where TProxy : DispatchProxy => DispatchProxy.Create<T, TProxy>();

    /// <summary>A meter connection that answers each GetJsonAsync query with the JSON the test gives.</summary>
    public class FakeMeter : DispatchProxy
    {
        /// <summary>
        /// Called with the query string; a null result makes the response come back with Success
        /// false, which is how a test makes the meter refuse a query or not know it.
        /// </summary>
        public Func<string, string?> Answer = _ => null;
        /// <summary>
        /// Each GetRawAsync and GetJsonAsync query in call order; assertions read Last(), Skip(1)
        /// or the whole list.
        /// </summary>
        public List<string> Queries = new();
        public MeterType Type = MeterType.Unknown;
        /// <summary>
        /// Null unless a test sets it; the HVM200 test sets it before building its model.
        /// </summary>
        public string? Firmware;
        /// <summary>
        /// Filled only by GetJsonAsync, one entry per call, so its indexes line up with JSON calls
        /// and not with Queries when raw calls are mixed in.
        /// </summary>
        public List<byte[]?> Bodies = new();

        /// <summary>
        /// Members are matched by name, so property reads arrive as their get_ accessor names.
        /// </summary>
        protected override object? Invoke(MethodInfo? m, object?[]? a)
        {
            switch (m!.Name)
            {
                // Completed at once so that models awaiting the connection's initialization do not
                // block.
                case "get_Initialization": case "WaitForInit": return Task.CompletedTask;
                case "get_MeterType": return Type;
                case "get_SerialNumber": return "0001";
                case "get_Host": return "127.0.0.1";
                case "get_ConnectionType": return ConnectionType.TCPIP;
                case "get_FirmwareVersion": return Firmware;
                case "get_IsConnected": return true;
                // A raw answer is sent back as its ASCII bytes and need not be JSON.
                case "GetRawAsync":
                    Queries.Add((string)a![0]!);
                    var raw = Answer((string)a[0]!);
                    return Task.FromResult(raw is null ? new RawResponse { Success = false } : new RawResponse(System.Text.Encoding.ASCII.GetBytes(raw)) { Success = true });
                case "GetJsonAsync":
                    var q = (string)a![0]!;
                    Queries.Add(q);
                    // The body argument is optional, so a call with only a query records null
                    // here.
                    Bodies.Add(a.Length > 1 ? (byte[]?)a[1] : null);
                    var json = Answer(q);
                    // A non-null answer on this path must be valid JSON, because JToken.Parse
                    // throws on anything else.
                    return Task.FromResult(json is null ? new JsonResponse { Success = false }
                        : new JsonResponse { Success = true, Json = JToken.Parse(json) });
            }
            // Any other member gets a completed Task, a default instance for value types (false,
            // 0, the first enum value) or null; void is excluded because Activator cannot create
            // it.
            var t = m.ReturnType;
            return t == typeof(Task) ? Task.CompletedTask : t.IsValueType && t != typeof(void) ? Activator.CreateInstance(t) : null;
        }

        /// <summary>
        /// Returns both views of one object: the interface the model is given and the proxy the
        /// test configures and inspects.
        /// </summary>
        public static (ILDConnection conn, FakeMeter meter) Create(MeterType type, Func<string, string?> answer)
        {
            var conn = Create<ILDConnection, FakeMeter>();
            // DispatchProxy.Create returns the proxy typed as the interface, so the cast through
            // object reaches its fields.
            var meter = (FakeMeter)(object)conn;
            meter.Type = type;
            meter.Answer = answer;
            return (conn, meter);
        }
    }

    /// <summary>A log provider whose logs write nothing.</summary>
    public class NoLog : DispatchProxy
    {
        /// <summary>
        /// GetLog hands back another NoLog as the ILogFile, and every call on that log returns
        /// null, so nothing is written anywhere.
        /// </summary>
        protected override object? Invoke(MethodInfo? m, object?[]? a) => m!.Name == "GetLog" ? Create<ILogFile, NoLog>() : null;
    }

    /// <summary>Plain bitwise CRC-32 (IEEE), to check what the models send.</summary>
    static uint Crc32(IEnumerable<byte> data)
    {
        // Starts from all ones and inverts at the end, so an empty input gives ~(~0u) = 0.
        uint c = ~0u;
        foreach (var b in data)
        {
            c ^= b;
            // One reflected bit step per input bit: shift right, and XOR in the polynomial
            // whenever the bit shifted out was 1.
            for (int i = 0; i < 8; i++) c = (c & 1) != 0 ? (c >> 1) ^ 0xEDB88320u : c >> 1;
        }
        return ~c;
    }

    /// <summary>
    /// The status query fills the model's fields, and SendCommandAsync fails when the reply lacks
    /// the key it names.
    /// </summary>
    [Fact]
    public async Task CalSirenModelReadsItsStatusThroughTheConnectionAndChecksExpectedKeys()
    {
        // Only the status page has the expected fields; any other query gets an object without a
        // Success key.
        var (conn, meter) = FakeMeter.Create(MeterType.MCAL1250, q => q.Contains("getPageStatus")
            ? """{"Serial":"CS123","FwVer":"2.01","Freq":1000,"Level":114,"Status":{"RSSI":-40.5}}"""
            : """{"Other":1}""");
        var model = new CalSirenMeterModel(conn, null!);
        await model.Initialization;
        // Before any refresh the serial is the connection's "0001"; the status reply then replaces
        // it with "CS123".
        Assert.Equal("0001", model.SerialNumber);

        // Only the function name is passed, and the model wraps it into the /sdk?func= URL checked
        // below.
        var res = await model.RefreshStatus("getPageStatus");
        Assert.True(res.Success);
        Assert.Equal("/sdk?func=getPageStatus", meter.Queries.Last());
        Assert.Equal("CS123", model.SerialNumber);
        Assert.Equal("2.01", model.FirmwareVersion);
        Assert.Equal(1000, model.CurrentFreq);
        Assert.Equal(114, model.CurrentLevel);
        Assert.Equal(-40.5f, model.RSSI);

        // An answer without the expected key is no success.
        var missing = await model.SendCommandAsync("/sdk?func=x", "Success");
        // The reply {"Other":1} has no "Success" key, so the result fails with HttpLdKeyNotFound.
        Assert.False(missing.Success);
        Assert.Equal(LDError.HttpLdKeyNotFound, missing.Error);
    }

    /// <summary>
    /// Builds a zip with a full image, a patch and a version.txt naming the update and base
    /// versions, then asks which file suits a given meter version.
    /// </summary>
    [Fact]
    public async Task M831CFirmwareUtilPicksPatchOrFullFromTheZipByVersion()
    {
        // A fresh temp directory per run keeps the zip and the extraction target apart from other
        // tests.
        var dir = Directory.CreateTempSubdirectory("obvira").FullName;
        var zip = Path.Combine(dir, "831C_4_6_2.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // version.txt writes versions with underscores, while the meter versions passed below
            // use dots.
            foreach (var (name, text) in new[] { ("831C_Full.bin", "F"), ("831C_Patch.bin", "P"), ("version.txt", "Update=4_6_2R0\nBase=4_6_1R0\n") })
                using (var w = new StreamWriter(z.CreateEntry(name).Open())) w.Write(text);
        }
        var util = new M831CFirmwareFileUtil();
        var files = await util.ExtractFirmwareUpdateFiles(zip, Path.Combine(dir, "x"));
        Assert.Equal(3, files.Count);

        // The patch is chosen from the base 4.6.1R0 up to the update 4.6.2R0, both ends included;
        // 4.5.0R0 below the base and 4.7.0R0 above the update both get the full image. A path that
        // already names the full .bin file is returned as a one-item list.
        Assert.EndsWith("831C_Patch.bin", await util.GetUpdateFileAsync(files, "4.6.1R0")); // meter at the patch's base
        Assert.EndsWith("831C_Patch.bin", await util.GetUpdateFileAsync(files, "4.6.2R0")); // meter at the patch version
        Assert.EndsWith("831C_Full.bin", await util.GetUpdateFileAsync(files, "4.5.0R0"));  // older than the base
        Assert.EndsWith("831C_Full.bin", await util.GetUpdateFileAsync(files, "4.7.0R0"));  // newer than the update
        // A ready "full" file is used as it is, without unpacking.
        Assert.Equal(new[] { "/a/831C_Full.bin" }, await util.ExtractFirmwareUpdateFiles("/a/831C_Full.bin", dir));
    }

    [Fact]
    public async Task SpartanModelReadsAndWritesSettingsAndReadsCalibrationHistory()
    {
        // Each meter command gets a fixed reply: the name write succeeds, the timer write fails,
        // and the calibration read returns JSON whose Response field is itself a JSON string.
        var (conn, meter) = FakeMeter.Create(MeterType.M730, q => q switch
        {
            "S1:111?!NVjb" => """{"TAG_DEVICE_NAME":"Plant A"}""",
            "S1=Plant B" => "SUCCESS",
            "S102=08:30:00" => "FAILED",
            _ when q.Contains("message=R92,0:9") => """{"Response":"{\"Cal\":[{\"Level\":114.0}]}"}""",
            _ => null,
        });
        // The model is given null for every dependency but the connection; it is not used by the
        // calls made here.
        var model = new M730MeterModel(conn, null!, null!, null!, null!);
        await model.Initialization;
        // Set after initialization; the calibration history call goes through this adapter.
        model.CommAdapter = new SpartanCommAdapter(model);

        Assert.Equal("Plant A", (string?)(await model.GetSettingsFromMeter())["TAG_DEVICE_NAME"]);

        // Settings are grouped, here under "System"; each tag becomes its own meter command and is
        // judged alone.
        var write = await model.SetSettingsToMeter(JObject.Parse("""{"System":{"TAG_DEVICE_NAME":"Plant B","TAG_TIMER1_START":"08:30"}}"""));
        // One refused tag is enough to make the whole write fail, while the accepted one is still
        // sent.
        Assert.False((bool)write["Success"]!);                               // the timer write was refused
        // Problems is keyed by tag and holds the value that was sent, "08:30" having become
        // "08:30:00".
        Assert.Equal("08:30:00", (string?)write["Problems"]!["TAG_TIMER1_START"]); // seconds added before sending
        Assert.Null(write["Problems"]!["TAG_DEVICE_NAME"]);

        // The Spartan command goes through the adapter; its string Response is parsed as JSON.
        var cal = await model.GetCalibrationHistory(0, 9);
        // The escaped string in Response is parsed into the nested object, so its first Cal entry
        // is read as a number.
        Assert.Equal(114.0, (double)cal["Cal"]![0]!["Level"]!);
        Assert.Contains("/sdk?func=cmd&op=send&message=R92,0:9", meter.Queries);
    }

    /// <summary>
    /// Stopping and at once restarting the live updates must leave a polling loop running.
    /// </summary>
    [Fact]
    public async Task SpartanLiveUpdatesStoppedAndStartedAgainAtOnceKeepPolling()
    {
        // Only the poll query "G9" succeeds, with a value the test later finds in StatusJson.
        var (conn, meter) = FakeMeter.Create(MeterType.M730, q => q == "G9" ? "{\"Lp\":1}" : null);
        var model = new M730MeterModel(conn, null!, null!, null!, null!);
        await model.Initialization;
        await model.StartLiveDataUpdates();
        // The pause lets the first loop start before it is stopped.
        await Task.Delay(100);
        await model.StopLiveDataUpdates();
        await model.StartLiveDataUpdates();     // the panel reopens while the old loop waits for its next pass
        // The first count is taken after half a second; a later rise in the count shows that
        // polling still runs after the restart.
        await Task.Delay(500);
        var polls = meter.Queries.Count;
        await Task.Delay(750);
        Assert.True(meter.Queries.Count > polls);
        Assert.Equal(1, (int)model.StatusJson["Lp"]!);
        // Stopped at the end so the loop does not keep querying after the test.
        await model.StopLiveDataUpdates();
    }

    [Fact]
    public async Task SpartanCommAdapterReportsTheMetersResultCodeAsAFailure()
    {
        // Only the S121=0 command gets a reply with a ResultCode and a Message; every other
        // command gets a plain "OK" Response.
        var (conn, _) = FakeMeter.Create(MeterType.M730, q => q.EndsWith("message=S121=0")
            ? """{"ResultCode":-401,"Message":"locked","Response":"NO"}""" : """{"Response":"OK"}""");
        var model = new CalSirenMeterModel(conn, null!);
        await model.Initialization;
        // The adapter wraps a CalSiren model here, so it depends only on the model's connection
        // and not on an M730 model.
        var adapter = new SpartanCommAdapter(model);

        var refused = await adapter.SendSpartanRawCommand("S121=0");
        // The ResultCode in the reply turns it into a General failure that carries the meter's
        // Message text.
        Assert.False(refused!.Success);
        Assert.Equal(LDError.General, refused.Error);
        Assert.Contains("locked", refused.ErrorMsg);

        var ok = await adapter.SendSpartanRawCommand("V");
        Assert.True(ok!.Success);
        // For a successful reply the Response string becomes the result's Data bytes.
        Assert.Equal("OK", System.Text.Encoding.UTF8.GetString(ok.Data));
        // 150 * 1024 = 153600 bytes per download block.
        Assert.Equal(150 * 1024, adapter.GetDownloadBlockSize());
    }

    [Fact]
    public async Task Hvm100ModelSendsItsCommandsAndDecodesTheRunFlags()
    {
        // The properties query returns both groups; every other command just reports Success.
        var (conn, meter) = FakeMeter.Create(MeterType.HVM100, q => q.Contains("getproperties")
            ? """{"SysProperties":{"a":1},"MeasProperties":{"b":2}}""" : """{"Success":true}""");
        var model = new Hvm100MeterModel(conn);
        await model.Initialization;
        Assert.True(model.IsHvm100 && model.IsHvm);

        // RunAsync is sent as sendCommand with id 256.
        Assert.True((await model.RunAsync()).Success);
        Assert.Equal("/sdk?func=sendCommand&id=256", meter.Queries.Last());
        await model.GetAllProperties();
        Assert.Equal(2, (int)model.MeasPropsJson["b"]!);

        // The run flags are decoded in an order: 0x1 gives Maintenance, and 0x204 = 0x200 | 0x4
        // gives Running although 0x200 alone gives Starting; 0 gives Idle.
        Assert.Equal(RunState.Maintenance, await model.GetMeterRunState(0x1));   // firmware download first
        Assert.Equal(RunState.Running, await model.GetMeterRunState(0x204));     // test complete over test on
        Assert.Equal(RunState.Starting, await model.GetMeterRunState(0x200));
        Assert.Equal(RunState.Idle, await model.GetMeterRunState(0));
    }

    [Fact]
    public async Task SlmModelOverARealConnectionReadsStatusAndPropertiesRunsAndDownloadsAFileBehindTheLdBinHeader()
    {
        // The file is a header struct followed by 300 bytes counting 0..255 and then wrapping to
        // 0..43 through the byte cast.
        var content = new DataFileHeader_t { length = 200, name = "831_Data.001", serialnum = "1234", title = "", model = "831A", version = "4.9", pad = "" }
            .StructToByteArray().Concat(Enumerable.Range(0, 300).Select(i => (byte)i)).ToArray();
        // Tag, length, block, CRC-32 of the block.
        var framed = new byte[] { 0xC3, 0xCB, 0xBD, 0xAB }.Concat(BitConverter.GetBytes(content.Length)).Concat(content)
            .Concat(BitConverter.GetBytes(Crc32(content))).ToArray();
        // A concurrent queue, because the listener may call the answer function on other threads
        // than the test's.
        var queries = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // Registers an options manager backed by a temp JSON file before the real Connection is
        // built.
        LDConnectionStdTests.UseIoc(OptionsFileManager.GetInstance(new DataStore(Path.Combine(Directory.CreateTempSubdirectory("obvira").FullName, "o.json")),
            new LdEnvironment(null, Array.Empty<string>())));
        var (listener, port) = LDConnectionStdTests.FakeMeter(q =>
        {
            queries.Enqueue(q);
            // Order matters: "sindex=0" comes before "getDataFileList" so the first page lists the
            // file and later pages are empty, and "subset=sys" before "getproperties" so the
            // system request gets SysProperties. The framed download is sent as Latin1 so each
            // byte 0..255 maps to exactly one character.
            return q switch
            {
                _ when q.Contains("getPageStatus") => """{"FileCount":1,"runflags":512}""",
                _ when q.Contains("subset=sys") => """{"SysProperties":{"TAG_NAME":"x"}}""",
                _ when q.Contains("getproperties") => """{"MeasProperties":{"TAG_WEIGHT":"A"}}""",
                _ when q.Contains("queryfileliststatus") => """{"Result":"Success","Progress":{"ReturnValue":"2468"}}""",
                _ when q.Contains("sindex=0") => $$"""{"DataFiles":[{"name":"831_Data.001.ldbin","size":{{content.Length}},"startTime":5,"location":2,"index":0}]}""",
                _ when q.Contains("getDataFileList") => """{"DataFiles":[]}""",
                _ when q.Contains("addCrc=1") => System.Text.Encoding.Latin1.GetString(framed),
                _ => """{"Result":"Success","Success":true}""",
            };
        });
        // Disposes the listener when the test ends.
        using var _ = listener;
        // With HLD 4.8.1 or later over WiFi the meter mixes CRCs into the download stream.
        var conn = new Connection(new ConnectionParams { host = "127.0.0.1", port = port, serialNumber = "0001", connectionType = ConnectionType.WiFi,
            meterType = MeterType.M831A, hldVersion = "4.9.0", timeOutMS = 10000 });
        // The connection is initialized before the model is built on it.
        await conn.Initialization;
        var model = new M831AMeterModel(conn, Create<ILogProvider, NoLog>());
        await model.Initialization;

        await model.RefreshStatus("getPageStatus");
        // runflags 512 = 1 << 9.
        Assert.Equal(RunState.Running, model.MeterRunState);                 // run flag bit 9
        await model.GetAllProperties();
        Assert.Equal("A", (string?)model.MeasPropsJson["TAG_WEIGHT"]);
        Assert.Equal("x", (string?)model.SystemPropsJson["TAG_NAME"]);
        Assert.True((await model.StopAsync()).Success);
        // StopAsync is sent as sendCommand with id 257.
        Assert.Equal("/sdk?func=sendCommand&id=257", queries.Last());

        // Forces GetDataFileList to rebuild the list from the meter instead of returning its
        // cache.
        model.IsFileListUpdateNeeded = true;
        var list = await model.GetDataFileList();
        Assert.Equal("831_Data.001.ldbin", (string?)Assert.Single(list)["name"]);
        Assert.Contains("/sdk?func=startfilelistbuild&dpath=0", queries);

        var path = Path.Combine(Directory.CreateTempSubdirectory("obvira").FullName, "831_Data.001.ldbin");
        // Location 2 matches the entry in the file list; the model unframes the stream and writes
        // its own header to the file.
        await model.StartFileDownload("831_Data.001", "ldbin", 2, new FileStream(path, FileMode.Create), DownloadCause.Automatic);
        var bytes = File.ReadAllBytes(path);
        // The saved file starts with five 4-byte values, the last being the content length, and
        // the content follows at byte 20 with the tag, length and CRC removed.
        Assert.Equal(new uint[] { 0x4C44, 0x42494E, 1, 1, (uint)content.Length },
            Enumerable.Range(0, 5).Select(i => BitConverter.ToUInt32(bytes, i * 4)));
        Assert.Equal(content, bytes.Skip(20));
    }

    [Fact]
    public void FileReExportModelMarksItsFileDoneInTheMetaRecordSoItLeavesTheReExportList()
    {
        // The name follows the model-serial-date-time-index pattern the file code reads.
        var path = Path.Combine(Directory.CreateTempSubdirectory("obvira").FullName, "821-L1-20240102-030405-0001.ldbin");
        File.WriteAllBytes(path, new byte[64]);
        var record = new SpartanRecord();
        record.MetaRec.FileName = path;
        // The file name comes from the summary path, and Done starts false.
        var file = new FileReExportModel(new FileSummary { FilePath = path }, record);
        Assert.Equal(Path.GetFileName(path), file.FileName);
        Assert.False(file.Done);

        var changed = new List<string?>();
        // Setting Done raises exactly one PropertyChanged event, named "Done", and writes the flag
        // into the file's meta record on disk, where a fresh SpartanMetaRecord reads it back.
        file.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        file.Done = true;
        Assert.Equal(new[] { "Done" }, changed);
        // The file manager leaves out of the re-export list files whose meta record carries the flag.
        Assert.True(new BrireTo.SDK.LorvaDex.MetaData.SpartanMetaRecord().ReadFromFile(path)!.Issue20389);
    }

    [Fact]
    public async Task Hvm200UploadsFirmwareInChunksWithARunningCrcAndResumesWhereTheMeterAsks()
    {
        // 25000 bytes that fit in one 20480-byte chunk plus 4520 more.
        var fw = Enumerable.Range(0, 25000).Select(i => (byte)(i * 7)).ToArray();
        var file = Path.Combine(Directory.CreateTempSubdirectory("obvira").FullName, "hvm200.fw");
        File.WriteAllBytes(file, fw);
        bool rejected = false;
        // The assignment inside the condition sets rejected, so only the first seqnum=2 query
        // fails; it asks the model to send chunk 2 again.
        var (conn, meter) = FakeMeter.Create(MeterType.HVM200, q =>
            q.Contains("seqnum=2") && !rejected && (rejected = true) ? """{"Success":false,"nextSeqNum":2,"crc":1}""" : """{"Success":true}""");
        meter.Firmware = "1.8.2";
        var model = new Hvm200MeterModel(conn, null!);
        await model.Initialization;

        var res = await model.UpdateMeterAsync(file, UpdateFileType.Hvm200Firmware, CancellationToken.None);
        Assert.True(res.Success);
        // The upload opens with the total size and the CRC flag before any chunk is sent.
        Assert.Equal("/sdk?func=startupload&totalsize=25000&type=fw&useCrc=true", meter.Queries[0]);
        // Each chunk carries the CRC of all bytes sent up to and including it, so chunk 2 carries
        // the CRC of the whole file. The retry of chunk 2 repeats c2, and the "crc":1 from the
        // failure answer does not appear in it.
        uint c1 = Crc32(fw.Take(20480)), c2 = Crc32(fw);
        Assert.Equal(new[] {
            $"/sdk?func=uploadchunk&seqnum=1&chunksize=20480&crc={c1}",
            $"/sdk?func=uploadchunk&seqnum=2&chunksize=4520&crc={c2}",
            $"/sdk?func=uploadchunk&seqnum=2&chunksize=4520&crc={c2}" }, meter.Queries.Skip(1));
        // The last body is the resent chunk 2, bytes 20480 to 24999.
        Assert.Equal(fw.Skip(20480), meter.Bodies.Last());

        // A failure answer that reports the chunk as received moves the running CRC past it.
        fw = Enumerable.Range(0, 45000).Select(i => (byte)(i * 3)).ToArray();
        File.WriteAllBytes(file, fw);
        // Only Queries is cleared; Bodies keeps the entries from the first upload.
        meter.Queries.Clear();
        meter.Answer = q => q.Contains("seqnum=2") ? $$"""{"Success":false,"nextSeqNum":3,"crc":{{Crc32(fw.Take(40960))}}}""" : """{"Success":true}""";
        Assert.True((await model.UpdateMeterAsync(file, UpdateFileType.Hvm200Firmware, CancellationToken.None)).Success);
        // After the meter reports chunk 2 as received with the CRC of the first 40960 bytes, chunk
        // 3 goes out next with the CRC of the whole file.
        Assert.Equal($"/sdk?func=uploadchunk&seqnum=3&chunksize=4040&crc={Crc32(fw)}", meter.Queries.Last());
    }

    [Fact]
    public async Task Mx21ModelOffersTheRunStatesThatMayFollowTheCurrentOne()
    {
        // Every query fails; the offered states depend only on the state passed in.
        var (conn, _) = FakeMeter.Create(MeterType.M821, _ => null);
        // NoLog answers GetLog and nothing else, so the utilities give null for every other
        // member.
        var model = new Mx21MeterModel(conn, Create<ICommonUtilities, NoLog>(), null!);
        await model.Initialization;

        (RunState, RunState) Offer(RunState s) { model.OnMeterRunStateChange(s); return (model.MeterRunStateChange1, model.MeterRunStateChange2); }
        // Offer passes a state to OnMeterRunStateChange and reads back the two next states the
        // model offers; for eArmedManual the second slot holds eInvalid.
        Assert.Equal((RunState.eStoring, RunState.eProcessing), Offer(RunState.Idle));
        Assert.Equal((RunState.Idle, RunState.eInvalid), Offer(RunState.eArmedManual));   // armed can only go back to idle
        Assert.Equal((RunState.eStoring, RunState.eNotStoring), Offer(RunState.eArmedPeak));
        Assert.Equal((RunState.Idle, RunState.eArmedManual), Offer(RunState.Running));     // auto-store off
    }

    /// <summary>A stand-in for an interface: each call goes to F, unanswered calls give defaults.</summary>
    public class Stub : DispatchProxy
    {
        /// <summary>
        /// The default handler returns null, so every call falls back to the defaults below.
        /// </summary>
        public Func<MethodInfo, object?[]?, object?> F = (_, _) => null;
        protected override object? Invoke(MethodInfo? m, object?[]? a)
        {
            var t = m!.ReturnType;
            // A non-null result from F wins; otherwise the same defaults as FakeMeter apply, so F
            // cannot choose null over a value type's default.
            return F(m, a) ?? (t == typeof(Task) ? Task.CompletedTask : t.IsValueType && t != typeof(void) ? Activator.CreateInstance(t) : null);
        }
        /// <summary>
        /// The cast through object reaches the proxy's F, as in FakeMeter.Create.
        /// </summary>
        public static T Of<T>(Func<MethodInfo, object?[]?, object?> f)
        {
            var p = Create<T, Stub>();
            ((Stub)(object)p!).F = f;
            return p;
        }
    }

    [Fact]
    public async Task FileManagerIndexesFilesIntoSqliteAndDeletesExpiredOnes()
    {
        var root = Directory.CreateTempSubdirectory("obvira").FullName;
        var data = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
        // The index files are named model-serial-date-time-index; "other" follows a second pattern
        // with a bare model number and a longer index.
        var old = Path.Combine(data, "831C-L1234-20200102-030405-0001-Leq.ldbin");
        var fresh = Path.Combine(data, "831C-L1234-20240102-030405-0007-Leq.ldbin");
        var other = Path.Combine(data, "730-L9876-20211009-113840-00007.raw");
        File.WriteAllBytes(old, new byte[10]);
        // Only this file is older than the 30-day limit set below.
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-40));
        File.WriteAllBytes(fresh, new byte[20]);
        File.WriteAllBytes(other, new byte[30]);
        var env = Stub.Of<ILdEnvironment>((_, _) => null);
        // The database goes to FileIndex.lddb in the temp root, and Data joins its argument to the
        // data folder.
        var paths = Stub.Of<IPathProvider>((m, a) => m.Name switch
        {
            "get_LdEnvironment" => env,
            "ProgDataMisc" => Path.Combine(root, "FileIndex.lddb"),
            "Data" => Path.Combine(data, (string)a![0]!),
            _ => null,
        });
        // Files last written more than 30 days ago are removed.
        var options = Stub.Of<IPersistenceManager>((m, a) =>
        {
            // Only the "LocalAutoDeleteAfterDays" lookup is answered, with the key as the second
            // argument. a[2] is the third parameter that carries the value back to the caller, and
            // true reports it as found.
            if (m.Name != "TryGet" || (string)a![1]! != "LocalAutoDeleteAfterDays") return null;
            a[2] = 30;
            return true;
        });
        // The file manager gets its repository, its paths and the auto-delete option.
        var fm = new FileManagerModel(new RepositoryProvider(null), paths, options);
        await fm.Initialized;
        // Deletion may finish after Initialized, so the old file is polled for up to 50 × 100 ms =
        // 5 s.
        for (int i = 0; i < 50 && File.Exists(old); i++) await Task.Delay(100);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(fresh));

        // Two rows are added; indexing "fresh" again after it grows to 25 bytes updates its row,
        // as the count of 2 below confirms.
        await fm.UpdateOrAddRecord(new FileInfo(fresh));
        await fm.UpdateOrAddRecord(new FileInfo(other));
        File.WriteAllBytes(fresh, new byte[25]);
        await fm.UpdateOrAddRecord(new FileInfo(fresh));            // updates its row, adds none
        // Filtering on model "831C" leaves only "fresh", since the older 831C file was deleted.
        var row = Assert.Single(await fm.GetFileList(model: "831C"));
        Assert.Equal("L1234", (string?)row["SerialNumber"]);
        Assert.Equal(25, (long)row["FileSize"]!);
        Assert.Equal(2, (await fm.GetFileList()).Count);

        // Start is in seconds from SlmConstants.Epoch; "20240102-030405" reads as 2024-01-02
        // 03:04:05.
        var (model, serial, start) = fm.GetInfoFromFileName(Path.GetFileName(fresh));
        Assert.Equal(("831C", "L1234"), (model, serial));
        Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), SlmConstants.Epoch.AddSeconds(start));

        // Removing the row leaves the 831C filter empty.
        await fm.RemoveFromDatabase(fresh);
        Assert.Empty(await fm.GetFileList(model: "831C"));
    }

    /// <summary>
    /// Supplies a no-op log, an all-default environment and a real AsyncConditional; every other
    /// member is null or default.
    /// </summary>
    static ICommonUtilities Utilities() => Stub.Of<ICommonUtilities>((m, _) => m.Name switch
    {
        "get_LogProvider" => Create<ILogProvider, NoLog>(),
        "get_Environment" => Stub.Of<ILdEnvironment>((_, _) => null),
        "get_AsyncConditional" => new AsyncConditional(),
        _ => null,
    });

    /// <summary>
    /// Each meter type maps to one model class, and the factory awaits the model's initialization
    /// before returning it.
    /// </summary>
    [Fact]
    public async Task ModelFactoryMakesTheModelOfEachMeterTypeOnceItIsInitialized()
    {
        var factory = new ModelFactory(Utilities());
        // M831 maps to LxTMeterModel and Unknown to NewMeterModel.
        foreach (var (type, model) in new[] { (MeterType.M831C, typeof(M831CMeterModel)), (MeterType.M831A, typeof(M831AMeterModel)),
            (MeterType.M831, typeof(LxTMeterModel)), (MeterType.HVM200, typeof(Hvm200MeterModel)),
            (MeterType.MCAL1250, typeof(CalSirenMeterModel)), (MeterType.Unknown, typeof(NewMeterModel)) })
        {
            // The connection answers nothing, so the model must still finish initializing with
            // every query failed.
            var made = await factory.GetMeterModelAsync(FakeMeter.Create(type, _ => null).conn);
            Assert.IsType(model, made);
            Assert.True(made!.Initialization.IsCompleted);
        }
    }

    [Fact]
    public async Task M831CReadsItsRunStateFromCoreStateOrRunFlagsAndHoldsTheFileListDuringAFileOperation()
    {
        // The answer lambda captures this variable, so each status query returns the JSON that
        // Status set last.
        var status = "";
        var (conn, meter) = FakeMeter.Create(MeterType.M831C, q => q switch
        {
            _ when q.Contains("getPageStatus") => status,
            _ when q.Contains("queryfileliststatus") => """{"Result":"Success","Progress":{"ReturnValue":"2468"}}""",
            _ when q.Contains("sindex=0") => """{"DataFiles":[{"name":"831C_Data.001.ldbin","size":10,"startTime":5,"location":0,"index":0}]}""",
            _ when q.Contains("getDataFileList") => """{"DataFiles":[]}""",
            _ => """{"Result":"Success","Success":true}""",
        });
        // FactoryCreateAsync returns the base type, so the model is cast to reach its M831C
        // members.
        var model = (M831CMeterModel)await M831CMeterModel.FactoryCreateAsync(conn, Utilities());

        // Writes the status JSON with the state, indicators and flags as numbers, refreshes, and
        // returns the decoded run state.
        async Task<RunState> Status(CoreState core, RunFlags flags, Indicator indicators = 0)
        {
            status = $$"""{"meterstate":{{(int)core}},"indicators":{{(uint)indicators}},"runflags":{{(uint)flags}}}""";
            await model.RefreshStatus("getPageStatus");
            return model.MeterRunState;
        }
        // Only in power-down are the run-flag bits decoded; armed comes before running.
        Assert.Equal(RunState.Running, await Status(CoreState.Running, RunFlags.RunArmed));
        // With both bits set in power-down, Armed is reported ahead of Running.
        Assert.Equal(RunState.Armed, await Status(CoreState.PowerDown, RunFlags.RunArmed | RunFlags.Running));
        Assert.Equal(RunState.NoBattery, await Status(CoreState.PowerDown, RunFlags.ChargerPresent | RunFlags.DataHasStoredEvents));
        // DataHasStoredEvents also sets IsDataStored.
        Assert.True(model.IsDataStored);
        Assert.Equal(RunState.NoData, await Status(CoreState.PowerDown, RunFlags.DataResetOnPowerUp | RunFlags.PoweringOn));
        // With no flags set, power-down reads as NoAcPower.
        Assert.Equal(RunState.NoAcPower, await Status(CoreState.PowerDown, RunFlags.None));

        // PauseAsync is sent as sendCommand with id 276.
        Assert.True((await model.PauseAsync()).Success);
        Assert.Equal("/sdk?func=sendCommand&id=276", meter.Queries.Last());

        // The first list is fetched from the meter; only the first page, sindex=0, holds the file.
        model.IsFileListUpdateNeeded = true;
        var list = await model.GetDataFileList();
        Assert.Equal("831C_Data.001.ldbin", (string?)Assert.Single(list)["name"]);
        // While the meter's storage has a file open, the cached list is returned and the meter is not asked.
        await Status(CoreState.Active, RunFlags.None, Indicator.FileOpenIpcLocal);
        model.IsFileListUpdateNeeded = true;
        var asked = meter.Queries.Count;
        // The cached list comes back as the same object, and the query count shows the meter was
        // not asked.
        Assert.Same(list, await model.GetDataFileList());
        Assert.Equal(asked, meter.Queries.Count);
    }

    [Fact]
    public async Task M831CUploadOfIntEtFirmwareSendsItsCrcAndACancelEndsWithTheUserCancelCode()
    {
        var (conn, meter) = FakeMeter.Create(MeterType.M831C, q => q.Contains("updatestatus")
            ? """{"Result":"Success","Status":{}}""" : """{"Result":"Success","Success":true}""");
        var env = new LdEnvironment(); // the product's defaults: 5 retries, 50 KiB blocks
        // Only the environment and the log provider are given; every other member of the utilities
        // is null.
        var utilities = Stub.Of<ICommonUtilities>((m, _) => m.Name == "get_Environment" ? env : m.Name == "get_LogProvider" ? Create<ILogProvider, NoLog>() : null);
        var model = (M831CMeterModel)await M831CMeterModel.FactoryCreateAsync(conn, utilities);
        // A 100-byte temp file is enough to compute the CRC sent with the upload start.
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, new byte[100]);
        // The token is cancelled before the call, so the upload is opened and then ended.
        using var cts = new CancellationTokenSource();
        cts.Cancel();

        // The view model reads this code as a user cancel (cleanup "cancel", "update cancelled").
        var result = await model.UpdateMeterAsync(file, UpdateFileType.IntEtFirmware, cts.Token, 0);
        // A cancel counts as a failure, reported with IoErrorCancelByUser.
        Assert.False(result.Success);
        Assert.Equal(LDError.IoErrorCancelByUser, result.Error);
        // Exactly one upload start is sent, marked with type=et and carrying a crc parameter, and
        // the upload is closed with an endupload that names cancel.
        var start = Assert.Single(meter.Queries, q => q.Contains("startupload"));
        Assert.Contains("type=et", start);
        Assert.Contains("crc=", start);
        Assert.Contains(meter.Queries, q => q.Contains("endupload") && q.Contains("cancel"));
        // Removes the temp firmware file made for this test.
        File.Delete(file);
    }
}
