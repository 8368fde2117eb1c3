using System;
using GalaSoft.MvvmLight.Threading;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SelmeVex.G4.Utilities
{
    /// <summary>
    /// Adapts MVVM Light's DispatcherHelper to the IDispatcherHelper interface.
    /// </summary>
    public class DispatcherHelperEx : IDispatcherHelper
    {
        public void CheckBeginInvokeOnUi(Action action)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(action);
        }
    }
}
