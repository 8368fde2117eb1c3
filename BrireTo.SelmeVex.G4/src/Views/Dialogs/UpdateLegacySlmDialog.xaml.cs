/*
 * Implements a WPF dialog window that, once activated, takes its view model from DataContext and
 * hands the view model a callback that closes the window. It binds the warning label, text and
 * checkbox caption one way, binds the checkbox state both ways, and binds the cancel and okay
 * buttons to commands. It also registers a handler for the shared unhandled-exception interaction.
 * The bindings and the handler are collected in the activation disposable, so they are released
 * together when the view deactivates.
 */
using System;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Disposables;
using System.Windows;
using System.Runtime.Versioning;
using BrireTo.SDK.LDDialogServiceStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;

namespace BrireTo.SelmeVex.G4.Views.Dialogs;

[ViewModelType(typeof(UpdateLegacySlmDialogViewModel)), SupportedOSPlatform("windows10.0.19041")]
public partial class UpdateLegacySlmDialog : Window, IViewFor<UpdateLegacySlmDialogViewModel>
{
    public UpdateLegacySlmDialog()
    {
        InitializeComponent();
        IDisposable? _whenActivatedSub = null;

        _whenActivatedSub = this.WhenActivated(d =>
        {
            // DataContext must already hold an UpdateLegacySlmDialogViewModel before activation,
            // or this cast throws; the bindings below all read from this value.
            ViewModel = (UpdateLegacySlmDialogViewModel)DataContext;
            ViewModel.RequestClose = () => Close();

            this.OneWayBind(ViewModel, vm => vm.WarningLabel, v => v.warningLabel.Content)
                .DisposeWith(d);
            
            this.OneWayBind(ViewModel, vm => vm.WarningText, v => v.warningText.Text)
                .DisposeWith(d); 
            
            this.OneWayBind(ViewModel, vm => vm.WarningCheck, v => v.warningCheck.Content)
                .DisposeWith(d);
            
            // Two-way, so toggling the checkbox writes IsWarningChecked back to the view model.
            this.Bind(ViewModel, vm => vm.IsWarningChecked, v => v.warningCheck.IsChecked)
                .DisposeWith(d); 
            
            this.BindCommand(ViewModel, vm => vm.CancelCommand, v => v.cancel)
                .DisposeWith(d); 
            
            this.BindCommand(ViewModel, vm => vm.OkayCommand, v => v.okay)
                .DisposeWith(d);

            // The handler shows the exception details to the user and then sets Unit.Default as
            // output, so an unhandled exception raised through this interaction is acknowledged.
            SharedInteractions.UnhandledException.RegisterHandler(context =>
            {
                var ex = context.Input;
                if (ex is not null)
                {
                    var title = "Unhandled exception: " + ex.Message + Environment.NewLine + ex.StackTrace;
                    // Passing this window as owner keeps the message box above the dialog.
                    MessageBox.Show(this, title);
                }
                context.SetOutput(Unit.Default);
            }).DisposeWith(d);

            _whenActivatedSub!.DisposeWith(d);
        });
    }

    /// <summary>
    /// Backing the property with a dependency property lets WPF bindings and styles see it.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
        nameof(ViewModel),
        typeof(UpdateLegacySlmDialogViewModel),
        typeof(UpdateLegacySlmDialog)
    );

    public UpdateLegacySlmDialogViewModel ViewModel
    {
        get => (UpdateLegacySlmDialogViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    object? IViewFor.ViewModel
    {
        get => ViewModel;
        // A null value passes through the cast unchanged.
        set => ViewModel = (UpdateLegacySlmDialogViewModel)value!;
    }
}
