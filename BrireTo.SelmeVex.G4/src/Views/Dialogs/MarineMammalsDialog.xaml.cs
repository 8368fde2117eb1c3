/*
 * Code-behind for a dialog that edits an event trigger level and pre-peak and post-peak times. On
 * ReactiveUI activation it takes the view model from DataContext and binds the title one way and
 * the three text fields two way. It also wires the okay and cancel buttons to the view model's
 * commands and registers an error-box handler for SharedInteractions.UnhandledException. Enter or
 * Return moves focus to the okay button.
 */
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SDK.LDDialogServiceStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Input;

namespace BrireTo.SelmeVex.G4.Views.Dialogs
{
    [SupportedOSPlatform("windows10.0.19041")]
    [ViewModelType(typeof(MarineMammalsDialogViewModel))]
    public partial class MarineMammalsDialog : Window, IViewFor<MarineMammalsDialogViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
nameof(ViewModel), typeof(MarineMammalsDialogViewModel), typeof(MarineMammalsDialog));

        public MarineMammalsDialogViewModel ViewModel
        {
            get => (MarineMammalsDialogViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (MarineMammalsDialogViewModel)value; }

        public MarineMammalsDialog()
        {
            InitializeComponent();

            IDisposable? _whenActivatedSub = null;
            _whenActivatedSub = this.WhenActivated(d =>
            {
                ViewModel = (MarineMammalsDialogViewModel)DataContext;
                this.OneWayBind(ViewModel, vm => vm.Title, v => v.title.Content);
                // Two-way binding lets edits in the field update the view model and lets
                // view-model changes refresh the field; adding it to d removes it when the window
                // deactivates.
                this.Bind(ViewModel, vm => vm.EventTriggerLevel, v => v.eventTriggerLevelField.Text).DisposeWith(d);
                this.Bind(ViewModel, vm => vm.PrePeakTime, v => v.prePeakTimeField.Text).DisposeWith(d);
                this.Bind(ViewModel, vm => vm.PostPeakTime, v => v.postPeakTimeField.Text).DisposeWith(d);


                this.BindCommand(
                    ViewModel,
                    vm => vm.OkayCommand,
                    v => v.okay
                ).DisposeWith(d);

                this.BindCommand(
                    ViewModel,
                    vm => vm.CancelCommand,
                    v => v.cancel
                ).DisposeWith(d);

                // The handler is registered on each activation and removed through d. It shows the
                // message and stack trace, then sets a Unit output to mark the interaction
                // handled. A null input leaves the output unset, so other registered handlers can
                // still take it.
                SharedInteractions.UnhandledException.RegisterHandler(context =>
                { //register global handler
                    Exception? exception = context.Input;
                    if (exception != null)
                    {
                        MsgBox.Show("Unhandled exception: " + exception.Message + Environment.NewLine + exception.StackTrace,
                            "Unhandled Exception", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None, WindowStyle.None, default);
                        context.SetOutput(Unit.Default);
                    }
                })
                .DisposeWith(d);

                _whenActivatedSub?.DisposeWith(d);
                // Focus goes to the trigger-level field once the bindings are in place, so typing
                // can start at once.
                eventTriggerLevelField.Focus();
            });
        }

        /// <summary>
        /// Handling the preview event catches Enter before the focused text box sees it. The key
        /// moves focus to okay rather than invoking it, and it is still passed to base so normal
        /// handling continues.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                okay.Focus();
            }
            base.OnPreviewKeyDown(e);
        }

    }
}
