/*
 * Connects the dialog's XAML to its view model once the window is activated. The title and two
 * text blocks follow the view model one way, the two radio buttons stay in sync with two boolean
 * flags both ways, and the OK and Cancel buttons run the view model's commands. The view model
 * closes the window through its RequestClose delegate, and while the window is active exceptions
 * raised through the shared unhandled-exception interaction are shown in a message box.
 */
namespace BrireTo.SelmeVex.G4.Views.Dialogs
{
    using System;
    using System.Reactive;
    using System.Reactive.Disposables;
    using System.Runtime.Versioning;
    using System.Windows;
    using G4.Dialogs;
    using ReactiveUI;
    using SDK.LDDialogServiceStd.Utilities;
    using SDK.LDViewModelsStd.Utilities;
    using SDK.LDViewModelsStd.ViewModels.Dialogs;

    [SupportedOSPlatform("windows10.0.19041")]
    [ViewModelType(typeof(DfuMeterTypeDialogViewModel))]
    public partial class DfuMeterTypeDialog : IViewFor<DfuMeterTypeDialogViewModel>
    {
        public DfuMeterTypeDialog()
        {
            InitializeComponent();
            IDisposable whenActivatedSub = null;
            whenActivatedSub = this.WhenActivated(d =>
            {
                // DataContext must already hold this view model type at activation: another type
                // throws on the cast, and a null DataContext leaves ViewModel null so the next
                // line throws.
                ViewModel = (DfuMeterTypeDialogViewModel)DataContext;
                ViewModel.RequestClose = Close;

                this.OneWayBind(ViewModel,
                    vm => vm.Title,
                    v => v.Title
                ).DisposeWith(d);

                this.OneWayBind(ViewModel,
                    vm => vm.UnknownDfu,
                    v => v.unknownDfu.Text
                ).DisposeWith(d);

                this.OneWayBind(ViewModel,
                    vm => vm.SelectType,
                    v => v.selectType.Text
                ).DisposeWith(d);

                // Two-way binding: checking a radio button writes back to the view model flag, and
                // changing the flag updates the button.
                this.Bind(ViewModel,
                    vm => vm.IsM730Checked,
                    v => v.rbM730.IsChecked
                ).DisposeWith(d);

                this.Bind(ViewModel,
                    vm => vm.IsMx21Checked,
                    v => v.rbMx21.IsChecked
                ).DisposeWith(d);

                this.BindCommand(ViewModel,
                    vm => vm.OkayCommand,
                    v => v.okBtn
                ).DisposeWith(d);

                this.BindCommand(ViewModel,
                    vm => vm.CancelCommand,
                    v => v.cancelBtn
                ).DisposeWith(d);

                SharedInteractions.UnhandledException
                    .RegisterHandler(ctx =>
                    {
                        var ex = ctx.Input;
                        // Only a non-null exception is shown and marked handled; a null input
                        // leaves the interaction without output.
                        if (ex != null)
                        {
                            MsgBox.Show("Unhandled exception: " + ex.Message + Environment.NewLine + ex.StackTrace,
                                "Unhandled Exception");
                            ctx.SetOutput(Unit.Default);
                        }
                    })
                    .DisposeWith(d);

                // Adding the activation subscription to its own disposable ends it at the first
                // deactivation, so this block does not run again if the window is activated later.
                whenActivatedSub.DisposeWith(d);
            });
        }

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(
                nameof(ViewModel),
                typeof(DfuMeterTypeDialogViewModel),
                typeof(DfuMeterTypeDialog),
                new PropertyMetadata(null)
            );

        public DfuMeterTypeDialogViewModel ViewModel
        {
            get => (DfuMeterTypeDialogViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (DfuMeterTypeDialogViewModel)value;
        }
    }
}
