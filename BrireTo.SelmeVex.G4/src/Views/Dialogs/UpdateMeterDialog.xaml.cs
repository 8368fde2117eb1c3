/*
 * A WPF window that serves as the ReactiveUI view for the meter update dialog. Its constructor
 * registers an activation block that takes the view model from DataContext and hands it the
 * window's Close method. It then binds the firmware, options, IntEt, file-chooser, update-all,
 * notice and update/cancel controls, and registers handlers for the view model's confirmation
 * prompts and the shared file-open and unhandled-exception interactions. Every binding and handler
 * is added to the activation disposable, so all of them end together on deactivation. Closing the
 * window runs the view model's upload cleanup. Right after registering activation, the constructor
 * sends a "CloseCancelConnectionDlg" message through the default weak-reference messenger.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Utilities;
using BrireTo.SDK.LDDialogServiceStd.ViewModels;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using BrireTo.Tools.WinSpecific.Utilities;
using Microsoft.Win32;
using ReactiveUI;

namespace BrireTo.SelmeVex.G4.Views.Dialogs;

[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041")]
[ViewModelType(typeof(UpdateMeterDialogViewModel))]
public partial class UpdateMeterDialog : Window, IViewFor<UpdateMeterDialogViewModel>
{
    /// <summary>
    /// Backs ViewModel with a dependency property, defaulting to null, so WPF can bind it and the
    /// getter and setter below store the value.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(UpdateMeterDialogViewModel), typeof(UpdateMeterDialog), new PropertyMetadata(null));

    public UpdateMeterDialogViewModel? ViewModel
    {
        get => (UpdateMeterDialogViewModel?) GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    /// <summary>
    /// ReactiveUI's untyped access path; the setter's direct cast throws InvalidCastException for
    /// any non-null object of another type.
    /// </summary>
    object? IViewFor.ViewModel
    {
        get => ViewModel;
        set => ViewModel = (UpdateMeterDialogViewModel?) value;
    }

    public UpdateMeterDialog()
    {
        InitializeComponent();

        // Declared before the call so the lambda can capture it; it holds the WhenActivated
        // subscription once the call returns, and null before that, which the ?. on the last
        // activation step tolerates.
        IDisposable? whenActivatedSub = null;
        whenActivatedSub = this.WhenActivated(cd =>
        {
            // DataContext must already hold an UpdateMeterDialogViewModel; if it is null, the
            // null-forgiving access on the next line throws NullReferenceException.
            ViewModel = (UpdateMeterDialogViewModel?) DataContext;
            // Lets the view model close this window without referencing the view type.
            ViewModel!.RequestClose = this.Close;

            this.OneWayBind(ViewModel, vm => vm.UpdateHeader, v => v.updateHeader.Content)
                .DisposeWith(cd);
            this.Bind(ViewModel, vm => vm.IsFirmwareChecked, v => v.radioFirmware.IsChecked)
                .DisposeWith(cd);
            this.BindCommand(ViewModel, vm => vm.FirmwareCheckedCommand, v => v.radioFirmware)
                .DisposeWith(cd);
            this.Bind(ViewModel, vm => vm.IsOptionsChecked, v => v.radioOptions.IsChecked)
                .DisposeWith(cd);
            // true maps to Visible and false to Hidden, so the control keeps its layout space
            // while invisible.
            this.OneWayBind(ViewModel, vm => vm.ShowOptionsCheckbox, v => v.radioOptions.Visibility,
                    x => x ? Visibility.Visible : Visibility.Hidden)
                .DisposeWith(cd);
            this.BindCommand(ViewModel, vm => vm.OptionsCheckedCommand, v => v.radioOptions)
                .DisposeWith(cd);
            this.Bind(ViewModel, vm => vm.IsIntEtChecked, v => v.radioIntEt.IsChecked)
                .DisposeWith(cd);
            this.OneWayBind(ViewModel, vm => vm.ShowIntEtCheckbox, v => v.radioIntEt.Visibility,
                    x => x ? Visibility.Visible : Visibility.Hidden)
                .DisposeWith(cd);
            this.BindCommand(ViewModel, vm => vm.IntEtCheckedCommand, v => v.radioIntEt)
                .DisposeWith(cd);
            this.OneWayBind(ViewModel, vm => vm.ChooseFileButtonContent, v => v.chooseUpdateFile.Content)
                .DisposeWith(cd);
            this.BindCommand(ViewModel, vm => vm.ChooseUpdateFileCommand, v => v.chooseUpdateFile)
                .DisposeWith(cd);
            this.OneWayBind(ViewModel, vm => vm.UpdateFileName, v => v.updateFileName.Text)
                .DisposeWith(cd);
            this.OneWayBind(ViewModel, vm => vm.FromToVersionString, v => v.fromToVersion.Content)
                .DisposeWith(cd);
            this.OneWayBind(ViewModel, vm => vm.FromToVersionVisible, v => v.fromToVersion.Visibility)
                .DisposeWith(cd);
            this.Bind(ViewModel, vm => vm.IsUpdateAllChecked, v => v.chkUpdateAll.IsChecked)
                .DisposeWith(cd);
            this.OneWayBind(ViewModel, vm => vm.ShowUpdateAllCheckbox, v => v.chkUpdateAll.Visibility,
                    x => x ? Visibility.Visible : Visibility.Hidden)
                .DisposeWith(cd);
            this.BindCommand(ViewModel, vm => vm.UpdateAllCheckedCommand, v => v.chkUpdateAll)
                .DisposeWith(cd);
            this.OneWayBind(ViewModel, vm => vm.UpdateNotice, v => v.updateNotice.Text)
                .DisposeWith(cd);
            this.OneWayBind(ViewModel, vm => vm.UpdateMeterButtonContent, v => v.updateMeterTextBlock.Text)
                .DisposeWith(cd);
            this.OneWayBind(ViewModel, vm => vm.UpdateEnabled, v => v.btnUpdateMeter.IsEnabled)
                .DisposeWith(cd);
            this.BindCommand(ViewModel, vm => vm.UpdateMeterCommand, v => v.btnUpdateMeter)
                .DisposeWith(cd);
            this.BindCommand(ViewModel, vm => vm.CancelUploadCommand, v => v.cancelUpdate)
                .DisposeWith(cd);

            // Turns the Closing event into an observable; disposing through cd detaches the
            // handler again.
            Observable.FromEventPattern<CancelEventHandler, CancelEventArgs>(
                    h => Closing += h,
                    h => Closing -= h)
                .Subscribe(_ =>
                {
                    // Clean up references
                    ViewModel?.CancelUploadCleanup();
                })
                .DisposeWith(cd);

            // Interactions
            try
            {
                // Shows only an OK button, and the answer sent back is whether the result was OK.
                this.ViewModel.ConfirmUpdateDirection.RegisterHandler(context =>
                {
                    MessageBoxResult result = MsgBox.Show(context.Input, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_INFO, MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    context.SetOutput(result == MessageBoxResult.OK);
                }).DisposeWith(cd);

                // Yes becomes true and any other result false, for the view model to act on.
                this.ViewModel.ConfirmUpdateStopsMeter.RegisterHandler(context =>
                {
                    MessageBoxResult result = MsgBox.Show(context.Input, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_INFO, MessageBoxButton.YesNo, MessageBoxImage.Information);
                    context.SetOutput(result == MessageBoxResult.Yes);
                }).DisposeWith(cd);

                // Same Yes/No mapping as above, but captioned with the warning resource and shown
                // with the error icon.
                this.ViewModel.ConfirmAgencyUpdate.RegisterHandler(context =>
                {
                    MessageBoxResult result = MsgBox.Show(context.Input, BrireTo.SDK.MimeMex.Properties.Resources.GIDS_WARNING, MessageBoxButton.YesNo, MessageBoxImage.Error);
                    context.SetOutput(result == MessageBoxResult.Yes);
                }).DisposeWith(cd);

                // SharedInteractions is static, so this handler serves callers beyond this dialog
                // until cd disposes it; a null input sets no output here.
                SharedInteractions.ShowOpenFileDialog.RegisterHandler(context =>
                {
                    OpenFileDialogViewModel? input = context.Input;

                    if (input != null)
                    {
                        // Copies each setting from the input view model onto a new Win32
                        // OpenFileDialog.
                        OpenFileDialog dialog = new OpenFileDialog
                        {
                            Title = input.Title,
                            DefaultExt = input.DefaultExt,
                            InitialDirectory = input.InitialDirectory,
                            Filter = input.Filter,
                            Multiselect = input.Multiselect
                        };
                        // The dialog result and every file-name variant are written back onto the
                        // same input object, which is then returned as the output.
                        input.Result = dialog.ShowDialogSafe(this);
                        input.FileName = dialog.FileName;
                        input.FileNames = dialog.FileNames;
                        input.SafeFileName = dialog.SafeFileName;
                        input.SafeFileNames = dialog.SafeFileNames;
                        context.SetOutput(input);
                    }
                }).DisposeWith(cd);

                SharedInteractions.UnhandledException.RegisterHandler(context =>
                {
                    Exception? input = context.Input;

                    if (input != null)
                    {
                        // Joins the message and the stack trace with a newline into one error box;
                        // a null input is skipped without output.
                        MsgBox.Show("Unhandled exception: " + input.Message + Environment.NewLine + input.StackTrace, "Unhandled Exception",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        context.SetOutput(System.Reactive.Unit.Default);
                    }
                }).DisposeWith(cd);
            }
            catch (Exception e)
            {
                // The exception text is built but not stored, so a failure while registering
                // handlers does not stop the remaining activation steps.
                _ = e.ToFullExceptionString();
            }

            // Execute returns a cold observable, and Subscribe is what actually runs the command;
            // the subscription ends with cd.
            this.ViewModel.ValidateAfterActivatedCommand.Execute().Subscribe().DisposeWith(cd);
            // Set only after the bindings and handlers above exist and the validation command has
            // started.
            ViewModel.IsViewActivated = true;
            // Adds the activation subscription itself to cd, so it is disposed along with
            // everything else on deactivation.
            whenActivatedSub?.DisposeWith(cd);
        });

        // Messaging
        WeakReferenceMessenger
            .Default
            .Send(new MessagePayload("CloseCancelConnectionDlg"));
    }
}
