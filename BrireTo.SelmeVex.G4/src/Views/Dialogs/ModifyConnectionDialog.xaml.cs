/*
 * WPF code-behind for a connection-editing dialog. On each activation it takes its view model from
 * DataContext and wires the dialog's controls to that view model with ReactiveUI bindings and
 * command bindings. The password box has no binding, so an event handler copies its text into the
 * view model. The view also answers two interactions: the view model's fixed-site conflict
 * request, which gets a three-button message box whose choice becomes a
 * FixedSiteConflictResolution, and the shared unhandled-exception interaction, which gets an error
 * box. Enter or Return moves focus to the okay button before normal key handling.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Reactive.Disposables;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Input;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LDDialogServiceStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using ReactiveUI;
using StringResources = BrireTo.SDK.MimeMex.Properties.Resources;

namespace BrireTo.SelmeVex.G4.Views.Dialogs
{
    [SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
    [SupportedOSPlatform("windows10.0.19041")]
    [ViewModelType(typeof(ModifyConnectionDialogViewModel))]
    public partial class ModifyConnectionDialog : IViewFor<ModifyConnectionDialogViewModel>
    {
        public ModifyConnectionDialog()
        {
            InitializeComponent();

            #nullable disable
            // ReSharper disable once UnusedVariable
            IDisposable _whenActivatedSub = null;
            _whenActivatedSub = this.WhenActivated(d =>
            {
                // DataContext must already hold a ModifyConnectionDialogViewModel when the dialog
                // activates, because every binding below reads ViewModel and the conflict handler
                // dereferences it with the null-forgiving operator.
                this.ViewModel = (ModifyConnectionDialogViewModel)DataContext;

                this.OneWayBind(ViewModel, vm => vm.Title, v => v.title.Content);

                this.Bind(ViewModel, vm => vm.MeterName, v => v.nameText.Text)
                    .DisposeWith(d);

                // The model-and-serial-number option shows the inverse of FixedSite. FixedSite
                // false checks this button. Writing back, IsChecked false or null gives FixedSite
                // true, and only true gives false.
                this.Bind(ViewModel, vm => vm.FixedSite, 
                        v => v.bindToModelAndSN.IsChecked,
                        b => !b,
                        b => b != true)
                    .DisposeWith(d);

                // The IP-address option mirrors FixedSite directly, so the two buttons always show
                // opposite states for the same value.
                this.Bind(ViewModel, vm => vm.FixedSite, v => v.bindToIpAddress.IsChecked)
                    .DisposeWith(d);

                this.Bind(ViewModel, vm => vm.Host, v => v.hostText.Text)
                    .DisposeWith(d);

                this.Bind(ViewModel, vm => vm.Port, v => v.portText.Text)
                    .DisposeWith(d);
                
                // The port box can be edited only while IsPortEnabled is true; the default-port
                // checkbox bound below is the view model's counterpart.
                this.OneWayBind(ViewModel, vm => vm.IsPortEnabled, v => v.portText.IsEnabled);

                this.Bind(ViewModel, vm => vm.UseSecure, v => v.useSecureCheck.IsChecked)
                    .DisposeWith(d);
                
                this.OneWayBind(ViewModel, vm => vm.UseSecureContent, v => v.useSecureCheck.Content);

                this.Bind(ViewModel, vm => vm.UseDefaultPort, v => v.useDefaultPortCheck.IsChecked)
                    .DisposeWith(d);
                
                this.OneWayBind(ViewModel, vm => vm.UseDefaultPortContent, v => v.useDefaultPortCheck.Content);

                this.BindCommand(ViewModel, vm => vm.TestConnectionCommand, v => v.testConnection)
                    .DisposeWith(d);

                this.OneWayBind(ViewModel, vm => vm.TestConnectionResult, v => v.testConnectionResult.Text);

                this.BindCommand(ViewModel, vm => vm.ResetCommand, v => v.reset)
                    .DisposeWith(d);

                this.BindCommand(ViewModel, vm => vm.OkayCommand, v => v.okay)
                    .DisposeWith(d);
                
                this.BindCommand(ViewModel, vm => vm.CancelCommand, v => v.cancel)
                    .DisposeWith(d);

                // Implement the handler to respond to the interaction of resolving a fixed site conflict for a
                // meter entry changes
                 ViewModel!.RequestFixedSiteChangeResolution.RegisterHandler(interaction =>
                 {
                     // What would the user like to do?
                     interaction.SetOutput(ResolveFixedSiteConflict(interaction.Input));
                   
                 }).DisposeWith(d);

                // This handler stays registered only while the dialog is active. It sets an output
                // only when the exception is non-null; with a null input it leaves the interaction
                // unanswered.
                SharedInteractions.UnhandledException.RegisterHandler(context =>
                {
                    var ex = context.Input;
                    if (ex != null)
                    {
                        MsgBox.Show($"Unhandled exception: {ex.Message}{Environment.NewLine}" +
                                    $"{ex.StackTrace}",
                            "Unhandled Exception",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                
                        // Setting the output marks the interaction as handled, so the code that
                        // raised it can continue.
                        context.SetOutput(Unit.Default);
                    }
                }).DisposeWith(d);
                    
                // The activation subscription joins the same disposable as the bindings, so all of
                // them are released together when the dialog deactivates.
                _whenActivatedSub.DisposeWith(d);

                // Typing can start in the name field each time the dialog is shown.
                nameText.Focus();
            });
            #nullable enable
        }

        /// <summary>
        /// The whole password is copied on every change, so the view model always holds the current
        /// text. ViewModel must be set before the user types, which the activation step above
        /// ensures.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ViewModel!.Password = passBox.Password;
        }

        /// <summary>
        /// This dependency property stores ViewModel for this dialog type.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(
            nameof(ViewModel), typeof(ModifyConnectionDialogViewModel), typeof(ModifyConnectionDialog));

        public ModifyConnectionDialogViewModel? ViewModel
        {
            get => (ModifyConnectionDialogViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }
        
        #nullable disable
        /// <summary>
        /// The non-generic IViewFor access forwards to the typed property. Null passes through, and
        /// any other type fails the cast.
        /// </summary>
        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (ModifyConnectionDialogViewModel)value;
        }

        #nullable enable

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Focus moves to the okay button, but the event is not marked handled, so base
            // processing and routing continue.
            if (e.Key is Key.Enter or Key.Return)
            {
                okay.Focus();
            }
            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Builds a label for the conflicting entry: its nickname, or a key from type and serial
        /// number when the nickname is null or empty. A hidden entry gets the hidden suffix instead
        /// of a project name. For example, an entry with no nickname, not hidden and ProjectId 3
        /// gets the meter key followed by that project's name in parentheses.
        /// </summary>
        private FixedSiteConflictResolution ResolveFixedSiteConflict(KnownMeterEntry other)
        {
            FixedSiteConflictResolution retVal = FixedSiteConflictResolution.None;
            
            var otherKey = "";
            
            if (string.IsNullOrEmpty(other.Nickname))
            {
                otherKey = MeterKeyProvider.GetMeterKey(other.Type, other.SerialNumber);
            }
            else
            {
                otherKey = other.Nickname;
            }

            if (other.Hidden)
            {
                otherKey += $" ({StringResources.GIDS_HIDDEN})";
            }
            else if (other.ProjectId != 0)
            {
                otherKey += $" ({ViewModel!.DevicePanel.GetProject(other.ProjectId).Name})";
            }

            // The prompt offers three outcomes: forget the other entry, forget this one, or
            // cancel.
            var result = MsgBox.ShowCustom(this,
                $"{StringResources.GIDS_METER_ENTRY_CONFLICT_DETECTED} {otherKey}\n\n" +
                                           $"{StringResources.GIDS_WHAT_DO_YOU_WANT_TO_DO}",
                StringResources.GIDS_RESOLVE_UNIQUE_METER_CONFILICT,
                new[]
                {
                    new ButtonDescription()
                    {
                        Result = LDMessageBoxResult.Custom,
                        Text = StringResources.GIDS_FORGET_OTHER
                    },
                    new ButtonDescription()
                    {
                        Result = LDMessageBoxResult.Custom2,
                        Text = StringResources.GIDS_FORGET_THIS
                    },
                    new ButtonDescription()
                    {
                        Result = LDMessageBoxResult.Cancel,
                        Text = StringResources.GIDS_CANCEL,
                        IsCancel = true
                    }
                });

            // The custom buttons come back as their LDMessageBoxResult values; a result that
            // matches none of these cases keeps the None default.
            switch (result)
            {
                // The custom results are cast to MessageBoxResult so they can be compared with the
                // value ShowCustom returns.
                case (MessageBoxResult)LDMessageBoxResult.Custom:
                    retVal = FixedSiteConflictResolution.RemoveOther;
                    break;
                case (MessageBoxResult)LDMessageBoxResult.Custom2:
                    retVal = FixedSiteConflictResolution.RemoveThis;
                    break;
                case MessageBoxResult.Cancel:
                    retVal = FixedSiteConflictResolution.Cancel;
                    break;
            }

            // Any result other than the three buttons returns None.
            return retVal;
        }

    }
}
