/*
 * Shows a window during a connection attempt. It closes itself when a CloseCancelConnectionDlg
 * message arrives, and its Cancel button broadcasts CancelConnectionAttempt before closing; either
 * way the owner window is then activated.
 */
using GalaSoft.MvvmLight.Messaging;
using System.Windows;
using System.Windows.Controls;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    /// <summary>
    /// Interaction logic for ConnectCancelDlg.xaml
    /// </summary>
    public partial class ConnectCancelDlg : Window
    {

        public ConnectCancelDlg(bool hideButton = false)
        {
            InitializeComponent();
            Messenger.Default.Register<MessagePayload>(this, ProcessMessage);

            // With the button hidden, the user has no cancel; closing then relies on the
            // CloseCancelConnectionDlg message or a call to CloseDialog.
            if (hideButton)
            {
                CancelButton.Visibility = Visibility.Collapsed;
            }
        }

        void ProcessMessage(MessagePayload notificationMessage)
        {

            var header = notificationMessage.Notification;

            if (header == "CloseCancelConnectionDlg")
            {
                CloseDialog();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Goes to every recipient registered for MessagePayload; the second argument is empty.
            Messenger.Default.Send(new MessagePayload("CancelConnectionAttempt", ""));
            Doze.Delay(100);
            this.Close();

            // As in CloseDialog, the owner is activated only when it exists.
            Owner?.Activate();
        }

        public void CloseDialog()
        {
            Close();

            Owner?.Activate();
        }
    }
}
