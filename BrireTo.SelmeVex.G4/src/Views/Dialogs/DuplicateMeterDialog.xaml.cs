/*
 * Connects the duplicate-meter window to its view model on activation. The view model comes from
 * DataContext and receives a RequestClose delegate that closes the window, and its two keep
 * commands are bound to the two buttons. Both bindings are released when the activation ends.
 */
namespace BrireTo.SelmeVex.G4.Views.Dialogs
{
    using System;
    using System.Reactive;
    using System.Reactive.Disposables;
    using System.Runtime.Versioning;
    using System.Windows;
    using SDK.LDDialogServiceStd.Utilities;
    using ReactiveUI;
    using SDK.LDViewModelsStd.Utilities;
    using SDK.LDViewModelsStd.ViewModels.Dialogs;
    using Dialogs;

    /// <summary>
    /// Interaction logic for DuplicateMeterDialog.xaml
    /// </summary>
    [SupportedOSPlatform("windows10.0.19041")]
    [ViewModelType(typeof(DuplicateMeterDialogViewModel))]
    public partial class DuplicateMeterDialog : Window, IViewFor<DuplicateMeterDialogViewModel>
    {
        public DuplicateMeterDialog()
        {
            {
                this.InitializeComponent();

                IDisposable _whenActivatedSub = null;

                _whenActivatedSub = this.WhenActivated(d =>
                {
                    // This requires DataContext to hold a DuplicateMeterDialogViewModel: another
                    // type throws on the cast, and a null DataContext makes the next line throw.
                    ViewModel = (DuplicateMeterDialogViewModel)DataContext;
                    ViewModel.RequestClose = () => Close();

                    this.BindCommand(this.ViewModel,
                                vm => vm.KeepMeter1Command,
                                v => v.BtnKeep1)
                                .DisposeWith(d);


                    this.BindCommand(this.ViewModel,
                                vm => vm.KeepMeter2Command,
                                v => v.BtnKeep2)
                                .DisposeWith(d);

                    // Disposing the activation subscription with d means the bindings are made
                    // once; a later re-activation does not bind them again.
                    _whenActivatedSub.DisposeWith(d);

                });
            }
        }
        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.Register(
                nameof(ViewModel),
                typeof(DuplicateMeterDialogViewModel),
                typeof(DuplicateMeterDialog)
            );

        public DuplicateMeterDialogViewModel ViewModel
        {
            get => (DuplicateMeterDialogViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
        /// <summary>
        /// Explicit interface access that forwards to the typed property; setting a value of
        /// another type throws on the cast.
        /// </summary>
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (DuplicateMeterDialogViewModel)value; }
    }
}
