/*
 * Drives the static DialogService through handlers registered per view model type, which stand in
 * for the windows. Each handler receives the view model and the registered view type, sets the
 * result, and returns a task that ends the dialog. The tests check that message boxes, custom
 * dialogs and file dialogs return what the handler set, and that lookup falls back to base types.
 * They also check that ShowInfo opens one box per key and closes it on a timer, and that the
 * shared unhandled-exception interaction reaches its handler.
 */
using System.Reactive;
using System.Reactive.Linq;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LDDialogServiceStd.Utilities;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using Xunit;

namespace BrireTo.Tests;

public class DialogServiceTests
{
    /// <summary>
    /// Registered below together with a view type; the derived class below has no registration of
    /// its own.
    /// </summary>
    private class AskDialogViewModel : ICustomDialogViewModel
    {
        public bool IsModal { get; set; }
        public bool? Result { get; set; }
    }

    private class DerivedDialogViewModel : AskDialogViewModel
    {
    }

    /// <summary>
    /// Neither this type nor any of its bases is registered, so InvokeCustom finds no handler for
    /// it.
    /// </summary>
    private class UnshownDialogViewModel : ICustomDialogViewModel
    {
        public bool IsModal => true;
        public bool? Result { get; set; }
    }

    [Fact]
    public async Task MessageBoxAnswerComesFromTheRegisteredHandler()
    {
        IMessageDialogViewModel? seen = null;
        DialogService.Register(typeof(IMessageDialogViewModel), null, (vm, _, _) =>
        {
            seen = (IMessageDialogViewModel)vm;
            // The answer is the last button's result, or No when the view model has no buttons;
            // for YesNo the test expects No either way.
            seen.Result = seen.Buttons?.Last().Result ?? LDMessageBoxResult.No;
            return Task.CompletedTask;
        });

        var answer = await DialogService.InvokeDialog(new MessageDialogViewModel
        {
            Message = "Delete?", Button = LDMessageBoxButton.YesNo, DontShowType = DontShowList.Download
        });
        Assert.Equal(LDMessageBoxResult.No, answer);
        Assert.Equal(DontShowList.Download, seen!.DontShowType);

        // Show returns the handler's answer directly: the result of the last button passed, here
        // Custom.
        var custom = MessageDialogViewModel.Show("Save?", "Repair", LDMessageBoxImage.Error, 0,
            new ButtonDescription { Text = "Save", Result = LDMessageBoxResult.Yes },
            new ButtonDescription { Text = "Later", Result = LDMessageBoxResult.Custom });
        Assert.Equal(LDMessageBoxResult.Custom, custom);
        Assert.Equal(LDMessageBoxImage.Error, seen.Image);
    }

    [Fact]
    public async Task CustomDialogResultComesBackAndUnregisteredOnesGiveNoAnswer()
    {
        Type? viewSeen = null;
        DialogService.Register(typeof(AskDialogViewModel), typeof(string), (vm, view, _) =>
        {
            viewSeen = view;
            ((ICustomDialogViewModel)vm).Result = true;
            return Task.CompletedTask;
        });

        Assert.True(await DialogService.InvokeCustom(new AskDialogViewModel { IsModal = true }));
        Assert.Equal(typeof(string), viewSeen);
        // A derived view model finds its base type's window; a view model no one registered,
        // nor any of its bases, gets null.
        Assert.True(await DialogService.InvokeCustom(new DerivedDialogViewModel()));
        Assert.Null(await DialogService.InvokeCustom(new UnshownDialogViewModel()));
    }

    [Fact]
    public async Task FileDialogReturnsTheChosenPath()
    {
        var opened = new List<bool>();
        DialogService.Register(typeof(IFileDialogViewModel), null, (vm, _, _) =>
        {
            var file = (IFileDialogViewModel)vm;
            opened.Add(file.OpenFile);
            file.FilePath = "/data/setup.sps";
            file.FileName = "setup.sps";
            file.Result = true;
            return Task.CompletedTask;
        });

        var open = new OpenFileDialogViewModel { Filter = "Setup|*.sps" };
        Assert.True(await DialogService.InvokeFile(open));
        Assert.Equal("/data/setup.sps", open.FilePath);
        await DialogService.InvokeFile(new SaveFileDialogViewModel());
        await DialogService.InvokeFile(new FileDialogViewModel(pickOpen: true));
        Assert.Equal(new[] { true, false, true }, opened);
    }

    [Fact]
    public async Task ShowInfoShowsOneBoxPerKeyAndClosesItAfterTheTime()
    {
        var shown = 0;
        // The handler's task completes only when the box's trigger fires, so the dialog stays open
        // until ShowInfo's timer closes it with None.
        var closed = new TaskCompletionSource<LDMessageBoxResult>();
        DialogService.Register(typeof(IMessageDialogViewModel), null, (vm, _, _) =>
        {
            var box = (IMessageDialogViewModel)vm;
            // Counted with Interlocked, so an increment from a handler running on another thread
            // cannot be lost.
            Interlocked.Increment(ref shown);
            box.ResultTrigger!.Triggered += r => { box.Result = r; closed.TrySetResult(r); };
            return closed.Task;
        });

        DialogService.ShowInfo("Restarting the meter", "Please wait", "Restarting", 1000);
        DialogService.ShowInfo("Restarting the meter", "Please wait", "Restarting", 1000);

        // The 10 s bound keeps a box that never closes from hanging the run. A shown count of 1
        // means the second ShowInfo with the same key added no box.
        Assert.Equal(LDMessageBoxResult.None, await closed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(1, shown);
    }

    [Fact]
    public async Task UnhandledExceptionReachesTheRegisteredHandler()
    {
        Exception? seen = null;
        // The registration is disposed when the test ends, and SetOutput supplies the result that
        // lets Handle complete.
        using var _ = SharedInteractions.UnhandledException.RegisterHandler(ctx =>
        {
            seen = ctx.Input;
            ctx.SetOutput(Unit.Default);
        });

        var ex = new InvalidOperationException("meter gone");
        await SharedInteractions.UnhandledException.Handle(ex);
        Assert.Same(ex, seen);
    }
}
