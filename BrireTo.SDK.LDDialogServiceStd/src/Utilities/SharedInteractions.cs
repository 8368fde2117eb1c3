using System.Reactive;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using ReactiveUI;

namespace BrireTo.SDK.LDDialogServiceStd.Utilities;

/// <summary>
/// Interactions shared by the whole program: view models raise them, the open windows register
/// the handlers (the newest handler is asked first).
/// </summary>
public static class SharedInteractions
{
    public static readonly Interaction<Exception, Unit> UnhandledException = new();

    public static readonly Interaction<OpenFileDialogViewModel, OpenFileDialogViewModel> ShowOpenFileDialog = new();
}
