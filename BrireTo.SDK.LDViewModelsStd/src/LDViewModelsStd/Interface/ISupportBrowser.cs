/*
 * Browser-hosting contract that holds a localized URL, a web browser and popup object, and a
 * ViewCommunicating task with a method to set it up.
 */
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LDViewModelsStd.Interface;

public interface ISupportBrowser
{
    string LocalizedURL { get; set; }
    ILDWebBrowser Browser { get; set; }
    object PopupBrowser { get; set; }
    Task ViewCommunicating { get; set; }
    bool CSharpVisible { get; set; }

    void SetupViewCommunicationTask();
}
