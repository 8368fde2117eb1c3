/*
 * Base page for meter pages that records whether a sub page was pushed on top, so derived pages
 * can skip teardown when they disappear.
 */
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.SDK.LDViewModelsStd.Interface;
using DrariTec.Helpers;
using DrariTec.Utilities;

namespace DrariTec.Views;

public class MeterPage : ContentPage
{
    protected bool _subPagePushed;

    /// <summary>
    /// Must be called before the sub page is pushed, because the derived page reads the flag in
    /// OnDisappearing during that push and clears it on its next appearance.
    /// </summary>
    public void PushingSubPage()
    {
        _subPagePushed = true;
    }
}
