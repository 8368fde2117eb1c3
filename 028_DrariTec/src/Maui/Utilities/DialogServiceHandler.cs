using System;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using Microsoft.Maui.Controls;


namespace DrariTec.Maui.Utilities
{
    /// <summary>
    /// Shows message dialog view models from DialogService as MAUI alerts.
    /// </summary>
    internal class DialogServiceHandler
    {
        private readonly IDispatcherHelper _dispatcherHelper;

        public DialogServiceHandler(IDispatcherHelper dispatcherHelper)
        {
            // Registration happens in the constructor, so message dialogs show only once an
            // instance exists.
            DialogService.Register(typeof(IMessageDialogViewModel), null, ShowMessageBox);
            _dispatcherHelper = dispatcherHelper;
        }
     
        private Task ShowMessageBox(IDialogViewModel viewModel, Type type, IDialogViewModel parent)
        {
            var taskCompletionSource = new TaskCompletionSource<bool>();
            // The alert must be raised on the UI thread. This call moves to it when the request
            // comes from another thread.
            _dispatcherHelper.CheckBeginInvokeOnUi(() =>
            {
                var messageDialog = viewModel as IMessageDialogViewModel;
                if (messageDialog != null)
                {
                    Application? Current = Microsoft.Maui.Controls.Application.Current;

                    if (Current is null)
                    {
                        return;
                    }

                    // Only the first window's page is used. With no window or page, no alert
                    // appears.
                    var mainPage = Current.Windows.FirstOrDefault()?.Page;

                    // The title falls back to "Message" when it is null. The alert is not awaited.
                    _ = mainPage?.DisplayAlert(messageDialog.Title ?? "Message", messageDialog.Message, messageDialog.Button.ToString());
                }
            });

            return taskCompletionSource.Task;
        }
    }
}
