/*
 * Connects the SDK's DialogService to WPF. InitializeDialogs registers one show handler per dialog
 * kind, and each handler builds its dialog on the UI thread through IDispatcherHelper and returns
 * a Task the caller can await. Custom dialogs are windows found through their
 * ViewModelTypeAttribute, while file dialogs and message boxes use the standard WPF and
 * message-box classes. Two static dictionaries keyed by view model hold each open view weakly,
 * along with its pending completion, until the window's Closed event clears them.
 * InitializeDialogs has to run before any dialog is shown, because parent lookup falls back to the
 * main-window delegate it stores.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.Tools.WinSpecific.Utilities;
using Microsoft.Win32;
using System.IO;
using System.Reflection;
using System.Runtime.Versioning;
using System.Windows;

namespace BrireTo.SelmeVex.G4.Utilities
{
    [SupportedOSPlatform("windows10.0.19041")]
    public class DialogViewService
    {
        private static Func<Window> _getMainWindow = null;
        private static Dictionary<IDialogViewModel, WeakReference<object>> _views = new Dictionary<IDialogViewModel, WeakReference<object>>();
        private static Dictionary<IDialogViewModel, TaskCompletionSource<bool>> _tcs = new Dictionary<IDialogViewModel, TaskCompletionSource<bool>>();

        /// <summary>
        /// Uses the parent view model's window while that view is still alive and is a Window;
        /// otherwise, or when there is no parent, it uses the main window supplied to
        /// InitializeDialogs.
        /// </summary>
        private static Window GetParentWindow(IDialogViewModel parent = null)
        {
            Window mainWindow = null;
            object fileView;
            if (parent != null && _views.ContainsKey(parent) && _views[parent].TryGetTarget(out fileView))
            {
                mainWindow = fileView as Window;
            }
            if (mainWindow == null)
            {
                mainWindow = _getMainWindow();
            }

            return mainWindow;
        }
        private static Task ShowCustomDialog(IDialogViewModel viewModel, Type view, IDialogViewModel parent = null)
        {
            var tcs = new TaskCompletionSource<bool>();
            // The view type needs a public parameterless constructor, because it is built with no
            // arguments.
            var ctor = view.GetConstructor(Type.EmptyTypes);
            var dispatcherHelper = Ioc.Default.GetService<IDispatcherHelper>();

            dispatcherHelper!.CheckBeginInvokeOnUi(() =>
            {
                var uiView = ctor.Invoke(null);
                // Add throws on a duplicate key, so a view model cannot be shown again while its
                // earlier window is still registered.
                _views.Add(viewModel, new WeakReference<object>(uiView));
                _tcs.Add(viewModel, tcs);
                if (uiView is Window window)
                {
                    window.Owner = GetParentWindow(parent);
                    window.DataContext = viewModel;
                    window.Closed += DialogView_Closed;

                    // A modal dialog blocks here until it is closed. Its ShowDialog result is
                    // copied only when the view model has not already set Result itself.
                    if (viewModel is ICustomDialogViewModel customDialogViewModel && customDialogViewModel.IsModal)
                    {
                        var result = window.ShowDialogSafe();
                        if (!customDialogViewModel.Result.HasValue)
                        {
                            customDialogViewModel.Result = result;
                        }
                    }
                    else
                    {
                        window.Show();
                    }
                }
            });
            // The task completes from DialogView_Closed, not when Show returns, so awaiting it
            // waits for the window to close in both modal and modeless modes.
            return tcs.Task;
        }

        private static void DialogView_Closed(object? sender, EventArgs e)
        {
            if (sender is Window window)
            {
                if (window.DataContext is IDialogViewModel viewModel)
                {
                    // Unhooking the handler and removing both entries lets the same view model be
                    // shown again later. The owner is activated so that focus goes back to the
                    // parent.
                    window.Closed -= DialogView_Closed;
                    _views.Remove(viewModel);
                    window.Owner?.Activate();
                    if (_tcs.TryGetValue(viewModel, out var tcs))
                    {
                        tcs.SetResult(true);
                        _tcs.Remove(viewModel);
                    }
                }
            }
        }

        private static Task ShowFileDialog(IDialogViewModel viewModel, Type _, IDialogViewModel parent)
        {
            var tcs = new TaskCompletionSource<bool>();
            var dispatcherHelper = Ioc.Default.GetService<IDispatcherHelper>();
            dispatcherHelper!.CheckBeginInvokeOnUi(() =>
            {
                if (viewModel is IFileDialogViewModel fileViewModel)
                {
                    FileDialog? dialog = null;
                    // OpenFile selects an open dialog and anything else a save dialog; both go
                    // through the same FileDialog setup below.
                    if (fileViewModel.OpenFile)
                    {
                        dialog = new OpenFileDialog();
                    }
                    else
                    {
                        dialog = new SaveFileDialog();
                    }

                    InitializeFileDialog(dialog, viewModel);

                    // Result, FilePath and FileName are filled in once the dialog closes, and only
                    // then is the task completed with true. A view model that is not a file dialog
                    // completes it with false.
                    fileViewModel.Result = dialog.ShowDialogSafe(GetParentWindow(parent));
                    fileViewModel.FilePath = dialog.FileName;
                    fileViewModel.FileName = Path.GetFileName(dialog.FileName);
                    tcs.SetResult(true);
                }
                else
                {
                    tcs.SetResult(false);
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Copies each view-model property onto the dialog property of the same name when that
        /// property is writable, so a view-model Filter or InitialDirectory flows straight into the
        /// dialog. Each value must fit the dialog property's type for SetValue to accept it.
        /// </summary>
        private static void InitializeFileDialog(FileDialog dialog, IDialogViewModel viewModel)
        {
            var dialogType = dialog.GetType();
            var viewModelPropertyNames = viewModel.GetType().GetProperties();
            foreach (var vmProperty in viewModelPropertyNames)
            {
                var dialogProperty = dialogType.GetProperty(vmProperty.Name);

                if (dialogProperty != null)
                {
                    if (dialogProperty.CanWrite)
                    {
                        dialogProperty.SetValue(dialog, vmProperty.GetValue(viewModel));
                    }
                }
            }
        }

        private static Task ShowMessageBox(IDialogViewModel viewModel, Type _, IDialogViewModel __)
        {
            var tcs = new TaskCompletionSource<LDMessageBoxResult>();
            var msgViewModel = viewModel as IMessageDialogViewModel;
            if (msgViewModel != null)
            {
                var dispatcherHelper = Ioc.Default.GetService<IDispatcherHelper>();

                dispatcherHelper!.CheckBeginInvokeOnUi(async () =>
                {
                    LDMessageBoxResult msgBoxResult = LDMessageBoxResult.Normal;
                    // Without custom buttons, the standard button set in Button is used and the
                    // call blocks. With custom buttons, a ResultTrigger selects the non-modal
                    // async variant.
                    if (msgViewModel.Buttons == null)
                    {
                        // The LD message-box enums carry the WPF values, so they cast across.
                        msgBoxResult = (LDMessageBoxResult)MsgBox.Show(msgViewModel.Message, msgViewModel.Title ?? "", (MessageBoxButton)msgViewModel.Button,
                            (MessageBoxImage)msgViewModel.Image, MessageBoxResult.None, WindowStyle.None, msgViewModel.DontShowType);
                    }
                    else
                    {
                        if (msgViewModel.ResultTrigger != null)
                        {
                            var result = await MsgBox.ShowNoModalAsync(null!, msgViewModel.Message, msgViewModel.Title ?? "",
                                msgViewModel.Buttons, (MessageBoxImage)msgViewModel.Image, WindowStyle.None, msgViewModel.ResultTrigger);
                            msgBoxResult = (LDMessageBoxResult)result;
                        }
                        else
                        {
                            msgBoxResult = (LDMessageBoxResult)MsgBox.ShowCustom(msgViewModel.Message, msgViewModel.Title ?? "", msgViewModel.Buttons,
                            (MessageBoxImage)msgViewModel.Image, WindowStyle.None, msgViewModel.DontShowType);
                        }
                    }
                    // The result is stored on the view model as well as in the task, because
                    // callers see the task only as a plain Task.
                    msgViewModel.Result = msgBoxResult;
                    tcs.SetResult(msgBoxResult);
                });
            }
            else
            {
                // Anything that is not a message view model is answered with Cancel at once.
                tcs.SetResult(LDMessageBoxResult.Cancel);
            }
            return tcs.Task;
        }

        public static void InitializeDialogs(Assembly assembly, Func<Window>? getMainWindow)
        {
            DialogViewService._getMainWindow = getMainWindow;
            Type interfaceType = typeof(Window);
            // Scans every Window-derived type in the assembly and registers each one tagged with
            // ViewModelTypeAttribute for its view-model type; untagged windows are ignored.
            foreach (Type type in assembly.GetTypes().Where(t => interfaceType.IsAssignableFrom(t)))
            {
                var attribute = type.GetCustomAttribute<ViewModelTypeAttribute>();
                if (attribute != null)
                {
                    DialogService.Register(attribute.ViewModelType, type, ShowCustomDialog);
                }
            }
            // File and message dialogs need no view type, so they are registered with null.
            DialogService.Register(typeof(IFileDialogViewModel), null, ShowFileDialog);
            DialogService.Register(typeof(IMessageDialogViewModel), null, ShowMessageBox);
        }
    }
}
