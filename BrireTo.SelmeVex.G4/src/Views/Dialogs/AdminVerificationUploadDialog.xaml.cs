/*
 * Wires a WPF dialog to its upload view model: once the view is activated, it takes the view model
 * from DataContext and binds the okay, cancel and file-selection commands plus the file name,
 * upload name, folder and notice text. The view model is stored in a dependency property, so WPF
 * and ReactiveUI read and write the same value.
 */
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Runtime.Versioning;

namespace BrireTo.SelmeVex.G4.Views.Dialogs
{
    [ViewModelType(typeof(AdminVerificationUploadViewModel))]
    [SupportedOSPlatform("windows10.0.19041")]
    public partial class AdminVerificationUploadDialog : IViewFor<AdminVerificationUploadViewModel>
    {
        public AdminVerificationUploadDialog()
        {
            InitializeComponent();
            // Declared before it is assigned so the activation lambda, which runs later, can
            // capture it and dispose it.
            IDisposable? whenActivatedSub = null!;
            whenActivatedSub = this.WhenActivated(d =>
            {
                // This is a direct cast: a DataContext of another type throws here, while a null
                // DataContext leaves ViewModel null.
                ViewModel = (AdminVerificationUploadViewModel)DataContext;
                this.BindCommand(ViewModel, vm => vm.OkayCommand, v => v.OkayBtn).DisposeWith(d);
                this.BindCommand(ViewModel, vm => vm.CancelCommand, v => v.CancelBtn).DisposeWith(d);
                this.BindCommand(ViewModel, vm => vm.SelectFileCommand, v => v.SelectFile).DisposeWith(d);
                // A mouse press on the file name text box runs the same select-file command as the
                // button.
                this.BindCommand(ViewModel, vm => vm.SelectFileCommand, v => v.SelectedFile, "MouseDown");

                this.OneWayBind(ViewModel, vm => vm.FileName, v => v.SelectedFile.Text);                    // Bind FileName to the selected file text box
                this.Bind(ViewModel, vm => vm.UploadName, v => v.UploadName.Text);                          // Bind UploadName to the UploadName text box
                this.Bind(ViewModel, vm => vm.UploadFolder, v => v.UploadPath.Text);                        // Bind UploadFolder to the UploadPath text box
                this.OneWayBind(ViewModel, vm => vm.Notice, v => v.Notice.Text);                            // Bind Notice label to Notice text
                whenActivatedSub.DisposeWith(d);
            });
        }

        public AdminVerificationUploadViewModel ViewModel
        {
            get { return (AdminVerificationUploadViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }

        object? IViewFor.ViewModel
        {
            get => ViewModel;
            // Any object that is not this view model type becomes null through the as cast.
            set => ViewModel = (value as AdminVerificationUploadViewModel)!;
        }

        public static readonly System.Windows.DependencyProperty ViewModelProperty =
           System.Windows.DependencyProperty.Register("ViewModel", typeof(AdminVerificationUploadViewModel), typeof(AdminVerificationUploadDialog));
    }
}
