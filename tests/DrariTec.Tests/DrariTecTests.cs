using Xunit;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SelmeVex.HybridWebView;
using CommunityToolkit.Mvvm.DependencyInjection;
using DrariTec.Maui.Utilities;
using Newtonsoft.Json.Linq;

namespace DrariTec.Tests;

public class DrariTecTests
{
    public DrariTecTests() => MauiHost.Start();

    [Fact]
    public async Task PageScriptSavesPdfThroughBridge()
    {
        var web = new LdWebView();
        var recorder = new ScriptRecorder();
        web.Handler = recorder;
        web.InjectObjectIntoJavascript("pdfBridge", new MobilePDFBridge(Ioc.Default.GetService<IPersistenceManager>()));

        var pdf = "%PDF-1.4 report"u8.ToArray();
        web.OnMessageReceived(new JObject
        {
            ["__key"] = "SavePDF2", ["__target"] = "pdfBridge", ["__keyid"] = 7,
            ["body"] = Convert.ToBase64String(pdf), ["name"] = "report.pdf", ["silent"] = true,
        }.ToString());

        var resolve = await recorder.WaitFor("window.p_resolve[\"SavePDF27\"]");
        var saved = Path.Combine(MauiHost.Root, "data", "report.pdf");
        Assert.Equal(pdf, File.ReadAllBytes(saved));
        Assert.Contains("report.pdf", resolve);
    }
}
