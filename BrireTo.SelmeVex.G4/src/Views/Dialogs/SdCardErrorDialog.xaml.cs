/*
 * Code-behind for a WPF SD card error dialog, bound to its view model with ReactiveUI. On
 * activation it takes the view model from DataContext and lets the view model close the window. It
 * shows the system error icon, binds the title and three texts one way, and wires the Reboot,
 * Format and Cancel buttons to commands. It also handles the shared unhandled-exception
 * interaction with a message box. All of this is disposed when the view deactivates.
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
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Int32Rect = System.Windows.Int32Rect;

namespace BrireTo.SelmeVex.G4.Views.Dialogs;

[ViewModelType(typeof(SdCardErrorDialogViewModel))]
[SupportedOSPlatform("windows10.0.19041")]
public partial class SdCardErrorDialog : Window, IViewFor<SdCardErrorDialogViewModel>
{
       
    /// <summary>
    /// Backing store for ViewModel, registered with a null default so the view starts with no view
    /// model.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(SdCardErrorDialogViewModel), typeof(SdCardErrorDialog), new PropertyMetadata(null));

    public SdCardErrorDialog()
    {      
        InitializeComponent();
        IDisposable? whenActivatedSub = null;
        // The subscription is captured so the callback can add it to its own disposables below.
        whenActivatedSub = this.WhenActivated(d =>
        {
            // DataContext must already hold a SdCardErrorDialogViewModel when the window
            // activates, because the cast and the next line depend on it.
            ViewModel = (SdCardErrorDialogViewModel) DataContext;
            // The view model closes the dialog by invoking this delegate.
            ViewModel.RequestClose = Close;

            // Turns the GDI error icon into a WPF BitmapSource through an HBITMAP. Int32Rect.Empty
            // takes the whole bitmap.
            ErrorImage.Source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                System.Drawing.SystemIcons.Error.ToBitmap().GetHbitmap(),
                IntPtr.Zero,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
           

            // These bindings flow one way, from view model to view, so edits in the view never
            // reach the view model.
            this.OneWayBind(ViewModel, vm => vm.Title, v => v.Title);
            this.OneWayBind(ViewModel, vm => vm.SdCardError, v => v.CardError.Text);
            this.OneWayBind(ViewModel, vm => vm.RebootOption, v => v.Reboot.Text);
            this.OneWayBind(ViewModel, vm => vm.FormatOption, v => v.Format.Text);

            // Each binding sets the button's Command and is disposed on deactivation.
            this.BindCommand(ViewModel, x => x.RebootCommand, x => x.RebootBtn)
                .DisposeWith(d);

            this.BindCommand(ViewModel, x => x.FormatCommand, x => x.FormatBtn)
                .DisposeWith(d);

            this.BindCommand(ViewModel, x => x.CancelCommand, x => x.CancelBtn)
                .DisposeWith(d);

            // While the dialog is active, exceptions sent through the shared interaction are shown
            // as a message box with the message and stack trace.
            SharedInteractions.UnhandledException
                .RegisterHandler(context =>
                {
                    var ex = context.Input;
                    if (ex != null)
                    {
                        string msg = "Unhandled exception: " + ex.Message + Environment.NewLine + ex.StackTrace;
                        MsgBox.Show(msg, "Unhandled Exception", MessageBoxButton.OK, MessageBoxImage.Error);
                        // Setting the output marks the interaction as handled, but only when an
                        // exception was given.
                        context.SetOutput(System.Reactive.Unit.Default);
                    }
                })
                .DisposeWith(d);
            
            // Ties the WhenActivated registration to the same disposables, so deactivation
            // disposes it along with the bindings.
            whenActivatedSub!.DisposeWith(d);
        });
    }

    #region IViewFor interface

    public SdCardErrorDialogViewModel ViewModel
    {
        get => (SdCardErrorDialogViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    /// <summary>
    /// Untyped access used by ReactiveUI. The setter casts, so a value of another type throws.
    /// </summary>
    object? IViewFor.ViewModel
    {
        get => ViewModel;
        set => ViewModel = (SdCardErrorDialogViewModel?)value;
    }
    
    #endregion
}
