/*
 * Drives a meter tab's view model TabVisibility through messages on the shared
 * WeakReferenceMessenger. On load the view subscribes itself, then announces it is visible; being
 * registered already, it receives its own announcement and shows the tab, while a later "false"
 * collapses it.
 */
using CommunityToolkit.Mvvm.Messaging;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Utilities;
using System.Windows;
using System.Windows.Controls;

namespace BrireTo.SelmeVex.G4.Views
{
    public partial class MeterTabView : UserControl
    {
        public SDK.LDViewModelsStd.Base.MeterViewModelBase? meterTabViewModel { get; set; }
        public MeterTabView()
        {
            InitializeComponent();
            if (meterTabViewModel != null)
            {
                this.DataContext = meterTabViewModel;
                meterTabViewModel.TabVisibility = VisibleState.Visible;
            }
        }

        private void MeterTabView_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control re-enters the visual tree; this check keeps a
            // second Register call from throwing for an already-registered recipient.
            if (!WeakReferenceMessenger.Default.IsRegistered<MessagePayload>(this))
                WeakReferenceMessenger.Default.Register<MessagePayload>(this, ProcessMessage);
            WeakReferenceMessenger.Default.Send(new MessagePayload("MeterTabViewIsVisible", "true"));
        }
        private void ProcessMessage(object other, MessagePayload notificationMessage)
        {
            if (notificationMessage.Notification == "MeterTabViewIsVisible")
            {
                string? msg = notificationMessage.Message;
                // Only the exact text "false" collapses the tab; "true", null or any other value
                // makes it visible.
                if (meterTabViewModel != null)
                    meterTabViewModel.TabVisibility = msg == "false" ? VisibleState.Collapsed : VisibleState.Visible;
            }
        }
    }
}
