/*
 * Shows update progress in a WPF window driven by a ReactiveUI view model. Each time the window
 * activates, it takes its view model from DataContext, lets the view model close the window, and
 * binds the message, progress value and speed one way into the controls. All bindings are disposed
 * with the activation scope.
 */
using System;
using System.Reactive.Disposables;
using System.Runtime.Versioning;
using System.Windows;

using ReactiveUI;

using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;

namespace BrireTo.SelmeVex.G4.Views.Dialogs;

/// <summary>
/// Interaction logic for UpdateProgressDialog.xaml
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
[ViewModelType(typeof(UpdateProgressDialogViewModel))]
public partial class UpdateProgressDialog :
	Window, IViewFor<UpdateProgressDialogViewModel>
{
	#region Properties
	public UpdateProgressDialogViewModel ViewModel
	{
		get => (UpdateProgressDialogViewModel)GetValue(ViewModelProperty);
		set => SetValue(ViewModelProperty, value);
	}

	object? IViewFor.ViewModel
	{
		get { return ViewModel; }
		// A value of any other type throws InvalidCastException here.
		set { ViewModel = (UpdateProgressDialogViewModel)value!; }
	}

	public static readonly DependencyProperty ViewModelProperty =
		DependencyProperty.Register(nameof(ViewModel),
			typeof(UpdateProgressDialogViewModel), typeof(UpdateProgressDialog),
			new PropertyMetadata(null));
	#endregion Properties

	#region Constructors and Destructors
	/// <summary>
	/// Initializes the <see cref="UpdateProgressDialog"/> class.
	/// </summary>
	public UpdateProgressDialog()
	{
		InitializeComponent();
		// Declared before assignment so the lambda can capture the subscription and tie it to the
		// activation scope.
		IDisposable? whenActivatedSub = null;
		whenActivatedSub = this.WhenActivated(d =>
		{
			// The cast throws if DataContext holds any other type.
			ViewModel = (UpdateProgressDialogViewModel)DataContext!;
			// Gives the view model a way to close this window without referencing it.
			ViewModel!.RequestClose = new(() => { Close(); });

			this.OneWayBind(ViewModel, vm => vm.UpdateProgressMessage,
				v => v.updateProgressMessage.Text).DisposeWith(d);
			this.OneWayBind(ViewModel, vm => vm.UpdateProgressBar,
				v => v.updateProgressBar.Value).DisposeWith(d);
			this.OneWayBind(ViewModel, vm => vm.UpdateProgressSpeed,
				v => v.updateProgressBar.Speed).DisposeWith(d);
			whenActivatedSub!.DisposeWith(d);
		});
	}
	#endregion Constructors and Destructors
}
