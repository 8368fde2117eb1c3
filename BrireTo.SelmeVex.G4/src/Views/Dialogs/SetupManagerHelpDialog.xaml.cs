/*
 * Code-behind for a WPF help dialog in the same ReactiveUI pattern. On activation it reads the
 * view model from DataContext, hands it the window's Close method, and binds the title and the OK
 * button's command. While the dialog is active, it shows exceptions from the shared
 * unhandled-exception interaction in a message box. Everything set up on activation is disposed
 * when the view deactivates.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using System.Runtime.Versioning;
using System.Windows;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SDK.LDDialogServiceStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using BrireTo.SelmeVex.G4.ViewModels.Dialogs;

namespace BrireTo.SelmeVex.G4.Views.Dialogs;

[ViewModelType(typeof(SetupManagerHelpDialogViewModel))]
[SupportedOSPlatform("windows10.0.19041")]
public partial class SetupManagerHelpDialog : Window, IViewFor<SetupManagerHelpDialogViewModel>
{
       
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(SetupManagerHelpDialogViewModel), typeof(SetupManagerHelpDialog), new PropertyMetadata(null));

    public SetupManagerHelpDialog()
    {      
        InitializeComponent();
        IDisposable? whenActivatedSub = null;
        whenActivatedSub = this.WhenActivated(d =>
        {
            // DataContext must hold a SetupManagerHelpDialogViewModel before activation, or the
            // cast or the next line fails.
            ViewModel = (SetupManagerHelpDialogViewModel) DataContext;
            ViewModel.RequestClose = Close;

            this.OneWayBind(ViewModel, vm => vm.Title, v => v.Title);

            // okBtn runs OkayCommand, and the binding is released on deactivation.
            this.BindCommand(ViewModel, x => x.OkayCommand, x => x.okBtn)
                .DisposeWith(d);

            SharedInteractions.UnhandledException
                .RegisterHandler(context =>
                {
                    var ex = context.Input;
                    if (ex != null)
                    {
                        string msg = "Unhandled exception: " + ex.Message + Environment.NewLine + ex.StackTrace;
                        MsgBox.Show(msg, "Unhandled Exception", MessageBoxButton.OK, MessageBoxImage.Error);
                        // The output is set only for a non-null exception, which marks the
                        // interaction handled.
                        context.SetOutput(System.Reactive.Unit.Default);
                    }
                })
                .DisposeWith(d);
            
            // Adds the activation subscription to the disposables it created, so deactivation
            // disposes it as well.
            whenActivatedSub!.DisposeWith(d);
        });
    }

    #region IViewFor interface

    public SetupManagerHelpDialogViewModel ViewModel
    {
        get => (SetupManagerHelpDialogViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    object? IViewFor.ViewModel
    {
        get => ViewModel;
        // The cast throws when ReactiveUI assigns an object of another type.
        set => ViewModel = (SetupManagerHelpDialogViewModel?)value;
    }
    
    #endregion
}
