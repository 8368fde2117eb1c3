/*
 * Shows a titled message that closes itself after a given number of seconds, or sooner when the
 * close button is pressed.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    /// <summary>
    /// AutoCloseMessage dialog
    /// </summary>
    public partial class AutoCloseMessage : Window
    {
        protected int SecondsBeforeClose { get; set; }
        public AutoCloseMessage(string title, string message, int secondsBeforeClose)
        {
            InitializeComponent();
            WinTitle.Content = title;
            MessageText.Text = message;
            SecondsBeforeClose = secondsBeforeClose;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The sleep runs on a pool task so the UI stays responsive, and the continuation hands
            // Close to the dispatcher helper because window calls must run on the UI thread. For
            // example, 3 seconds gives a 3000 ms sleep.
            System.Threading.Tasks.Task.Factory.StartNew(() => { System.Threading.Thread.Sleep(SecondsBeforeClose * 1000); })
                .ContinueWith(t => 
                {
                    Ioc.Default.GetService<IDispatcherHelper>().CheckInvokeOnUi(
                             () =>
                                {
                                    Close();
                                });
                });
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
