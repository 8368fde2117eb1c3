/*
 * Runs a two-way sync between two fake instrument databases served over HTTP on loopback. It
 * checks the counts, the copied rows and the sync-history stamps, and that an unreadable table, a
 * schema row with no version and failing reference updates each make the operation fail. FakeDb
 * keeps JSON tables in memory and answers single and bulk queries. Each query's qid begins with r
 * for a read, c for a create or any other letter for an update. Ioc.Default needs the HTTP client
 * factory and environment before the meter models are created, and it can only be configured once
 * per process.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Utilities.AudCal;
using BrireTo.SDK.ObviRa.Models;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.Tests;

public class AudCalSyncTests
{
    /// <summary>An HTTP listener on a free 127.0.0.1 port playing an instrument database: r/c/u queries on in-memory tables.</summary>
    private sealed class FakeDb : IDisposable
    {
        /// <summary>
        /// Tables are keyed by name, which is the qid without its first character; the server loop
        /// and the test both use this dictionary, and the loop locks it.
        /// </summary>
        public readonly Dictionary<string, List<JObject>> Tables = new();
        private readonly HttpListener _listener = new();
        public readonly int Port;
        public string? Broken;                                                 // a table whose reads fail

        public FakeDb(string tables)
        {
            foreach (var t in JObject.Parse(tables).Properties())
                Tables[t.Name] = t.Value.Children<JObject>().ToList();
            // Port 0 lets the OS choose a free port, which is read, released and then used for the
            // HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            // A background loop answers one request at a time until Dispose stops the listener.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var ctx = await _listener.GetContextAsync();
                    var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    var path = ctx.Request.Url!.PathAndQuery;
                    JToken answer;
                    // The bulk path is tested first because "func=dbquery" is also part of
                    // "func=dbquerybulk". Each item of a bulk body runs through Exec, and the
                    // answers come back in the same order under DbResults.
                    lock (Tables)
                        answer = path.Contains("func=dbquerybulk") ? new JObject { ["DbResults"] = new JArray(JObject.Parse(body)["items"]!.Select(i => Exec((JObject)i))) }
                            : path.Contains("func=dbquery") ? Exec(JObject.Parse(body)) : new JObject();
                    await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer.ToString()));
                    ctx.Response.Close();
                }
            });
        }

        /// <summary>
        /// A null where clause matches every row. Otherwise every AND clause must hold: = compares
        /// the value as a string with quotes stripped, while &gt; and &lt;= compare it as an int.
        /// For example, "SyncTime&gt;60 AND ForeignId='PC1'" matches a row with SyncTime 61 and
        /// ForeignId PC1.
        /// </summary>
        private static bool Match(JObject row, string? where) => where is null || where.Split(" AND ").All(clause =>
        {
            // <= is listed before = so that "LastModified<=100" splits into LastModified, <= and
            // 100 rather than matching =.
            var m = Regex.Match(clause, "^(\\w+)(<=|=|>)(.+)$");
            var (v, want) = (row[m.Groups[1].Value], m.Groups[3].Value.Trim('\'', '"'));
            return m.Groups[2].Value == "=" ? (string?)v == want
                : m.Groups[2].Value == ">" ? (int)v! > int.Parse(want) : (int)v! <= int.Parse(want);
        });

        private JObject Exec(JObject q)
        {
            var qid = (string)q["qid"]!;
            // An unknown table is created empty on first use, so a create or read on a table the
            // fixture never listed still works.
            var rows = Tables.TryGetValue(qid[1..], out var r) ? r : Tables[qid[1..]] = new();
            var args = (JObject?)q["args"];
            switch (qid[0])
            {
                case 'r' when qid[1..] == Broken:
                    return new JObject { ["DBError"] = "locked" };
                case 'r':
                    return new JObject { ["ResultCode"] = 0, ["Results"] = new JObject { [qid[1..]] = new JArray(rows.Where(x => Match(x, (string?)q["where"]))) } };
                case 'c':
                    rows.Add((JObject)args!.DeepClone());
                    // newId is the row count after the add, i.e. the new row's 1-based position.
                    return new JObject { ["Success"] = true, ["newId"] = rows.Count };
                default:
                    // An update with no where clause matches rows by the Id in args; Merge then
                    // overwrites the fields that args holds.
                    var hit = rows.Where(x => q["where"] is null ? (string?)x["Id"] == (string?)args!["Id"] : Match(x, (string)q["where"]!)).ToList();
                    hit.ForEach(x => x.Merge(args));
                    return new JObject { ["Success"] = true, ["affected"] = hit.Count };
            }
        }

        public void Dispose() => _listener.Stop();
    }

    [Fact]
    public async Task SyncCopiesNewRowsBothWaysSendsNewerEditsAndStampsTheSyncHistory()
    {
        // Both sides last synced with each other at 60: rows created later are new, older rows modified later are edits.
        using var pcDb = new FakeDb("""
            {"SchemaInfo":[{"SchemaVersion":3}],
             "SyncHistory":[{"Id":1,"ForeignId":"G4DB","SyncTime":60,"CreatedOn":60,"LastModified":60}],
             "Customers":[{"Id":1,"Name":"Acme","City":"Zürich","CreatedOn":100,"LastModified":100}],
             "Meters":[{"Id":5,"SerialNumber":"new","CreatedOn":50,"LastModified":500}]}
            """);
        using var otherDb = new FakeDb("""
            {"SchemaInfo":[{"SchemaVersion":3}],
             "SyncHistory":[{"Id":1,"ForeignId":"PC1","SyncTime":60,"CreatedOn":60,"LastModified":60}],
             "Locations":[{"Id":7,"Name":"Lab","CustomerId":1,"CreatedOn":200,"LastModified":200}],
             "Meters":[{"Id":5,"SerialNumber":"old","CreatedOn":50,"LastModified":50}]}
            """);
        pcDb.Tables["Customers"][0]["Logo"] = new string('x', 600_000); // one row larger than a bulk request's 500 KB
        // The log provider fake returns null for every log file it is asked for.
        var log = LorvaDexFake<ILogProvider>.Of((_, _) => LorvaDexFake<ILogFile>.Of((_, _) => null));
        var env = new LdEnvironment(null, Array.Empty<string>());
        try
        {
            // The product's Connection takes its HTTP handler from Ioc.Default (set up as LDConnectionStdTests does).
            var opts = OptionsFileManager.GetInstance(new DataStore(Path.Combine(Path.GetTempPath(), $"acs{Guid.NewGuid():N}", "o.json")), env);
            // This must happen before the meter models are created, because the product's
            // Connection gets its HTTP handler from Ioc.Default.
            Ioc.Default.ConfigureServices(new ServiceCollection().AddSingleton<IHttpClientFactory>(new HttpClientFactoryPC(opts))
                .AddSingleton<IPersistenceManager>(opts).AddSingleton<ILdEnvironment>(env)
                .AddSingleton<IDispatcherHelper>(new BrireTo.SDK.LDConnectionStd.Services.ServiceDispatcherHelper()).BuildServiceProvider());
        }
        catch (InvalidOperationException)
        {
            // Already set up by an earlier test.
        }
        // Each comm object talks to its own fake through the port probed for it.
        var pc = new AudCalDatabaseComm(await NewMeterModel.CreateLocalHostMeterModel(log, pcDb.Port, "PC1"), null!);
        var other = new AudCalDatabaseComm(await NewMeterModel.CreateLocalHostMeterModel(log, otherDb.Port, "G4DB"), null!);

        // WaitAsync bounds the test at two minutes if the sync stops responding.
        var result = await new AudCalDataBaseSync(new AudCalDatabaseIo(log, env), log, null!, env).Sync(pc, other).WaitAsync(TimeSpan.FromMinutes(2));

        Assert.True(result.IsSuccess, result.ErrorMessage);
        var m = result.Data!;
        // Customers exist only on the PC and were created at 100, after 60, so the row is added on
        // the other side. Locations exist only on the other side, so the row is added on the PC.
        // Meter 5 is on both sides and the PC's copy was modified at 500, against 50, so the other
        // side is updated. That gives (1, 1, 1, 0).
        Assert.Equal((1, 1, 1, 0), (m.AddedOnOther, m.AddedOnPC, m.UpdatedOnOther, m.UpdatedOnPC));
        Assert.Equal(("Acme", "Zürich", 600_000), ((string)otherDb.Tables["Customers"].Single()["Name"]!, (string)otherDb.Tables["Customers"].Single()["City"]!, ((string)otherDb.Tables["Customers"].Single()["Logo"]!).Length));
        Assert.Equal("Lab", (string)pcDb.Tables["Locations"].Single()["Name"]!);
        Assert.Equal("new", (string)otherDb.Tables["Meters"].Single()["SerialNumber"]!);
        // Both sync-history rows must now carry a time within the last minute, in seconds since
        // SlmConstants.Epoch.
        int now = (int)(DateTime.UtcNow - SlmConstants.Epoch).TotalSeconds;
        foreach (var db in new[] { pcDb, otherDb })
            Assert.InRange((int)db.Tables["SyncHistory"].Single()["SyncTime"]!, now - 60, now);

        // A table that cannot be read fails the pass, and the sync times stay where they were, so its rows go next time.
        foreach (var db in new[] { pcDb, otherDb })
            db.Tables["SyncHistory"].Single()["SyncTime"] = 60;
        // Reads of Microphones on the other side now return DBError.
        otherDb.Broken = "Microphones";
        result = await new AudCalDataBaseSync(new AudCalDatabaseIo(log, env), log, null!, env).Sync(pc, other).WaitAsync(TimeSpan.FromMinutes(2));
        Assert.False(result.IsSuccess);
        // Both sync times must still be 60.
        Assert.Equal(new[] { 60, 60 }, new[] { pcDb, otherDb }.Select(db => (int)db.Tables["SyncHistory"].Single()["SyncTime"]!));

        // A pass that throws, here on a schema row with no version, fails too.
        pcDb.Tables["SchemaInfo"][0].Remove("SchemaVersion");
        result = await new AudCalDataBaseSync(new AudCalDatabaseIo(log, env), log, null!, env).Sync(pc, other).WaitAsync(TimeSpan.FromMinutes(2));
        Assert.False(result.IsSuccess);

        // Merging a duplicate model: a failed reference update keeps the old record, and no answer reports a failure.
        var sent = new List<string>();
        // Records the qid of each request sent; uPreamps answers with DBError and every other
        // request succeeds.
        var refs = LorvaDexFake<IAudCalDatabaseComm>.Of((_, a) =>
        {
            var qid = (string)JObject.Parse((string)a![0]!)["qid"]!;
            sent.Add(qid);
            return Task.FromResult(qid == "uPreamps" ? new JObject { ["DBError"] = "locked" } : new JObject { ["Success"] = true });
        });
        var io = new AudCalDatabaseIo(log, env);
        var keep = new JObject { ["Id"] = 9, ["Name"] = "377B02" };
        Assert.False(await io.UpdateReferences(refs, new[] { "Meters", "Preamps", "Couplers" }, "Models", "ModelId", "3", keep));
        // The sequence stops at the failed uPreamps, so uCouplers is never sent.
        Assert.Equal(new[] { "uModels", "cModels", "uMeters", "uPreamps" }, sent);
        // A null answer also counts as a failure.
        Assert.False(await io.UpdateReferences(LorvaDexFake<IAudCalDatabaseComm>.Of((_, _) => Task.FromResult<JObject>(null!)), new[] { "Meters" }, "Models", "ModelId", "3", keep));
    }
}
