/*
 * Shows SDK dialog view models as MAUI alerts on the first window's page. Constructing the handler
 * registers ShowMessageBox with DialogService for message dialogs. Each call moves to the UI
 * thread through the dispatcher helper and returns a task that finishes when the alert closes.
 * When there is no application, window or page, or the view model is not a message dialog, the
 * task completes at once and nothing is shown.
 */
using System;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using Microsoft.Maui.Controls;


namespace DrariTec.Maui.Utilities
{
    internal class DialogServiceHandler
    {
        private readonly IDispatcherHelper _dispatcherHelper;

        public DialogServiceHandler(IDispatcherHelper dispatcherHelper)
        {
            DialogService.Register(typeof(IMessageDialogViewModel), null, ShowMessageBox);
            _dispatcherHelper = dispatcherHelper;
        }
     
        /// <summary>
        /// Shows an alert model on the first window's page: both message lines, one button.
        /// </summary>
        public Task ShowAlert(AlertModel alert)
        {
            var mainPage = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page;
            // Message1 and Message2 are joined with a newline. With no page, the returned task is
            // already complete.
            return mainPage?.DisplayAlert(alert.Title, alert.Message1 + Environment.NewLine + alert.Message2, alert.Button1Text) ?? Task.CompletedTask;
        }

        private Task ShowMessageBox(IDialogViewModel viewModel, Type type, IDialogViewModel parent)
        {
            // The completion source turns the dispatcher callback into an awaitable task.
            // TrySetResult keeps a second completion from throwing.
            var taskCompletionSource = new TaskCompletionSource<bool>();
            _dispatcherHelper.CheckBeginInvokeOnUi(() =>
            {
                var messageDialog = viewModel as IMessageDialogViewModel;
                if (messageDialog != null)
                {
                    Application? Current = Microsoft.Maui.Controls.Application.Current;

                    if (Current is null)
                    {
                        taskCompletionSource.TrySetResult(true);
                        return;
                    }

                    var mainPage = Current.Windows.FirstOrDefault()?.Page;

                    // The title falls back to "Message" when it is null. The returned task completes once the alert closes.
                    var alertTask = mainPage?.DisplayAlert(messageDialog.Title ?? "Message", messageDialog.Message, messageDialog.Button.ToString());
                    if (alertTask != null)
                    {
                        // ContinueWith runs whether the alert finished, faulted or was cancelled,
                        // so the caller is released in every case.
                        _ = alertTask.ContinueWith(_ => taskCompletionSource.TrySetResult(true));
                        return;
                    }
                }
                taskCompletionSource.TrySetResult(true);
            });

            return taskCompletionSource.Task;
        }
    }

    /// <summary>
    /// What an alert shows: a title, two message lines, one button, and the kind of message.
    /// </summary>
    internal class AlertModel
    {
        public string Title { get; set; }
        public string Message1 { get; set; }
        public string Message2 { get; set; }
        public string Button1Text { get; set; }
        /// <summary>
        /// Kind of message; MetaMessageKey has Info as its only value.
        /// </summary>
        public MetaMessageKey KeyModel { get; set; }
    }

    internal enum MetaMessageKey
    {
        Info
    }
}
