/*
 * WPF dialog window that drives a push-settings view model through ReactiveUI. On activation it
 * takes its view model from DataContext and checks every meter. Checkbox handlers keep a
 * meter-selected flag in step, and Cancel stops in-progress pushes.
 */
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.Versioning;
using System.Windows;
using DisposableMixins = System.Reactive.Disposables.DisposableMixins;

namespace BrireTo.SelmeVex.G4.Views.Dialogs;

/// <summary>
/// Provides a ViewModel of type <see cref="PushSettingsDialogViewModel"/> for data-binding purposes.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
[ViewModelType(typeof(PushSettingsDialogViewModel))]
public partial class PushSettingsDialog : Window, IViewFor<PushSettingsDialogViewModel>
{
#pragma warning disable CS0108 // Member hides inherited member; missing new keyword
    /// <summary>
    /// Stores ViewModel as a WPF dependency property, so bindings and styles can set it.
    /// </summary>
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel),
        typeof(PushSettingsDialogViewModel), typeof(PushSettingsDialog));
#pragma warning restore CS0108 // Member hides inherited member; missing new keyword

    public PushSettingsDialog()
    {
        InitializeComponent();
        IDisposable? _whenActivatedSub = null;
        _whenActivatedSub = this.WhenActivated(
            d =>
            {
                // DataContext must already hold a PushSettingsDialogViewModel when the window
                // activates.
                ViewModel = (PushSettingsDialogViewModel)DataContext;
                ViewModel.CheckAllMeters();
                // Ties the captured subscription to the activation disposables, so it ends on
                // deactivation.
                _whenActivatedSub.DisposeWith(d);
            });
    }

    private void CheckBox_Checked(object sender, RoutedEventArgs e)
    {
        // Recomputes from all meters rather than toggling, so the flag stays true while any box
        // remains checked.
        ViewModel.MeterSelected = ViewModel.AreAnyMetersChecked();
    }

    private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        ViewModel.MeterSelected = ViewModel.AreAnyMetersChecked();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel != null)
        {
            ViewModel.CancelInProgressPushes();

            // The window closes only when this flag is set; otherwise it stays open after
            // cancelling.
            if (ViewModel.cancelCloseButtonIsClose)
            {
                Close();
            }
        }
    }

    public PushSettingsDialogViewModel ViewModel
    {
        get => (PushSettingsDialogViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    object? IViewFor.ViewModel
    {
        get => ViewModel;
        // A value of another type throws InvalidCastException here.
        set => ViewModel = (PushSettingsDialogViewModel?)value;
    }
}
