using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;

namespace BrireTo.SDK.LDDialogServiceStd;

/// <summary>
/// Shows dialogs for view models. The UI registers, per view model type (a class or an interface
/// such as IMessageDialogViewModel), a handler that shows the view model in its view type and puts
/// the answer in the view model; the task the handler returns ends when the dialog is done.
/// </summary>
public static class DialogService
{
    private static readonly List<(Type ViewModelType, Type? ViewType, Func<IDialogViewModel, Type?, IDialogViewModel?, Task> Handler)> _handlers = new();
    private static readonly HashSet<string> _openInfos = new();

    /// <summary>
    /// A later registration for the same view model type replaces the earlier one.
    /// </summary>
    public static void Register(Type viewModelType, Type? viewType, Func<IDialogViewModel, Type?, IDialogViewModel?, Task> handler)
    {
        lock (_handlers)
        {
            _handlers.RemoveAll(h => h.ViewModelType == viewModelType);
            _handlers.Add((viewModelType, viewType, handler));
        }
    }

    /// <summary>
    /// Shows a message box; the answer is None when no window handles message boxes.
    /// </summary>
    public static async Task<LDMessageBoxResult> InvokeDialog<T>(T viewModel, IDialogViewModel? parent = null) where T : IMessageDialogViewModel
    {
        return await Invoke(viewModel, parent) ? viewModel.Result : LDMessageBoxResult.None;
    }

    /// <summary>
    /// Shows a custom dialog; the answer is null when no window is registered for it.
    /// </summary>
    public static async Task<bool?> InvokeCustom<T>(T viewModel, IDialogViewModel? parent = null) where T : ICustomDialogViewModel
    {
        return await Invoke(viewModel, parent) ? viewModel.Result : null;
    }

    /// <summary>
    /// Shows a file picker; the chosen file is in the view model's FilePath when Result is true.
    /// </summary>
    public static async Task<bool?> InvokeFile<T>(T viewModel, IDialogViewModel? parent = null) where T : IFileDialogViewModel
    {
        return await Invoke(viewModel, parent) ? viewModel.Result : null;
    }

    /// <summary>
    /// Shows an information box without waiting for it. While a box with this key is open, no second
    /// one is shown; with closeAfterMs above 0 the box closes itself after that time.
    /// </summary>
    public static void ShowInfo(string message, string title, string key, int closeAfterMs = 0)
    {
        lock (_openInfos)
        {
            if (!_openInfos.Add(key))
            {
                return;
            }
        }

        _ = ShowInfoAsync(message, title, key, closeAfterMs);
    }

    private static async Task ShowInfoAsync(string message, string title, string key, int closeAfterMs)
    {
        var viewModel = new MessageDialogViewModel { Message = message, Title = title, Image = LDMessageBoxImage.Information };
        if (closeAfterMs > 0)
        {
            // A box with a trigger is shown with its Buttons (none given: the window's OK button).
            viewModel.Buttons = Array.Empty<ButtonDescription>();
            viewModel.ResultTrigger = new LDMsgBoxResultTrigger();
        }

        try
        {
            var shown = InvokeDialog(viewModel);
            if (closeAfterMs > 0 && await Task.WhenAny(shown, Task.Delay(closeAfterMs)) != shown)
            {
                viewModel.ResultTrigger!.Trigger(LDMessageBoxResult.None);
            }
            await shown;
        }
        finally
        {
            lock (_openInfos)
            {
                _openInfos.Remove(key);
            }
        }
    }

    /// <summary>
    /// Runs the handler registered for the view model's own type, else the first one registered for
    /// a type it derives from or implements. False when there is none.
    /// </summary>
    private static async Task<bool> Invoke(IDialogViewModel viewModel, IDialogViewModel? parent)
    {
        var type = viewModel.GetType();
        (Type ViewModelType, Type? ViewType, Func<IDialogViewModel, Type?, IDialogViewModel?, Task> Handler) registration;
        lock (_handlers)
        {
            registration = _handlers.FirstOrDefault(h => h.ViewModelType == type);
            if (registration.Handler == null)
            {
                registration = _handlers.FirstOrDefault(h => h.ViewModelType.IsAssignableFrom(type));
            }
        }

        if (registration.Handler == null)
        {
            return false;
        }

        await registration.Handler(viewModel, registration.ViewType, parent);
        return true;
    }
}
