using Xunit;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SelmeVex.HybridWebView;
using CommunityToolkit.Mvvm.DependencyInjection;
using DrariTec.Maui.Platforms.Android;
using DrariTec.Maui.Utilities;
using DrariTec.Utilities;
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

    [Fact]
    public async Task LanguageChangeLocalizesPages()
    {
        Directory.CreateDirectory(Path.Combine(MauiHost.Package, "locale"));
        File.WriteAllText(Path.Combine(MauiHost.Package, "locale", "Strings_en-US.h"), "IDS_TITLE, \"Meters\"\nIDS_BACK, \"Back\"\n");
        File.WriteAllText(Path.Combine(MauiHost.Package, "locale", "Strings_de-DE.h"), "IDS_TITLE, \"Messgeräte\"\n");
        File.WriteAllText(Path.Combine(MauiHost.Package, "page.html"), "<h1>IDS_TITLE</h1><a>IDS_BACK</a>");
        var localizer = new LocalizerDroid();
        try
        {
            localizer.SetCurrentLanguage("de-DE");
            for (int i = 0; i < 100 && !localizer.Languages.Contains("de-DE"); i++)
                await Task.Delay(20);

            var output = localizer.Localize("page.html", Path.Combine(localizer.GetLocalizedFilePath(), "page.html"));
            Assert.Equal("de-DE", File.ReadAllText(localizer.AppLangFile));
            Assert.Equal("<h1>Messgeräte</h1><a>Back</a>", File.ReadAllText(output));
        }
        finally
        {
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
}
