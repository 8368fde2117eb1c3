/*
 * Code-behind for a welcome dialog that takes its view model from the DataContext when ReactiveUI
 * activates the window, and closes when the user confirms. The view model is stored in a
 * dependency property, so the typed and untyped IViewFor accessors read the same value.
 */
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Runtime.Versioning;
using System.Windows;

namespace BrireTo.SelmeVex.G4.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for LoginWelcomeDialog.xaml
    /// </summary>
    [SupportedOSPlatform("windows10.0.19041")]
    [ViewModelType(typeof(LoginWelcomeDialogViewModel))]
    public partial class LoginWelcomeDialog : Window, IViewFor<LoginWelcomeDialogViewModel>
    {
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(LoginWelcomeDialogViewModel), typeof(LoginWelcomeDialog));

        public LoginWelcomeDialogViewModel ViewModel
        {
            get => (LoginWelcomeDialogViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// The untyped accessor casts to the concrete type, so assigning any other type throws
        /// InvalidCastException.
        /// </summary>
        object IViewFor.ViewModel { get => ViewModel; set => ViewModel = (LoginWelcomeDialogViewModel)value; }

        public LoginWelcomeDialog()
        {
            InitializeComponent();



            IDisposable? _whenActivatedSub = null;
            // The subscription returned by WhenActivated is added to the activation disposables;
            // the null-conditional covers the block running before this assignment completes.
            _whenActivatedSub = this.WhenActivated(d =>
            {
                // A null DataContext leaves ViewModel null; any type other than
                // LoginWelcomeDialogViewModel makes the cast throw.
                ViewModel = (LoginWelcomeDialogViewModel)DataContext;

                _whenActivatedSub?.DisposeWith(d);
            });
        }

        /// <summary>
        /// Confirm only closes the window; no dialog result is set here.
        /// </summary>
        private void Confirm_Clicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

    }
}
