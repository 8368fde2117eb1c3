/*
 * Registers DialogService handlers for file and message dialog view models. File dialogs complete
 * at once without showing anything. Message dialogs send their text as a MessagePayload through
 * the default WeakReferenceMessenger, and whichever recipient is registered for it displays it.
 */
using BrireTo.SDK.LorvaDex.Utilities;

using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using System;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.Messaging;


namespace DrariTec.Utilities
{
    public class DialogViewService : Page
	{
		static Task ShowFileDialog(IDialogViewModel viewModel, Type viewType, IDialogViewModel parent)
		{
            return Task.CompletedTask;
		}
        static Task ShowMessageBox(IDialogViewModel viewModel, Type viewType, IDialogViewModel parent)
        {
            // A null message is sent as an empty string. A view model that is not an
            // IMessageDialogViewModel sends nothing, and both cases complete immediately.
            if (viewModel is IMessageDialogViewModel message)
                WeakReferenceMessenger.Default.Send(new MessagePayload(message.Message ?? ""));

            return Task.CompletedTask;
        }
        /// <summary>
        /// Until this runs, DialogService has no handler for these two view model types.
        /// </summary>
        public static void InitializeDialogs()
		{
			DialogService.Register(typeof(IFileDialogViewModel), null, ShowFileDialog);
			DialogService.Register(typeof(IMessageDialogViewModel), null, ShowMessageBox);
		}

	}
}
