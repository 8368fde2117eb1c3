/*
 * Controls an embedded browser: runs a script when ready with an optional condition and a
 * 10-second default timeout, reloads, prints to PDF.
 */
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface ILDWebBrowser
{
	Task ExecuteScriptWhenReady(string script, string condition = "", int timeoutSeconds = 10);
	void ReloadPage();
	JavascriptBridgeBase Bridge { get; }
	Task PrintToPdfAsync(string savePath);
}
